/*
 * Sends and receives whole messages over a connected socket, each framed as a 4-byte big-endian
 * length followed by that many body bytes. The constructor reads the peer address and starts an
 * asynchronous receive loop. The head callback collects four bytes and decodes the length. The
 * body callback then fills a growing buffer until that many bytes have arrived, raises
 * ReceivedMessage, and starts the next head read. A read that yields zero bytes or throws raises
 * Closed and ends the loop, while Send writes the same framing synchronously.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace ScanSnapScanner
{
    public class TcpChannel : IChannel
    {
        public event Action<IChannel, byte[]> ReceivedMessage;
        public event Action<IChannel> Closed;

        public string RemoteIP { get; private set; }
        public int RemotePort { get; private set; }

        public object ChannelMessageHandler
        {
            get;
            set;
        }
        private Socket socket;

        private const int InitialBodyBufferSize = 64 * 1024;

        public TcpChannel(Socket socket)
        {
            this.socket = socket;
            // The as-cast needs an already connected socket so that RemoteEndPoint yields an
            // IPEndPoint.
            var remoteIpPoint = this.socket.RemoteEndPoint as IPEndPoint;
            RemoteIP = remoteIpPoint.Address.ToString();
            RemotePort = remoteIpPoint.Port;
            BeginReceive();
        }

        private void BeginReceive()
        {
            // Every frame gets a fresh head buffer, and the state carries that buffer plus the
            // count already read, starting at 0.
            byte[] headBuff = new byte[4];
            socket.BeginReceive(headBuff, 0, headBuff.Length, SocketFlags.None, OnReceivedHead, new object[] { headBuff, 0 });
            new Logger().Trace(string.Format("Channel begin receive from {0}:{1}.", RemoteIP, RemotePort));
        }

        private void OnReceivedHead(IAsyncResult ar)
        {
            object[] state = ar.AsyncState as object[];
            byte[] headBuff = state[0] as byte[];
            int index = (int)state[1];
            int length = 0;
            try
            {
                 length = socket.EndReceive(ar);
            }
            catch (SocketException)
            {

            }
            catch (ObjectDisposedException)
            {
                // 已被Close()关闭
            }
            // Zero covers both a shutdown by the peer and the swallowed exceptions, since length
            // then stays 0.
            if (length == 0) {
                // 出错，网络断开
                if (Closed != null) {
                    Closed(this);
                }
                return;
            }

            int recordCount = index + length;
            // A partial head resumes where it stopped: after 1 byte it asks for 3 more at offset
            // 1.
            if (recordCount < 4)
            {
                socket.BeginReceive(headBuff, recordCount, 4 - recordCount, SocketFlags.None, OnReceivedHead, new object[] { headBuff, recordCount });
                return;
            }


            // Wire order is big-endian, so reversing on little-endian hosts lets ToInt32 read it:
            // bytes 00 00 01 00 give 256.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(headBuff);
            }
            int bodyLenght = BitConverter.ToInt32(headBuff, 0);
            if (bodyLenght < 0)
            {
                socket.Close();
                if (Closed != null)
                {
                    Closed(this);
                }
                return;
            }

            // 缓冲区随实际收到的数据增长
            byte[] buff = new byte[Math.Min(bodyLenght, InitialBodyBufferSize)];
            // An empty body is delivered at once, because a zero-byte receive would be taken as a
            // disconnect by OnReceivedBody.
            if (buff.Length == 0)
            {
                HandleMessage(buff);
                BeginReceive();
                return;
            }
            // The state carries the buffer, the bytes filled so far and the declared total length.
            socket.BeginReceive(buff, 0, buff.Length, SocketFlags.None, OnReceivedBody, new object[] { buff, 0, bodyLenght });
        }

        private void OnReceivedBody(IAsyncResult ar)
        {
            // 消息解析
            object[] state = ar.AsyncState as object[];
            byte[] buff = state[0] as byte[];
            int index = (int)state[1];
            int lenght = (int)state[2];

            int recordCount = 0;
            try
            {
                recordCount = socket.EndReceive(ar);
            }
            catch (SocketException)
            {

            }
            catch (ObjectDisposedException)
            {
                // 已被Close()关闭
            }
            if (recordCount == 0)
            {
                // 出错，网络断开
                if (Closed != null)
                {
                    Closed(this);
                }
                return;
            }
            int receivedLength = index + recordCount;
            if (receivedLength < lenght)
            {
                // The buffer only grows when full, doubling up to the declared length: a
                // 200000-byte body goes 65536, 131072, 200000.
                if (receivedLength == buff.Length)
                {
                    // Doubling in long keeps the product from overflowing int before Math.Min caps
                    // it.
                    Array.Resize(ref buff, (int)Math.Min(lenght, (long)buff.Length * 2));
                }
                socket.BeginReceive(buff, receivedLength, buff.Length - receivedLength, SocketFlags.None, OnReceivedBody, new object[] { buff, receivedLength, lenght });
                return;
            }

            // The buffer is exactly lenght bytes here, since the initial size and every resize are
            // capped at lenght.
            HandleMessage(buff);

            // 开始下一次接收
            BeginReceive();
        }

        /// <summary>
        /// Handlers run inside the receive callback, and the next frame is not read until they
        /// return.
        /// </summary>
        private void HandleMessage(byte[] msg)
        {
            new Logger().Trace(string.Format("Channel received message from {0}:{1}.", RemoteIP, RemotePort));
            if (ReceivedMessage != null)
            {
                ReceivedMessage(this, msg);
            }
        }

        /// <summary>
        /// A pending receive then ends in an exception that the callbacks treat as a zero-byte
        /// read, raising Closed.
        /// </summary>
        public void Close()
        {
            socket.Close();
        }

        public void Send(byte[] msg)
        {
            byte[] lengthBytes = BitConverter.GetBytes(msg.Length);
            if(BitConverter.IsLittleEndian)
            {
                Array.Reverse(lengthBytes);
            }
            byte[] resultBuff = new byte[4 + msg.Length];
            Buffer.BlockCopy(lengthBytes, 0, resultBuff, 0, 4);
            Buffer.BlockCopy(msg, 0, resultBuff, 4, msg.Length);
            // The prefix and body are copied into one buffer and handed to a single Send call.
            socket.Send(resultBuff);
        }
    }
}
