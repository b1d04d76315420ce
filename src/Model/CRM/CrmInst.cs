/*
 * Institution record and the reply wrapping a page of them. CrmInst holds names in several forms,
 * codes, type and location values, tags, short-name lists and timestamps as strings; CrmInstReply
 * adds totalSize and the Datas list to the inherited reply fields.
 */
using System.Collections.Generic;
using RALMETEC.Broker.Plugin.Model;

namespace RALMETEC.Data.Plugin.Model.CRM
{
    public class CrmInst
    {
        public string idbkey;
        public string crmid;
        public string id;
        public string shortnamecn;
        public string fullnamecn;
        public string shortnameen;
        public string instcode;
        public string cityvalue;
        public string insttypevalue;
        public string industrytypevalue;
        public string fundtypevalue;
        public string countryareavalue;
        public string managerdisplay;
        public string description;
        /// <summary>
        /// contactcount is the only integer here, so a value never assigned reads as 0.
        /// </summary>
        public int contactcount;
        public string createtime;
        public string updatetime;
        public string updateaccount;
        public string issuer_code;
        public string isvip;
        public string fullnameen;
        public string citycode;
        public string companyid;
        public string pinyin;
        public string pinyinfull;
        public string ralmetec_createtime;
        public string ralmetec_updatetime;
        public string taglist;
        public string bncshortnamelist;
        public string ncdshortnamelist;
        public string bcoshortnamelist;
        public string irsshortnamelist;

        /// <summary>
        /// billshortnamelist is the only auto-property in this class; the other short-name lists
        /// are public fields.
        /// </summary>
        public string billshortnamelist { get; set; }
    }


    public class CrmInstReply : BaseReplyPo
    {
        public int totalSize;

        public List<CrmInst> Datas { get; set; }
    }
}
