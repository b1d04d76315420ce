/*
 * Grid row showing a bond's ID, short name and remaining time as text.
 */
namespace RALMETEC.Data.Plugin.Model.CRM
{
    public class BondGridDataPo
    {
        public string BondID { get; set; }

        public string ShortName { get; set; }

        public string RemaingingTime { get; set; }
    }
}
