/*
 * Grid row pairing a trader and an institution by their keys and display names, all as text.
 */
namespace RALMETEC.Data.Plugin.Model.CRM
{
    public class DataGridDataPo
    {
        public string InstIdbKey { get; set; }

        public string IdbKey { get; set; }

        public string InstTraderName { get; set; }

        public string TraderName { get; set; }

        public string InstName { get; set; }
    }
}
