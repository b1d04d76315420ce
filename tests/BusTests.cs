using CEDA.Server;
using Newtonsoft.Json;
using RALMETEC.Common.Model.Base;
using RALMETEC.Data.Plugin.Ceda.Base;
using RALMETEC.Data.Plugin.Ceda.CRM;
using RALMETEC.Data.Plugin.Model.Base;
using RALMETEC.Data.Plugin.Model.CRM;
using System.Linq;
using Xunit;

namespace RALMETEC.Data.Plugin.Tests
{
    /// <summary>
    /// Clear notices, bus queries and subscriptions.
    /// </summary>
    [Collection("plugins")]
    public class BusTests
    {
        private const string ClearTopic = "ralmetec.base.clear";
        private readonly PluginsFixture fx;

        public BusTests(PluginsFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void OnlyClearNoticesFlaggedYAreBroadcast()
        {
            int before = fx.BroadcastCount;
            // Publish delivers to subscribers synchronously, so the broadcast is visible on the
            // next line.
            CedaServer.Publish(ClearTopic, "{\"IsClear\":\"Y\"}");
            Assert.Equal("Y", ((ClearPo)fx.LastBroadcast).IsClear);
            // With gzip, the body goes into field 3 compressed and field 5 is set to 1. The test
            // expects this notice to be broadcast as well.
            CedaServer.Publish(ClearTopic, "{\"IsClear\":\"Y\"}", gzip: true);
            Assert.Equal(before + 2, fx.BroadcastCount);

            CedaServer.Publish(ClearTopic, "{\"IsClear\":\"N\"}");
            // A null body leaves field 3 out of the record. Like the "N" notice, it is expected to
            // produce no broadcast.
            CedaServer.Publish(ClearTopic, null);
            Assert.Equal(before + 2, fx.BroadcastCount);
        }

        [Fact]
        public void BusQueriesAnswerOtherPlugins()
        {
            // The fixture ends with 31 bonds (32 served, minus the one removed before the daily
            // sync). Page 2 of size 30 skips 30 records, which leaves exactly one.
            BondsSearchReplyPo bonds = BaseCEDASvr.Instance.SearchBonds(new BondsSearchRequestPo { PageNum = 2, PageSize = 30 });
            Assert.Equal(31, bonds.Total);
            Assert.Single(bonds.datas);
            // Only the requested codes come back; 999999 is served but not asked for.
            ValuationReplyPo valuations = BaseCEDASvr.Instance.Valuation(new ValuationRequestPo { bondcode = "250001,250210" });
            Assert.Equal(new[] { "250001", "250210" }, valuations.Datas.Select(v => v.BondCode));
            FunObjectSearchReplyPo objectives = BaseCEDASvr.Instance.SearchFunObjects(new FunObjectSearchRequestPo { PageNum = 1, PageSize = 10, modifyDate = PluginsFixture.T1 });
            Assert.Equal(new[] { "2", "3" }, objectives.datas.Select(o => o.ID));

            // BK2's UpdateTime equals T2 and is not strictly later, so only BK3 (T3) passes.
            BrokerSearchReplyPo brokers = CRMCEDASvr.Instance.SearchBroker(new CRMRequestParamPo { PageIndex = 1, PageSize = 10, UpdateTime = PluginsFixture.T2 });
            Assert.Equal("BK3", brokers.Datas.Single().Idb_key);
            // Seven institutions are served: the six shared ones plus IN-SERVER.
            Assert.Equal(7, CRMCEDASvr.Instance.SearchCRMinst(new CRMRequestParamPo { PageIndex = 1, PageSize = 10 }).Datas.Count);
            // The total counts every match even though the page size is 1.
            Assert.Equal(PluginsFixture.ServerContactCount, CRMCEDASvr.Instance.SearchCRMcontact(new CRMRequestParamPo { PageIndex = 1, PageSize = 1 }).totalSize);
            Assert.False(JsonConvert.DeserializeObject<BrokerSearchReplyPo>("{}").IsSuccess());
        }

        [Fact]
        public void SubscribeWithImageDeliversTheLastNoticeAndUnsubscribeStops()
        {
            IBaseCEDASvr svr = BaseCEDASvr.Instance;
            int before = fx.BroadcastCount;
            // After unsubscribing, a publish reaches no client of this service, so the count must
            // not move.
            svr.UnSubScribePricing(new[] { ClearTopic });
            CedaServer.Publish(ClearTopic, "{\"IsClear\":\"Y\"}");
            Assert.Equal(before, fx.BroadcastCount);

            // Subscribing with an image delivers the notice published just above, which accounts
            // for the +1.
            svr.SubScribeWithImage(new[] { ClearTopic });
            Assert.Equal(before + 1, fx.BroadcastCount);
            // Subscribing again only re-adds the client to a set, so the next publish is delivered
            // once.
            svr.SubScribe(new[] { ClearTopic });
            CedaServer.Publish(ClearTopic, "{\"IsClear\":\"Y\"}");
            Assert.Equal(before + 2, fx.BroadcastCount);
        }
    }
}
