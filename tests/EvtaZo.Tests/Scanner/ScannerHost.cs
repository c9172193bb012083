using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace EvtaZo.Tests.Scanner
{
    /// <summary>Runs the programs built beside the tests and speaks the scanner helper's framing.</summary>
    static class ScannerHost
    {
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The stand-in's paper feed, emptied of what an earlier or failed run left in it.</summary>
        public static string EmptyFeed()
        {
            var feed = Run("ScanSnapHome.exe", "feed").Trim();
            foreach (var paper in Directory.GetFiles(feed)) File.Delete(paper);
            return feed;
        }

        /// <summary>Starts a program of the test folder under Mono (or directly on Windows), its output redirected.</summary>
        public static Process Start(string exe, string args)
        {
            var onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : Path.Combine(BinDir, exe),
                (onMono ? "\"" + Path.Combine(BinDir, exe) + "\" " : "") + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = BinDir
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        /// <summary>Runs a program of the test folder; returns its stdout, stderr after it.</summary>
        public static string Run(string exe, string args, string stdin = null, int expectedExit = 0)
        {
            using (var process = Start(exe, args))
            {
                if (stdin != null) process.StandardInput.Write(stdin);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000)) process.Kill();
                if (process.ExitCode != expectedExit)
                    throw new InvalidOperationException(exe + " " + args + " exited " + process.ExitCode + ": " + error.Result);
                return output + error.Result;
            }
        }

        public static byte[] Frame(byte[] body)
        {
            var frame = new byte[4 + body.Length];
            frame[0] = (byte)(body.Length >> 24);
            frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            return frame;
        }

        public static void Send(NetworkStream stream, string type)
        {
            var frame = Frame(Encoding.UTF8.GetBytes("<message><type>" + type + "</type></message>"));
            stream.Write(frame, 0, frame.Length);
        }

        public static XmlDocument Receive(NetworkStream stream)
        {
            var head = ReadExactly(stream, 4);
            var body = ReadExactly(stream, head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]);
            var xml = new XmlDocument();
            xml.LoadXml(Encoding.UTF8.GetString(body));
            return xml;
        }

        static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException();
            }
            return buffer;
        }

        public static string WriteCard(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            return path;
        }
    }
}
