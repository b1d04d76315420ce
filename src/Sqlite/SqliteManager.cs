/*
 * Caches five record sets (bonds, brokers, CRM contacts, CRM institutions and fund objectives) in
 * local SQLite tables behind one eagerly created singleton that holds one open connection; its
 * constructor creates any missing table. Each set follows one pattern: Delete empties its table,
 * Insert writes a list in one transaction with REPLACE so rows with the same unique key are
 * overwritten, GetAll maps rows back to model objects by column ordinal, and a max-date method
 * reports the newest modification stamp, asking DataHandler.Instance first and the table only when
 * that has nothing. Every public method that touches the database catches and logs its own
 * exceptions.
 */
using RALMETEC.Common.Model.Base;
using RALMETEC.Data.Plugin.Handler;
using RALMETEC.Data.Plugin.Model.Base;
using RALMETEC.Data.Plugin.Model.CRM;
using RALMETEC.Data.Plugin.Utils;
using RALMETEC.Frame.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace RALMETEC.Data.Plugin.Sqlite
{
    public class SqliteManager
    {
        #region 债券-表结构和SQL数据
        /// <summary>
        /// Two uniqueness rules apply here: BondID is UNIQUE and the pair (BondKey, ListMarket) is
        /// the primary key. Declared types such as varchar2(32) or decimal(100) only choose SQLite
        /// affinity (TEXT or NUMERIC), and lengths are not enforced. Because of IF NOT EXISTS, a
        /// database file that already has this table keeps its old columns, so a column added to
        /// this text also needs an ALTER TABLE for existing files before the statements below can
        /// name it.
        /// </summary>
        private const string CreateBondsInfo = "create table if not exists BondInfo(BondID varchar2(32) UNIQUE, BondKey varchar2(25), BondListInfoModifyDate varchar2(60),BondModifyDate varchar2(60),Delflag char(1),MaturityDate varchar2(60),RemaingingTime varchar2(60),ShortName varchar2(60),ListMarket varchar2(10),pinYin varchar2(512),pinYinFull varchar(1024), goodstype varchar2(32), BondSubtype varchar2(100), OptionDate decimal(100), OptionType varchar2(100), Issue_Amount decimal(16,4),Issuer_Rating_Current varchar2(10),Bond_Type varchar2(3),Issuer_Code varchar2(10),Ent_Cor varchar2(10),FRN_Index_ID varchar2(16), Mkt_type TEXT, Coupon_Rate_Current NUMERIC,PRIMARY KEY(BondKey,ListMarket) )";
        public const string UpdateData = "REPLACE INTO BondInfo (BondID,BondKey,BondListInfoModifyDate,BondModifyDate,Delflag,MaturityDate,RemaingingTime,ShortName,ListMarket,pinYin,pinYinFull,goodstype, BondSubtype, OptionDate, OptionType,Issue_Amount,Issuer_Rating_Current,Bond_Type,Issuer_Code,Ent_Cor,FRN_Index_ID,Mkt_type,Coupon_Rate_Current)VALUES(@id,@key,@blmd,@bmd,@df,@md,@rt,@sn,@lm,@py,@pyf,@gt,@bs,@od, @ot,@isam,@src,@bt,@ic,@ec,@FRNIndexID,@Mkt_type,@Coupon_Rate_Current)";
        /// <summary>
        /// Returns at most 20 rows, because limit 0,20 means offset 0 and count 20. It returns only
        /// rows with Delflag '0' and a stored RemaingingTime other than '0'. The column order fixes
        /// the ordinals read in MatchBonds. SQLite LIKE ignores ASCII case, so a pattern '%ab%'
        /// also matches 'AB'.
        /// </summary>
        public const string MatchBondsSql = "SELECT BondID,BondKey,BondListInfoModifyDate,BondModifyDate,Delflag,MaturityDate,RemaingingTime,ShortName,ListMarket,pinYin,pinYinFull,goodstype, BondSubtype, OptionDate, OptionType,Issue_Amount,Issuer_Rating_Current ,Bond_Type,Issuer_Code,Ent_Cor,FRN_Index_ID,Mkt_type,Coupon_Rate_Current FROM BondInfo where Delflag='0' and RemaingingTime <>'0' and BondID like @Match limit 0,20";
        /// <summary>
        /// max() over TEXT compares strings, so the result is the newest stamp only while all
        /// stored stamps share one format whose text order matches time order. On an empty table
        /// the query still yields one row, holding two NULLs.
        /// </summary>
        public const string GetMaxDateSql = "SELECT max(BondListInfoModifyDate) blmd, max(BondModifyDate) bmd  FROM BondInfo";
        /// <summary>
        /// Uses the same filter and column order as MatchBondsSql, without the pattern or the row
        /// limit. Both GetAllBonds and GetAllBonds2 run it.
        /// </summary>
        public const string GetAllBondsSql = "SELECT BondID,BondKey,BondListInfoModifyDate,BondModifyDate,Delflag,MaturityDate,RemaingingTime,ShortName,ListMarket,pinYin,pinYinFull,goodstype, BondSubtype, OptionDate, OptionType,Issue_Amount ,Issuer_Rating_Current,Bond_Type,Issuer_Code,Ent_Cor,FRN_Index_ID,Mkt_type,Coupon_Rate_Current FROM BondInfo where Delflag='0' and RemaingingTime <>'0'";
        public const string DeleteBondSql = "DELETE FROM BondInfo";

        #endregion

        #region Broker表数据
        /// <summary>
        /// Idb_key is the only UNIQUE column, so REPLACE in InsertBroker overwrites by that key
        /// alone. SQLite lets several NULL values coexist in a UNIQUE column, so items with a null
        /// Idb_key are added as new rows instead of replacing anything.
        /// </summary>
        private const string CreateBrokerInfo = "create table if not exists BrokerInfo(Idb_key varchar2(45) UNIQUE, AccountId varchar2(32), Account varchar2(25), AccountName varchar2(60),UpdateTime varchar2(60),PinYin varchar2(512), Term_ids varchar2(512),SerialNumber varchar2(64) )";
        public const string BrokerUpdateData = "REPLACE INTO BrokerInfo (Idb_key, AccountId,Account,AccountName,UpdateTime, PinYin, Term_ids,SerialNumber )VALUES(@Idb_key, @AccountId,@Account,@AccountName,@UpdateTime, @PinYin, @Term_ids,@SerialNumber)";
        /// <summary>
        /// The result is aliased updateTime, but GetBrokerMaxDate reads it by ordinal 0, so the
        /// alias does not affect the result.
        /// </summary>
        public const string GetBrokerMaxDateSql = "SELECT max(UpdateTime) updateTime FROM BrokerInfo";
        /// <summary>
        /// The column order here must match the ordinals 0 to 7 that GetAllBroker reads.
        /// </summary>
        public const string GetAllBrokerSql = "SELECT Idb_key, AccountId,Account,AccountName,UpdateTime, PinYin, Term_ids,SerialNumber  FROM BrokerInfo";
        public const string DeleteBrokerSql = "DELETE FROM BrokerInfo";
        #endregion

        #region 联系人
        /// <summary>
        /// idbkey is the only UNIQUE column, so it alone decides which contact a REPLACE
        /// overwrites. QQNumbers is declared TEXT and is filled from the model's QqList.
        /// </summary>
        private const string CreateContacts = "create table if not exists CrmContact(instcode varchar2(60), idbkey varchar2(32) UNIQUE,crmid varchar2(45),id varchar2(45),namecn varchar2(64),instid varchar2(32),instname varchar2(64),insttypevalue varchar2(32),createtime varchar2(45),updatetime varchar2(45), pinyin varchar2(512), pinyinfull varchar2(512), biztype varchar2(512), contactqbid varchar2(512), isntqbid varchar2(512), managers varchar2(2000), QQNumbers TEXT )";

        public const string UpdateContactData = "REPLACE INTO CrmContact (instcode,idbkey,crmid,id,namecn,instid,instname,insttypevalue,createtime,updatetime,pinyin, pinyinfull, biztype, contactqbid, isntqbid,managers,QQNumbers) VALUES(@instcode,@idbkey,@crmid,@id,@namecn,@instid,@instname,@insttypevalue,@createtime,@updatetime,@pinyin,@pinyinfull,@biztype,@contactqbid,@isntqbid,@managers,@QQNumbers)";
        public const string GetContactMaxDateSql = "SELECT max(updatetime) bmd  FROM CrmContact";
        public const string GetAllContactsSql = "SELECT instcode,idbkey,crmid,id,namecn,instid,instname,insttypevalue,createtime,updatetime, pinyin, pinyinfull, biztype, contactqbid, isntqbid ,managers,QQNumbers FROM CrmContact";
        public const string DeleteContactSql = "DELETE FROM CrmContact";
        #endregion

        #region 机构数据
        /// <summary>
        /// idbkey is the only UNIQUE column, so InsertInst overwrites institutions by that key. The
        /// pinyin and short-name list columns are plain TEXT-affinity strings.
        /// </summary>
        private const string CreateInsts = "create table if not exists CrmInst(idbkey varchar2(45) UNIQUE, crmid varchar2(45), id varchar2(45),shortnamecn varchar2(45),shortnameen varchar2(45),instcode varchar2(45),cityvalue varchar2(45),insttypevalue varchar2(45),createtime varchar2(45),updatetime varchar2(45),issuer_code varchar2(45),citycode varchar2(45),companyid varchar2(45),pinyin varchar2(1000),pinyinfull varchar(1000), taglist varchar2(512), bncshortnamelist varchar2(512), bcoshortnamelist varchar2(200), ncdshortnamelist varchar2(200), irsshortnamelist varchar2(200), billshortnamelist varchar2(200))";
        public const string UpdateInstData = "REPLACE INTO CrmInst (idbkey,crmid,id,shortnamecn,shortnameen,instcode,cityvalue,insttypevalue,createtime,updatetime,issuer_code,citycode,companyid,pinyin,pinyinfull,taglist,bncshortnamelist, bcoshortnamelist, ncdshortnamelist, irsshortnamelist,billshortnamelist) VALUES(@idbkey,@crmid,@id,@shortnamecn,@shortnameen,@instcode,@cityvalue,@insttypevalue,@createtime,@updatetime,@issuer_code,@citycode,@companyid,@pinyin,@pinyinfull,@taglist,@bncshortnamelist,@bcoshortnamelist,@ncdshortnamelist,@irsshortnamelist,@billshortnamelist)";
        public const string GetInstMaxDateSql = "SELECT max(updatetime) bmd  FROM CrmInst";
        public const string GetAllInstsSql = "SELECT idbkey,crmid,id,shortnamecn,shortnameen,instcode,cityvalue,insttypevalue,createtime,updatetime,issuer_code,citycode,companyid,pinyin,pinyinfull,taglist,bncshortnamelist,bcoshortnamelist,ncdshortnamelist, irsshortnamelist,billshortnamelist FROM CrmInst";
        public const string DeleteCrmInstSql = "DELETE FROM CrmInst";
        #endregion

        #region 基金投资目标表
        /// <summary>
        /// Bond_Key is UNIQUE, so each bond key keeps one objectives row, and a later REPLACE for
        /// the same key overwrites it.
        /// </summary>
        private const string CreateFundObjectives = "create table if not exists FundObjectives(Bond_Key varchar2(32) UNIQUE, Bond_ID varchar2(32), id varchar2(32),modify_date varchar2(60),create_date varchar2(45),Fund_Objectives_Category varchar2(16),Category_flag varchar2(32))";
        public const string UpdateFundObjectives = "REPLACE INTO FundObjectives (Bond_Key,Bond_ID,id,modify_date,create_date,Fund_Objectives_Category,Category_flag) VALUES(@Bond_Key,@Bond_ID,@id,@modify_date,@create_date,@Fund_Objectives_Category,@Category_flag)";
        /// <summary>
        /// The result has no alias, so GetFundObjectivesMaxDate reads it by ordinal 0.
        /// </summary>
        public const string GetFundObjectivesMaxDateSql = "SELECT max(modify_date)   FROM FundObjectives";
        public const string GetAllFundObjectivesSql = "SELECT  Bond_Key,Bond_ID,id,modify_date,create_date,Fund_Objectives_Category,Category_flag FROM FundObjectives";
        public const string DeleteFundObjectivesSql = "DELETE FROM FundObjectives";

        #endregion
        /// <summary>
        /// This is the one connection every method uses. It is opened in the constructor and no
        /// method here closes it. It stays null if SqliteVersionManager.GetConn throws. In that
        /// case Insert returns early, and the other methods fail inside their try blocks once they
        /// reach the connection and log the error.
        /// </summary>
        private SQLiteConnection conn;
        /// <summary>
        /// Initialized once, when the type is first used. The constructor catches every exception,
        /// so Instance is never null, even when the database could not be opened.
        /// </summary>
        private static SqliteManager instance = new SqliteManager();
        public static SqliteManager Instance
        {
            get
            {
                return instance;
            }
        }
        /// <summary>
        /// Private, so Instance is the only way to get an object. Open must run before the CREATE
        /// statements. Each CREATE goes through ExecuteNonQuery, which logs and swallows its own
        /// error, so a failing table does not stop the remaining ones from being created.
        /// </summary>
        private SqliteManager()
        {
            try
            {
                conn = SqliteVersionManager.GetConn();
                conn.Open();
                ExecuteNonQuery(CreateBondsInfo);
                ExecuteNonQuery(CreateBrokerInfo);
                ExecuteNonQuery(CreateInsts);
                ExecuteNonQuery(CreateContacts);
                ExecuteNonQuery(CreateFundObjectives);
            }
            catch (Exception ex)
            {
                // Reached when getting or opening the connection fails. Later calls then meet a
                // missing or closed connection and log their own errors.
                LogHelper.Error(ex);
            }
        }
        #region 联系人信息
        /// <summary>
        /// Clears every contact row. It is meant for a full reload before InsertContact. Errors are
        /// logged, not thrown.
        /// </summary>
        public void DeleteContact()
        {
            try
            {
                // Commit runs only if the DELETE returned normally. An exception leaves the using
                // block without Commit, and disposing an uncommitted transaction rolls it back.
                using (var transaction = conn.BeginTransaction())
                {
                    SQLiteCommand cmd = new SQLiteCommand(DeleteContactSql, conn);
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("DeleteContact exception," + ex.Message);
            }
        }
        /// <summary>
        /// Returns an object that carries only updatetime. It uses the table from
        /// DataHandler.Instance.GetAllContactData when that has rows, and reads max(updatetime)
        /// from CrmContact only when that table is null or empty. On the SQL branch an empty table
        /// still yields one row, so there the result is null only if the query throws.
        /// </summary>
        public CrmContact GetContactMaxDate()
        {
            CrmContact up = null;
            try
            {
                DataTable dt = DataHandler.Instance.GetAllContactData();
                if (dt != null && dt.Rows.Count > 0)
                {
                    up = new CrmContact();
                    // This DataTable expression selects the rows whose updatetime equals the
                    // column maximum. For example, held values 'a', 'c', 'b' select the 'c' row.
                    // Ties return several rows and the first is used. If nothing matches, the
                    // object keeps a null updatetime.
                    DataRow[] dtrow = dt.Select(" updatetime = max(updatetime) ");
                    if (dtrow != null && dtrow.Length > 0)
                    {
                        up.updatetime = dtrow[0]["updatetime"].ToString();
                    }
                }
                else
                {
                    // Reached only when DataHandler holds no contact rows, so the table's own
                    // maximum is used instead.
                    SQLiteCommand cmd = new SQLiteCommand(GetContactMaxDateSql, conn);
                    using SQLiteDataReader reader = cmd.ExecuteReader();
                    // max() always produces exactly one row, so this loop body runs once. A NULL
                    // maximum becomes a null updatetime through GetString.
                    while (reader.HasRows && reader.Read())
                    {
                        up = new CrmContact();
                        up.updatetime = GetString(reader, 0);
                    }
                }

            }
            catch (Exception ex)
            {
                LogHelper.Warn("can't get ContactMaxDate," + ex.Message);
            }
            return up;
        }

        /// <summary>
        /// Writes the whole list in one transaction, with each item a REPLACE keyed by idbkey.
        /// Commit runs only after every row succeeded, so an error in any row leaves the table as
        /// it was and is logged as an error. A null list throws inside the try and is logged. An
        /// empty list commits nothing. When two items share an idbkey, the later one wins.
        /// </summary>
        public void InsertContact(List<CrmContact> list)
        {
            try
            {
                using (var transaction = conn.BeginTransaction())
                {
                    foreach (var po in list)
                    {
                        // A new command is built for each item and bound to the open transaction,
                        // so its write belongs to the single commit.
                        SQLiteCommand cmd = new SQLiteCommand(UpdateContactData, conn, transaction);
                        cmd.Parameters.AddRange(new[] {
                            new SQLiteParameter("@instcode",po.instcode),
                            new SQLiteParameter("@idbkey" ,po.idbkey),
                            new SQLiteParameter("@crmid" ,po.crmid),
                            new SQLiteParameter("@id" ,po.id),
                            new SQLiteParameter("@namecn" ,po.namecn),
                            new SQLiteParameter("@instid" ,po.instid),
                            new SQLiteParameter("@instname" , po.instname),
                            new SQLiteParameter("@insttypevalue", po.insttypevalue),
                            new SQLiteParameter("@createtime", po.createtime),
                            new SQLiteParameter("@updatetime", po.updatetime),
                            new SQLiteParameter("@pinyin", po.pinyin),
                            new SQLiteParameter("@pinyinfull", po.pinyinfull),
                            new SQLiteParameter("@biztype", po.biztype),
                            new SQLiteParameter("@contactqbid", po.contact_qb_id),
                            new SQLiteParameter("@isntqbid", po.inst_qb_id),
                            new SQLiteParameter("@managers", po.managers),
                            new SQLiteParameter("@QQNumbers", po.QqList)
                        });
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Maps each row by ordinal, so the order of the assignments must follow GetAllContactsSql.
        /// SQL NULL becomes null through GetString. On error the method returns the rows read so
        /// far, or an empty list, never null.
        /// </summary>
        public List<CrmContact> GetAllContacts()
        {
            List<CrmContact> list = new List<CrmContact>();
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(GetAllContactsSql, conn);
                using SQLiteDataReader reader = cmd.ExecuteReader();
                // When HasRows is false the loop ends before any Read. Otherwise Read advances row
                // by row until the result is exhausted.
                while (reader.HasRows && reader.Read())
                {
                    CrmContact po = new CrmContact();
                    po.instcode = GetString(reader, 0);
                    po.idbkey = GetString(reader, 1);
                    po.crmid = GetString(reader, 2);
                    po.id = GetString(reader, 3);
                    po.namecn = GetString(reader, 4);
                    po.instid = GetString(reader, 5);
                    po.instname = GetString(reader, 6);
                    po.insttypevalue = GetString(reader, 7);
                    po.createtime = GetString(reader, 8);
                    po.updatetime = GetString(reader, 9);
                    po.pinyin = GetString(reader, 10);
                    po.pinyinfull = GetString(reader, 11);
                    po.biztype = GetString(reader, 12);
                    po.contact_qb_id = GetString(reader, 13);
                    po.inst_qb_id = GetString(reader, 14);
                    po.managers = GetString(reader, 15);
                    po.QqList = GetString(reader, 16);

                    list.Add(po);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
            return list;
        }
        #endregion

        #region 机构信息
        /// <summary>
        /// Empties CrmInst the same way DeleteContact empties CrmContact. Failures are logged as
        /// warnings with the exception message only.
        /// </summary>
        public void DeleteInst()
        {
            try
            {
                using (var transaction = conn.BeginTransaction())
                {
                    SQLiteCommand cmd = new SQLiteCommand(DeleteCrmInstSql, conn);
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("DeleteInst exception," + ex.Message);
            }
        }
        /// <summary>
        /// Same lookup order as GetContactMaxDate: the in-memory institution data first, then
        /// max(updatetime) from the table. It returns null only on failure.
        /// </summary>
        public CrmInst GetInstMaxDate()
        {
            CrmInst up = null;
            try
            {
                DataTable dt = DataHandler.Instance.GetAllInstData();
                if (dt != null && dt.Rows.Count > 0)
                {
                    up = new CrmInst();
                    // Uses the same max expression as for contacts. When several institutions
                    // share the newest updatetime, the first match supplies the value.
                    DataRow[] dtrow = dt.Select("updatetime = max(updatetime) ");
                    if (dtrow != null && dtrow.Length > 0)
                    {
                        up.updatetime = dtrow[0]["updatetime"].ToString();
                    }
                }
                else
                {
                    SQLiteCommand cmd = new SQLiteCommand(GetInstMaxDateSql, conn);
                    using SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.HasRows && reader.Read())
                    {
                        up = new CrmInst();
                        up.updatetime = GetString(reader, 0);
                    }
                }

            }
            catch (Exception ex)
            {
                LogHelper.Warn("can't get InstMaxDate," + ex.Message);
            }
            return up;
        }

        /// <summary>
        /// Writes one REPLACE per institution, keyed by idbkey, inside one transaction. Rollback on
        /// failure, error logging and the handling of null or empty lists are the same as in
        /// InsertContact.
        /// </summary>
        public void InsertInst(List<CrmInst> list)
        {
            try
            {
                using (var transaction = conn.BeginTransaction())
                {
                    foreach (var po in list)
                    {
                        SQLiteCommand cmd = new SQLiteCommand(UpdateInstData, conn, transaction);
                        cmd.Parameters.AddRange(new[] {
                            new SQLiteParameter("@idbkey",po.idbkey),
                            new SQLiteParameter("@crmid" ,po.crmid),
                            new SQLiteParameter("@id" ,po.id),
                            new SQLiteParameter("@shortnamecn" ,po.shortnamecn),
                            new SQLiteParameter("@shortnameen" ,po.shortnameen),
                            new SQLiteParameter("@instcode" ,po.instcode),
                            new SQLiteParameter("@cityvalue" , po.cityvalue),
                            new SQLiteParameter("@insttypevalue", po.insttypevalue),
                            new SQLiteParameter("@createtime", po.createtime),
                            new SQLiteParameter("@updatetime", po.updatetime),
                            new SQLiteParameter("@issuer_code", po.issuer_code),
                            new SQLiteParameter("@citycode", po.citycode),
                            new SQLiteParameter("@companyid", po.companyid),
                            new SQLiteParameter("@pinyin", po.pinyin),
                            new SQLiteParameter("@pinyinfull", po.pinyinfull),
                            new SQLiteParameter("@taglist", po.taglist),
                            new SQLiteParameter("@bncshortnamelist", po.bncshortnamelist),
                            new SQLiteParameter("@bcoshortnamelist", po.bcoshortnamelist),
                            new SQLiteParameter("@ncdshortnamelist", po.ncdshortnamelist),
                            new SQLiteParameter("@irsshortnamelist", po.irsshortnamelist),
                            new SQLiteParameter("@billshortnamelist", po.billshortnamelist)
                        });
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Ordinals 0 to 20 follow GetAllInstsSql exactly. A new column has to be added both to
        /// that SELECT and here, at the same position. On error the method returns the rows read so
        /// far.
        /// </summary>
        public List<CrmInst> GetAllInsts()
        {
            List<CrmInst> list = new List<CrmInst>();
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(GetAllInstsSql, conn);
                using SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.HasRows && reader.Read())
                {
                    CrmInst po = new CrmInst();
                    po.idbkey = GetString(reader, 0);
                    po.crmid = GetString(reader, 1);
                    po.id = GetString(reader, 2);
                    po.shortnamecn = GetString(reader, 3);
                    po.shortnameen = GetString(reader, 4);
                    po.instcode = GetString(reader, 5);
                    po.cityvalue = GetString(reader, 6);
                    po.insttypevalue = GetString(reader, 7);
                    po.createtime = GetString(reader, 8);
                    po.updatetime = GetString(reader, 9);
                    po.issuer_code = GetString(reader, 10);
                    po.citycode = GetString(reader, 11);
                    po.companyid = GetString(reader, 12);
                    po.pinyin = GetString(reader, 13);
                    po.pinyinfull = GetString(reader, 14);
                    po.taglist = GetString(reader, 15);
                    po.bncshortnamelist = GetString(reader, 16);
                    po.bcoshortnamelist = GetString(reader, 17);
                    po.ncdshortnamelist = GetString(reader, 18);
                    po.irsshortnamelist = GetString(reader, 19);
                    po.billshortnamelist = GetString(reader, 20);

                    list.Add(po);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
            return list;
        }
        #endregion

        #region 经纪人
        /// <summary>
        /// Empties BrokerInfo in its own transaction. Any failure is logged as a warning and not
        /// thrown.
        /// </summary>
        public void DeleteBroker()
        {
            try
            {
                using (var transaction = conn.BeginTransaction())
                {
                    SQLiteCommand cmd = new SQLiteCommand(DeleteBrokerSql, conn);
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("DeleteBroker exception," + ex.Message);
            }
        }
        /// <summary>
        /// Reads every broker with no filter, mapping ordinals 0 to 7 in the order of
        /// GetAllBrokerSql. It returns an empty or partial list on error, never null.
        /// </summary>
        public List<BrokerInfoPo> GetAllBroker()
        {
            List<BrokerInfoPo> list = new List<BrokerInfoPo>();
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(GetAllBrokerSql, conn);
                using SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.HasRows && reader.Read())
                {
                    BrokerInfoPo po = new BrokerInfoPo();
                    po.Idb_key = GetString(reader, 0);
                    po.AccountId = GetString(reader, 1);
                    po.Account = GetString(reader, 2);
                    po.AccountName = GetString(reader, 3);
                    po.UpdateTime = GetString(reader, 4);
                    po.PinYin = GetString(reader, 5);
                    po.Term_ids = GetString(reader, 6);
                    po.SerialNumber = GetString(reader, 7);
                    list.Add(po);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
            return list;
        }

        /// <summary>
        /// Uses DataHandler.Instance.GetAllBrokerData when that has rows, otherwise max(UpdateTime)
        /// from BrokerInfo. Here the column is spelled UpdateTime, unlike updatetime in the CRM
        /// tables. Both the Select expression and the row indexer must use that spelling.
        /// </summary>
        public BrokerInfoPo GetBrokerMaxDate()
        {
            BrokerInfoPo up = null;
            try
            {
                DataTable dt = DataHandler.Instance.GetAllBrokerData();
                if (dt != null && dt.Rows.Count > 0)
                {
                    up = new BrokerInfoPo();
                    DataRow[] dtrow = dt.Select("UpdateTime = max(UpdateTime) ");
                    if (dtrow != null && dtrow.Length > 0)
                    {
                        up.UpdateTime = dtrow[0]["UpdateTime"].ToString();
                    }
                }
                else
                {
                    SQLiteCommand cmd = new SQLiteCommand(GetBrokerMaxDateSql, conn);
                    using SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.HasRows && reader.Read())
                    {
                        up = new BrokerInfoPo();
                        up.UpdateTime = GetString(reader, 0);
                    }
                }

            }
            catch (Exception ex)
            {
                LogHelper.Warn("can't get broker MaxDate," + ex.Message);
            }
            return up;
        }

        /// <summary>
        /// Writes one REPLACE per broker, keyed by Idb_key, with every command bound to a single
        /// transaction. Any failure skips Commit and is logged as an error.
        /// </summary>
        public void InsertBroker(List<BrokerInfoPo> list)
        {
            try
            {
                using (var transaction = conn.BeginTransaction())
                {
                    foreach (var po in list)
                    {
                        SQLiteCommand cmd = new SQLiteCommand(BrokerUpdateData, conn, transaction);
                        cmd.Parameters.AddRange(new[] {
                            new SQLiteParameter("@Idb_key",po.Idb_key),
                            new SQLiteParameter("@AccountId" ,po.AccountId),
                            new SQLiteParameter("@Account" ,po.Account),
                            new SQLiteParameter("@AccountName" ,po.AccountName),
                            new SQLiteParameter("@UpdateTime" , po.UpdateTime),
                            new SQLiteParameter("@PinYin", po.PinYin),
                            new SQLiteParameter("@Term_ids", po.Term_ids),
                            new SQLiteParameter("@SerialNumber", po.SerialNumber)
                        });
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }
        #endregion

        #region 债券信息
        /// <summary>
        /// Empties BondInfo in its own transaction. Failures are logged as warnings with the
        /// message only.
        /// </summary>
        public void DeleteBond()
        {
            try
            {
                using (var transaction = conn.BeginTransaction())
                {
                    SQLiteCommand cmd = new SQLiteCommand(DeleteBondSql, conn);
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("DeleteBond exception," + ex.Message);
            }
        }

        /// <summary>
        /// Writes bonds in one transaction. Unlike the other inserts, it returns without logging
        /// when conn is null. It also separates SQLite errors, logged as warnings with their
        /// message, from other errors, logged in full. The stored RemaingingTime is computed by
        /// RALMETECHelper.SetShowTenor at write time, and MatchBondsSql and GetAllBondsSql filter
        /// on that stored value.
        /// </summary>
        public void Insert(List<BondsInfoPo> list)
        {
            try
            {
                if (conn == null)
                    return;

                LogHelper.Info("Auto commit:" + conn.AutoCommit);

                using (var transaction = conn.BeginTransaction())
                {

                    foreach (var po in list)
                    {
                        SQLiteCommand cmd = new SQLiteCommand(UpdateData, conn);
                        // Three bindings do not follow the property names: @rt comes from
                        // SetShowTenor(po), not po.RemaingingTime; @lm comes from ListedMarket;
                        // and @src comes from IssuerRatingCurrent.
                        cmd.Parameters.AddRange(new[] {
                            new SQLiteParameter("@id",po.BondID),
                            new SQLiteParameter("@key" ,po.BondKey),
                            new SQLiteParameter("@blmd" ,po.BondListInfoModifyDate),
                            new SQLiteParameter("@bmd" ,po.BondModifyDate),
                            new SQLiteParameter("@df" ,po.Delflag),
                            new SQLiteParameter("@md" ,po.MaturityDate),
                            new SQLiteParameter("@rt",RALMETECHelper.SetShowTenor(po)) ,
                            new SQLiteParameter("@sn", po.ShortName),
                            new SQLiteParameter("@lm", po.ListedMarket),
                            new SQLiteParameter("@py", po.pinYin),
                            new SQLiteParameter("@pyf", po.pinYinFull),
                            new SQLiteParameter("@gt", po.goodstype),
                            new SQLiteParameter("@bs", po.BondSubtype),
                            new SQLiteParameter("@od", po.OptionDate),
                            new SQLiteParameter("@ot", po.OptionType),
                            new SQLiteParameter("@isam", po.IssueAmount),
                            new SQLiteParameter("@src", po.IssuerRatingCurrent),
                            new SQLiteParameter("@bt", po.BondType),
                            new SQLiteParameter("@ic", po.IssuerCode),
                            new SQLiteParameter("@ec", po.EntCor),
                            new SQLiteParameter("@FRNIndexID", po.FRNIndexID),
                            new SQLiteParameter("@Mkt_type", po.Mkt_type),
                            new SQLiteParameter("@Coupon_Rate_Current", po.Coupon_Rate_Current)
                        });
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            catch (SQLiteException sqLiteException)
            {
                LogHelper.Warn(sqLiteException.Message);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Performs a substring search on BondID. The input is wrapped in %, so '19' becomes '%19%'
        /// and matches any BondID containing 19. A null input gives '%%', which matches every
        /// non-null BondID. Percent signs or underscores in the input act as wildcards. Only
        /// undeleted rows whose stored RemaingingTime is not '0' come back, at most 20, in no
        /// guaranteed order because the SQL has no ORDER BY.
        /// </summary>
        public List<BondsInfoPo> MatchBonds(string match)
        {
            List<BondsInfoPo> list = new List<BondsInfoPo>();
            try
            {
                match = string.Format("%{0}%", match);
                SQLiteCommand cmd = new SQLiteCommand(MatchBondsSql, conn);
                // The pattern is bound as a parameter, so quotes in the input cannot change the
                // SQL text.
                cmd.Parameters.Add(new SQLiteParameter("@Match", match));
                using SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.HasRows && reader.Read())
                {
                    BondsInfoPo po = new BondsInfoPo();
                    po.BondID = GetString(reader, 0);
                    po.BondKey = GetString(reader, 1);
                    po.BondListInfoModifyDate = GetString(reader, 2);
                    po.BondModifyDate = GetString(reader, 3);
                    po.Delflag = GetString(reader, 4);
                    po.MaturityDate = GetString(reader, 5);
                    po.ShortName = GetString(reader, 7);
                    po.ListedMarket = GetString(reader, 8);
                    po.pinYin = GetString(reader, 9);
                    po.pinYinFull = GetString(reader, 10);
                    po.goodstype = GetString(reader, 11);
                    po.BondSubtype = GetString(reader, 12);
                    // OptionDate is read as a nullable decimal, so a NULL stays null for
                    // SetShowTenor below.
                    po.OptionDate = GetDecimal(reader, 13);
                    po.OptionType = GetString(reader, 14);
                    // RemaingingTime is recomputed rather than read from ordinal 6, once MaturityDate,
                    // OptionDate and OptionType, which SetShowTenor reads, are set.
                    po.RemaingingTime = RALMETECHelper.SetShowTenor(po);
                    po.IssueAmount = GetDecimal(reader, 15);
                    po.IssuerRatingCurrent = GetString(reader, 16);
                    po.BondType = GetString(reader, 17);
                    po.IssuerCode = GetString(reader, 18);
                    po.EntCor = GetString(reader, 19);
                    po.FRNIndexID = GetString(reader, 20);
                    po.Mkt_type = GetString(reader, 21);
                    po.Coupon_Rate_Current = GetDecimal(reader, 22);
                    list.Add(po);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
            return list;
        }
        /// <summary>
        /// Uses the same mapping as MatchBonds, but over the whole filtered table with no row
        /// limit. On error it returns the rows read so far.
        /// </summary>
        public List<BondsInfoPo> GetAllBonds()
        {
            List<BondsInfoPo> list = new List<BondsInfoPo>();
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(GetAllBondsSql, conn);
                using SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.HasRows && reader.Read())
                {
                    BondsInfoPo po = new BondsInfoPo();
                    po.BondID = GetString(reader, 0);
                    po.BondKey = GetString(reader, 1);
                    po.BondListInfoModifyDate = GetString(reader, 2);
                    po.BondModifyDate = GetString(reader, 3);
                    po.Delflag = GetString(reader, 4);
                    po.MaturityDate = GetString(reader, 5);
                    po.ShortName = GetString(reader, 7);
                    po.ListedMarket = GetString(reader, 8);
                    po.pinYin = GetString(reader, 9);
                    po.pinYinFull = GetString(reader, 10);
                    po.goodstype = GetString(reader, 11);
                    po.BondSubtype = GetString(reader, 12);
                    po.OptionDate = GetDecimal(reader, 13);
                    po.OptionType = GetString(reader, 14);
                    // Recomputed here as in MatchBonds.
                    po.RemaingingTime = RALMETECHelper.SetShowTenor(po);
                    po.IssueAmount = GetDecimal(reader, 15);
                    po.IssuerRatingCurrent = GetString(reader, 16);
                    po.BondType = GetString(reader, 17);
                    po.IssuerCode = GetString(reader, 18);
                    po.EntCor = GetString(reader, 19);
                    po.FRNIndexID = GetString(reader, 20);
                    po.Mkt_type = GetString(reader, 21);
                    po.Coupon_Rate_Current = GetDecimal(reader, 22);
                    list.Add(po);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
            return list;
        }

        /// <summary>
        /// Returns the same rows as GetAllBonds as a DataTable, with column names taken from
        /// GetAllBondsSql. RemaingingTime here is the stored value, not a recomputed one.
        /// </summary>
        public DataTable GetAllBonds2()
        {
            DataSet dst = new DataSet();
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(GetAllBondsSql, conn);
                new SQLiteDataAdapter(cmd).Fill(dst);
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
            // When the query fails before Fill creates a table, an empty DataTable is returned so
            // callers never receive null.
            if (dst.Tables.Count <= 0)
            {
                return new DataTable();
            }
            return dst.Tables[0];
        }

        /// <summary>
        /// Returns both bond stamps. It uses DataHandler.Instance.BondsInfo when that object exists
        /// and both BondListInfoModifyDate and BondModifyDate hold non-blank text. If either is
        /// missing, it reads max() of each column from BondInfo, where an empty table gives an
        /// object with two null stamps. The two maxima are taken independently, so they may come
        /// from different rows.
        /// </summary>
        public BondsInfoPo GetMaxDate()
        {
            BondsInfoPo up = null;
            try
            {
                BondsInfoPo bi = DataHandler.Instance.BondsInfo;
                if (bi != null && !string.IsNullOrWhiteSpace(bi.BondListInfoModifyDate) && !string.IsNullOrWhiteSpace(bi.BondModifyDate))
                {
                    up = new BondsInfoPo();
                    up.BondListInfoModifyDate = bi.BondListInfoModifyDate;
                    up.BondModifyDate = bi.BondModifyDate;
                }
                else
                {
                    SQLiteCommand cmd = new SQLiteCommand(GetMaxDateSql, conn);
                    using SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.HasRows && reader.Read())
                    {
                        up = new BondsInfoPo();
                        up.BondListInfoModifyDate = GetString(reader, 0);
                        up.BondModifyDate = GetString(reader, 1);
                    }
                }

            }
            catch (Exception ex)
            {
                LogHelper.Warn("can't get MaxDate," + ex.Message);
            }
            return up;
        }

        /// <summary>
        /// Maps SQL NULL to null so nullable model fields stay empty. Any other value goes through
        /// the reader's own GetDecimal conversion.
        /// </summary>
        private decimal? GetDecimal(SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
                return null;
            return reader.GetDecimal(i);
        }

        /// <summary>
        /// Maps SQL NULL to null. Every string field mapped in this class is read through here.
        /// </summary>
        private string GetString(SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
                return null;
            return reader.GetString(i);
        }
        /// <summary>
        /// Runs a statement outside any explicit transaction and returns the affected row count. On
        /// failure it logs an error and returns -999, so a caller can tell failure from a count
        /// without catching. Within this class only the constructor calls it, for the CREATE
        /// statements.
        /// </summary>
        private int ExecuteNonQuery(string sql)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
            return -999;
        }

        public void Test()
        {
        }
        #endregion

        #region 基金投资目标信息
        /// <summary>
        /// Empties FundObjectives in its own transaction. Failures are logged as warnings.
        /// </summary>
        public void DeleteFundObjectives()
        {
            try
            {
                using (var transaction = conn.BeginTransaction())
                {
                    SQLiteCommand cmd = new SQLiteCommand(DeleteFundObjectivesSql, conn);
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("DeleteFundObjectivesSql exception," + ex.Message);
            }
        }

        /// <summary>
        /// Writes fund objectives in one transaction, keyed by Bond_Key. Like Insert, it logs
        /// SQLite errors as warnings and other errors in full. When two items share a Bond_Key, the
        /// later one overwrites the earlier one.
        /// </summary>
        public void InsertFundObjectives(List<FundObjectivesInfo> list)
        {
            try
            {
                LogHelper.Info("Auto commit:" + conn.AutoCommit);

                using (var transaction = conn.BeginTransaction())
                {
                    foreach (var po in list)
                    {
                        SQLiteCommand cmd = new SQLiteCommand(UpdateFundObjectives, conn);
                        cmd.Parameters.AddRange(new[] {
                            new SQLiteParameter("@Bond_Key",po.Bond_Key),
                            new SQLiteParameter("@Bond_ID",po.Bond_ID),
                            new SQLiteParameter("@id" ,po.ID),
                            new SQLiteParameter("@modify_date" ,po.modify_date),
                            new SQLiteParameter("@create_date" ,po.create_date),
                            new SQLiteParameter("@Fund_Objectives_Category" ,po.Fund_Objectives_Category),
                            new SQLiteParameter("@Category_flag" ,po.Category_flag)
                        });
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            catch (SQLiteException sqLiteException)
            {
                LogHelper.Warn(sqLiteException.Message);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }
        /// <summary>
        /// Reads every row with no filter, mapping ordinals 0 to 6 in the order of
        /// GetAllFundObjectivesSql. It returns an empty or partial list on error.
        /// </summary>
        public List<FundObjectivesInfo> GetAllBondFundObjectives()
        {
            List<FundObjectivesInfo> list = new List<FundObjectivesInfo>();
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(GetAllFundObjectivesSql, conn);
                using SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.HasRows && reader.Read())
                {
                    FundObjectivesInfo po = new FundObjectivesInfo();
                    po.Bond_Key = GetString(reader, 0);
                    po.Bond_ID = GetString(reader, 1);
                    po.ID = GetString(reader, 2);
                    po.modify_date = GetString(reader, 3);
                    po.create_date = GetString(reader, 4);

                    po.Fund_Objectives_Category = GetString(reader, 5);
                    po.Category_flag = GetString(reader, 6);
                    list.Add(po);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
            return list;
        }

        /// <summary>
        /// Takes the newest modify_date from DataHandler.Instance.GetAllFundObjectivesByCode when
        /// that dictionary holds entries, otherwise from max(modify_date) in FundObjectives. On the
        /// SQL branch an empty table yields an object with a null modify_date.
        /// </summary>
        public FundObjectivesInfo GetFundObjectivesMaxDate()
        {
            FundObjectivesInfo up = null;
            try
            {
                ConcurrentDictionary<string, FundObjectivesInfo> all = DataHandler.Instance.GetAllFundObjectivesByCode();
                if (all != null && all.Count > 0)
                {
                    up = new FundObjectivesInfo();
                    // LINQ Max over strings skips nulls and returns null when every modify_date is
                    // null. It uses the default string comparer, so stamps need a format whose
                    // text order matches time order. Example: the values 'b', null and 'a' give
                    // 'b'.
                    up.modify_date = all.Values.Select(x => x.modify_date).Max();
                }
                else
                {
                    SQLiteCommand cmd = new SQLiteCommand(GetFundObjectivesMaxDateSql, conn);
                    using SQLiteDataReader reader = cmd.ExecuteReader();
                    // The aggregate query yields one row, so this loop body runs once.
                    while (reader.HasRows && reader.Read())
                    {
                        up = new FundObjectivesInfo();
                        up.modify_date = GetString(reader, 0);
                    }
                }

            }
            catch (Exception ex)
            {
                LogHelper.Warn(" FundObjectivesInfo can't get MaxDate," + ex.Message);
            }
            return up;
        }
        #endregion
    }
}
