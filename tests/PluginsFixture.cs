/*
 * Gives the test collection one loaded pair of plug-ins in a fresh working directory. Serve writes
 * the JSON files that CedaServer reads at each request, and SqliteManager and the INI file are
 * seeded with state from an earlier run. After that, LocalEnv is set and the host loads both
 * plug-ins. The constructor then uses the fund objectives INI stamp to detect the end of the
 * background load. It rewrites the served contacts and bonds and waits for that stamp to change
 * again. Tests read the broadcasts recorded by the Broadcasting handler and the host's registered
 * tables through the members here.
 */
using CEDA.Server;
using Newtonsoft.Json;
using RALMETEC.Common.Utils;
using RALMETEC.Data.Plugin.Model.CRM;
using RALMETEC.Data.Plugin.Sqlite;
using RALMETEC.Frame.Plugin;
using RALMETEC.Frame.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RALMETEC.Data.Plugin.Tests
{
    /// <summary>
    /// Every test class marked [Collection("plugins")] gets this one PluginsFixture instance, so
    /// the plug-ins load once for all of them and those classes do not run in parallel with each
    /// other.
    /// </summary>
    [CollectionDefinition("plugins")]
    public class PluginsCollection : ICollectionFixture<PluginsFixture>
    {
    }

    /// <summary>
    /// Loads both plug-ins once through the host stand-in, in a fresh temporary directory, against
    /// server data written here; waits for the background load and then for the daily sync, which
    /// finds a contact added and a bond removed.
    /// </summary>
    public class PluginsFixture
    {
        public const string T1 = "2026-01-01 00:00:00", T2 = "2026-01-02 00:00:00", T3 = "2026-03-01 00:00:00";
        /// <summary>
        /// The 2005 contacts are 3 named ones, 2001 batch ones and CT-DAILY, which is added after
        /// the load.
        /// </summary>
        public const int ServerContactCount = 2005;
        public readonly PluginHost Host = new PluginHost();
        /// <summary>
        /// The list is locked on every add and every read.
        /// </summary>
        private readonly List<object> broadcasts = new List<object>();

        public PluginsFixture()
        {
            // A unique directory means the INI file, log, database and ceda files all start
            // absent.
            string dir = Path.Combine(Path.GetTempPath(), "ralmetec-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            Directory.CreateDirectory(Path.Combine(dir, "ceda"));
            Directory.SetCurrentDirectory(dir);
            File.WriteAllText("data/ralmetec_2.19.5.db", "an older version's database");
            CedaServer.DataFolder = "ceda";

            var sharedBrokers = new[] { Broker("BK2", "wanghao", "王浩", "wh", "1,12", T2), Broker("BK4", "zwei2", "张伟伟", "zww", "2", T1) };
            // BK1 is served with a name different from the stored copy. BK3 exists only on the
            // server and carries the newest time, T3.
            Serve("ralmetec.broker.crm.account.query", sharedBrokers.Append(Broker("BK1", "zhangwei", "张伟改", "zw", "1,2,33,99", T1)).Append(Broker("BK3", "liuna", "刘娜", "ln", "2,12", T3)));
            var sharedInsts = new[]
            {
                Inst("IN1", "华夏银行", "hxyh", "HXB", "BOND,NCD", "华夏"), Inst("IN2", "华夏资管", "hxzg", "HXZ", "BOND", null),
                Inst("IN3", "华夏", "hxjt", "HXJ", "BOND", null), Inst("IN4", "华夏理财", "hxlc", "HXL", "IRS", null),
                Inst("IN5", "5%收益'A[1]*", "sy", "SY", "BOND", null), Inst("IN6", "资管一号", "zgyh", "ZG", "BOND", null)
            };
            // IN-SERVER exists only on the server, and IN-LOCAL (below) exists only in the local
            // store.
            Serve("ralmetec.broker.crm.inst.query", sharedInsts.Append(Inst("IN-SERVER", "远端机构", "ydjg", "YD", "BOND", null)));
            var contacts = new List<object> { Contact("CT1", "何欣", "hx", "1", "BNC,NCD"), Contact("CT2", "黄响", "hx", "1", "IRS"), Contact("CT3", "陈静", "cj", "3", "BNC") };
            // Adds 2001 batch contacts, CB0000 to CB2000, all with instid "9".
            contacts.AddRange(Enumerable.Range(0, 2001).Select(i => Contact("CB" + i.ToString("0000"), "批量" + i.ToString("0000"), "pl", "9", "BNC")));
            Serve("ralmetec.broker.crm.contact.query", contacts);
            var bonds = new List<object>
            {
                Bond("250001.IB", "K250001", "25附息国债01", "2", "0", Day(3), null, null), Bond("250210.IB", "K250210", "25国开10", "2", "0", Day(5), decimal.Parse(Day(2)), "CAL"),
                Bond("252801.IB", "K252801", "25永续债01", "2", "0", Day(5), null, "ETS"), Bond("112503001.IB", "K112503001", "25存单001", "12", "0", Day(1), null, null),
                Bond("250005.IB", "K250005", "25已删05", "2", "1", Day(3), null, null),
                Bond("259801.IB", "K2598", "旧称债", "2", "0", Day(3), null, null), Bond("259802.IB", "K2598", "新称债", "2", "0", Day(3), null, null)
            };
            // Adds 25 bonds of goods type "1", 260000 to 260024, for 32 bonds in all.
            bonds.AddRange(Enumerable.Range(0, 25).Select(i => Bond("26" + i.ToString("0000") + ".IB", "K26" + i, "26批量" + i, "1", "0", Day(2), null, null)));
            Serve("ralmetec.base.search", bonds);
            Serve("ralmetec.base.fundobjectives", new[]
            {
                new { ID = "1", Bond_ID = "250001.IB", Bond_Key = "K250001", modify_date = T1 }, new { ID = "2", Bond_ID = "250210.IB", Bond_Key = "K250210", modify_date = T2 },
                new { ID = "3", Bond_ID = "252801.IB", Bond_Key = (string)null, modify_date = T3 }
            });
            Serve("ralmetec.base.valuation", new[] { "250001", "250210", "999999" }.Select(code => new { BondCode = code, BondID = code + ".IB", Valuationyield = 1.8m }));

            // What the client kept from an earlier run: brokers older than the server's newest,
            // institutions with a fresh stamp, and a contact that the server no longer has.
            SqliteManager.Instance.InsertBroker(As<BrokerInfoPo>(sharedBrokers.Append(Broker("BK1", "zhangwei", "张伟", "zw", "1,2,33,99", T1))));
            SqliteManager.Instance.InsertInst(As<CrmInst>(sharedInsts.Append(Inst("IN-LOCAL", "本地机构", "bdjg", "BD", "BOND", null))));
            SqliteManager.Instance.InsertContact(As<CrmContact>(new[] { Contact("CT-STALE", "旧联系人", "jlxr", "1", "BNC") }));
            // Only the broker and institution stamps are set, both to the current time.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            IniFileHelper.WriteValue("DataDB", "BrokerDataDBTime", now);
            IniFileHelper.WriteValue("DataDB", "InstDataDBTime", now);

            LocalEnv.UserInfo.SessionID = "test-session";
            LocalEnv.UserInfo.Termids = "1,2";
            LocalEnv.ConfInfo.CanGoodsQuickSearch = false;
            // The daily sync time is set 12 seconds ahead, so the sync runs while the constructor
            // waits.
            LocalEnv.ConfInfo.ResetDataTime = DateTime.Now.AddSeconds(12).ToString("HH:mm:ss");
            LoadConfig.LoadBond = true;
            // The handler is attached before Load, so broadcasts made during loading are counted
            // too.
            Host.Broadcasting += (name, o) => { lock (broadcasts) broadcasts.Add(o); };
            Host.Load(new CRMPlugin(), new BasePlugin());

            // The fund objectives stamp is the last thing the background load writes.
            WaitFor(() => FundObjectivesStamp() != "");
            // The stamp from the first load is saved here so that the second wait can detect the
            // sync's rewrite.
            string loadStamp = FundObjectivesStamp();
            contacts.Add(Contact("CT-DAILY", "每日新增", "mrxz", "8", "BNC"));
            Serve("ralmetec.broker.crm.contact.query", contacts);
            // Removes bond 260024.IB, leaving the 31 bonds that the bus tests expect.
            bonds.RemoveAt(bonds.Count - 1);
            Serve("ralmetec.base.search", bonds);
            WaitFor(() => FundObjectivesStamp() != loadStamp);
        }

        public int BroadcastCount
        {
            get { lock (broadcasts) return broadcasts.Count; }
        }

        public object LastBroadcast
        {
            // Last throws if no broadcast has been recorded yet.
            get { lock (broadcasts) return broadcasts.Last(); }
        }

        /// <summary>
        /// Gives null for a name that no plug-in registered.
        /// </summary>
        public DataTable Table(string name) => (DataTable)Host.GetObject(name);

        /// <summary>
        /// The values of one column, sorted.
        /// </summary>
        public static List<string> Keys(DataTable table, string column = "idbkey")
        {
            // Ordinal ordering makes the comparison independent of culture; a DBNull cell becomes
            // "".
            return table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Today moved by whole years and days, as yyyyMMdd.
        /// </summary>
        public static string Day(int years, int days = 0) => DateTime.Today.AddYears(years).AddDays(days).ToString("yyyyMMdd");

        public static void Serve(string topic, IEnumerable<object> records)
        {
            // The whole topic file is replaced, and the next request reads the new content.
            File.WriteAllText(Path.Combine("ceda", topic + ".json"), JsonConvert.SerializeObject(records));
        }

        /// <summary>
        /// Gives "" while the key is absent, which is the first wait's condition.
        /// </summary>
        private static string FundObjectivesStamp() => IniFileHelper.ReadValue("DataDB", "FundObjectivesDataDBTime");

        /// <summary>
        /// Polls every 100 ms for up to 60 s and returns silently on a timeout.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(100);
        }

        /// <summary>
        /// Round-trips through JSON, so anonymous records become typed objects wherever the
        /// property names match.
        /// </summary>
        private static List<T> As<T>(IEnumerable<object> records) => JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(records));

        /// <summary>
        /// The key is used for both Idb_key and AccountId.
        /// </summary>
        private static object Broker(string key, string account, string name, string pinyin, string termIds, string time) =>
            new { Idb_key = key, AccountId = key, Account = account, AccountName = name, PinYin = pinyin, Term_ids = termIds, UpdateTime = time };

        /// <summary>
        /// Every institution has updatetime T1, and pinyinfull is the pinyin followed by "full".
        /// </summary>
        private static object Inst(string key, string name, string pinyin, string code, string tags, string bncName) =>
            new { idbkey = key, id = key, shortnamecn = name, pinyin, pinyinfull = pinyin + "full", instcode = code, taglist = tags, bncshortnamelist = bncName, updatetime = T1 };

        private static object Contact(string key, string name, string pinyin, string instid, string biztype) =>
            new { idbkey = key, id = key, namecn = name, pinyin, pinyinfull = pinyin + "full", instid, biztype, updatetime = T1 };

        /// <summary>
        /// ListedMarket is always "CIB", and both modify dates are T1.
        /// </summary>
        private static object Bond(string id, string key, string name, string goodstype, string delflag, string maturity, decimal? optionDate, string optionType) =>
            new { BondID = id, BondKey = key, ListedMarket = "CIB", ShortName = name, pinYin = "py" + id, goodstype, Delflag = delflag, MaturityDate = maturity, OptionDate = optionDate, OptionType = optionType, BondModifyDate = T1, BondListInfoModifyDate = T1 };
    }
}
