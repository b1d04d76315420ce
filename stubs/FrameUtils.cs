// Stand-in for the frame's utilities (RALMETEC.Frame.Utils): log file, login environment, INI file
// and server clock. Not the real frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RALMETEC.Frame.Utils
{
    /// <summary>
    /// One timestamped line per call, appended to ./log/yyyyMMdd.log.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object syncRoot = new object();

        private static void Write(string level, string text)
        {
            lock (syncRoot)
            {
                Directory.CreateDirectory("./log");
                File.AppendAllText(Path.Combine("./log", DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine));
            }
        }

        public static void Info(string text) => Write("INFO", text);
        public static void Info(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public static void Debug(string text) => Write("DEBUG", text);
        public static void Warn(string text) => Write("WARN", text);
        public static void Warn(Exception ex) => Write("WARN", ex.ToString());
        public static void Warn(string text, Exception ex) => Write("WARN", text + " " + ex);
        public static void Error(string text) => Write("ERROR", text);
        public static void Error(Exception ex) => Write("ERROR", ex.ToString());
    }

    public class UserInfo
    {
        public string SessionID { get; set; }

        /// <summary>
        /// Comma-separated goods type codes the user may trade, e.g. "1,2".
        /// </summary>
        public string Termids { get; set; } = "";
    }

    public class ConfInfo
    {
        /// <summary>
        /// Daily sync time as HH:mm:ss; empty means a random night time.
        /// </summary>
        public string ResetDataTime { get; set; }

        public bool CanGoodsQuickSearch { get; set; }
    }

    /// <summary>
    /// What the frame knows after login; the host sets it before loading plug-ins.
    /// </summary>
    public static class LocalEnv
    {
        public static UserInfo UserInfo { get; } = new UserInfo();
        public static ConfInfo ConfInfo { get; } = new ConfInfo();
    }

    /// <summary>
    /// Reads and writes key=value lines under [section] headers in ./RALMETEC.ini.
    /// </summary>
    public static class IniFileHelper
    {
        public static readonly string FilePath = "./RALMETEC.ini";
        private static readonly object syncRoot = new object();

        public static string ReadValue(string section, string key)
        {
            lock (syncRoot)
            {
                List<string> lines = ReadLines();
                int index = FindKey(lines, section, key);
                return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
        }

        public static void WriteValue(string section, string key, string value)
        {
            lock (syncRoot)
            {
                List<string> lines = ReadLines();
                int index = FindKey(lines, section, key);
                if (index >= 0)
                {
                    lines[index] = key + "=" + value;
                }
                else
                {
                    int header = lines.FindIndex(l => l.Trim() == "[" + section + "]");
                    if (header < 0)
                    {
                        lines.Add("[" + section + "]");
                        header = lines.Count - 1;
                    }
                    lines.Insert(header + 1, key + "=" + value);
                }
                File.WriteAllLines(FilePath, lines);
            }
        }

        private static List<string> ReadLines()
        {
            return File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
        }

        /// <summary>
        /// Index of the key's line inside the section, or -1.
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    inSection = line == "[" + section + "]";
                }
                else if (inSection && line.Contains('=') && line.Substring(0, line.IndexOf('=')).Trim() == key)
                {
                    return i;
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// The local clock stands in for the server's.
    /// </summary>
    public static class DateTimeEx
    {
        public static DateTime ServerTime => DateTime.Now;
    }
}
