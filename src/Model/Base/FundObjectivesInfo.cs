/*
 * Fund-objective record tied to a bond by ID and key; dates, delete flag and category fields all
 * stay unparsed strings for callers to convert.
 */
namespace RALMETEC.Data.Plugin.Model.Base
{
    public class FundObjectivesInfo
    {
        public string ID { get; set; }

        public string Bond_ID { get; set; }

        public string Bond_Key { get; set; }

        public string modify_date { get; set; }

        public string create_date { get; set; }

        public string Delflag { get; set; }

        public string MaturityDate { get; set; }

        public string Fund_Objectives_Category { get; set; }

        public string Category_flag { get; set; }
    }
}
