/*
 * Defines a contact record and the reply that wraps a page of them. CrmContact carries identity,
 * institution, department, position, personal and list-style contact details as plain strings;
 * CrmContactReply adds a totalSize count and the Datas list to the inherited reply fields.
 */
using System.Collections.Generic;
using RALMETEC.Broker.Plugin.Model;


namespace RALMETEC.Data.Plugin.Model.CRM
{
    public class CrmContact
    {
        public string crmid;

        public string id;

        public string companyid;

        public string namecn;

        public string pinyin;

        public string pinyinfull;

        public string nameen;

        public string instid;

        public string instcode;

        public string instname;

        public string insttypevalue;

        public string instcityvalue;

        public string ctctdept;

        public string ctctdeptvalue;

        public string ctctposition;

        public string ctctpositionvalue;

        public string ctctcode;

        public string biztype;

        public string biztypevalue;

        public string gender;

        public string birthday;

        public string university;

        public string commaddress;

        public string homeaddress;

        public string hobby;

        /// <summary>
        /// List-style values such as maillist, mobilelist and tags are single strings, so any
        /// splitting is left to the code that reads them.
        /// </summary>
        public string maillist;

        public string mobilelist;

        public string telephonelist;

        public string faxlist;

        public string qqlist;

        public string tags;

        public string createtime;

        public string updatetime;

        public string updateaccount;

        public string contact_qb_id;

        public string inst_qb_id;

        public string is_vip;

        public string isonboard;

        public string managers;

        public string agentManagers;

        public string ralmetec_createtime;

        public string ralmetec_updatetime;

        /// <summary>
        /// QqList is a property beside the qqlist field; the names differ only in case and are
        /// separate members.
        /// </summary>
        public string QqList { get; set; }
        /// <summary>
        /// idbkey starts as an empty string rather than null, unlike every other string member
        /// here, so readers see "" until it is assigned.
        /// </summary>
        public string idbkey = "";
    }

    public class CrmContactReply : BaseReplyPo
    {
        public int totalSize;

        public List<CrmContact> Datas { get; set; }
    }
}
