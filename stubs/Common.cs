// Stand-in for the client's Common library: the bond model, the clear notice, the load settings,
// the broadcast names and the bond fragment index. Not the real library.
using System.Collections.Generic;
using System.Linq;

namespace RALMETEC.Common.Model.Base
{
    /// <summary>
    /// One bond as the base-data service sends it; dates are yyyyMMdd strings, OptionDate a
    /// yyyyMMdd number.
    /// </summary>
    public class BondsInfoPo
    {
        public string BondID { get; set; }
        public string BondKey { get; set; }
        public string BondListInfoModifyDate { get; set; }
        public string BondModifyDate { get; set; }
        public string Delflag { get; set; }
        public string MaturityDate { get; set; }
        public string RemaingingTime { get; set; }
        public string ShortName { get; set; }
        public string ListedMarket { get; set; }
        public string pinYin { get; set; }
        public string pinYinFull { get; set; }
        public string goodstype { get; set; }
        public string BondSubtype { get; set; }
        public decimal? OptionDate { get; set; }
        public string OptionType { get; set; }
        public decimal? IssueAmount { get; set; }
        public string IssuerRatingCurrent { get; set; }
        public string BondType { get; set; }
        public string IssuerCode { get; set; }
        public string EntCor { get; set; }
        public string FRNIndexID { get; set; }
        public string Mkt_type { get; set; }
        public decimal? Coupon_Rate_Current { get; set; }
    }

    public class ClearPo
    {
        public string IsClear { get; set; }
    }
}

namespace RALMETEC.Common.Utils
{
    public static class LoadConfig
    {
        public static bool LoadBond { get; set; }
    }

    public static class Consts
    {
        /// <summary>
        /// Broadcast name of a clear notice.
        /// </summary>
        public const string Topic_Clear = "Topic_Clear";
    }
}

namespace RALMETEC.Common
{
    using RALMETEC.Common.Model.Base;

    /// <summary>
    /// Bond quick-search index shared by the plug-ins: fragment -> (BondID -> bond).
    /// </summary>
    public static class ConstIndex
    {
        public static readonly Dictionary<string, Dictionary<string, BondsInfoPo>> BondIndex = new Dictionary<string, Dictionary<string, BondsInfoPo>>();
        public static readonly Dictionary<string, Dictionary<string, BondsInfoPo>> BondIndexThree = new Dictionary<string, Dictionary<string, BondsInfoPo>>();

        public static void ClearBondIndex()
        {
            BondIndex.Clear();
            BondIndexThree.Clear();
        }

        public static void RemoveBondById(string bondId)
        {
            foreach (var index in new[] { BondIndex, BondIndexThree })
            {
                foreach (string fragment in index.Keys.ToList())
                {
                    if (index[fragment].Remove(bondId) && index[fragment].Count == 0)
                    {
                        index.Remove(fragment);
                    }
                }
            }
        }
    }
}
