/*
 * Sends the first argument to a local TCP listener whose port comes from the config file beside
 * the executable, as a four-byte big-endian length and then the UTF-8 path bytes. Any exception is
 * shown in a message box.
 */
using System;
using System.Reflection;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ScanSnapScannerImageReceiver {
	partial class Program {
		private static void Main(String[] args) {
			try {
				byte[] path = Encoding.UTF8.GetBytes(args[0]);
				byte[] length = BitConverter.GetBytes(path.Length);
				// BitConverter gives host byte order, so the bytes are reversed on little-endian
				// machines; a 300-byte path is sent as 00 00 01 2C.
				if (BitConverter.IsLittleEndian) Array.Reverse(length);
				using (TcpClient client = new TcpClient()) {
					client.Connect(IPAddress.Loopback, GetPort());
					NetworkStream stream = client.GetStream();
					stream.Write(length, 0, length.Length);
					stream.Write(path, 0, path.Length);
				}
			} catch (Exception e) {
				MessageBox(e.Message);
			}
		}

		private static int GetPort() {
			using (StreamReader reader = new StreamReader(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ScanSnapScanner.config"))) {
				// An empty file has no first line; it is matched as an empty line, so 0 is returned.
				Match m = Regex.Match(reader.ReadLine() ?? string.Empty, @"^\s*image_receiver_listen_port\s*=\s*(\d+)\s*$");
				if (m.Success) return int.Parse(m.Groups[1].Value);
				// A first line without the key yields port 0, and the connect then fails into the
				// catch.
				return 0;
			}
		}
	}
}
