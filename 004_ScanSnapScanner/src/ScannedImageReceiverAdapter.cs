/*
 * Listens on a loopback TCP port read from a config file next to the executable, and reads one
 * length-prefixed UTF-8 path of an INI file from each connection. The INI's FILES section lists
 * image paths, which are read through the Win32 profile API and passed to Received subscribers.
 * Scanner calls Start in its constructor and Close when disposed. The handlers run on the accept
 * callback's thread while the client connection is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ScanSnapScanner
{
    public class ScannedImageReceiverAdapter
    {
        Socket socket;

        // The message carries a Windows file path: at most 32767 UTF-16 characters, each at most 3 bytes in UTF-8.
        const int MaxFileNameBytes = 32767 * 3;

        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(String lpAppName, String lpKeyName, String lpDefault, StringBuilder lpReturnedString, UInt32 nSize, String lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileInt")]
        private static extern UInt32 GetPrivateProfileInt(String lpAppName, String lpKeyName, Int32 nDefault, String lpFileName);

        public event Action<string[]> Received;
        public ScannedImageReceiverAdapter()
        {

        }

        public void Start()
        {
            socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.1"), GetPort()));
            // Allows a backlog of 5 pending connections; each BeginAccept takes one, and OnAccept
            // re-arms it.
            socket.Listen(5);
            socket.BeginAccept(OnAccept, null);
        }

        public void Close()
        {
            socket.Close();
        }

        int GetPort()
        {
            using (var sr = new StreamReader(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ScanSnapScanner.config")))
            {
                var portNumLine = sr.ReadLine();
                // Only the first line is read, and it must be exactly the key, an equals sign and
                // digits, with optional whitespace. Any other first line gives 0, and binding to
                // port 0 lets the system pick a free port.
                var r = Regex.Match(portNumLine, @"^\s*image_receiver_listen_port\s*=\s*(\d+)\s*$");
                if (r.Success)
                {
                    return int.Parse(r.Groups[1].Value);
                }
                else
                {
                    return 0;
                }
            }
        }

        void OnAccept(IAsyncResult ar)
        {
            Socket accepted;
            try
            {
                accepted = socket.EndAccept(ar);
            }
            catch (ObjectDisposedException)
            {
                return; // closed by Close()
            }
            using (var client = accepted)
            {
                // The next accept is queued before this connection is read, so a slow client does
                // not hold up others.
                socket.BeginAccept(OnAccept, null);

                var lenBytes = new byte[4];
                // A single Receive may return fewer than 4 bytes; the connection is then dropped
                // rather than read further.
                var readLen = client.Receive(lenBytes);
                if (readLen < 4)
                {
                    client.Close();
                    return;
                }

                // The prefix is big-endian, and reversing it on a little-endian machine lets
                // ToInt32 read it. For example, bytes 00 00 01 04 give 260.
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(lenBytes);
                }

                var iniFileNameLength = BitConverter.ToInt32(lenBytes, 0);
                if (iniFileNameLength < 0 || iniFileNameLength > MaxFileNameBytes)
                {
                    client.Close();
                    return;
                }

                // A zero length means the loop below does not run, and the path is an empty
                // string.
                var iniFileNameBytes = new byte[iniFileNameLength];
                readLen = 0;
                for (int n = -1; n != 0 && readLen < iniFileNameLength; readLen += n) // 读到完整消息或对方关闭为止
                {
                    n = client.Receive(iniFileNameBytes, readLen, iniFileNameLength - readLen, SocketFlags.None);
                }
                if (readLen < iniFileNameLength)
                {
                    client.Close();
                    return;
                }

                var iniFileName = Encoding.UTF8.GetString(iniFileNameBytes);

                HandleIniFile(iniFileName);
            }
        }

        void HandleIniFile(string iniFileName)
        {
            new Logger().Trace("received ini file: " + iniFileName);
            var filenames = GetFileNames(iniFileName);
            if (Received != null)
            {
                Received(filenames);
            }
        }

        static string[] GetFileNames(string iniFile)
        {
            // A missing section, key or file gives the default 0, so the result is an empty array.
            UInt32 FileCount = GetPrivateProfileInt("FILES", "FileCount", 0, iniFile);
            var buf = new StringBuilder();
            buf.Capacity = 2048;

            var filenames = new List<string>();

            for (int i = 0; i < FileCount; i++)
            {
                buf.Remove(0, buf.Length);
                var keyName = "File" + (i + 1);
                // Reads File1 to FileN in order; for example, FileCount 2 reads File1 and File2. A
                // missing key gives an empty string, and a value longer than the 2048-character
                // buffer is truncated.
                GetPrivateProfileString("FILES", keyName, "", buf, (uint)buf.Capacity, iniFile);
                var filename = buf.ToString();
                filenames.Add(filename);
            }
            return filenames.ToArray();
        }
    }
}
