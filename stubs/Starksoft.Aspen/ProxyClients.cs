// Stand-in for Starksoft.Aspen's proxy clients (namespace Starksoft.Aspen.Proxy), which NuGet does not serve here.
// Only what the desktop app (001, SocketCommunicationWrapper.Connect) calls: an HTTP proxy client (HTTP CONNECT,
// optional Basic authentication) and a SOCKS5 proxy client (optional user name and password), each opening a
// tunnel to host:port with CreateConnection and returning the connected TcpClient.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Starksoft.Aspen.Proxy
{
    public class HttpProxyClient
    {
        private readonly string _userName;
        private readonly string _password;

        public HttpProxyClient()
        {
        }

        public HttpProxyClient(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            ProxyHost = proxyHost;
            ProxyPort = proxyPort;
            _userName = proxyUserName;
            _password = proxyPassword;
        }

        public string ProxyHost { get; set; }

        public int ProxyPort { get; set; }

        /// <summary>Asks the proxy to CONNECT to host:port; throws unless it answers 200.</summary>
        public TcpClient CreateConnection(string destinationHost, int destinationPort)
        {
            var client = new TcpClient(ProxyHost, ProxyPort);
            try
            {
                var stream = client.GetStream();
                var target = destinationHost + ":" + destinationPort;
                var request = new StringBuilder();
                request.Append("CONNECT ").Append(target).Append(" HTTP/1.1\r\n");
                request.Append("Host: ").Append(target).Append("\r\n");
                if (!string.IsNullOrEmpty(_userName))
                {
                    var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(_userName + ":" + _password));
                    request.Append("Proxy-Authorization: Basic ").Append(credentials).Append("\r\n");
                }
                request.Append("\r\n");
                var bytes = Encoding.ASCII.GetBytes(request.ToString());
                stream.Write(bytes, 0, bytes.Length);

                // Read the answer head byte by byte, so nothing after it is taken from the tunnel.
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
                {
                    var b = stream.ReadByte();
                    if (b < 0)
                    {
                        throw new IOException("The HTTP proxy closed the connection.");
                    }
                    head.Append((char)b);
                }
                var statusLine = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[0];
                var parts = statusLine.Split(' ');
                if (parts.Length < 2 || parts[1] != "200")
                {
                    throw new IOException("The HTTP proxy refused the connection: " + statusLine);
                }
                return client;
            }
            catch
            {
                client.Close();
                throw;
            }
        }
    }

    public class Socks5ProxyClient
    {
        private const byte Version = 5;
        private const byte NoAuthentication = 0;
        private const byte UserNamePassword = 2;

        public string ProxyHost { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUserName { get; set; }

        public string ProxyPassword { get; set; }

        /// <summary>Opens a SOCKS5 CONNECT tunnel to host:port; throws if the proxy refuses.</summary>
        public TcpClient CreateConnection(string destinationHost, int destinationPort)
        {
            var client = new TcpClient(ProxyHost, ProxyPort);
            try
            {
                var stream = client.GetStream();
                var withPassword = !string.IsNullOrEmpty(ProxyUserName);
                if (withPassword)
                {
                    Write(stream, Version, 2, NoAuthentication, UserNamePassword);
                }
                else
                {
                    Write(stream, Version, 1, NoAuthentication);
                }
                var choice = Read(stream, 2);
                if (choice[1] == UserNamePassword && withPassword)
                {
                    var user = Encoding.UTF8.GetBytes(ProxyUserName);
                    var password = Encoding.UTF8.GetBytes(ProxyPassword ?? string.Empty);
                    var login = new byte[3 + user.Length + password.Length];
                    login[0] = 1;
                    login[1] = (byte)user.Length;
                    Array.Copy(user, 0, login, 2, user.Length);
                    login[2 + user.Length] = (byte)password.Length;
                    Array.Copy(password, 0, login, 3 + user.Length, password.Length);
                    Write(stream, login);
                    if (Read(stream, 2)[1] != 0)
                    {
                        throw new IOException("The SOCKS5 proxy refused the user name or password.");
                    }
                }
                else if (choice[1] != NoAuthentication)
                {
                    throw new IOException("The SOCKS5 proxy accepts none of the offered authentication methods.");
                }

                Write(stream, ConnectRequest(destinationHost, destinationPort));
                var reply = Read(stream, 4);
                if (reply[1] != 0)
                {
                    throw new IOException("The SOCKS5 proxy refused the connection (reply " + reply[1] + ").");
                }
                // Skip the bound address and port that follow.
                switch (reply[3])
                {
                    case 1:
                        Read(stream, 4 + 2);
                        break;
                    case 4:
                        Read(stream, 16 + 2);
                        break;
                    default:
                        Read(stream, Read(stream, 1)[0] + 2);
                        break;
                }
                return client;
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        private static byte[] ConnectRequest(string host, int port)
        {
            byte addressType;
            byte[] address;
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
            {
                addressType = (byte)(ip.AddressFamily == AddressFamily.InterNetworkV6 ? 4 : 1);
                address = ip.GetAddressBytes();
            }
            else
            {
                var name = Encoding.ASCII.GetBytes(host);
                addressType = 3;
                address = new byte[name.Length + 1];
                address[0] = (byte)name.Length;
                Array.Copy(name, 0, address, 1, name.Length);
            }
            var request = new byte[4 + address.Length + 2];
            request[0] = Version;
            request[1] = 1; // CONNECT
            request[3] = addressType;
            Array.Copy(address, 0, request, 4, address.Length);
            request[request.Length - 2] = (byte)(port >> 8);
            request[request.Length - 1] = (byte)port;
            return request;
        }

        private static void Write(Stream stream, params byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            var done = 0;
            while (done < count)
            {
                var read = stream.Read(buffer, done, count - done);
                if (read <= 0)
                {
                    throw new IOException("The SOCKS5 proxy closed the connection.");
                }
                done += read;
            }
            return buffer;
        }
    }
}
