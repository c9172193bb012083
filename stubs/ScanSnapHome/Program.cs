// Stand-in for ScanSnap Home (the host program) with its scanner (the device), for running the
// scanner helper (004) and the image receiver (003) on a machine without them.
//   ScanSnapHome install     registers the host as the helper expects it: PFU\ScanSnap Software\ScanSnap Home
//                            (Version, Path, Connected, ScannerId), and the PFU\ScanSnap Extension key; closes its
//                            windows and connects
//   ScanSnapHome uninstall   removes the host's key
//   ScanSnapHome connect | disconnect   plugs the scanner in or out; connect closes the error dialog and, as
//                            ScanSnap Manager does for the app, writes the scanner's serial (its ScannerId) as
//                            SerialNo= into EvtaZoConnectorforScanners\Scanner.ini under LocalApplicationData
//   ScanSnapHome scan        scans the .jpg files in the paper feed (printed by "ScanSnapHome feed"): shows its
//                            scanning window, writes the images and an ini file ([FILES] FileCount, File1..FileN),
//                            then runs each registered extension exe with the ini path; with the scanner
//                            unplugged it shows its error dialog instead and exits with an error
// The windows it shows are lines "class<TAB>title" in $TMPDIR/ScanSnapHome.windows, read by the
// Windows API stand-in (stubs/Win32).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace ScanSnapHomeStandIn
{
    static class Program
    {
        const string PfuKey = @"SOFTWARE\Wow6432Node\PFU";
        const string HomeKey = PfuKey + @"\ScanSnap Software\ScanSnap Home";
        const string ScanningWindow = "ScanSnap Manager GetImgClass\tScanSnap Home - Scanning";
        const string ErrorDialog = "#32770\tScanSnap Home";
        const string ScannerId = "ScanSnap Home Stand-in Scanner";

        static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScanSnapHome");
        static readonly string FeedDir = Path.Combine(DataDir, "PaperFeed");
        static readonly string WindowsFile = Path.Combine(Path.GetTempPath(), "ScanSnapHome.windows");

        static int Main(string[] args)
        {
            switch (args.Length == 1 ? args[0] : "")
            {
                case "install":
                    using (var home = Registry.LocalMachine.CreateSubKey(HomeKey))
                    {
                        home.SetValue("Version", "2.0.0.0");
                        home.SetValue("Path", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                        home.SetValue("ScannerId", ScannerId);
                    }
                    Registry.LocalMachine.CreateSubKey(PfuKey + @"\ScanSnap Extension").Close();
                    Directory.CreateDirectory(FeedDir);
                    File.Delete(WindowsFile); // the host starts anew, with no window open
                    return SetConnected(true);
                case "uninstall":
                    Registry.LocalMachine.DeleteSubKeyTree(HomeKey, false);
                    return 0;
                case "connect":
                case "disconnect":
                    return SetConnected(args[0] == "connect");
                case "feed":
                    Console.WriteLine(FeedDir);
                    return 0;
                case "scan":
                    return Scan();
                default:
                    Console.Error.WriteLine("usage: ScanSnapHome install|uninstall|connect|disconnect|feed|scan");
                    return 64;
            }
        }

        static int SetConnected(bool connected)
        {
            using (var home = Registry.LocalMachine.OpenSubKey(HomeKey, true))
            {
                if (home == null)
                {
                    Console.Error.WriteLine("ScanSnap Home is not installed.");
                    return 2;
                }
                home.SetValue("Connected", connected ? 1 : 0, RegistryValueKind.DWord);
            }
            if (connected)
            {
                CloseWindow(ErrorDialog);
                var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners");
                Directory.CreateDirectory(appDir);
                File.WriteAllText(Path.Combine(appDir, "Scanner.ini"), "SerialNo=" + ScannerId + "\n");
            }
            return 0;
        }

        static void ShowWindow(string window)
        {
            File.AppendAllText(WindowsFile, window + "\n");
        }

        static void CloseWindow(string window)
        {
            if (File.Exists(WindowsFile))
            {
                File.WriteAllLines(WindowsFile, File.ReadAllLines(WindowsFile).Where(l => l != window));
            }
        }

        static int Scan()
        {
            using (var home = Registry.LocalMachine.OpenSubKey(HomeKey))
            {
                if (home == null || !1.Equals(home.GetValue("Connected")))
                {
                    ShowWindow(ErrorDialog);
                    Console.Error.WriteLine("The scanner is not connected.");
                    return 3;
                }
            }
            var papers = Directory.Exists(FeedDir)
                ? Directory.GetFiles(FeedDir, "*.jpg").OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : new string[0];
            if (papers.Length == 0)
            {
                return 0; // no paper: the scanner waits for the next press of its button
            }

            var outDir = Path.Combine(DataDir, "Scanned", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(outDir);
            ShowWindow(ScanningWindow);
            string[] images;
            try
            {
                Thread.Sleep(1000);
                images = papers.Select((paper, i) =>
                {
                    var image = Path.Combine(outDir, string.Format("{0:D4}.jpg", i + 1));
                    File.Move(paper, image);
                    return image;
                }).ToArray();
            }
            finally
            {
                CloseWindow(ScanningWindow);
            }

            var ini = Path.Combine(outDir, "ScanFiles.ini");
            File.WriteAllLines(ini, new[] { "[FILES]", "FileCount=" + images.Length }
                .Concat(images.Select((image, i) => string.Format("File{0}={1}", i + 1, image))));

            using (var extensions = Registry.LocalMachine.OpenSubKey(PfuKey + @"\ScanSnap Extension"))
            {
                foreach (var name in extensions == null ? new string[0] : extensions.GetSubKeyNames())
                {
                    using (var extension = extensions.OpenSubKey(name))
                    {
                        var exe = extension.GetValue("") as string;
                        if (exe == null) continue;
                        using (var process = Process.Start(new ProcessStartInfo(exe, "\"" + ini + "\"") { UseShellExecute = false }))
                        {
                            process.WaitForExit();
                        }
                    }
                }
            }
            return 0;
        }
    }
}
