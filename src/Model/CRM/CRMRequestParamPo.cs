/*
 * Paged request filtered by update time; the page fields are decimal, not int.
 */
namespace RALMETEC.Data.Plugin.Model.CRM
{
    public class CRMRequestParamPo
    {
        public decimal PageIndex;

        public decimal PageSize;

        public string UpdateTime;
    }
}
