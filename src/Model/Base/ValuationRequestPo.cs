/*
 * Valuation request that selects rows by a single bond code.
 */
namespace RALMETEC.Data.Plugin.Model.Base
{
    public class ValuationRequestPo
    {
        public string bondcode;
    }
}
