using System;
using System.Net;
using System.Net.Sockets;

namespace ScanSnapScanner
{
    /// <summary>
    /// Accepts the local clients of the scanner (the desktop app) and hands each on as a TcpChannel.
    /// </summary>
    public class TcpListener
    {
        Socket socket;

        public int Port { get; set; }

        public event Action<TcpChannel> Accepted;

        public void Start()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, Port));
            socket.Listen(5);
            socket.BeginAccept(OnAccept, socket);
        }

        public void Stop()
        {
            socket.Close();
        }

        void OnAccept(IAsyncResult ar)
        {
            Socket client;
            try
            {
                client = ((Socket)ar.AsyncState).EndAccept(ar);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                new Logger().Trace("accept failed: " + ex.Message);
                socket.BeginAccept(OnAccept, socket);
                return;
            }
            socket.BeginAccept(OnAccept, socket);

            var channel = new TcpChannel(client);
            if (Accepted != null)
            {
                Accepted(channel);
            }
        }
    }
}
