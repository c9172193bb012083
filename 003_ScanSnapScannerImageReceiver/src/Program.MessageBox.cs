/*
 * Shows a Windows message box with a fixed caption, an OK button only and no owner window, by
 * calling User32 directly.
 */
using System;
using System.Runtime.InteropServices;

namespace ScanSnapScannerImageReceiver
{
    partial class Program
    {
        private static readonly UInt32 MB_OK = 0x00000000;

        [DllImport("User32.dll")]
        static extern int MessageBox(IntPtr hWnd, String lpText, String lpCaption, UInt32 uType);
        static void MessageBox(String text) { MessageBox(IntPtr.Zero, text, "ScanSnapScannerImageReceiver", MB_OK); }
    }
}
