// Stand-in for the CEDA message server, in process. It answers requests from the records in
// <DataFolder>/<topic>.json, read again at every request, and pushes published messages to the
// subscribed bus clients. Not the real server.
using Ats.Foundation.Message;
using com.adaptiveMQ2.message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CEDA.Server
{
    public static class CedaServer
    {
        /// <summary>
        /// Folder of the served records, one JSON array per topic.
        /// </summary>
        public static string DataFolder { get; set; } = "ceda";

        private static readonly object syncRoot = new object();
        private static readonly Dictionary<string, HashSet<BaseCEDAServer>> subscribers = new Dictionary<string, HashSet<BaseCEDAServer>>();
        private static readonly Dictionary<string, Message> lastMessages = new Dictionary<string, Message>();

        /// <summary>
        /// The reply to a request, or null for a topic that is not served.
        /// </summary>
        public static JObject Request(string topic, string content)
        {
            JObject req = Parse(content) as JObject ?? new JObject();
            switch (topic)
            {
                case "ralmetec.broker.crm.account.query":
                case "ralmetec.broker.crm.inst.query":
                case "ralmetec.broker.crm.contact.query":
                    return Page(Changed(Records(topic), req, "UpdateTime", "UpdateTime"), req["PageIndex"], req["PageSize"], "Datas", "TotalSize");
                case "ralmetec.base.search":
                    return Page(Changed(Records(topic), req, "BondModifyDate", "BondModifyDate", "BondListInfoModifyDate", "BondListInfoModifyDate"), req["PageNum"], req["PageSize"], "datas", "Total");
                case "ralmetec.base.fundobjectives":
                    return Page(Changed(Records(topic), req, "modify_date", "modifyDate"), req["PageNum"], req["PageSize"], "datas", "Total");
                case "ralmetec.base.valuation":
                    string[] codes = ((string)req["bondcode"] ?? "").Split(',');
                    return new JObject { ["Code"] = "0000", ["Datas"] = new JArray(Records(topic).Where(v => codes.Contains((string)v["BondCode"]))) };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Pushes a message to every client subscribed to the topic: the body in field 3 (gzip
        /// with field 5 set to 1 when asked), the send time in field 7. A null body is left out.
        /// </summary>
        public static void Publish(string topic, string body, bool gzip = false)
        {
            var record = new MessageRecord();
            if (body != null && gzip)
            {
                record.setGZIPString(3, body);
                record.setInt(5, 1);
            }
            else if (body != null)
            {
                record.setString(3, body);
            }
            record.setString(7, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            var msg = new Message { Destination = topic, MessageBody = record };
            List<BaseCEDAServer> targets;
            lock (syncRoot)
            {
                lastMessages[topic] = msg;
                targets = subscribers.TryGetValue(topic, out var set) ? set.ToList() : new List<BaseCEDAServer>();
            }
            foreach (BaseCEDAServer target in targets)
            {
                target.CEDAToAtsMsg(msg);
            }
        }

        public static void Subscribe(BaseCEDAServer client, string[] topics)
        {
            lock (syncRoot)
            {
                foreach (string topic in topics)
                {
                    if (!subscribers.ContainsKey(topic)) subscribers[topic] = new HashSet<BaseCEDAServer>();
                    subscribers[topic].Add(client);
                }
            }
        }

        /// <summary>
        /// Subscribes, then delivers each topic's last published message at once. Without a
        /// session the server refuses.
        /// </summary>
        public static void SubscribeWithImage(BaseCEDAServer client, string[] topics, string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            Subscribe(client, topics);
            foreach (string topic in topics)
            {
                Message last;
                lock (syncRoot)
                {
                    lastMessages.TryGetValue(topic, out last);
                }
                if (last != null) client.CEDAToAtsMsg(last);
            }
        }

        public static void Unsubscribe(BaseCEDAServer client, string[] topics)
        {
            lock (syncRoot)
            {
                foreach (string topic in topics)
                {
                    if (subscribers.TryGetValue(topic, out var set)) set.Remove(client);
                }
            }
        }

        private static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None })
            {
                return reader.Read() ? JToken.Load(reader) : null;
            }
        }

        private static List<JObject> Records(string topic)
        {
            string file = Path.Combine(DataFolder, topic + ".json");
            return File.Exists(file) ? ((JArray)Parse(File.ReadAllText(file))).Cast<JObject>().ToList() : new List<JObject>();
        }

        /// <summary>
        /// With no change time in the request, every record; else those whose time in any named
        /// field is later than the request's. Pairs of (record field, request key).
        /// </summary>
        private static IEnumerable<JObject> Changed(List<JObject> records, JObject req, params string[] fieldAndKey)
        {
            var since = new List<(string Field, string Time)>();
            for (int i = 0; i < fieldAndKey.Length; i += 2)
            {
                string time = (string)req[fieldAndKey[i + 1]];
                if (!string.IsNullOrEmpty(time)) since.Add((fieldAndKey[i], time));
            }
            return since.Count == 0 ? records
                : records.Where(r => since.Any(s => string.CompareOrdinal((string)r.GetValue(s.Field, StringComparison.OrdinalIgnoreCase), s.Time) > 0));
        }

        private static JObject Page(IEnumerable<JObject> matches, JToken pageNum, JToken pageSize, string listKey, string totalKey)
        {
            List<JObject> all = matches.ToList();
            int size = pageSize == null ? all.Count : (int)pageSize;
            int skip = pageNum == null ? 0 : ((int)pageNum - 1) * size;
            return new JObject { ["Code"] = "0000", [listKey] = new JArray(all.Skip(skip).Take(size)), [totalKey] = all.Count };
        }
    }
}
