/*
 * Broker search reply: base reply fields, a page of broker records and TotalSize.
 */
using System.Collections.Generic;
using RALMETEC.Broker.Plugin.Model;

namespace RALMETEC.Data.Plugin.Model.CRM
{
    public class BrokerSearchReplyPo : BaseReplyPo
    {
        public List<BrokerInfoPo> Datas;
        public int TotalSize;
    }
}
