/*
 * Reads the attached scanner's serial number and a server-side list of serial numbers.
 * GetScannerSerialLogic finds the scanner manager's window by class name, starting its program
 * from the registry App Paths entry when the window is missing. It then sends the window a
 * WM_COPYDATA request naming Scanner.ini in the application's data folder and reads the SerialNo
 * line from that file. GetServerSerials downloads an XML list with retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using WellaFen.EvtaZo.Business.MainApplication.Common;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.Authority
{
    public static class SerialFunction
    {
        public struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public IntPtr lpData;
        }
        /// <summary>
        /// Mirrors the native request block: a 4-byte mode and a 255-byte path buffer, which with
        /// Pack = 4 gives a marshaled size of 260 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct SS_GETINFO
        {
            public Int32 Mode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            public Byte[] FileName;
        }
        private const Int32 WM_COPYDATA = 0x4A;
        private const string ScannerFileName = @"Scanner.ini";
        private static readonly string FolderPath;
        
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern Int32 SendMessage(IntPtr hWnd, UInt32 Msg, UInt32 wParam, ref COPYDATASTRUCT lParam);
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        static extern int RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, uint samDesired, out UIntPtr phkResult);
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, IntPtr lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);
        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
        static extern int RegCloseKey(UIntPtr hKey);
        private static readonly UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002u;
        [DllImport("USER32.dll", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        static SerialFunction()
        {
            FolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners");
        }


        public static Tuple<SerialState,string> GetScannerSerial()
        {
            return GetScannerSerialLogic();
        }


        /// <summary>
        /// 获取服务器上编辑的序列号
        /// </summary>
        /// <returns></returns>
        public static List<string> GetServerSerials()
        {
            int i = 0;

            List<string> ss = new List<string>();

            // Makes up to five download attempts. A failed attempt is logged and followed by a 300
            // ms pause, and after five failures an empty list is returned.
            for (; i < 5; i++)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // DTD processing is prohibited, so the downloaded document cannot pull in a
                    // DTD.
                    using (XmlReader reader = XmlReader.Create(@"https://s.serial-service.example/EvtaZoConnectorForScanners/PfuScannerSerialNumber/Pfu_Scanner_SerialNumber.xml", new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    {
                        doc.Load(reader);
                    }
                    XmlNode rootNode = doc.SelectSingleNode("root");
                    // Takes the trimmed text of each direct "serial" child of root. A document
                    // without root ends the loop with an empty list instead of retrying.
                    if (rootNode != null) ss = rootNode.ChildNodes.Cast<XmlNode>().Where(xnf => xnf.Name == "serial").Select(xnf => xnf.InnerText.Trim()).ToList();
                    break;
                }
                catch (Exception ex)
                {
                    Logger.WriteException(null, ex.ToString(), ex);
                }
                System.Threading.Thread.Sleep(300);
            }

            return ss;
        }
        private static Tuple<SerialState,string> GetScannerSerialLogic()
        {
            string serialNumber = String.Empty;
            IntPtr hWnd = FindWindow("ScanSnap Manager MainWndClass", null);
            if (hWnd == IntPtr.Zero)
            {
                var path = GetSsManagerPath();
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(path);
                        // After starting the program, polls for its window up to 10 times at 300
                        // ms, about three seconds in all. Errors from starting it are ignored and
                        // the code goes on.
                        for (int i = 0; i < 10; i++)
                        {
                           System.Threading.Thread.Sleep(300);
                           hWnd = FindWindow("ScanSnap Manager MainWndClass", null);
                           if(hWnd!=IntPtr.Zero) break;
                        }

                    }
                    catch
                    {
                        
                    }
                }
            }


            //查询
            GetScannerInfo(hWnd);

            Logger.WriteInfo(null, "Get Scanner.ini");


            #region 读取序列号
            // Scanner.ini is read right after the message, since SendMessage blocks until the
            // target window's procedure returns. If no line starts with "SerialNo=", the serial
            // stays empty, yet the returned state is still OK.
            if (File.Exists(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners"), ScannerFileName)))
            {
                var iniLines = File.ReadAllLines(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners"), ScannerFileName));
                string findRow = iniLines.Where(item => item.StartsWith("SerialNo=")).FirstOrDefault();
                // For example, "SerialNo=AB12" gives "AB12".
                if (!String.IsNullOrEmpty(findRow)) serialNumber = findRow.Replace("SerialNo=", "");
            }
            #endregion
            
            return new Tuple<SerialState, string>(SerialState.OK, serialNumber);
        }

        private static void GetScannerInfo(IntPtr hWnd)
        {
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = 5;
            SS_GETINFO sGI = new SS_GETINFO();
            sGI.Mode = 0;
            sGI.FileName = new byte[255];

            // The path is ASCII-encoded into the fixed 255-byte buffer. Any non-ASCII character
            // becomes '?', and a longer path makes Array.Copy throw.
            Byte[] arrFileName = Encoding.ASCII.GetBytes(Path.Combine(FolderPath, ScannerFileName));
            Array.Copy(arrFileName, sGI.FileName, arrFileName.Length);

            // WM_COPYDATA carries a pointer and a byte count, so the struct is marshaled into
            // CoTaskMem memory, which is freed once SendMessage has returned.
            cds.lpData = Marshal.AllocCoTaskMem(Marshal.SizeOf(sGI));
            Marshal.StructureToPtr(sGI, cds.lpData, true);
            cds.cbData = Marshal.SizeOf(sGI);

            SendMessage(hWnd, WM_COPYDATA, 0, ref cds);


            Marshal.FreeCoTaskMem(cds.lpData);
        }

        private static string GetSsManagerPath()
        {
            // Opens the App Paths key under HKEY_LOCAL_MACHINE with 0x0019 | 0x20000, which
            // together equal the Win32 KEY_READ mask. It reads the key's default (unnamed) value,
            // the program's full path, and returns null when the key is missing.
            UIntPtr hResult;
            //打开注册表项
            if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\PfuSsMon.exe", 0, (uint)0x0019 | (uint)0x20000, out hResult) == 0)
            {
                uint size = 1024;
                uint type;
                string value = null;
                var builder = new StringBuilder((int)size);
                if (RegQueryValueEx(hResult, "", IntPtr.Zero, out type, builder, ref size) == 0)
                {
                    value = builder.ToString();
                }
                // The key is closed whether or not the value query succeeded.
                RegCloseKey(hResult);
                return value;
            }
            else
            {
                return null;
            }
        }
    }
}
