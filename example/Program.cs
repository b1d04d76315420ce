// Example host: does the frame's part for the two plug-ins. It sets what the frame knows after
// login, loads CRMPlugin and BasePlugin through the host stand-in against the CEDA server
// stand-in, and then takes lines from standard input.
using Ats.Foundation.Message;
using CEDA.Server;
using RALMETEC.Common.Model.Base;
using RALMETEC.Common.Utils;
using RALMETEC.Data.Plugin;
using RALMETEC.Data.Plugin.Handler;
using RALMETEC.Frame.Plugin;
using RALMETEC.Frame.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RALMETEC.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Defaults that the command line can override; only these five names are accepted.
            var settings = new Dictionary<string, string>
            {
                ["--ceda"] = "example/ceda",
                ["--termids"] = "1,2",
                ["--loadbond"] = "true",
                ["--quicksearch"] = "true",
                ["--reset"] = ""
            };
            // Arguments are taken as name/value pairs, and an unpaired name at the end is skipped:
            // "--termids 1 --reset" sets --termids to "1" and leaves --reset at its default.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (!settings.ContainsKey(args[i])) throw new ArgumentException("unknown setting " + args[i]);
                settings[args[i]] = args[i + 1];
            }

            // These values are set before host.Load, which runs each plug-in's load().
            CedaServer.DataFolder = settings["--ceda"];
            LocalEnv.UserInfo.SessionID = "example-session";
            LocalEnv.UserInfo.Termids = settings["--termids"];
            // bool.Parse throws on any text other than true or false, ignoring case.
            LocalEnv.ConfInfo.CanGoodsQuickSearch = bool.Parse(settings["--quicksearch"]);
            LocalEnv.ConfInfo.ResetDataTime = settings["--reset"];
            LoadConfig.LoadBond = bool.Parse(settings["--loadbond"]);

            var host = new PluginHost();
            // Each broadcast is echoed as JSON before the plug-ins are notified.
            host.Broadcasting += (name, o) => Console.WriteLine("broadcast {0}: {1}", name, MsgHelper.Serializer(o));
            // The host loads plug-ins in PluginKey order, not in argument order.
            host.Load(new CRMPlugin(), new BasePlugin());

            // Institutions and contacts load in the background: give them up to 10 s before the
            // first line is read, so that piped searches see them.
            var watch = Stopwatch.StartNew();
            // The loop ends once both tables have rows or 10 s have passed. On a timeout, the
            // searches below run on whatever has loaded so far.
            while (watch.ElapsedMilliseconds < 10000 && (DataHandler.Instance.GetAllInstData().Rows.Count == 0 || DataHandler.Instance.GetAllContactData().Rows.Count == 0))
            {
                Thread.Sleep(100);
            }

            string line;
            // ReadLine gives null at end of input, so piped input ends the loop and the plug-ins
            // are terminated.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                // Splitting into at most three parts keeps a published body whole: "publish t
                // {"a": 1}" gives the topic "t" and the body {"a": 1}.
                string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                // A topic with no body publishes a null body. A bare "publish" has one part, so it
                // falls through to the search branch.
                if (parts[0] == "publish" && parts.Length > 1)
                {
                    CedaServer.Publish(parts[1], parts.Length > 2 ? parts[2] : null);
                }
                else if (line == "objects")
                {
                    foreach (var item in host.Objects.OrderBy(o => o.Key))
                    {
                        // Tables report their row count; every other registered object is counted
                        // as an ICollection.
                        int count = item.Value is DataTable table ? table.Rows.Count : ((ICollection)item.Value).Count;
                        Console.WriteLine("{0}: {1}", item.Key, count);
                    }
                }
                else
                {
                    // Each of the three table searches is capped at 20 rows; the bond search below
                    // is called without a cap.
                    Print("brokers", DataHandler.Instance.SearchBroker2(line, 20));
                    Print("institutions", DataHandler.Instance.SearchInst2(line, 20));
                    Print("contacts", DataHandler.Instance.SearchContact(line, 20));
                    List<BondsInfoPo> bonds = DataHandler.Instance.SearchBond(line);
                    Console.WriteLine("bonds: {0}", bonds.Count);
                    foreach (BondsInfoPo bond in bonds)
                    {
                        Console.WriteLine("  {0} | {1} | {2}", bond.BondID, bond.ShortName, bond.RemaingingTime);
                    }
                }
            }
            host.Terminate();
        }

        /// <summary>
        /// Prints one line per row, skipping DBNull and empty values, so the columns of different
        /// rows do not line up.
        /// </summary>
        private static void Print(string title, DataTable table)
        {
            Console.WriteLine("{0}: {1}", title, table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray.Where(v => v != DBNull.Value && v.ToString() != "")));
            }
        }
    }
}
