/*
 * Exercises the DataHandler search entry points for brokers, institutions, contacts and bonds
 * against data the shared plugins fixture loaded. Each test calls a search on the singleton
 * handler and compares the returned keys with an expected array using Assert.Equal, which checks
 * the order as well as the members. The bond tests also read the static ConstIndex dictionaries
 * and the host's bond caches, so they depend on the fixture's bond load having filled them.
 */
using RALMETEC.Common;
using RALMETEC.Common.Model.Base;
using RALMETEC.Data.Plugin.Handler;
using RALMETEC.Data.Plugin.Model.Base;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static RALMETEC.Data.Plugin.Tests.PluginsFixture;

namespace RALMETEC.Data.Plugin.Tests
{
    /// <summary>
    /// Broker, institution, contact and bond searches as another plug-in calls them.
    /// </summary>
    [Collection("plugins")]
    public class SearchTests
    {
        /// <summary>
        /// Injected by xUnit for the plugins collection and used to read raw tables and host
        /// objects directly, apart from the search calls.
        /// </summary>
        private readonly PluginsFixture fx;
        /// <summary>
        /// Every search goes through this singleton, so each result depends on what the fixture's
        /// start-up load left in it.
        /// </summary>
        private readonly DataHandler dh = DataHandler.Instance;

