using System;
using System.Runtime.InteropServices;

namespace ScanSnapScanner
{
    public static class MessageDialog
    {
        static readonly uint MB_OK = (uint)0x00000000L;

        [DllImport("User32.dll")]
        static extern int MessageBox(IntPtr hWnd, String lpText, String lpCaption, uint uType);

        public static void Show(string text)
        {
            MessageBox((IntPtr)0, text, "WellaFen ScanSnapScanner", MB_OK);
        }
    }
}
