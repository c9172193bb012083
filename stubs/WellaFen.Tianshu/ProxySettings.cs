// Stand-in for WellaFen.Tianshu, the maker's client library for its cloud service (not to be had),
// written from the app's calls. Every call is a real HTTP POST to the stand-in service
// (stubs/CloudStandIn), made through the proxy set here.
// Settings (environment variable, else the host program's appSettings key, else the default):
//   TianshuBaseUrl     base address of the service             default http://127.0.0.1:18080/
//   TianshuSandboxUrl  base address after SwitchApiToSandbox   default TianshuBaseUrl
//   TianshuPreUrl      base address after SwitchApiToPre       default TianshuBaseUrl
// Addresses under ".example" (the ones the app names) are reached at the base address instead.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WellaFen.Tianshu
{
    public static class ProxySettings
    {
        /// <summary>Numerically equal to the app's ProxyType.</summary>
        public enum ProxyMode { IE = 0, Http = 1, Socks = 2 }

        public static ProxyMode Mode { get; set; }
        public static string Address { get; set; }
        public static int Port { get; set; }
        public static string UserName { get; set; }
        public static string Password { get; set; }

        /// <summary>A request to uri through the configured proxy: the system (IE) proxy, an HTTP
        /// proxy, or a SOCKS5 proxy reached through a one-connection loopback tunnel (http only).</summary>
        internal static HttpWebRequest CreateRequest(Uri uri)
        {
            if (Mode == ProxyMode.Socks)
            {
                var tunnel = new UriBuilder(uri) { Host = "127.0.0.1", Port = SocksTunnel(uri.Host, uri.Port) }.Uri;
                var request = (HttpWebRequest)WebRequest.Create(tunnel);
                request.Host = uri.Authority;
                request.Proxy = null;
                request.KeepAlive = false;
                return request;
            }
            var r = (HttpWebRequest)WebRequest.Create(uri);
            r.Proxy = Mode == ProxyMode.Http ? new FixedProxy(new Uri("http://" + Address + ":" + Port + "/"), Credentials()) : WebRequest.GetSystemWebProxy();
            return r;
        }

        private static NetworkCredential Credentials()
        {
            return string.IsNullOrEmpty(UserName) ? null : new NetworkCredential(UserName, Password);
        }

        private class FixedProxy : IWebProxy
        {
            private readonly Uri _proxy;
            public FixedProxy(Uri proxy, ICredentials credentials) { _proxy = proxy; Credentials = credentials; }
            public ICredentials Credentials { get; set; }
            public Uri GetProxy(Uri destination) { return _proxy; }
            public bool IsBypassed(Uri host) { return false; }
        }

        /// <summary>Listens on a loopback port for one connection and joins it to host:port
        /// through the SOCKS5 proxy (RFC 1928, with RFC 1929 user/password when a user is set).</summary>
        private static int SocksTunnel(string host, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var proxy = new TcpClient(Address, Port))
                    {
                        listener.Stop();
                        var s = proxy.GetStream();
                        var auth = !string.IsNullOrEmpty(UserName);
                        Write(s, auth ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
                        var method = ReadN(s, 2)[1];
                        if (method == 2)
                        {
                            var u = Encoding.UTF8.GetBytes(UserName ?? "");
                            var p = Encoding.UTF8.GetBytes(Password ?? "");
                            var m = new MemoryStream();
                            m.WriteByte(1); m.WriteByte((byte)u.Length); m.Write(u, 0, u.Length);
                            m.WriteByte((byte)p.Length); m.Write(p, 0, p.Length);
                            Write(s, m.ToArray());
                            if (ReadN(s, 2)[1] != 0) throw new IOException("SOCKS5 proxy refused the user");
                        }
                        else if (method != 0) throw new IOException("SOCKS5 proxy refused the methods offered");
                        var h = Encoding.ASCII.GetBytes(host);
                        var connect = new byte[7 + h.Length];
                        connect[0] = 5; connect[1] = 1; connect[3] = 3; connect[4] = (byte)h.Length;
                        h.CopyTo(connect, 5);
                        connect[5 + h.Length] = (byte)(port >> 8); connect[6 + h.Length] = (byte)port;
                        Write(s, connect);
                        var reply = ReadN(s, 4);
                        if (reply[1] != 0) throw new IOException("SOCKS5 proxy could not connect: " + reply[1]);
                        ReadN(s, (reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadN(s, 1)[0]) + 2);
                        var c = client.GetStream();
                        new Thread(() => Pump(c, s)) { IsBackground = true }.Start();
                        Pump(s, c);
                    }
                }
                catch (Exception) { /* the request then fails without an answer */ }
                finally { listener.Stop(); }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); }

        private static byte[] ReadN(Stream s, int n)
        {
            var b = new byte[n];
            for (int read = 0, got; read < n; read += got)
                if ((got = s.Read(b, read, n - read)) == 0) throw new EndOfStreamException();
            return b;
        }

        private static void Pump(Stream from, Stream to)
        {
            try
            {
                var buffer = new byte[65536];
                int n;
                while ((n = from.Read(buffer, 0, buffer.Length)) > 0) to.Write(buffer, 0, n);
            }
            catch (Exception) { }
        }
    }

    internal static class Settings
    {
        internal static string Get(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            try { if (string.IsNullOrEmpty(value)) value = ConfigurationManager.AppSettings[name]; }
            catch (ConfigurationException) { }
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        internal static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }
    }
}
