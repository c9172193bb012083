/*
 * Shows a blocking Win32 message box with no owner window, only an OK button and a fixed caption.
 */
using System;
using System.Runtime.InteropServices;

namespace ScanSnapScanner
{
    public static class MessageDialog
    {
        static readonly uint MB_OK = 0x00000000;

        [DllImport("User32.dll")]
        static extern int MessageBox(IntPtr hWnd, String lpText, String lpCaption, uint uType);

        public static void Show(string text)
        {
            MessageBox(IntPtr.Zero, text, "WellaFen ScanSnapScanner", MB_OK);
        }
    }
}
