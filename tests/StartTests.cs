/*
 * Checks what the plugins fixture's start-up left behind: the tables and objects each plug-in
 * registered with the host, which source each data set was loaded from, and what the SQLite store
 * and ini stamps hold afterwards. Memory is read through fx.Table and fx.Host.GetObject and
 * storage through SqliteManager.Instance, so every test depends on the fixture having run the
 * whole start sequence first.
 */
using CEDA.Server;
using RALMETEC.Common.Model.Base;
using RALMETEC.Data.Plugin.Handler;
using RALMETEC.Data.Plugin.Model.Base;
using RALMETEC.Data.Plugin.Sqlite;
using RALMETEC.Frame.Utils;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using static RALMETEC.Data.Plugin.Tests.PluginsFixture;

namespace RALMETEC.Data.Plugin.Tests
{
    /// <summary>
    /// Plug-in start, the start-up choice, full and incremental sync, the daily sync and the local
    /// database: what the fixture's load left behind.
    /// </summary>
    [Collection("plugins")]
    public class StartTests
    {
        private readonly PluginsFixture fx;

        public StartTests(PluginsFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void CrmPluginRegistersBrokersInstitutionsAndContacts()
        {
            // Assert.Same shows the handler returns the very DataTable the fixture registered, not
            // a copy.
            Assert.Same(DataHandler.Instance.GetAllBrokerData(), fx.Table("CRM_Account"));
            Assert.Equal(new[] { "BK1", "BK2", "BK3", "BK4" }, Keys(fx.Table("CRM_Account"), "Idb_key"));
            Assert.Contains("IN1", Keys(fx.Table("CRM_Inst")));
            Assert.Contains("CT1", Keys(fx.Table("CRM_Contact")));
        }

        [Fact]
        public void BasePluginRegistersBondsAndFundObjectivesAndSubscribesClear()
        {
            Assert.Contains(((Dictionary<string, BondsInfoPo>)fx.Host.GetObject("Bond")).Values, b => b.BondID == "250001.IB");
            Assert.True(((ConcurrentDictionary<string, BondsInfoPo>)fx.Host.GetObject("BondByCode")).ContainsKey("250001.IB"));
            Assert.Equal("250210.IB", ((ConcurrentDictionary<string, FundObjectivesInfo>)fx.Host.GetObject("FundObjectives"))["K250210"].Bond_ID);

            // One publish on the clear channel should add exactly one broadcast to the fixture's
            // count.
            int before = fx.BroadcastCount;
            CedaServer.Publish("ralmetec.base.clear", "{\"IsClear\":\"Y\"}");
            Assert.Equal(before + 1, fx.BroadcastCount);
        }

        [Fact]
        public void FreshStampLoadsFromSqliteAndNoStampRunsFullSync()
        {
            // Institutions had a fresh stamp and rows in SQLite; contacts had no stamp.
            List<string> insts = Keys(fx.Table("CRM_Inst"));
            // IN-LOCAL exists only in SQLite and IN-SERVER only on the server, so finding one and
            // not the other shows which source the institutions came from.
            Assert.Contains("IN-LOCAL", insts);
            Assert.DoesNotContain("IN-SERVER", insts);
            Assert.Contains("CT1", Keys(fx.Table("CRM_Contact")));
            // A full sync has to write a contact stamp into the ini file, so it must not be empty
            // afterwards.
            Assert.NotEqual("", IniFileHelper.ReadValue("DataDB", "ContactDataDBTime"));
        }

        [Fact]
        public void FullSyncReplacesMemoryAndSqliteWithEveryPage()
        {
            List<string> contacts = Keys(fx.Table("CRM_Contact"));
            // Matching the server count and finding CB2000 show that every page was fetched.
            // CT-STALE must be gone from both memory and SQLite.
            Assert.Equal(ServerContactCount, contacts.Count);
            Assert.Contains("CB2000", contacts);
            Assert.DoesNotContain("CT-STALE", contacts);
            List<string> stored = SqliteManager.Instance.GetAllContacts().Select(c => c.idbkey).ToList();
            Assert.Equal(ServerContactCount, stored.Count);
            Assert.DoesNotContain("CT-STALE", stored);
        }

        [Fact]
        public void StartFetchesOnlyBrokersChangedSinceTheNewestLocalTime()
        {
            DataTable brokers = fx.Table("CRM_Account");
            // BK3 is present after start, and BK1 still carries the expected name.
            Assert.NotNull(brokers.Rows.Find("BK3"));
            Assert.Equal("张伟", brokers.Rows.Find("BK1")["AccountName"]);
            Assert.Contains(SqliteManager.Instance.GetAllBroker(), b => b.Idb_key == "BK3");
        }

        [Fact]
        public void DailySyncBringsInServerChanges()
        {
            // The daily sync must add CT-DAILY, and 260024.IB must still be absent from the
            // by-code bond cache afterwards.
            Assert.Contains("CT-DAILY", Keys(fx.Table("CRM_Contact")));
            Assert.False(DataHandler.Instance.GetAllBondDicByCode().ContainsKey("260024.IB"));
        }

        [Fact]
        public void LocalDatabaseReplacesOlderVersionsAndListsLiveBonds()
        {
            // The older versioned database file should be gone once the current one exists.
            Assert.False(File.Exists("data/ralmetec_2.19.5.db"));
            Assert.True(File.Exists("data/ralmetec_2.20.5.db"));
            List<string> live = Keys(SqliteManager.Instance.GetAllBonds2(), "BondID");
            // The live list holds 29 bonds. It includes 112503001.IB, which the search tests show
            // is kept out of the memory caches, and excludes 250005.IB.
            Assert.Equal(29, live.Count);
            Assert.Contains("112503001.IB", live);
            Assert.DoesNotContain("250005.IB", live);
        }
    }
}
