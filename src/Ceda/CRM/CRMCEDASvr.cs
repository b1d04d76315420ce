/*
 * Sends CRM queries to the broker service through the messaging base class. Each method serializes
 * a CRMRequestParamPo to JSON and sends a request on its own topic under the service id "CRMSvr".
 * It logs the header code, total and row count of a reply, then returns the reply body or null.
 * All three queries share one request type, so one parameter object can drive the institution,
 * contact and account searches.
 */
using Ats.Foundation.Message;
using RALMETEC.Data.Plugin.Model.CRM;
using RALMETEC.Frame.Utils;

namespace RALMETEC.Data.Plugin.Ceda.CRM
{
    public class CRMCEDASvr : BaseCEDAServer, ICRMCEDASvr
    {
        /// <summary>
        /// The single instance handed out by Instance and used by callers.
        /// </summary>
        static ICRMCEDASvr instance = new CRMCEDASvr();
        
        private const string topic_crm_inst = "ralmetec.broker.crm.inst.query";
        private const string topic_crm_Contact = "ralmetec.broker.crm.contact.query";
        private const string topic_Broker_Search = "ralmetec.broker.crm.account.query";

        public static ICRMCEDASvr Instance
        {
            get
            {
                return instance;
            }
        }

        private string SvrId
        {
            get { return "CRMSvr"; }
        }

        public string Topic_Broker_Search
        {
            get
            {
                return topic_Broker_Search;
            }
        }

        /// <summary>
        /// Returns the account query reply, or null when the service sent nothing or an empty body.
        /// The logged figures come from TotalSize and Datas.
        /// </summary>
        public BrokerSearchReplyPo SearchBroker(CRMRequestParamPo request)
        {
            string content = MsgHelper.Serializer<CRMRequestParamPo>(request);
            AtsMsg<BrokerSearchReplyPo> msg = this.RequestMessage<BrokerSearchReplyPo>(SvrId, topic_Broker_Search, content, "JSON");

            if (msg != null && msg.Body != null)
            {
                LogHelper.Info(string.Format("Result:{4},{0},{1},总数：{2}，当前拉取：{3}", SvrId, topic_Broker_Search, msg.Body.TotalSize, msg.Body.Datas.Count,msg.Header.Code));
                return msg.Body;
            }
            return null;
        }


       
        /// <summary>
        /// Institution query on its own topic; this reply type names its total totalSize, unlike
        /// the account reply's TotalSize.
        /// </summary>
        public CrmInstReply SearchCRMinst(CRMRequestParamPo request)
        {
            string content = MsgHelper.Serializer<CRMRequestParamPo>(request);
            AtsMsg<CrmInstReply> msg = this.RequestMessage<CrmInstReply>(SvrId, topic_crm_inst, content, "JSON");

            if (msg != null && msg.Body != null)
            {
                LogHelper.Info(string.Format("Result:{4},{0},{1},总数：{2}，当前拉取：{3}", SvrId, topic_crm_inst, msg.Body.totalSize, msg.Body.Datas.Count, msg.Header.Code));
                return msg.Body;
            }
            return null;
        }


        /// <summary>
        /// Contact query; it follows the same flow and null result as SearchCRMinst.
        /// </summary>
        public CrmContactReply SearchCRMcontact(CRMRequestParamPo request)
        {
            string content = MsgHelper.Serializer<CRMRequestParamPo>(request);
            AtsMsg<CrmContactReply> msg = this.RequestMessage<CrmContactReply>(SvrId, topic_crm_Contact, content, "JSON");

            if (msg != null && msg.Body != null)
            {
                LogHelper.Info(string.Format("Result:{4},{0},{1},总数：{2}，当前拉取：{3}", SvrId, topic_crm_Contact, msg.Body.totalSize, msg.Body.Datas.Count, msg.Header.Code));
                return msg.Body;
            }
            return null;
        }



    }
}
