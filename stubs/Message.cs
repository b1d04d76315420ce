// Stand-in for the messaging library (Ats.Foundation.Message, com.adaptiveMQ2.message): messages,
// the JSON serializer and the bus client that CEDA services derive from. Not the real library.
using CEDA.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Ats.Foundation.Message.Serializer
{
    public enum MsgSerializerType
    {
        JSON
    }
}

namespace Ats.Foundation.Message
{
    using Ats.Foundation.Message.Serializer;
    using com.adaptiveMQ2.message;

    public class AtsMsgHeader
    {
        public string Code { get; set; }
        public string SendTime { get; set; }
    }

    public class AtsMsg<T>
    {
        public AtsMsgHeader Header { get; set; } = new AtsMsgHeader();
        public T Body { get; set; }
    }

    public static class AtsMsgHelper
    {
        public static AtsMsg<T> CreateAtsMessage<T>()
        {
            return new AtsMsg<T>();
        }
    }

    /// <summary>
    /// JSON through Newtonsoft.Json; date-like strings stay strings.
    /// </summary>
    public static class MsgHelper
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public static string Serializer<T>(T o)
        {
            return JsonConvert.SerializeObject(o, settings);
        }

        public static T Deserialize<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text, settings);
        }

        public static T Deserialize<T>(string text, MsgSerializerType serializerType)
        {
            return Deserialize<T>(text);
        }
    }

    /// <summary>
    /// Bus client of one CEDA service: requests, subscriptions, and pushed messages handed to
    /// CEDAToAtsMsg.
    /// </summary>
    public abstract class BaseCEDAServer
    {
        public void SubScribe(string svrId, string[] topics)
        {
            CedaServer.Subscribe(this, topics);
        }

        public void SubScribeWithImage(string[] topics, string svrId, string sessionId)
        {
            CedaServer.SubscribeWithImage(this, topics, sessionId);
        }

        public void UnSubScribe(string svrId, string[] topics)
        {
            CedaServer.Unsubscribe(this, topics);
        }

        /// <summary>
        /// Null when the server gives no reply.
        /// </summary>
        protected AtsMsg<T> RequestMessage<T>(string svrId, string topic, string content, string serializerType)
        {
            JObject reply = CedaServer.Request(topic, content);
            if (reply == null) return null;
            AtsMsg<T> msg = AtsMsgHelper.CreateAtsMessage<T>();
            msg.Header.Code = (string)reply["Code"];
            msg.Body = MsgHelper.Deserialize<T>(reply.ToString());
            return msg;
        }

        /// <summary>
        /// Turns a pushed message into an AtsMsg; a service that takes pushes overrides it.
        /// </summary>
        public virtual AtsMsg<object> CEDAToAtsMsg(Message msg)
        {
            return AtsMsgHelper.CreateAtsMessage<object>();
        }
    }
}

namespace com.adaptiveMQ2.message
{
    public class Message
    {
        public string Destination { get; set; }
        public object MessageBody { get; set; }
    }

    /// <summary>
    /// Numbered fields of a pushed message.
    /// </summary>
    public class MessageRecord
    {
        private readonly Dictionary<int, object> fields = new Dictionary<int, object>();

        public int haseField(int key) => fields.ContainsKey(key) ? 1 : 0;
        public int getInt(int key) => (int)fields[key];
        public string getString(int key) => (string)fields[key];

        public string getGZIPString(int key)
        {
            using (var gzip = new GZipStream(new MemoryStream((byte[])fields[key]), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public void setInt(int key, int value) => fields[key] = value;
        public void setString(int key, string value) => fields[key] = value;

        public void setGZIPString(int key, string value)
        {
            var buffer = new MemoryStream();
            using (var gzip = new GZipStream(buffer, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                gzip.Write(bytes, 0, bytes.Length);
            }
            fields[key] = buffer.ToArray();
        }
    }
}