        public SearchTests(PluginsFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void BrokerSearchesFindOnlyBrokersWithTermIdTwo()
        {
            // BK3 (liuna) has term 2, BK2 (wanghao) has not.
            Assert.Equal(new[] { "BK3" }, Keys(dh.SearchBroker("liuna", ""), "Idb_key"));
            Assert.Equal(new[] { "BK3" }, Keys(dh.SearchBroker2("liuna", 10), "Idb_key"));
            Assert.Equal(new[] { "BK3" }, Keys(dh.SearchBroker3("liuna", 10), "Idb_key"));
            // A shorter form of the account still finds BK3, so SearchBroker3 also matches partial
            // input.
            Assert.Equal(new[] { "BK3" }, Keys(dh.SearchBroker3("liun", 10), "Idb_key"));
            Assert.Equal(new[] { "BK3" }, Keys(dh.SearchQuoteBroker("刘"), "Idb_key"));
            Assert.Equal(new[] { "BK3" }, Keys(dh.SearchQuoteBrokerByAccount("liuna"), "Idb_key"));
            // The same terms for BK2 return empty tables from all six searches, so the term filter
            // holds in every variant.
            Assert.Empty(dh.SearchBroker("wanghao", "").Rows);
            Assert.Empty(dh.SearchBroker2("wanghao", 10).Rows);
            Assert.Empty(dh.SearchBroker3("wanghao", 10).Rows);
            Assert.Empty(dh.SearchBroker3("wangh", 10).Rows);
            Assert.Empty(dh.SearchQuoteBroker("王").Rows);
            Assert.Empty(dh.SearchQuoteBrokerByAccount("wanghao").Rows);
        }

        [Fact]
        public void BrokerRules_ExactFirstNameFilterAndTermNames()
        {
            // On the same short term SearchBroker3 returns only BK1 while SearchBroker2 returns
            // BK1 and BK4, so the two variants match differently.
            Assert.Equal(new[] { "BK1" }, Keys(dh.SearchBroker3("zw", 10), "Idb_key"));
            Assert.Equal(new[] { "BK1", "BK4" }, Keys(dh.SearchBroker2("zw", 10), "Idb_key"));
            // A name passed as the second argument narrows SearchBroker to BK4 alone.
            Assert.Equal(new[] { "BK4" }, Keys(dh.SearchBroker("zw", "张伟"), "Idb_key"));
            // Term_ids is read straight from the table and holds comma-separated term names in the
            // order shown.
            Assert.Equal("BCO,BNC,Bill", fx.Table("CRM_Account").Rows.Find("BK1")["Term_ids"]);
            Assert.Equal("BNC,NCD", fx.Table("CRM_Account").Rows.Find("BK3")["Term_ids"]);
        }

        [Fact]
        public void InstitutionSearchesFindBondInstitutions()
        {
            Assert.Equal(new[] { "IN1" }, Keys(dh.SearchInst("HXB")));
            Assert.Equal(new[] { "IN1", "IN2", "IN3" }, Keys(dh.SearchInst2("hx", 10)));
            Assert.Equal(new[] { "IN1", "IN2", "IN3" }, Keys(dh.SearchInst3("华夏")));
            // With a cap of 10, SearchInst3 returns only IN3 for the full term. The next test
            // shows it returns all three for a single character.
            Assert.Equal(new[] { "IN3" }, Keys(dh.SearchInst3("华夏", 10)));
            Assert.Equal(new[] { "IN1", "IN3" }, Keys(dh.SearchInst4("华夏", 10)));
            Assert.Equal(new[] { "IN1", "IN2", "IN3" }, Keys(dh.SearchQuoteInst("华夏")));
            // An unmatched key returns a table with no rows, since Rows is read without a null
            // check.
            Assert.Equal(new[] { "IN1" }, Keys(dh.SearchQuoteByIdbkey("IN1")));
            Assert.Empty(dh.SearchQuoteByIdbkey("IN4").Rows);
        }

        [Fact]
        public void InstitutionRules_SubstringFallbackAndAssetManagerSkip()
        {
            Assert.Equal(new[] { "IN1", "IN2", "IN3" }, Keys(dh.SearchInst3("夏", 10)));
            // Names with 资管 are skipped, unless every match has one.
            Assert.Equal(new[] { "IN1", "IN3" }, Keys(dh.SearchInst4("夏", 10)));
            // Searching for the skipped term itself gives matches that all contain it, so IN2 and
            // IN6 come back instead of nothing.
            Assert.Equal(new[] { "IN2", "IN6" }, Keys(dh.SearchInst4("资管", 10)));
        }

        [Fact]
        public void SearchTermsWithWildcardsAndQuotesMatchLiterally()
        {
            // Each of these characters means something in a LIKE pattern, a DataTable expression
            // or a quoted string. Getting back only IN5, whose name contains all of them, shows
            // that each one is matched as plain text.
            foreach (string term in new[] { "%", "*", "[1]", "'" })
            {
                Assert.Equal(new[] { "IN5" }, Keys(dh.SearchInst2(term, 10)));
            }
            Assert.Equal(new[] { "IN5" }, Keys(dh.SearchInst3("5%收益'A[1]*", 10)));
            // A filter built by pasting this text inside quotes would widen to other ids. The
            // empty result shows the input is taken as one literal id.
            Assert.Empty(dh.SearchContactByinstid("1' or instid <> '", 10).Rows);
        }

        [Fact]
        public void ResultsAreCapped()
        {
            // Where a cap argument exists it limits the rows. SearchQuoteContact and SearchBond
            // take no cap and are expected to return exactly 10 and 20 rows, so the fixture must
            // hold at least that many matches.
            Assert.Single(dh.SearchInst2("华夏", 1).Rows);
            Assert.Equal(5, dh.SearchContact("批量", 5).Rows.Count);
            Assert.Equal(10, dh.SearchQuoteContact("批量").Rows.Count);
            Assert.Equal(20, dh.SearchBond("26").Count);
        }

        [Fact]
        public void ContactSearchesFindBncContacts()
        {
            Assert.Equal(new[] { "CT1" }, Keys(dh.SearchContact("hx", 10)));
            Assert.Equal(new[] { "CT1" }, Keys(dh.SearchContactByinstid("1", 10)));
            // The ids arrive as a single string that is already quoted and comma-separated.
            Assert.Equal(new[] { "CT1", "CT3" }, Keys(dh.SearchContactByIn("'1','3'", 10)));
            Assert.Equal(new[] { "CT1" }, Keys(dh.SearchQuoteContact("何")));
            Assert.Equal(new[] { "CT3" }, Keys(dh.SearchQuoteContactByinstid("3")));
        }

        [Fact]
        public void BondSearchGivesTenorsAndCachesIndexBonds()
        {
            // The ' + ' form joins the option leg and the rest. The 'N' form matches what
            // SetShowTenor gives for OptionType ETS in the tenor tests.
            Assert.Equal("3Y", dh.SearchBond("250001").Single().RemaingingTime);
            Assert.Equal("2Y + 3Y", dh.SearchBond("250210").Single().RemaingingTime);
            Assert.Equal("5Y + N", dh.SearchBond("252801").Single().RemaingingTime);
            Assert.Contains(dh.GetAllBondDic().Values, b => b.BondID == "250001.IB");
            Assert.True(dh.GetAllBondDicByCode().ContainsKey("250001.IB"));
            // The bond is indexed under a name key and under a three-character fragment of its
            // code, and both indexes key it by the full id with its suffix.
            Assert.True(ConstIndex.BondIndex["25附"].ContainsKey("250001.IB"));
            Assert.True(ConstIndex.BondIndexThree["001"].ContainsKey("250001.IB"));
        }

        [Fact]
        public void BondRules_OtherGoodsTypeIsNotCachedAndRenamedBondReplacesOldEntry()
        {
            // Per the test name, the first id is kept out by its goods type and the second is an
            // old entry replaced after a rename. Neither may appear in any cache or index.
            foreach (string id in new[] { "112503001.IB", "259801.IB" })
            {
                Assert.False(dh.GetAllBondDicByCode().ContainsKey(id));
                Assert.DoesNotContain(dh.GetAllBondDic().Values, b => b.BondID == id);
                Assert.DoesNotContain(ConstIndex.BondIndex.Values.Concat(ConstIndex.BondIndexThree.Values), d => d.ContainsKey(id));
            }
            // SearchBond still finds the uncached bond, so bond search does not depend only on
            // these caches.
            Assert.Single(dh.SearchBond("112503001"));
            Assert.Equal("新称债", dh.GetAllBondDicByCode()["259802.IB"].ShortName);
            Assert.True(ConstIndex.BondIndex["新称债"].ContainsKey("259802.IB"));
            Assert.Equal(new[] { "259802.IB" }, dh.SearchBond("2598").Select(b => b.BondID));
        }

        [Fact]
        public void FragmentsAndBondIdSuffix()
        {
            // ABCD gives ABC and BCD, and BCDE gives BCD and CDE. The two-letter short name and
            // the blank pinYin give nothing, and the repeated BCD appears once.
            var bond = new BondsInfoPo { BondID = "ABCD", ShortName = "AB", pinYin = " ", pinYinFull = "BCDE" };
            Assert.Equal(new[] { "ABC", "BCD", "CDE" }, DataHandler.GetSplits(bond, 3));
            // The .SH suffix is dropped, and an id with no suffix comes back unchanged.
            Assert.Equal("123456", DataHandler.RemoveBondIdSuffix("123456.SH"));
            Assert.Equal("123456", DataHandler.RemoveBondIdSuffix("123456"));
        }

        [Fact]
        public void FundObjectiveWithoutBondKeyIsDropped()
        {
            // The keys are sorted because a ConcurrentDictionary has no fixed enumeration order.
            // Per the test name, any objective without a bond key was dropped during the load.
            var objectives = (ConcurrentDictionary<string, FundObjectivesInfo>)fx.Host.GetObject("FundObjectives");
            Assert.Equal(new[] { "K250001", "K250210" }, objectives.Keys.OrderBy(k => k));
        }
    }
}
