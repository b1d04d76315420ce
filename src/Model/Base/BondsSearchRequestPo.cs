/*
 * Bond-search request: page position, text date filters and bond subtypes.
 */
namespace RALMETEC.Data.Plugin.Model.Base
{
	public class BondsSearchRequestPo
	{
		public int PageNum;
		public int PageSize;
		public string BondModifyDate;
		public string BondListInfoModifyDate;
		public string[] BondSubtypes;
	}
}
