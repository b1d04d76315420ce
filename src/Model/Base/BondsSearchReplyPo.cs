/*
 * Paged bond-search reply: base reply fields, one page of bond records and a total count.
 */
using System.Collections.Generic;
using RALMETEC.Broker.Plugin.Model;
using RALMETEC.Common.Model.Base;

namespace RALMETEC.Data.Plugin.Model.Base
{
	public class BondsSearchReplyPo : BaseReplyPo
	{
		public List<BondsInfoPo> datas;
		public int Total;
       
	}
}
