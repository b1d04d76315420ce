/*
 * Bond valuation row: text identifiers, market, status and dates, plus decimal price, yield and
 * risk measures.
 */
namespace RALMETEC.Data.Plugin.Model.Base
{
    public class ValuationInfo
    {
        public string BondCode;

        public string BondID;

        public string Bondkeylistedmarket;

        public string ListedMarket;

        public string Id;

        /// <summary>
        /// Decimal fields default to 0, so an unset measure cannot be told from a real zero.
        /// </summary>
        public decimal ValConvexity;

        public decimal ValModifiedDuration;

        public string ModifyTime;

        public string Status;

        public string Valuationdate;

        public decimal Valuationnetprice;

        public decimal Valuationyield;

        public decimal ValBasisPointValue;
    }
}
