// The shared part of the HTTP stand-ins (ManagementServer.cs, PTServer.cs): an HttpListener on
// 127.0.0.1 that hands each request's body to Answer and sends back its text.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace StandIn
{
    public abstract class HttpStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Listens on a port; 0 takes a free one.</summary>
        protected HttpStandIn(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public int Port { get; private set; }

        public string Url
        {
            get { return string.Format("http://127.0.0.1:{0}/", Port); }
        }

        protected abstract string Answer(HttpListenerRequest request, HttpListenerResponse response, string body);

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                    {
                        writer.Write(Answer(context.Request, context.Response, body));
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
