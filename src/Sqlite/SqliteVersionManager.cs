/*
 * Provides one shared SQLite connection to the current database file under ./data. GetConn builds
 * it lazily under a lock: it creates the directory if needed, deletes each file listed in
 * HistoryVersionStr that exists, then constructs the connection for Version. A failure is logged
 * and null is returned, and the next call tries again, including the deletions.
 */
using System;
using System.Data.SQLite;
using System.IO;
using RALMETEC.Frame.Utils;

namespace RALMETEC.Data.Plugin.Sqlite
{
    public class SqliteVersionManager
    {
        public static readonly string Version = "ralmetec_2.20.5.db";

        public static readonly string HistoryVersionStr =
            "ralmetec_0.5.0.db,ralmetec_2.7.5.db,ralmetec_2.8.5.db,ralmetec_2.9.5.db,ralmetec_2.10.5.db,ralmetec_2.17.5.db,ralmetec_2.13.5.db,ralmetec_2.19.5.db";

        /// <summary>
        /// A relative path, so it resolves against the process working directory.
        /// </summary>
        public static readonly string DBFile = "./data/{0}";

        /// <summary>
        /// Guards creation so concurrent first calls build only one connection.
        /// </summary>
        private static readonly object syncRoot = new object();
        private static SQLiteConnection conn;

        public static SQLiteConnection GetConn()
        {
            lock (syncRoot)
            {
                if (conn == null)
                    try
                    {
                        var dirPath = "./data";
                        if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);

                        //如果存在历史数据库文件，则删除
                        var historylist = HistoryVersionStr.Split(',');
                        foreach (var ver in historylist)
                        {
                            var historyfile = string.Format(DBFile, ver);
                            if (File.Exists(historyfile))
                            {
                                File.Delete(historyfile);
                            }
                        }

                        var currentFile = string.Format(DBFile, Version);
                        // The connection is only constructed here, not opened; callers must open
                        // it.
                        conn = new SQLiteConnection(string.Format("Data Source={0}", currentFile));
                    }
                    catch (Exception e)
                    {
                        // Errors from directory creation, file deletion or the connection
                        // constructor end here, so callers must handle a null return.
                        LogHelper.Error(e);
                        conn = null;
                    }

                return conn;
            }
        }
    }
}
