/*
 * Flat record of one broker account: identifiers, name, role, pinyin, term ids and several create
 * and update times, all held as strings with no parsing or checks.
 */
namespace RALMETEC.Data.Plugin.Model.CRM
{
    public class BrokerInfoPo
    {
        public string Account;
        public string AccountId;
        public string AccountName;
        public string CreateTime;
        public string Crm_id;
        public string Idb_key;
        public string RalmetecCreatetime;
        public string RalmetecUpdatetime;
        public string RoleCode;
        public string SerialNumber;
        public string UpdateTime;
        public string PinYin;
        public string Term_ids;
    }
}
