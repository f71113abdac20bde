using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace License_Manager.Tests
{
    /// <summary>
    /// A listener on 127.0.0.1 that answers every request with one status and body, and keeps
    /// the last request. It stands for the activation service refusing, never for a licence.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public string Url { get; }
        public string Method, Path, Authorization, Accept, ContentType, Body;

        public TestServer(int status, string body = "", int port = 0)
        {
            Url = "http://127.0.0.1:" + (port == 0 ? FreePort() : port) + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    var request = context.Request;
                    Method = request.HttpMethod;
                    Path = request.Url.AbsolutePath;
                    Authorization = request.Headers["Authorization"];
                    Accept = request.Headers["Accept"];
                    ContentType = request.ContentType;
                    using (var reader = new StreamReader(request.InputStream))
                        Body = reader.ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>An address on this machine where nothing listens.</summary>
        public static string NoServer() => "http://127.0.0.1:" + FreePort() + "/";

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The port of ConfigurationManager.AppSettings["httpsPath"], which the tests' App.config
        /// points at this machine.
        /// </summary>
        public static int HttpsPathPort() => new Uri(ConfigurationManager.AppSettings["httpsPath"]).Port;

        public void Dispose() => listener.Close();
    }
}
