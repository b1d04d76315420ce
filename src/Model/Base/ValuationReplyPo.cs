/*
 * Valuation reply: base reply fields plus a list of valuation rows.
 */
using System.Collections.Generic;
using RALMETEC.Broker.Plugin.Model;

namespace RALMETEC.Data.Plugin.Model.Base
{
    public class ValuationReplyPo : BaseReplyPo
    {
        public List<ValuationInfo> Datas;
    }
}
