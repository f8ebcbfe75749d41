// Stand-in for the PT message server, which can't be had here: plain HTTP that takes the XML
// documents PTDevice posts. Its messages are the ReturnMessage elements of an XML file
// (stubs/pt-messages.xml), read again at each request, oldest first. GetLastIdentifier answers
// the newest message; RequestDelivery answers the messages from the rid it names on.
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace StandIn
{
    public class PTServer : HttpStandIn
    {
        private readonly string _path;

        public PTServer(int port, string path) : base(port)
        {
            _path = path;
        }

        protected override string Answer(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            XElement call = XDocument.Parse(body).Root;
            XElement[] messages = XDocument.Load(_path).Root.Elements("ReturnMessage").ToArray();
            if (call.Name == "GetLastIdentifier")
            {
                messages = messages.Skip(messages.Length - 1).ToArray();
            }
            else if (call.Name == "RequestDelivery")
            {
                long rid = (long)call.Element("ReturnMessage").Attribute("rid");
                messages = messages.Where(m => (long)m.Attribute("rid") >= rid).ToArray();
            }
            else
            {
                response.StatusCode = 400;
                return string.Empty;
            }
            response.ContentType = "text/xml; charset=utf-8";
            return new XElement(call.Name + "Response", messages).ToString();
        }
    }
}
