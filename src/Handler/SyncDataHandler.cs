/*
 * Schedules a once-a-day refresh of reference data and runs it. Start picks a time of day and arms
 * a timer that fires first at that time and then every 24 hours. The time comes either from the
 * configured ResetDataTime in hour:minute:second form or from a random choice in the early hours.
 * Each firing queues one thread-pool job that syncs brokers, institutions, contacts, bonds (when
 * enabled in config) and fund objectives, in that order. Each step has its own try block, so a
 * failure is logged and the next step still runs.
 */
using RALMETEC.Frame.Utils;
using System;
using System.Threading;

namespace RALMETEC.Data.Plugin.Handler
{
    public class SyncDataHandler
    {
        private static SyncDataHandler instance = new SyncDataHandler();

        public static SyncDataHandler Instance => instance;

        private SyncDataHandler() { }

        /// <summary>
        /// Kept in a field so the timer stays referenced and keeps firing; an unreferenced
        /// System.Threading.Timer can be garbage-collected.
        /// </summary>
        private Timer timer;
        Random random = new Random();
        public void Start()
        {
            int hour = 0, min = 0, second = 0;
            bool isRandom = true;
            if (!string.IsNullOrEmpty(LocalEnv.ConfInfo.ResetDataTime))
            {
                string[] timeString = LocalEnv.ConfInfo.ResetDataTime.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                // At least three parts are needed; a value such as "3:30" falls back to a random
                // time. Parts that fail to parse become 0, so "x:15:00" schedules 00:15:00.
                if (timeString != null && timeString.Length > 2)
                {
                    int.TryParse(timeString[0], out hour);
                    int.TryParse(timeString[1], out min);
                    int.TryParse(timeString[2], out second);
                    isRandom = false;
                }
                else
                {
                    // Random picks: hour 2 to 5, minute and second 10 to 58, because Next excludes
                    // its upper bound.
                    hour = random.Next(2, 6);
                    min = random.Next(10, 59);
                    second = random.Next(10, 59);
                }
            }
            else
            {
                hour = random.Next(2, 6);
                min = random.Next(10, 59);
                second = random.Next(10, 59);
            }

            DateTime date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hour, min, second);
            // A random time is always moved to tomorrow, so it never fires on the day Start runs.
            // A configured time stays today only if it is still ahead. For example, with
            // "03:00:00", calling Start at 01:00 fires in two hours, while calling it at 04:00
            // moves the run to tomorrow.
            if (isRandom)
            {
                date = date.AddDays(1);
            }
            if (date < DateTime.Now)
            {
                date = date.AddDays(1);
            }
            // Delay until the first run; the one-day period then repeats at the same clock time.
            TimeSpan startTimeSpan = date - DateTime.Now;
            TimeSpan periodTimeSpan = new TimeSpan(1, 0, 0, 0);
            timer = new Timer(SyncData, null, startTimeSpan, periodTimeSpan);
            LogHelper.Debug(string.Format("Sync data time {0}:{1}:{2}", date.Hour, date.Minute, date.Second));
        }

        private void SyncData(object obj)
        {
            // Queuing the work lets the timer callback return at once while the sync steps run on
            // a separate pool thread.
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    LogHelper.Debug("Start sync broker.");
                    DataHandler.Instance.SyncBroker();
                }
                catch (Exception ex)
                {
                    LogHelper.Debug("Sync broker exception.");
                    LogHelper.Error(ex);
                }

                try
                {
                    LogHelper.Debug("Start sync insts.");
                    DataHandler.Instance.SyncInsts();
                }
                catch (Exception ex)
                {
                    LogHelper.Debug("Sync insts exception.");
                    LogHelper.Error(ex);
                }

                try
                {
                    LogHelper.Debug("Start sync contact.");
                    DataHandler.Instance.SyncContact();
                }
                catch (Exception ex)
                {
                    LogHelper.Debug("Sync contact exception.");
                    LogHelper.Error(ex);
                }

                try
                {
                    // Bond sync runs only when LoadConfig.LoadBond is set; an exception while
                    // reading the flag is caught and logged like a sync failure.
                    if (RALMETEC.Common.Utils.LoadConfig.LoadBond)
                    {
                        LogHelper.Debug("Start sync bond.");
                        DataHandler.Instance.SyncBond();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Debug("Sync bond exception.");
                    LogHelper.Error(ex);
                }
                
                try
                {
                    LogHelper.Debug("Start sync FundObjectives.");
                    DataHandler.Instance.SyncFundObjectives();
                }
                catch (Exception ex)
                {
                    LogHelper.Debug("Sync FundObjectives exception.");
                    LogHelper.Error(ex);
                }
            });
        }
    }
}
