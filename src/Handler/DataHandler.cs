/*
 * Keeps local copies of bond, institution, contact, broker and fund-objective reference data in
 * memory and in a SQLite store, and answers search queries against them. Start loads brokers on
 * the calling thread. A pool thread then builds the institution and contact tables, runs UpdateDb,
 * and after that polls every ten minutes for incremental changes. For each data set, UpdateDb uses
 * a time kept in an INI file to choose between loading SQLite and a full server sync. Each data
 * set has a full Sync method, which clears memory and SQLite and pages through the whole server
 * list, and an incremental method, which sends the newest local modify time and falls back to the
 * full sync when the server or the 24-hour rule calls for it. Bonds live in three dictionaries
 * plus a substring search index in ConstIndex, fund objectives in a concurrent dictionary, and the
 * rest in DataTables whose rows are upserted by primary key under a lock on the row collection.
 */
using RALMETEC.Common;
using RALMETEC.Common.Model.Base;
using RALMETEC.Common.Utils;
using RALMETEC.Data.Plugin.Ceda.Base;
using RALMETEC.Data.Plugin.Ceda.CRM;
using RALMETEC.Data.Plugin.Model.Base;
using RALMETEC.Data.Plugin.Model.CRM;
using RALMETEC.Data.Plugin.Sqlite;
using RALMETEC.Data.Plugin.Utils;
using RALMETEC.Frame.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace RALMETEC.Data.Plugin.Handler
{
    public class DataHandler
    {
        /// <summary>
        /// Eager singleton created when the type initializes; with the constructor private,
        /// Instance is the only way to reach it.
        /// </summary>
        private static DataHandler instance = new DataHandler();
        /// <summary>
        /// Keeps the ten-minute polling loop in Start running while true.
        /// </summary>
        private bool IsStart = true;
        /// <summary>
        /// Shared guard for SearchBonds, SearchInsts and SearchBroker: while any one of them runs,
        /// a call to any of the three returns at once without doing work.
        /// </summary>
        private bool IsSearching = false;

        /// <summary>
        /// Page size for every paged request after the one-row count probe. A total of 4500 gives 3
        /// pages (2000, 2000, 500), and 4000 gives exactly 2.
        /// </summary>
        private int PageSize = 2000;

        /// <summary>
        /// Bonds keyed by the composite text from GetBondKey (BondID-ShortName-pinYin-pinYinFull).
        /// Its Count is what SyncBond compares with the server total.
        /// </summary>
        private readonly Dictionary<string, BondsInfoPo> bondDic = new Dictionary<string, BondsInfoPo>();

        /// <summary>
        /// 债券数据缓存
        /// </summary>
        private ConcurrentDictionary<string, BondsInfoPo> bondDicByCode = new ConcurrentDictionary<string, BondsInfoPo>();

        /// <summary>
        /// Bonds keyed by BondKey, an underscore and ListedMarket (GetBondInfoPrimaryKey).
        /// AddBondRow uses it to find and drop the previous entry when a bond's composite key
        /// changes.
        /// </summary>
        private Dictionary<string, BondsInfoPo> bondKeyDic = new Dictionary<string, BondsInfoPo>();

        /// <summary>
        /// Not a real bond: it holds the latest BondListInfoModifyDate and BondModifyDate strings
        /// seen by AddBondRow and is exposed read-only through BondsInfo.
        /// </summary>
        private BondsInfoPo _newestModifyDates = new BondsInfoPo();

        public BondsInfoPo BondsInfo => _newestModifyDates;

        /// <summary>
        /// Separate guard for SearchFundObjectives, so fund-objective polling is neither blocked by
        /// nor blocks the shared IsSearching flag.
        /// </summary>
        private bool _isSearchingFundObjectives = false;

        /// <summary>
        /// Broker table. Its columns are created in InitBrokerData, and AddBrokerRow writes them by
        /// position, so the two must keep the same column order.
        /// </summary>
        private readonly DataTable dtBroker = new System.Data.DataTable();
        /// <summary>
        /// Contact table. InitContactDataTable defines its columns and its idbkey primary key, and
        /// AddContactRow writes values by the same column positions.
        /// </summary>
        private readonly DataTable dtContact = new System.Data.DataTable();
        /// <summary>
        /// Institution table. InitInstDataTable defines its 22 columns with idbkey as primary key,
        /// and AddInstRow writes values by those positions.
        /// </summary>
        private readonly DataTable dtInst = new System.Data.DataTable();

        public static DataHandler Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Fund-objective records keyed by Bond_Key. AddFundObjectivesInfoRow fills it, and
        /// GetAllFundObjectivesByCode hands it out live.
        /// </summary>
        private ConcurrentDictionary<string, FundObjectivesInfo> bondDicFundObjectives = new ConcurrentDictionary<string, FundObjectivesInfo>();

        private DataHandler()
        {
        }

        /// <summary>
        /// 债券数据初始化是否完成
        /// </summary>
        public bool BondInitCompleted = false;

        /// <summary>
        /// Entry point. Broker data is loaded from SQLite and refreshed synchronously on the
        /// calling thread, so the broker table is filled when Start returns; all other loading
        /// happens on a thread-pool work item.
        /// </summary>
        public void Start()
        {
            InitBrokerData();
            SearchBroker();
            ThreadPool.QueueUserWorkItem((o) =>
            {
                try
                {
                    // The institution and contact tables must get their columns and primary keys
                    // before UpdateDb runs, because loading them writes rows by column index and
                    // upserts through the primary key.
                    InitInstDataTable();
                    InitContactDataTable();
                    UpdateDb();
                    // Polling repeats only while the quick-search setting is on; if it is off when
                    // first checked, the worker ends right after UpdateDb.
                    while (IsStart && LocalEnv.ConfInfo.CanGoodsQuickSearch)
                    {
                        // Bond polling is skipped entirely when LoadBond is off, in step with
                        // UpdateBaseData, which also skips the local bond load in that case.
                        if (LoadConfig.LoadBond)
                        {
                            SearchBonds();
                        }
                        SearchFundObjectives();
                        SearchBroker();
                        SearchInsts();
                        SearchContact1();
                        // Waits 600000 ms, that is ten minutes, between polling rounds.
                        Thread.Sleep(600000);
                    }
                }
                catch (System.Exception ex)
                {
                    // Reached when a step throws out of the loop; because the catch sits outside
                    // the while, polling stops after this.
                    LogHelper.Error(ex);
                }
            });
        }

        /// <summary>
        /// INI section that holds each data set's last full-sync time; the five keys below each
        /// name one data set.
        /// </summary>
        private readonly string DataDB = "DataDB";

        private readonly string BondDataDBTime = "BondDataDBTime";
        private readonly string InstDataDBTime = "InstDataDBTime";
        private readonly string ContactDataDBTime = "ContactDataDBTime";
        private readonly string BrokerDataDBTime = "BrokerDataDBTime";

        private readonly string FundObjectivesDataDBTime = "FundObjectivesDataDBTime";

        /// <summary>
        /// Runs once per Start, in this fixed order. Brokers pass no local loader because
        /// InitBrokerData, called from Start, has already filled the broker table from SQLite.
        /// </summary>
        private void UpdateDb()
        {
            //更新交易员 更新时间
            UpdateBaseData(BrokerDataDBTime, SyncBroker, null);
            //更新债券列表 更新时间
            UpdateBaseData(BondDataDBTime, SyncBond, InitBondData);
            //更新机构 更新时间
            UpdateBaseData(InstDataDBTime, SyncInsts, InitInstData);
            //更新联系人 更新时间
            UpdateBaseData(ContactDataDBTime, SyncContact, InitContactData);
            //更新债券评级数据列表 更新时间
            UpdateBaseData(FundObjectivesDataDBTime, SyncFundObjectives, InitFundObjectivesData);
        }

        /// <summary>
        /// Decides between loading local data (loadLocal) and a full sync (fullSync). The decision
        /// uses the time stored under the given INI key.
        /// </summary>
        private void UpdateBaseData(string dataDBTime, Action fullSync, Action loadLocal)
        {
            try
            {
                DateTime dateTime = DateTime.Now;
                string strUpdateTime = IniFileHelper.ReadValue(DataDB, dataDBTime);
                // Local data is used only when a stored time exists, parses, and is at most 24
                // hours old. For example, a time written 10 hours ago runs loadLocal, while a time
                // from 30 hours ago, or a missing or unparseable value, runs fullSync.
                if (!string.IsNullOrWhiteSpace(strUpdateTime) && DateTime.TryParse(strUpdateTime, out var lastupdateTime) && dateTime.AddHours(-24) <= lastupdateTime)
                {
                    LogHelper.Debug($"{dataDBTime} 距离上次更新不足24小时不更新");
                    // Bonds are handled separately so that the local bond load also respects
                    // LoadConfig.LoadBond; the full-sync branch below does not check that flag.
                    if (dataDBTime == BondDataDBTime)
                    {
                        if (LoadConfig.LoadBond && loadLocal != null)
                        {
                            loadLocal.Invoke();
                        }
                    }
                    else
                    {
                        loadLocal?.Invoke();
                    }
                }
                else
                {
                    LogHelper.Debug($"{dataDBTime} 开始全量更新 .");
                    fullSync?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so an error in one data set does not stop
                // UpdateDb from handling the next one.
                LogHelper.Debug($"{dataDBTime} 更新异常.");
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Reports whether the last full sync for a data set is more than 24 hours old. Unlike
        /// UpdateBaseData, a missing or unparseable time yields false here, and so does any
        /// exception; the incremental searches cover the missing case separately by checking for an
        /// empty local modify date.
        /// </summary>
        private bool IsAllUpdate(string dataDBTime)
        {
            bool IsAll = false;
            try
            {
                DateTime dateTime = DateTime.Now;
                string str = IniFileHelper.ReadValue(DataDB, dataDBTime);
                if (!string.IsNullOrWhiteSpace(str) && DateTime.TryParse(str, out DateTime tm) && dateTime.AddHours(-24) > tm)
                {
                    IsAll = true;
                }
                else
                {
                    IsAll = false;
                }
            }
            catch (Exception e)
            {
                LogHelper.Debug($"{dataDBTime} APP Sync  exception.");
                LogHelper.Error(e);
            }
            return IsAll;
        }

        /// <summary>
        /// Empties a table's rows but keeps its columns and primary key, so the AddXRow methods can
        /// refill it right away; any error is only logged.
        /// </summary>
        private void ClearDataTable(DataTable dt)
        {
            try
            {
                dt.Rows.Clear();
            }
            catch (Exception e)
            {
                LogHelper.Error("ClearDataTable exception:" + e.Message);
            }
        }

        /// <summary>
        /// Prepares a value for a quoted literal in a DataTable.Select expression by doubling
        /// single quotes, so O'Neil becomes O''Neil. Null and empty strings are returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Prepares text for the inside of a LIKE '%...%' pattern in DataTable.Select. Wildcard and
        /// bracket characters are wrapped in brackets so they match literally, and single quotes
        /// are doubled. For example, 5%[a] becomes 5[%][[]a[]].
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '[':
                    case ']':
                    case '*':
                    case '%':
                        sb.Append('[').Append(c).Append(']');
                        break;

                    case '\'':
                        sb.Append("''");
                        break;

                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        #region Bonds Datatable

        /// <summary>
        /// Loads every stored bond from SQLite through AddBondRow and then rebuilds the search
        /// index from bondDicByCode. An empty store triggers a full SyncBond instead, which indexes
        /// each bond as it adds it.
        /// </summary>
        private void InitBondData()
        {
            try
            {
                List<BondsInfoPo> allBond = SqliteManager.Instance.GetAllBonds();
                if (allBond != null && allBond.Count > 0)
                {
                    foreach (BondsInfoPo bondsInfo in allBond)
                    {
                        AddBondRow(bondsInfo);
                    }

                    // The index is rebuilt once after the loop, not per row, and only from bonds
                    // that passed the goodstype filter in AddBondRow.
                    InitSearchIndex(bondDicByCode);
                }
                else
                {
                    SyncBond();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
        }

        /// <summary>
        /// Clears the ConstIndex bond index, then re-adds each bond using the same dash-joined text
        /// that GetBondKey builds, and logs how long this took.
        /// </summary>
        private static void InitSearchIndex(ConcurrentDictionary<string, BondsInfoPo> dic)
        {
            Stopwatch sw = Stopwatch.StartNew();
            ConstIndex.ClearBondIndex();
            foreach (var item in dic)
            {
                UpdatSearchIndex(item.Value.BondID + "-" + item.Value.ShortName + "-" + item.Value.pinYin + "-" + item.Value.pinYinFull, item.Value);
            }

            sw.Stop();
            LogHelper.Debug($"InitSearchIndex 耗时: {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Collects every distinct substring of length len from BondID, ShortName, pinYin and
        /// pinYinFull, skipping empty fields. Case is kept as is here; SetDicValue lowercases the
        /// results.
        /// </summary>
        public static List<string> GetSplits(BondsInfoPo bondsInfoPo, int len)
        {
            List<string> result = new List<string>();

            SetStrSplits(bondsInfoPo.BondID, len, result);
            SetStrSplits(bondsInfoPo.ShortName, len, result);
            SetStrSplits(bondsInfoPo.pinYin, len, result);
            SetStrSplits(bondsInfoPo.pinYinFull, len, result);
            return result;
        }

        /// <summary>
        /// Slides a window of length len across str and adds each substring not already in result.
        /// With len 3, AB123 gives AB1, B12 and 123. A string shorter than len adds nothing.
        /// </summary>
        private static void SetStrSplits(string str, int len, List<string> result)
        {
            if (string.IsNullOrWhiteSpace(str)) return;

            if (str.Length >= len)
            {
                for (int i = 0; i < str.Length; i++)
                {
                    // No window is taken once fewer than len characters remain from position i.
                    if (str.Length >= i + len)
                    {
                        string item = str.Substring(i, len);
                        // The Contains check keeps the list free of duplicates across all four
                        // fields, so a substring shared by BondID and pinYin appears once.
                        if (!result.Contains(item))
                            result.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// 剔除债券Id最后的 .SZ 或 .SH
        /// </summary>
        /// <param name="bondId"></param>
        public static string RemoveBondIdSuffix(string bondId)
        {
            string bondIdWithoutSuffix;
            // Cuts at the first dot only when the dot is past position 0. So 123456.SH gives
            // 123456, while an ID with no dot, or one that starts with a dot, comes back
            // unchanged.
            int dotIndex = bondId.IndexOf(".");
            if (dotIndex > 0)
            {
                bondIdWithoutSuffix = bondId.Substring(0, dotIndex);
            }
            else
            {
                bondIdWithoutSuffix = bondId;
            }
            return bondIdWithoutSuffix;
        }

        /// <summary>
        /// Adds the bond to the index under every lowercase substring of length len taken from its
        /// fields. Each index entry maps BondID to bond, so calling this again replaces the bond
        /// instead of adding a duplicate.
        /// </summary>
        private static void SetDicValue(Dictionary<string, Dictionary<string, BondsInfoPo>> dic, BondsInfoPo bondsInfoPo, int len)
        {
            List<string> splits = GetSplits(bondsInfoPo, len);
            foreach (string str in splits)
            {
                string item = str.ToLower();
                if (dic.TryGetValue(item, out Dictionary<string, BondsInfoPo> result))
                {
                    result[bondsInfoPo.BondID] = bondsInfoPo;
                }
                else
                {
                    dic[item] = new Dictionary<string, BondsInfoPo>() { { bondsInfoPo.BondID, bondsInfoPo } };
                }
            }
        }

        /// <summary>
        /// Indexes one bond in ConstIndex, but only when its goodstype is one of the current user's
        /// allowed types. It expects searchId to begin with BondID, which both callers ensure by
        /// building it in the GetBondKey layout.
        /// </summary>
        public static void UpdatSearchIndex(string searchId, BondsInfoPo bondsInfoPo)
        {
            if (string.IsNullOrEmpty(bondsInfoPo.goodstype) || !IsContain(bondsInfoPo.goodstype)) return;

            string bondIdWithoutSuffix = RemoveBondIdSuffix(bondsInfoPo.BondID);
            if (bondIdWithoutSuffix.Length >= 3)
            {
                var bondDicThree = ConstIndex.BondIndexThree;
                // Because searchId starts with BondID, this takes the last three characters of the
                // ID without its suffix. For BondID 123456.SH the trimmed length is 6, so
                // Substring(3, 3) yields 456.
                var key = searchId.Substring(bondIdWithoutSuffix.Length - 3, 3);
                if (!bondDicThree.TryGetValue(key, out var result))
                {
                    bondDicThree[key] = new Dictionary<string, BondsInfoPo>() { { bondsInfoPo.BondID, bondsInfoPo } };
                }
                else
                {
                    result[bondsInfoPo.BondID] = bondsInfoPo;
                }
            }

            // The substring entries come from the bond's fields through GetSplits; searchId is
            // only checked for length here.
            if (searchId.Length >= 3)
            {
                SetDicValue(ConstIndex.BondIndex, bondsInfoPo, 3);
            }
        }

        /// <summary>
        /// Checks goodstype against the current user's comma-separated Termids, ignoring empty
        /// entries. Matching is by whole entry, so Termids 1,2, accepts 2 but not 12.
        /// </summary>
        private static bool IsContain(string goodstype)
        {
            var d = LocalEnv.UserInfo.Termids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            return d != null && d.Count > 0 && d.Contains(goodstype);
        }

        /// <summary>
        /// Builds the dash-joined composite key that bondDic uses and that UpdatSearchIndex
        /// receives as searchId.
        /// </summary>
        private string GetBondKey(BondsInfoPo info)
        {
            return string.Format("{0}-{1}-{2}-{3}", info.BondID, info.ShortName, info.pinYin, info.pinYinFull);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; the background syncs add to it and clear it.
        /// </summary>
        public Dictionary<string, BondsInfoPo> GetAllBondDic()
        {
            return bondDic;
        }

        /// <summary>
        /// Returns the live BondID map, which AddBondRow and ClearDic change from the background
        /// thread.
        /// </summary>
        public ConcurrentDictionary<string, BondsInfoPo> GetAllBondDicByCode()
        {
            return bondDicByCode;
        }

        /// <summary>
        /// Identifies a bond without its name fields: BondKey and ListedMarket joined by an
        /// underscore.
        /// </summary>
        private static string GetBondInfoPrimaryKey(BondsInfoPo bondsInfo)
        {
            return bondsInfo.BondKey + "_" + bondsInfo.ListedMarket;
        }

        /// <summary>
        /// First records the newest modify dates, then stores the bond in all three maps if its
        /// goodstype is allowed. When the composite key is new but the same BondKey and market are
        /// already stored, the older entry is first removed from the index and from both other
        /// maps, so a renamed bond is not still found under its old name or ID.
        /// </summary>
        private bool AddBondRow(BondsInfoPo i)
        {
            // An empty stored date takes the incoming value as is. Otherwise the stored date is
            // replaced only when both dates parse and the incoming one is later.
            if (!string.IsNullOrWhiteSpace(_newestModifyDates.BondListInfoModifyDate))
            {
                DateTime newestListDate;
                if (DateTime.TryParse(_newestModifyDates.BondListInfoModifyDate, out newestListDate))
                {
                    DateTime listDate;
                    if (DateTime.TryParse(i.BondListInfoModifyDate, out listDate))
                    {
                        if (newestListDate < listDate)
                        {
                            _newestModifyDates.BondListInfoModifyDate = i.BondListInfoModifyDate;
                        }
                    }
                }
            }
            else
            {
                _newestModifyDates.BondListInfoModifyDate = i.BondListInfoModifyDate;
            }
            if (!string.IsNullOrWhiteSpace(_newestModifyDates.BondModifyDate))
            {
                DateTime newestModifyDate;
                if (DateTime.TryParse(_newestModifyDates.BondModifyDate, out newestModifyDate))
                {
                    DateTime modifyDate;
                    if (DateTime.TryParse(i.BondModifyDate, out modifyDate))
                    {
                        if (newestModifyDate < modifyDate)
                        {
                            _newestModifyDates.BondModifyDate = i.BondModifyDate;
                        }
                    }
                }
            }
            else
            {
                _newestModifyDates.BondModifyDate = i.BondModifyDate;
            }

            // The modify dates above are tracked even for bonds that this filter then rejects.
            if (string.IsNullOrEmpty(i.goodstype) || !IsContain(i.goodstype)) return false;

            // The displayed remaining tenor is computed before the bond is stored, so every stored
            // bond carries it.
            i.RemaingingTime = RALMETECHelper.SetShowTenor(i);

            string key = GetBondKey(i);

            string keyname = GetBondInfoPrimaryKey(i);
            if (!bondDic.TryGetValue(key, out BondsInfoPo result))
            {
                if (bondKeyDic.TryGetValue(keyname, out result))
                {
                    ConstIndex.RemoveBondById(result.BondID);
                    bondDic.Remove(GetBondKey(result));
                    // Removes by the old entry's BondID; if the new bond keeps that same BondID,
                    // AddOrUpdate below puts it back.
                    bondDicByCode.TryRemove(result.BondID, out result);
                }
            }

            // All three maps are overwritten unconditionally, so adding the same bond twice leaves
            // one entry in each.
            bondKeyDic[keyname] = i;

            bondDic[key] = i;
            bondDicByCode.AddOrUpdate(i.BondID, i, (string code, BondsInfoPo value) =>
            {
                return i;
            });
            return false;
        }

        /// <summary>
        /// Runs one incremental bond refresh under the IsSearching guard. BondInitCompleted is set
        /// only when SearchBonds1 finishes without an exception, and it stays true afterwards.
        /// </summary>
        private void SearchBonds()
        {
            if (IsSearching)
            {
                return;
            }
            IsSearching = true;
            try
            {
                SearchBonds1();
                BondInitCompleted = true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Search Bonds failed!", ex);
            }
            finally
            {
                IsSearching = false;
            }
        }

        /// <summary>
        /// Clears all three bond maps, so bonds the server no longer has are not kept by code or
        /// key.
        /// </summary>
        private void ClearDic()
        {
            bondDic.Clear();
            bondDicByCode.Clear();
            bondKeyDic.Clear();
            // The shared search index is emptied as well; SyncBond re-adds each bond to it as the
            // pages arrive.
            ConstIndex.ClearBondIndex();
        }

        /// <summary>
        /// Full bond sync. A one-row request reads the server total. When that total is positive
        /// and differs from bondDic.Count, memory, the index and the SQLite table are cleared, and
        /// every page is fetched, added, indexed and written to SQLite. When the counts match,
        /// everything is left as it is.
        /// </summary>
        public void SyncBond()
        {
            BondsSearchRequestPo req = new BondsSearchRequestPo();
            req.PageSize = 1;
            req.PageNum = 1;

            var res = BaseCEDASvr.Instance.SearchBonds(req);
            if (res != null && "0000".Equals(res.Code))
            {
                int maxCount = res.Total;
                LogHelper.Debug("Bond maxCount:" + maxCount.ToString() + ", bondDic.Rows:" + bondDic.Count.ToString());

                if (maxCount > 0 && maxCount != bondDic.Count)
                {
                    LogHelper.Debug("Clear Bond dictionary.");
                    ClearDic();

                    LogHelper.Debug("Clear Bond db.");
                    SqliteManager.Instance.DeleteBond();

                    LogHelper.Debug("Start sync bond: reply count:" + maxCount.ToString() + ", db count:" + bondDic.Count.ToString());

                    // Ceiling division: 4001 bonds gives 4001 / 2000 = 2 with a remainder of 1, so
                    // 3 pages.
                    int pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                    for (int i = 0; i < pageCount; i++)
                    {
                        req.PageNum = (i + 1);
                        req.PageSize = PageSize;
                        var data = BaseCEDASvr.Instance.SearchBonds(req);
                        // A null page is requested again after a one-second pause by stepping i
                        // back, so the loop does not move past a page until it arrives.
                        if (data == null)
                        {
                            LogHelper.Error("SyncBond,请求第 " + req.PageNum.ToString() + "页出错");
                            Thread.Sleep(1000);
                            i--;
                            continue;
                        }

                        if (data.datas != null && data.datas.Count > 0)
                        {
                            foreach (BondsInfoPo bondsInfo in data.datas)
                            {
                                AddBondRow(bondsInfo);

                                UpdatSearchIndex(GetBondKey(bondsInfo), bondsInfo);
                            }
                            SqliteManager.Instance.Insert(data.datas);
                        }
                    }
                }
            }

            // The sync time is written whether or not a reload happened or the first request
            // succeeded. This restarts the 24-hour window that UpdateBaseData and IsAllUpdate
            // check.
            RecordUpdateTime(DataDB, BondDataDBTime);
        }

        /// <summary>
        /// Incremental bond refresh. It sends the newest modify dates stored in SQLite and pages
        /// through the bonds the server returns for them, storing each in SQLite and memory.
        /// </summary>
        private void SearchBonds1()
        {
            BondsSearchRequestPo req = new BondsSearchRequestPo();
            req.PageSize = 1;
            req.PageNum = 1;
            // Both dates come from SQLite, not from _newestModifyDates.
            BondsInfoPo maxInfo = SqliteManager.Instance.GetMaxDate();
            if (maxInfo != null)
            {
                req.BondListInfoModifyDate = maxInfo.BondListInfoModifyDate;
                req.BondModifyDate = maxInfo.BondModifyDate;
            }

            var res = BaseCEDASvr.Instance.SearchBonds(req);
            if (res != null && "0000".Equals(res.Code))
            {
                int maxCount = res.Total;
                // Falls back to a full SyncBond when the server reports IsAll as 0, when SQLite
                // has no dates to send (for example an empty store), or when the last full sync is
                // more than 24 hours old.
                if ((res.IsAll.HasValue && res.IsAll.Value == 0) || ((string.IsNullOrWhiteSpace(req.BondListInfoModifyDate) && string.IsNullOrWhiteSpace(req.BondModifyDate)) || IsAllUpdate(BondDataDBTime)))
                {
                    LogHelper.Debug("Start get all bond data.");
                    SyncBond();
                    return;
                }
                // pageCount stays 0 when nothing has changed, so the loop below fetches no
                // pages.
                int pageCount = 0;
                if (maxCount > 0)
                {
                    pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                }

                for (int i = 0; i < pageCount; i++)
                {
                    req.PageNum = (i + 1);
                    req.PageSize = PageSize;
                    var data = BaseCEDASvr.Instance.SearchBonds(req);
                    if (data == null)
                    {
                        LogHelper.Error("SearchBonds1,请求第 " + req.PageNum.ToString() + "页出错");
                        Thread.Sleep(1000);
                        i--;
                        continue;
                    }

                    if (data.datas != null && data.datas.Count > 0)
                    {
                        // SQLite is written before memory here, the reverse of SyncBond; in both
                        // cases each page ends up in both places.
                        SqliteManager.Instance.Insert(data.datas);

                        foreach (BondsInfoPo bondsInfo in data.datas)
                        {
                            AddBondRow(bondsInfo);

                            UpdatSearchIndex(GetBondKey(bondsInfo), bondsInfo);

                            LogHelper.Info("更新债券:" + bondsInfo.BondID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches bonds in SQLite through MatchBonds, not in the in-memory maps or the substring
        /// index.
        /// </summary>
        public List<BondsInfoPo> SearchBond(string condition)
        {
            return SqliteManager.Instance.MatchBonds(condition);
        }

        #endregion Bonds Datatable

        #region Contact

        /// <summary>
        /// Returns the live contact table with no lock taken; the search methods lock Rows.SyncRoot
        /// while they read it.
        /// </summary>
        public DataTable GetAllContactData()
        {
            return dtContact;
        }

        /// <summary>
        /// Defines the 17 contact columns; their order must match the indexes written in
        /// AddContactRow.
        /// </summary>
        private void InitContactDataTable()
        {
            try
            {
                dtContact.Columns.Add(new DataColumn("instcode", typeof(String)));
                dtContact.Columns.Add(new DataColumn("idbkey", typeof(String)));
                dtContact.Columns.Add(new DataColumn("crmid", typeof(String)));
                dtContact.Columns.Add(new DataColumn("id", typeof(String)));
                dtContact.Columns.Add(new DataColumn("namecn", typeof(String)));
                dtContact.Columns.Add(new DataColumn("instid", typeof(String)));
                dtContact.Columns.Add(new DataColumn("instname", typeof(String)));
                dtContact.Columns.Add(new DataColumn("insttypevalue", typeof(String)));
                dtContact.Columns.Add(new DataColumn("createtime", typeof(String)));
                dtContact.Columns.Add(new DataColumn("updatetime", typeof(String)));
                dtContact.Columns.Add(new DataColumn("pinyin", typeof(String)));
                dtContact.Columns.Add(new DataColumn("pinyinfull", typeof(String)));
                dtContact.Columns.Add(new DataColumn("biztype", typeof(String)));
                dtContact.Columns.Add(new DataColumn("contactqbid", typeof(String)));
                dtContact.Columns.Add(new DataColumn("isntqbid", typeof(String)));
                dtContact.Columns.Add(new DataColumn("managers", typeof(String)));
                dtContact.Columns.Add(new DataColumn("QQNumbers", typeof(String)));

                // idbkey is the primary key that Rows.Contains and Rows.Find use for the upsert in
                // AddContactRow.
                dtContact.PrimaryKey = new DataColumn[] { dtContact.Columns["idbkey"] };
                dtContact.DefaultView.Sort = "idbkey ASC";
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
        }

        /// <summary>
        /// Fills the contact table from SQLite, or runs a full SyncContact when SQLite holds no
        /// contacts.
        /// </summary>
        private void InitContactData()
        {
            try
            {
                List<CrmContact> allContacts = SqliteManager.Instance.GetAllContacts();
                if (allContacts != null && allContacts.Count > 0)
                {
                    foreach (CrmContact crmContact in allContacts)
                    {
                        AddContactRow(crmContact);
                    }
                }
                else
                {
                    SyncContact();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
        }

        /// <summary>
        /// Upserts a contact by idbkey under the row-collection lock. An existing row is found and
        /// overwritten in place; otherwise a new row is filled and added. Returns true when the row
        /// already existed.
        /// </summary>
        private bool AddContactRow(CrmContact i)
        {
            bool hasContain = false;
            lock (dtContact.Rows.SyncRoot)
            {
                DataRow innerRow = dtContact.NewRow();
                if (dtContact.Rows.Contains(i.idbkey))
                {
                    hasContain = true;
                    innerRow = dtContact.Rows.Find(i.idbkey);
                }
                innerRow[0] = i.instcode;
                innerRow[1] = i.idbkey;
                innerRow[2] = i.crmid;
                innerRow[3] = i.id;
                innerRow[4] = i.namecn;
                innerRow[5] = i.instid;
                innerRow[6] = i.instname;
                innerRow[7] = i.insttypevalue;
                innerRow[8] = i.createtime;
                innerRow[9] = i.updatetime;
                innerRow[10] = i.pinyin;
                innerRow[11] = i.pinyinfull;
                innerRow[12] = i.biztype;
                innerRow[13] = i.contact_qb_id;
                innerRow[14] = i.inst_qb_id;
                innerRow[15] = i.managers;
                // Values are written by position, so this sequence must stay in the column order
                // set in InitContactDataTable.
                innerRow[16] = i.QqList;
                if (!dtContact.Rows.Contains(i.idbkey))
                {
                    dtContact.Rows.Add(innerRow);
                }
            }
            return hasContain;
        }

        /// <summary>
        /// Full contact sync, following the same pattern as SyncBond: the server total is compared
        /// with the table's row count, and on a positive mismatch the table and the SQLite contacts
        /// are cleared and every page is reloaded.
        /// </summary>
        public void SyncContact()
        {
            CRMRequestParamPo req = new CRMRequestParamPo();

            req.PageIndex = 1;
            req.PageSize = 1;

            var res = CRMCEDASvr.Instance.SearchCRMcontact(req);
            if (res != null && "0000".Equals(res.Code))
            {
                int maxCount = res.totalSize;
                LogHelper.Debug("MaxCount:" + maxCount.ToString() + ", dtContact.Rows:" + dtContact.Rows.Count.ToString());

                if (maxCount > 0 && maxCount != dtContact.Rows.Count)
                {
                    LogHelper.Debug("Clear Contact datatable.");
                    ClearDataTable(dtContact);

                    LogHelper.Debug("Clear Contact db.");
                    SqliteManager.Instance.DeleteContact();

                    LogHelper.Debug("Start sync contact: reply count:" + maxCount.ToString() + ", db count:" + dtContact.Rows.Count.ToString());
                    int pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                    for (int i = 0; i < pageCount; i++)
                    {
                        req.PageIndex = (i + 1);
                        req.PageSize = PageSize;
                        var data = CRMCEDASvr.Instance.SearchCRMcontact(req);
                        if (data == null)
                        {
                            LogHelper.Error("SyncContact,请求第 " + req.PageIndex.ToString() + "页出错");
                            Thread.Sleep(1000);
                            i--;
                            continue;
                        }

                        if (data.Datas != null && data.Datas.Count > 0)
                        {
                            foreach (CrmContact crmContact in data.Datas)
                            {
                                AddContactRow(crmContact);
                            }
                            SqliteManager.Instance.InsertContact(data.Datas);
                        }
                    }
                }
            }

            // Written even when no reload was needed, which restarts the 24-hour window.
            RecordUpdateTime(DataDB, ContactDataDBTime);
        }

        /// <summary>
        /// Incremental contact refresh that uses the newest updatetime in SQLite as its filter. It
        /// switches to SyncContact when the server says IsAll is 0, SQLite has no time, or the last
        /// full sync is more than 24 hours old.
        /// </summary>
        private void SearchContact1()
        {
            CRMRequestParamPo req = new CRMRequestParamPo();

            req.PageIndex = 1;
            req.PageSize = 1;

            CrmContact maxInfo = SqliteManager.Instance.GetContactMaxDate();
            if (maxInfo != null)
            {
                req.UpdateTime = maxInfo.updatetime;
            }

            var res = CRMCEDASvr.Instance.SearchCRMcontact(req);
            if (res != null && "0000".Equals(res.Code))
            {
                if ((res.IsAll.HasValue && res.IsAll.Value == 0) || (string.IsNullOrWhiteSpace(req.UpdateTime) || IsAllUpdate(ContactDataDBTime)))
                {
                    LogHelper.Debug("Start get all contact data.");
                    SyncContact();

                    return;
                }
                int maxCount = res.totalSize;
                int pageCount = 0;
                if (maxCount > 0)
                {
                    pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                }
                for (int i = 0; i < pageCount; i++)
                {
                    req.PageIndex = (i + 1);
                    req.PageSize = PageSize;
                    var data = CRMCEDASvr.Instance.SearchCRMcontact(req);
                    // As in the full sync, a null page is requested again after one second until
                    // it arrives.
                    if (data == null)
                    {
                        LogHelper.Error("SearchContact1,请求第 " + req.PageIndex.ToString() + "页出错");
                        Thread.Sleep(1000);
                        i--;
                        continue;
                    }

                    if (data.Datas != null && data.Datas.Count > 0)
                    {
                        SqliteManager.Instance.InsertContact(data.Datas);

                        foreach (CrmContact crmContact in data.Datas)
                        {
                            AddContactRow(crmContact);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns up to num contacts whose biztype contains BNC and whose namecn, pinyin or
        /// pinyinfull contains condition. The result is a Clone of the schema filled by ImportRow,
        /// so callers get copies rather than rows of the live table.
        /// </summary>
        public DataTable SearchContact(string condition, int num)
        {
            DataTable dataTable = dtContact.Clone();

            lock (dtContact.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in dtContact.Select(string.Format("biztype like '%BNC%' and (namecn like '%{0}%'  or pinyin like '%{0}%' or pinyinfull like '%{0}%')", EscapeLikeValue(condition))).Take(num))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Exact instid match among BNC contacts, returning at most resultNum rows.
        /// </summary>
        public DataTable SearchContactByinstid(string condition, int resultNum)
        {
            DataTable dataTable = dtContact.Clone();

            lock (dtContact.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in dtContact.Select(string.Format("biztype like '%BNC%' and instid = '{0}'", EscapeFilterValue(condition))).Take(resultNum))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// condition is placed inside the IN ( ) list exactly as given, so it must already be a
        /// valid comma-separated list of quoted values such as '1','2'.
        /// </summary>
        public DataTable SearchContactByIn(string condition, int resultNum)
        {
            DataTable dataTable = dtContact.Clone();

            lock (dtContact.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in dtContact.Select(string.Format("biztype like '%BNC%' and instid in ({0})", condition)).Take(resultNum))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Contains-search on namecn only among BNC contacts, capped at 10 rows.
        /// </summary>
        public DataTable SearchQuoteContact(string condition)
        {
            DataTable dataTable = dtContact.Clone();

            lock (dtContact.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in dtContact.Select(string.Format("biztype like '%BNC%' and namecn like '%{0}%'", EscapeLikeValue(condition))).Take(10))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Exact instid match among BNC contacts, capped at 10 rows.
        /// </summary>
        public DataTable SearchQuoteContactByinstid(string condition)
        {
            DataTable dataTable = dtContact.Clone();

            lock (dtContact.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in dtContact.Select(string.Format("biztype like '%BNC%' and instid = '{0}'", EscapeFilterValue(condition))).Take(10))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        #endregion Contact

        #region Inst Datatable

        /// <summary>
        /// Returns the live institution table, not a copy.
        /// </summary>
        public DataTable GetAllInstData()
        {
            return dtInst;
        }

        private void InitInstDataTable()
        {
            try
            {
                dtInst.Columns.Add(new DataColumn("idbkey", typeof(String)));
                dtInst.Columns.Add(new DataColumn("crmid", typeof(String)));
                dtInst.Columns.Add(new DataColumn("id", typeof(String)));
                dtInst.Columns.Add(new DataColumn("shortnamecn", typeof(String)));
                dtInst.Columns.Add(new DataColumn("shortnameen", typeof(String)));
                dtInst.Columns.Add(new DataColumn("instcode", typeof(String)));
                dtInst.Columns.Add(new DataColumn("cityvalue", typeof(String)));
                dtInst.Columns.Add(new DataColumn("insttypevalue", typeof(String)));
                dtInst.Columns.Add(new DataColumn("createtime", typeof(String)));
                dtInst.Columns.Add(new DataColumn("updatetime", typeof(String)));
                dtInst.Columns.Add(new DataColumn("issuer_code", typeof(String)));
                dtInst.Columns.Add(new DataColumn("citycode", typeof(String)));
                dtInst.Columns.Add(new DataColumn("companyid", typeof(String)));
                dtInst.Columns.Add(new DataColumn("pinyin", typeof(String)));
                dtInst.Columns.Add(new DataColumn("pinyinfull", typeof(String)));
                dtInst.Columns.Add(new DataColumn("taglist", typeof(String)));
                dtInst.Columns.Add(new DataColumn("bncshortnamelist", typeof(String)));
                dtInst.Columns.Add(new DataColumn("instbncshortname", typeof(String)));
                dtInst.Columns.Add(new DataColumn("bcoshortnamelist", typeof(String)));
                dtInst.Columns.Add(new DataColumn("ncdshortnamelist", typeof(String)));
                dtInst.Columns.Add(new DataColumn("irsshortnamelist", typeof(String)));
                dtInst.Columns.Add(new DataColumn("billshortnamelist", typeof(String)));

                // AddInstRow relies on this primary key for its Contains and Find upsert.
                dtInst.PrimaryKey = new DataColumn[] { dtInst.Columns["idbkey"] };
                dtInst.DefaultView.Sort = "idbkey ASC";
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
        }

        /// <summary>
        /// Loads institutions from SQLite, or runs a full SyncInsts when none are stored.
        /// </summary>
        private void InitInstData()
        {
            try
            {
                List<CrmInst> allInsts = SqliteManager.Instance.GetAllInsts();
                if (allInsts != null && allInsts.Count > 0)
                {
                    foreach (CrmInst crmInst in allInsts)
                    {
                        AddInstRow(crmInst);
                    }
                }
                else
                {
                    // 全量同步
                    SyncInsts();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
        }

        /// <summary>
        /// Upserts an institution by idbkey under the row lock and returns true when it was already
        /// present.
        /// </summary>
        private bool AddInstRow(CrmInst i)
        {
            bool hasContain = false;
            lock (dtInst.Rows.SyncRoot)
            {
                DataRow innerRow = dtInst.NewRow();
                if (dtInst.Rows.Contains(i.idbkey))
                {
                    hasContain = true;
                    innerRow = dtInst.Rows.Find(i.idbkey);
                }

                innerRow[0] = i.idbkey;
                innerRow[1] = i.crmid;
                innerRow[2] = i.id;
                innerRow[3] = i.shortnamecn;
                innerRow[4] = i.shortnameen;
                innerRow[5] = i.instcode;
                innerRow[6] = i.cityvalue;
                innerRow[7] = i.insttypevalue;
                innerRow[8] = i.createtime;
                innerRow[9] = i.updatetime;
                innerRow[10] = i.issuer_code;
                innerRow[11] = i.citycode;
                innerRow[12] = i.companyid;
                innerRow[13] = i.pinyin;
                innerRow[14] = i.pinyinfull;
                innerRow[15] = i.taglist;
                innerRow[16] = i.bncshortnamelist;
                // instbncshortname falls back to shortnamecn when bncshortnamelist is blank, so
                // every row has a value for SearchInst3(condition) to match. For example, an empty
                // bncshortnamelist and a shortnamecn of X gives X.
                innerRow[17] = string.IsNullOrWhiteSpace(i.bncshortnamelist) ? i.shortnamecn : i.bncshortnamelist;
                innerRow[18] = i.bcoshortnamelist;
                innerRow[19] = i.ncdshortnamelist;
                innerRow[20] = i.irsshortnamelist;
                innerRow[21] = i.billshortnamelist;
                if (!dtInst.Rows.Contains(i.idbkey))
                {
                    dtInst.Rows.Add(innerRow);
                }
            }

            return hasContain;
        }

        /// <summary>
        /// Shares IsSearching with bonds and brokers, so an institution refresh is skipped while
        /// either of those is running.
        /// </summary>
        private void SearchInsts()
        {
            if (IsSearching)
            {
                return;
            }
            IsSearching = true;

            try
            {
                SearchInsts1();
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Search Inst failed!", ex);
            }
            finally
            {
                IsSearching = false;
            }
        }

        /// <summary>
        /// Full institution sync: if the server total is positive and differs from the row count,
        /// the table and SQLite are cleared and all pages are reloaded.
        /// </summary>
        public void SyncInsts()
        {
            CRMRequestParamPo req = new CRMRequestParamPo();

            req.PageIndex = 1;
            req.PageSize = 1;

            var res = CRMCEDASvr.Instance.SearchCRMinst(req);
            if (res != null && "0000".Equals(res.Code))
            {
                int maxCount = res.totalSize;
                LogHelper.Debug("MaxCount:" + maxCount.ToString() + ", dtInst.Rows:" + dtInst.Rows.Count.ToString());

                if (maxCount > 0 && maxCount != dtInst.Rows.Count)
                {
                    LogHelper.Debug("Clear Insts datatable.");
                    ClearDataTable(dtInst);

                    LogHelper.Debug("Clear Insts db.");
                    SqliteManager.Instance.DeleteInst();

                    LogHelper.Debug("Start sync insts: reply count:" + maxCount.ToString() + ", db count:" + dtInst.Rows.Count.ToString());
                    int pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                    for (int i = 0; i < pageCount; i++)
                    {
                        req.PageIndex = (i + 1);
                        req.PageSize = PageSize;
                        var data = CRMCEDASvr.Instance.SearchCRMinst(req);
                        if (data == null)
                        {
                            LogHelper.Error("SyncInsts,请求第 " + req.PageIndex.ToString() + "页出错");
                            Thread.Sleep(1000);
                            i--;
                            continue;
                        }

                        if (data.Datas != null && data.Datas.Count > 0)
                        {
                            foreach (CrmInst crmInst in data.Datas)
                            {
                                AddInstRow(crmInst);
                            }
                            SqliteManager.Instance.InsertInst(data.Datas);
                        }
                    }
                }
            }

            RecordUpdateTime(DataDB, InstDataDBTime);
        }

        /// <summary>
        /// Incremental institution refresh keyed on the newest updatetime in SQLite. It falls back
        /// to SyncInsts under the same three conditions as the other data sets.
        /// </summary>
        private void SearchInsts1()
        {
            CRMRequestParamPo req = new CRMRequestParamPo();

            req.PageIndex = 1;
            req.PageSize = 1;

            CrmInst maxInfo = SqliteManager.Instance.GetInstMaxDate();
            if (maxInfo != null)
            {
                req.UpdateTime = maxInfo.updatetime;
            }

            var res = CRMCEDASvr.Instance.SearchCRMinst(req);
            if (res != null && "0000".Equals(res.Code))
            {
                if ((res.IsAll.HasValue && res.IsAll.Value == 0) || (string.IsNullOrWhiteSpace(req.UpdateTime) || IsAllUpdate(InstDataDBTime)))
                {
                    LogHelper.Debug("Start get all isnt data.");

                    SyncInsts();

                    return;
                }
                int maxCount = res.totalSize;
                int pageCount = 0;
                if (maxCount > 0)
                {
                    pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                }
                for (int i = 0; i < pageCount; i++)
                {
                    req.PageIndex = (i + 1);
                    req.PageSize = PageSize;
                    var data = CRMCEDASvr.Instance.SearchCRMinst(req);
                    if (data == null)
                    {
                        LogHelper.Error("SearchInsts1,请求第 " + req.PageIndex.ToString() + "页出错");
                        Thread.Sleep(1000);
                        i--;
                        continue;
                    }

                    if (data.Datas != null && data.Datas.Count > 0)
                    {
                        SqliteManager.Instance.InsertInst(data.Datas);

                        foreach (CrmInst crmInst in data.Datas)
                        {
                            AddInstRow(crmInst);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Contains-search on shortnamecn, pinyin and instcode among institutions whose taglist
        /// contains BOND, returning at most 20 rows.
        /// </summary>
        public DataTable SearchInst(string condition)
        {
            DataTable dataTable = dtInst.Clone();

            lock (dtInst.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtInst.Select(string.Format("taglist like '%BOND%' and (shortnamecn like '%{0}%'  or pinyin like '%{0}%' or instcode like '%{0}%')", EscapeLikeValue(condition))).Take(20))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Same as SearchInst but without instcode, and with a limit chosen by the caller.
        /// </summary>
        public DataTable SearchInst2(string condition, int resultNum)
        {
            DataTable dataTable = dtInst.Clone();

            lock (dtInst.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtInst.Select(string.Format("taglist like '%BOND%' and (shortnamecn like '%{0}%'  or pinyin like '%{0}%')", EscapeLikeValue(condition))).Take(resultNum))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Like SearchInst, but matches instbncshortname instead of instcode.
        /// </summary>
        public DataTable SearchInst3(string condition)
        {
            DataTable dataTable = dtInst.Clone();

            lock (dtInst.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtInst.Select(string.Format("taglist like '%BOND%' and (shortnamecn like '%{0}%'  or pinyin like '%{0}%' or instbncshortname like '%{0}%')", EscapeLikeValue(condition))).Take(20))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Tries an exact match on shortnamecn or pinyin first and falls back to a contains-search
        /// only when that finds nothing, so an exact hit is not mixed in with partial ones.
        /// </summary>
        public DataTable SearchInst3(string condition, int resultNum)
        {
            DataTable dataTable = dtInst.Clone();

            lock (dtInst.Rows.SyncRoot)
            {
                var rows = dtInst.Select(string.Format("taglist like '%BOND%' and (shortnamecn = '{0}'  or pinyin = '{0}')", EscapeFilterValue(condition))).Take(resultNum);
                // When the exact-match query yields no rows, rows is replaced by the
                // contains-search result rather than added to.
                if (rows.Count() == 0)
                {
                    rows = dtInst.Select(string.Format("taglist like '%BOND%' and (shortnamecn like '%{0}%'  or pinyin like '%{0}%')", EscapeLikeValue(condition))).Take(resultNum);
                }

                foreach (DataRow dataRow in rows)
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Tries an exact match on any of four name columns first. Otherwise the contains-search
        /// runs without a limit and is filtered: rows whose shortnamecn is empty or contains the
        /// fixed text checked below are skipped, until resultNum rows are kept.
        /// </summary>
        public DataTable SearchInst4(string condition, int resultNum)
        {
            DataTable dataTable = dtInst.Clone();

            lock (dtInst.Rows.SyncRoot)
            {
                var rows = dtInst.Select($"taglist like '%BOND%' and (bncshortnamelist = '{EscapeFilterValue(condition)}' or shortnamecn = '{EscapeFilterValue(condition)}'  or pinyin = '{EscapeFilterValue(condition)}' or pinyinfull = '{EscapeFilterValue(condition)}')").Take(resultNum);
                if (rows.Count() == 0)
                {
                    rows = dtInst.Select($"taglist like '%BOND%' and (bncshortnamelist like '%{EscapeLikeValue(condition)}%' or shortnamecn like '%{EscapeLikeValue(condition)}%'  or pinyin like '%{EscapeLikeValue(condition)}%' or pinyinfull like '%{EscapeLikeValue(condition)}%')");
                    if (rows.Count() > 0)
                    {
                        int count = 0;
                        foreach (DataRow row in rows)
                        {
                            string value = row["shortnamecn"]?.ToString() ?? "";
                            if (count < resultNum && !string.IsNullOrEmpty(value) && value.IndexOf("资管") < 0)
                            {
                                dataTable.ImportRow(row);
                                count += 1;
                            }

                            if (count == resultNum)
                            {
                                break;
                            }
                        }

                        // Only when every match was filtered out are the first resultNum
                        // unfiltered rows returned, so the filter never empties the result while
                        // matches exist.
                        if (count == 0)
                        {
                            rows = rows.Take(resultNum);
                            foreach (DataRow row in rows)
                            {
                                dataTable.ImportRow(row);
                            }
                        }
                    }
                }
                else
                {
                    foreach (DataRow row in rows)
                    {
                        dataTable.ImportRow(row);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Contains-search on shortnamecn only, returning at most 10 BOND-tagged rows.
        /// </summary>
        public DataTable SearchQuoteInst(string condition)
        {
            DataTable dataTable = dtInst.Clone();

            lock (dtInst.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtInst.Select(string.Format("taglist like '%BOND%' and (shortnamecn like '%{0}%')", EscapeLikeValue(condition))).Take(10))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Exact idbkey lookup, limited to BOND-tagged institutions.
        /// </summary>
        public DataTable SearchQuoteByIdbkey(string condition)
        {
            DataTable dataTable = dtInst.Clone();

            lock (dtInst.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtInst.Select(string.Format("taglist like '%BOND%' and idbkey = '{0}'", EscapeFilterValue(condition))).Take(10))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        #endregion Inst Datatable

        #region Broker Datatable

        /// <summary>
        /// Returns the live broker table, not a copy.
        /// </summary>
        public DataTable GetAllBrokerData()
        {
            return dtBroker;
        }

        /// <summary>
        /// Builds the broker columns and fills them from SQLite. Start calls it on the calling
        /// thread before any sync.
        /// </summary>
        private void InitBrokerData()
        {
            try
            {
                dtBroker.Columns.Add(new DataColumn("Idb_key", typeof(String)));
                dtBroker.Columns.Add(new DataColumn("AccountId", typeof(String)));
                dtBroker.Columns.Add(new DataColumn("Account", typeof(String)));
                dtBroker.Columns.Add(new DataColumn("AccountName", typeof(String)));
                dtBroker.Columns.Add(new DataColumn("UpdateTime", typeof(String)));
                dtBroker.Columns.Add(new DataColumn("PinYin", typeof(String)));
                dtBroker.Columns.Add(new DataColumn("Term_ids", typeof(String)));
                dtBroker.Columns.Add(new DataColumn("SerialNumber", typeof(String)));

                // Idb_key is the primary key used by AddBrokerRow for upserts.
                dtBroker.PrimaryKey = new DataColumn[] { dtBroker.Columns["Idb_key"] };
                dtBroker.DefaultView.Sort = "Idb_key ASC";

                // An empty store is left empty here. SearchBroker1, which Start runs right after,
                // switches to a full sync when SQLite has no UpdateTime.
                List<BrokerInfoPo> allBroker = SqliteManager.Instance.GetAllBroker();
                if (allBroker != null && allBroker.Count > 0)
                {
                    foreach (BrokerInfoPo brokerInfoPo in allBroker)
                    {
                        AddBrokerRow(brokerInfoPo);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
        }

        /// <summary>
        /// Upserts a broker by Idb_key under the row lock and returns true when it already existed.
        /// </summary>
        private bool AddBrokerRow(BrokerInfoPo i)
        {
            bool hasContain = false;
            lock (dtBroker.Rows.SyncRoot)
            {
                DataRow innerRow = dtBroker.NewRow();
                if (dtBroker.Rows.Contains(i.Idb_key))
                {
                    hasContain = true;
                    innerRow = dtBroker.Rows.Find(i.Idb_key);
                }
                innerRow[0] = i.Idb_key;
                innerRow[1] = i.AccountId;
                innerRow[2] = i.Account;
                innerRow[3] = i.AccountName;
                innerRow[4] = i.UpdateTime;
                innerRow[5] = i.PinYin;
                // Term_ids is stored as names, not codes, because every broker search filters with
                // Term_ids like '%BNC%'.
                innerRow[6] = TermIdsToName(i.Term_ids);
                innerRow[7] = i.SerialNumber;
                if (!dtBroker.Rows.Contains(i.Idb_key))
                {
                    dtBroker.Rows.Add(innerRow);
                }
            }
            return hasContain;
        }

        /// <summary>
        /// Turns a comma-separated list of term codes into the matching names, joined by commas;
        /// codes not listed are dropped. For example, 2,12,7 gives BNC,NCD, and input with no known
        /// code gives an empty string.
        /// </summary>
        private string TermIdsToName(string termIds)
        {
            string termNames = string.Empty;

            var terms = termIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var t in terms)
            {
                if (t == "1")
                {
                    termNames += "BCO,";
                }
                else if (t == "2")
                {
                    termNames += "BNC,";
                }
                else if (t == "11")
                {
                    termNames += "ABS,";
                }
                else if (t == "12")
                {
                    termNames += "NCD,";
                }
                else if (t == "33")
                {
                    termNames += "Bill,";
                }
            }

            if (!string.IsNullOrEmpty(termNames))
            {
                // Removes the trailing comma left by the loop.
                termNames = termNames.Substring(0, termNames.Length - 1);
            }

            return termNames;
        }

        /// <summary>
        /// Guarded by the shared IsSearching flag. Start also calls it once on the calling thread,
        /// before the background work begins.
        /// </summary>
        private void SearchBroker()
        {
            if (IsSearching)
            {
                return;
            }
            IsSearching = true;

            try
            {
                SearchBroker1();
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Search Broker failed!", ex);
            }
            finally
            {
                IsSearching = false;
            }
        }

        /// <summary>
        /// Incremental broker refresh using the newest UpdateTime in SQLite. It switches to
        /// SyncBroker under the same three conditions as the other data sets.
        /// </summary>
        private void SearchBroker1()
        {
            CRMRequestParamPo req = new CRMRequestParamPo();

            req.PageIndex = 1;
            req.PageSize = 1;

            BrokerInfoPo maxInfo = SqliteManager.Instance.GetBrokerMaxDate();
            if (maxInfo != null)
            {
                req.UpdateTime = maxInfo.UpdateTime;
            }

            var res = CRMCEDASvr.Instance.SearchBroker(req);
            if (res != null && "0000".Equals(res.Code))
            {
                if ((res.IsAll.HasValue && res.IsAll.Value == 0) || (string.IsNullOrWhiteSpace(req.UpdateTime) || IsAllUpdate(BrokerDataDBTime)))
                {
                    LogHelper.Debug("Start get all broker data.");
                    SyncBroker();

                    return;
                }

                int maxCount = res.TotalSize;
                int pageCount = 0;
                if (maxCount > 0)
                {
                    pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                }

                for (int i = 0; i < pageCount; i++)
                {
                    req.PageIndex = (i + 1);
                    req.PageSize = PageSize;
                    var data = CRMCEDASvr.Instance.SearchBroker(req);
                    if (data == null)
                    {
                        LogHelper.Error("SearchBroker1,请求第 " + req.PageIndex.ToString() + "页出错");
                        Thread.Sleep(1000);
                        i--;
                        continue;
                    }

                    if (data.Datas != null && data.Datas.Count > 0)
                    {
                        SqliteManager.Instance.InsertBroker(data.Datas);
                        foreach (BrokerInfoPo brokerInfoPo in data.Datas)
                        {
                            AddBrokerRow(brokerInfoPo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Full broker sync with the same count comparison and clear-and-reload steps as the other
        /// Sync methods.
        /// </summary>
        public void SyncBroker()
        {
            CRMRequestParamPo req = new CRMRequestParamPo();

            req.PageIndex = 1;
            req.PageSize = 1;

            var res = CRMCEDASvr.Instance.SearchBroker(req);
            if (res != null && "0000".Equals(res.Code))
            {
                int maxCount = res.TotalSize;
                LogHelper.Debug("MaxCount:" + maxCount.ToString() + ", dtBroker.Rows:" + dtBroker.Rows.Count.ToString());

                if (maxCount > 0 && maxCount != dtBroker.Rows.Count)
                {
                    LogHelper.Debug("Clear Broker datatable.");
                    ClearDataTable(dtBroker);

                    LogHelper.Debug("Clear Broker db.");
                    SqliteManager.Instance.DeleteBroker();

                    LogHelper.Debug("Start sync broker: reply count:" + maxCount.ToString() + ", db count:" + dtBroker.Rows.Count.ToString());
                    int pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                    for (int i = 0; i < pageCount; i++)
                    {
                        req.PageIndex = (i + 1);
                        req.PageSize = PageSize;
                        var data = CRMCEDASvr.Instance.SearchBroker(req);
                        if (data == null)
                        {
                            LogHelper.Error("SyncBroker,请求第 " + req.PageIndex.ToString() + "页出错");
                            Thread.Sleep(1000);
                            i--;
                            continue;
                        }
                        if (data.Datas != null && data.Datas.Count > 0)
                        {
                            foreach (BrokerInfoPo brokerInfoPo in data.Datas)
                            {
                                AddBrokerRow(brokerInfoPo);
                            }
                            SqliteManager.Instance.InsertBroker(data.Datas);
                        }
                    }
                }
            }

            RecordUpdateTime(DataDB, BrokerDataDBTime);
        }

        /// <summary>
        /// Returns up to five BNC brokers whose Account, AccountName or PinYin contains matchName,
        /// leaving out any broker whose AccountName equals filterName exactly.
        /// </summary>
        public DataTable SearchBroker(string matchName, string filterName)
        {
            DataTable dataTable = dtBroker.Clone();

            lock (dtBroker.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtBroker.Select(string.Format("Term_ids like '%BNC%' and (Account like '%{0}%' or AccountName like '%{0}%'  or PinYin like '%{0}%') and AccountName <> '{1}'", EscapeLikeValue(matchName), EscapeFilterValue(filterName))).Take(5))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Same contains-search without the exclusion, with a limit chosen by the caller.
        /// </summary>
        public DataTable SearchBroker2(string matchName, int resultNum)
        {
            DataTable dataTable = dtBroker.Clone();

            lock (dtBroker.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtBroker.Select(string.Format("Term_ids like '%BNC%' and (Account like '%{0}%' or AccountName like '%{0}%' or PinYin like '%{0}%')", EscapeLikeValue(matchName))).Take(resultNum))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Exact match on Account, AccountName or PinYin first; a contains-search is used only when
        /// no exact row exists.
        /// </summary>
        public DataTable SearchBroker3(string matchName, int resultNum)
        {
            DataTable dataTable = dtBroker.Clone();

            lock (dtBroker.Rows.SyncRoot)
            {
                var rows = dtBroker.Select(string.Format("Term_ids like '%BNC%' and (Account = '{0}' or AccountName = '{0}' or PinYin = '{0}')", EscapeFilterValue(matchName))).Take(resultNum);
                if (rows.Count() == 0)
                {
                    rows = dtBroker.Select(string.Format("Term_ids like '%BNC%' and (Account like '%{0}%' or AccountName like '%{0}%' or PinYin like '%{0}%')", EscapeLikeValue(matchName))).Take(resultNum);
                }

                foreach (DataRow dataRow in rows)
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// AccountName contains-search among BNC brokers, returning at most 10 rows.
        /// </summary>
        public DataTable SearchQuoteBroker(string matchName)
        {
            DataTable dataTable = dtBroker.Clone();

            lock (dtBroker.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtBroker.Select(string.Format("Term_ids like '%BNC%' and AccountName like '%{0}%'", EscapeLikeValue(matchName))).Take(10))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Exact Account lookup returning at most one BNC broker.
        /// </summary>
        public DataTable SearchQuoteBrokerByAccount(string account)
        {
            DataTable dataTable = dtBroker.Clone();

            lock (dtBroker.Rows.SyncRoot)
            {
                foreach (DataRow dataRow in
                    dtBroker.Select(string.Format("Term_ids like '%BNC%' and Account = '{0}'", EscapeFilterValue(account))).Take(1))
                {
                    dataTable.ImportRow(dataRow);
                }
            }
            return dataTable;
        }

        #region 债券评级

        /// <summary>
        /// /获取ceda的债券评级数据到本地
        /// </summary>
        private void InitFundObjectivesData()
        {
            try
            {
                // An empty SQLite store triggers a full SyncFundObjectives instead of a load.
                List<FundObjectivesInfo> allFundObjectives = SqliteManager.Instance.GetAllBondFundObjectives();
                if (allFundObjectives != null && allFundObjectives.Count > 0)
                {
                    foreach (var item in allFundObjectives)
                    {
                        AddFundObjectivesInfoRow(item);
                    }
                }
                else
                {
                    SyncFundObjectives();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(ex);
            }
        }

        /// <summary>
        /// Stores a record under Bond_Key, replacing any earlier one. Records missing Bond_ID or
        /// Bond_Key are skipped, and the method then returns false.
        /// </summary>
        private bool AddFundObjectivesInfoRow(FundObjectivesInfo i)
        {
            if (string.IsNullOrEmpty(i.Bond_ID) || string.IsNullOrEmpty(i.Bond_Key)) return false;
            bondDicFundObjectives.AddOrUpdate(i.Bond_Key, i, (string key, FundObjectivesInfo value) =>
            {
                return i;
            });
            return true;
        }

        /// <summary>
        /// 获取依规数据
        /// </summary>
        /// <returns></returns>
        public ConcurrentDictionary<string, FundObjectivesInfo> GetAllFundObjectivesByCode()
        {
            return bondDicFundObjectives;
        }

        /// <summary>
        /// Guarded by its own flag rather than IsSearching, so it can run while a bond, institution
        /// or broker refresh holds that flag.
        /// </summary>
        private void SearchFundObjectives()
        {
            if (_isSearchingFundObjectives)
            {
                return;
            }
            _isSearchingFundObjectives = true;

            try
            {
                SearchFundObjectivesInfo();
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Search FundObjectives failed!", ex);
            }
            finally
            {
                _isSearchingFundObjectives = false;
            }
        }

        /// <summary>
        /// Incremental fund-objective refresh keyed on the newest modify_date in SQLite. It
        /// switches to a full sync when IsAll is 0, SQLite has no date, or the last full sync is
        /// more than 24 hours old.
        /// </summary>
        private void SearchFundObjectivesInfo()
        {
            FunObjectSearchRequestPo req = new FunObjectSearchRequestPo();
            req.PageSize = 1;
            req.PageNum = 1;
            FundObjectivesInfo maxInfo = SqliteManager.Instance.GetFundObjectivesMaxDate();
            if (maxInfo != null)
            {
                req.modifyDate = maxInfo.modify_date;
            }

            var res = BaseCEDASvr.Instance.SearchFunObjects(req);
            if (res != null && "0000".Equals(res.Code))
            {
                int maxCount = res.Total;
                if ((res.IsAll.HasValue && res.IsAll.Value == 0) || (string.IsNullOrWhiteSpace(req.modifyDate) || IsAllUpdate(FundObjectivesDataDBTime)))
                {
                    LogHelper.Debug("Start get all bond data.");
                    SyncFundObjectives();

                    return;
                }
                int pageCount = 0;
                if (maxCount > 0)
                {
                    pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                }

                for (int i = 0; i < pageCount; i++)
                {
                    req.PageNum = (i + 1);
                    req.PageSize = PageSize;
                    var data = BaseCEDASvr.Instance.SearchFunObjects(req);
                    if (data == null)
                    {
                        LogHelper.Error("SearchFundObjectivesInfo,请求第 " + req.PageNum.ToString() + "页出错");
                        Thread.Sleep(1000);
                        i--;
                        continue;
                    }
                    if (data.datas != null && data.datas.Count > 0)
                    {
                        SqliteManager.Instance.InsertFundObjectives(data.datas);
                        foreach (FundObjectivesInfo fundObjectivesInfo in data.datas)
                        {
                            AddFundObjectivesInfoRow(fundObjectivesInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// /同步债券评级到本地
        /// </summary>
        public void SyncFundObjectives()
        {
            // Full sync that compares the server total with the dictionary count. On a positive
            // mismatch, the dictionary and SQLite are cleared and all pages are reloaded.
            FunObjectSearchRequestPo req = new FunObjectSearchRequestPo();

            req.PageSize = 1;
            req.PageNum = 1;

            var res = BaseCEDASvr.Instance.SearchFunObjects(req);
            if (res != null && "0000".Equals(res.Code))
            {
                int maxCount = res.Total;
                LogHelper.Debug("FundObjectives maxCount:" + maxCount.ToString() + ", bondDic.Rows:" + bondDicFundObjectives.Count.ToString());
                if (maxCount > 0 && maxCount != bondDicFundObjectives.Count)
                {
                    LogHelper.Debug("Clear FundObjectives dictionary.");
                    ClearFundObjectivesDic();

                    LogHelper.Debug("Clear FundObjectives db.");
                    SqliteManager.Instance.DeleteFundObjectives();

                    LogHelper.Debug("Start sync FundObjectives: reply count:" + maxCount.ToString() + ", db count:" + bondDicFundObjectives.Count.ToString());

                    int pageCount = maxCount % PageSize == 0 ? maxCount / PageSize : maxCount / PageSize + 1;
                    for (int i = 0; i < pageCount; i++)
                    {
                        req.PageNum = (i + 1);
                        req.PageSize = PageSize;
                        var data = BaseCEDASvr.Instance.SearchFunObjects(req);
                        if (data == null)
                        {
                            LogHelper.Error("SyncFunObject,请求第 " + req.PageNum.ToString() + "页出错");
                            Thread.Sleep(1000);
                            i--;
                            continue;
                        }
                        if (data.datas != null && data.datas.Count > 0)
                        {
                            foreach (FundObjectivesInfo fundObjectivesInfo in data.datas)
                            {
                                AddFundObjectivesInfoRow(fundObjectivesInfo);
                            }
                            SqliteManager.Instance.InsertFundObjectives(data.datas);
                        }
                    }
                }
            }

            RecordUpdateTime(DataDB, FundObjectivesDataDBTime);
        }

        /// <summary>
        /// Empties only the in-memory dictionary; SyncFundObjectives deletes the SQLite rows in a
        /// separate step.
        /// </summary>
        private void ClearFundObjectivesDic()
        {
            bondDicFundObjectives.Clear();
        }

        #endregion 债券评级

        #endregion Broker Datatable

        /// <summary>
        /// Writes a sync time to the INI file under datadb and key. With no value given, it uses
        /// the current local time formatted as yyyy-MM-dd HH:mm:ss, which DateTime.TryParse reads
        /// back in UpdateBaseData and IsAllUpdate. Failures are only logged.
        /// </summary>
        private void RecordUpdateTime(string datadb, string key, string value = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }

                IniFileHelper.WriteValue(datadb, key, value);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.ToString());
            }
        }
    }
}
