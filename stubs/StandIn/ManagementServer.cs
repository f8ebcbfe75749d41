// Stand-in for the management server, which can't be had here: SOAP 1.1 over plain HTTP for the
// contract of src/managementsvcPortType.cs and src/Reference.cs (StartSession, StopSession,
// SendMessage in namespace urn:managementsvc). It asks for Basic credentials (the password is not
// checked), keeps sessions, decodes each message as the project's class that MessageClass names,
// keeps and prints it, and answers the protobuf reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using message.common;
using message.operation.usermng;
using message.realtime;
using ProtoBuf;

namespace StandIn
{
    public class ManagementServer : HttpStandIn
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Service = "urn:managementsvc";

        public ManagementServer(int port) : base(port)
        {
        }

        public HashSet<string> Sessions { get; } = new HashSet<string>();

        /// <summary>The messages received, decoded, in order.</summary>
        public List<object> Received { get; } = new List<object>();

        protected override string Answer(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            if (request.Headers["Authorization"] == null)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"managementsvc\"");
                return string.Empty;
            }

            XElement call = XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First();
            string sessionId = (string)call.Element(Service + "SessionID");
            object[] members;
            if (call.Name.LocalName == "StartSession")
            {
                sessionId = Guid.NewGuid().ToString("N");
                Sessions.Add(sessionId);
                members = new object[] { 0, sessionId };
            }
            else if (call.Name.LocalName == "StopSession")
            {
                Sessions.Remove(sessionId);
                members = new object[] { 0 };
            }
            else
            {
                members = Send(sessionId, (string)call.Element(Service + "MessageClass"), (string)call.Element(Service + "MessageInput"));
            }

            string[] names = { "ErrorCode", call.Name.LocalName == "StartSession" ? "SessionID" : "MessageOutput" };
            response.ContentType = "text/xml; charset=utf-8";
            return new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Service + (call.Name.LocalName + "Response"),
                members.Select((value, i) => new XElement(Service + names[i], value))))).ToString();
        }

        private object[] Send(string sessionId, string messageClass, string messageInput)
        {
            if (!Sessions.Contains(sessionId))
            {
                return new object[] { -2, string.Empty };
            }
            Type type = typeof(CommonResponse).Assembly.GetType(messageClass);
            if (type == null || !type.IsDefined(typeof(ProtoContractAttribute), false))
            {
                return new object[] { -1, string.Empty };
            }

            object message = Serializer.NonGeneric.Deserialize(type, new MemoryStream(Convert.FromBase64String(messageInput)));
            lock (Received)
            {
                Received.Add(message);
            }
            Console.WriteLine("{0}{1}", type.Name, Describe(message));

            MemoryStream reply = new MemoryStream();
            Serializer.NonGeneric.Serialize(reply, message is UpdateRealtimeUserStatus ? new UpdateRealtimeUserStatusResponse() : new CommonResponse());
            return new object[] { 0, Convert.ToBase64String(reply.ToArray()) };
        }

        private static string Describe(object message)
        {
            if (message is BatchUpdateInstrumentRealtimeInfo batch)
            {
                return string.Concat(batch.realtime_info.Select(r => string.Format("\n  {0} {1}:{2}", r.common_info?.serial_number, r.basic_info?.device_active,
                    string.Concat(r.record_info?.sensor_record_info.Select(s => string.Format(" {0}={1}", s.common_info?.sensor_name, s.reading)) ?? new string[0]))));
            }
            if (message is UpdateRealtimeUserStatus user)
            {
                return string.Format(": user {0}, alarm status {1}", user.user_status.user_account, user.user_status.user_alarm_status);
            }
            return string.Empty;
        }
    }
}
