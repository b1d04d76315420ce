/*
 * Wraps the messaging base class for the base-data service. Request objects are serialized to JSON
 * and sent as request/reply messages on fixed topics for bond search, valuation and fund
 * objectives. Incoming pushed messages are turned into AtsMsg objects. Topic subscriptions go
 * through the base class under the service id "BaseSvr". Messages on the clear topic are decoded
 * from a record field, which may be gzip-compressed, into a ClearPo and passed to OnClear
 * subscribers. Callers reach the class only through the static Instance, because the constructor
 * is private.
 */
using Ats.Foundation.Message;
using Ats.Foundation.Message.Serializer;
using com.adaptiveMQ2.message;
using RALMETEC.Common.Model.Base;
using RALMETEC.Data.Plugin.Model.Base;
using RALMETEC.Frame.Utils;
using System;

namespace RALMETEC.Data.Plugin.Ceda.Base
{
    public class BaseCEDASvr : BaseCEDAServer, IBaseCEDASvr
    {
        /// <summary>
        /// The single shared instance, created when the class is first used; the private
        /// constructor stops other code from creating more.
        /// </summary>
        static IBaseCEDASvr instance = new BaseCEDASvr();

        private const string topic_Clear = "ralmetec.base.clear";
        private const string topic_Bonds_Search = "ralmetec.base.search";
        private const string topic_Valuation = "ralmetec.base.valuation";
        private const string topic_FundObjectives = "ralmetec.base.fundobjectives";//基金目标

        /// <summary>
        /// Field keys inside a pushed MessageRecord: the payload text, a flag where 1 means the
        /// payload is gzip-compressed, and the send time string.
        /// </summary>
        private const short KEY_BODY = 3;
        private const short KEY_ISZIP = 5;
        private const short KEY_SEND_TIME = 7;

        public static IBaseCEDASvr Instance
        {
            get
            {
                return instance;
            }
        }

        private BaseCEDASvr()
        {

        }

        public event Action<ClearPo> OnClear;

        /// <summary>
        /// Service id passed with every subscribe, unsubscribe and request call made by this class.
        /// </summary>
        private string SvrId
        {
            get { return "BaseSvr"; }
        }

        public string Topic_Clear
        {
            get
            {
                return topic_Clear;
            }
        }


        public string Topic_Bonds_Search
        {
            get
            {
                return topic_Bonds_Search;
            }
        }



        public void SubScribe(string[] topics)
        {
            base.SubScribe(SvrId, topics);
        }



        public void SubScribeWithImage(string[] topics)
        {
            // Unlike SubScribe, this also passes the current session id from LocalEnv along with
            // the service id.
            base.SubScribeWithImage(topics,SvrId,LocalEnv.UserInfo.SessionID);
        }

        /// <summary>
        /// Removes the subscriptions for the given topics under the same service id that SubScribe
        /// used.
        /// </summary>
        public void UnSubScribePricing(string[] topics)
        {
            base.UnSubScribe(SvrId, topics);
        }


        /// <summary>
        /// Returns the reply body, or null when no message or no body came back. A successful reply
        /// is logged with its header code, the total and the number of rows in this page.
        /// </summary>
        public BondsSearchReplyPo SearchBonds(BondsSearchRequestPo request)
        {
            string content = MsgHelper.Serializer<BondsSearchRequestPo>(request);
            AtsMsg<BondsSearchReplyPo> msg = this.RequestMessage<BondsSearchReplyPo>(SvrId, topic_Bonds_Search, content, "JSON");

            if (msg != null && msg.Body != null)
            {
                LogHelper.Info(string.Format("Result:{4},{0},{1},总数：{2}，当前拉取：{3}", SvrId, topic_Bonds_Search, msg.Body.Total, msg.Body.datas.Count,msg.Header.Code));
                return msg.Body;
            }
            return null;
        }

        /// <summary>
        /// Called for each incoming message. The compression flag is read first because it decides
        /// how the body field is decoded. A missing body field leaves the text empty, and no
        /// deserialization is tried. Only clear-topic messages get a typed body; for other topics
        /// the raw text is still logged and the send time is still copied.
        /// </summary>
        public override AtsMsg<object> CEDAToAtsMsg(Message msg)
        {
            AtsMsg<object> atsMsg = AtsMsgHelper.CreateAtsMessage<object>();
            if (msg != null)
            {
                string bodyValue = "";
                bool isGzip = false;
                if (((MessageRecord)msg.MessageBody).haseField(KEY_ISZIP) != 0)
                {
                    isGzip = ((MessageRecord)msg.MessageBody).getInt(KEY_ISZIP) == 1;
                }
                if (((MessageRecord)msg.MessageBody).haseField(KEY_BODY) != 0)
                {
                    if (isGzip)
                    {
                        bodyValue = ((MessageRecord)msg.MessageBody).getGZIPString(KEY_BODY);
                    }
                    else
                    {
                        bodyValue = ((MessageRecord)msg.MessageBody).getString(KEY_BODY);
                    }
                }

                if (!string.IsNullOrEmpty(bodyValue))
                {
                    if (msg.Destination.Equals(this.Topic_Clear))
                    {
                        atsMsg.Body = MsgHelper.Deserialize<ClearPo>(bodyValue, MsgSerializerType.JSON);
                    }
                }
                LogHelper.Info("topic:{0}, body:{1}", msg.Destination, bodyValue);

                if (((MessageRecord)msg.MessageBody).haseField(KEY_SEND_TIME) != 0)
                {
                    atsMsg.Header.SendTime = ((MessageRecord)msg.MessageBody).getString(KEY_SEND_TIME);
                }

                // Raised for every clear-topic message, even one with an empty body; the "as" cast
                // hands subscribers null when Body holds no ClearPo.
                if (msg.Destination.Equals(this.Topic_Clear))
                {
                    this.OnClear.Invoke(atsMsg.Body as ClearPo);
                }
            }
            return atsMsg;
        }


        /// <summary>
        /// Same request pattern as SearchBonds, but on the valuation topic and without logging;
        /// null means there was no reply or no body.
        /// </summary>
        public ValuationReplyPo Valuation(ValuationRequestPo request)
        {
            string content = MsgHelper.Serializer<ValuationRequestPo>(request);
            AtsMsg<ValuationReplyPo> msg = this.RequestMessage<ValuationReplyPo>(SvrId, topic_Valuation, content, "JSON");

            if (msg != null && msg.Body != null)
            {
                return msg.Body;
            }
            return null;
        }
        /// <summary>
        /// Queries the fund objectives topic; logging and null handling are the same as in
        /// SearchBonds.
        /// </summary>
        public FunObjectSearchReplyPo SearchFunObjects(FunObjectSearchRequestPo request)
        {
            string content = MsgHelper.Serializer<FunObjectSearchRequestPo>(request);
            AtsMsg<FunObjectSearchReplyPo> msg = this.RequestMessage<FunObjectSearchReplyPo>(SvrId, topic_FundObjectives, content, "JSON");

            if (msg != null && msg.Body != null)
            {
                LogHelper.Info(string.Format("Result:{4},{0},{1},总数：{2}，当前拉取：{3}", SvrId, topic_FundObjectives, msg.Body.Total, msg.Body.datas.Count, msg.Header.Code));
                return msg.Body;
            }
            return null;
        }
    }
}
