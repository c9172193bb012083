using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ScanSnapScanner
{
    /// <summary>
    /// Asks the ScanSnap Home host, found through the key it installs under PFU\ScanSnap Software, to start a scan.
    /// </summary>
    public class StartScanProcedure
    {
        public const int HostNotInstalled = 1;
        public const int HostNotFound = 2;

        public void Scan()
        {
            string hostFolder = null;
            using (var homeKey = Registry.LocalMachine.OpenSubKey(Environment.Is64BitOperatingSystem
                ? @"SOFTWARE\Wow6432Node\PFU\ScanSnap Software\ScanSnap Home"
                : @"SOFTWARE\PFU\ScanSnap Software\ScanSnap Home"))
            {
                if (homeKey != null)
                {
                    hostFolder = homeKey.GetValue("Path") as string;
                }
            }
            if (hostFolder == null)
            {
                throw new CodecException(HostNotInstalled, "ScanSnap Home is not installed.");
            }

            var hostExe = Path.Combine(hostFolder, "ScanSnapHome.exe");
            if (!File.Exists(hostExe))
            {
                throw new CodecException(HostNotFound, "ScanSnap Home is not found: " + hostExe);
            }

            var startInfo = new ProcessStartInfo(hostExe, "scan")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            using (var host = Process.Start(startInfo))
            {
                var error = host.StandardError.ReadToEnd();
                host.WaitForExit();
                if (host.ExitCode != 0)
                {
                    throw new CodecException(host.ExitCode, error.Trim());
                }
            }
        }
    }
}
