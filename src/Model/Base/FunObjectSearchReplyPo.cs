/*
 * Reply holding one page of fund-objective records, a total, status text and an optional all-flag.
 */
using System.Collections.Generic;

namespace RALMETEC.Data.Plugin.Model.Base
{
    public class FunObjectSearchReplyPo
    {
        public List<FundObjectivesInfo> datas { get; set; }

        public int Total { get; set; }

        public string Code { get; set; }

        public string Msg { get; set; }

        public int? IsAll { get; set; }


        /// <summary>
        /// Needs a non-null Code, since Equals is called on it; only the exact text 0000 counts as
        /// success.
        /// </summary>
        public bool IsSuccess()
        {
            return Code.Equals("0000");
        }
    }
}
