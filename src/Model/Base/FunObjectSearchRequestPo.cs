/*
 * Paged fund-objective request, filtered by a modify date held as text.
 */
namespace RALMETEC.Data.Plugin.Model.Base
{
    public class FunObjectSearchRequestPo
    {
        public int PageNum { get; set; }

        public int PageSize { get; set; }

        public string modifyDate { get; set; }
    }
}
