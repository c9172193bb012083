/*
 * Polls the desktop every 200 ms for top-level windows of the scanning application and turns what
 * it finds into two flags, IsError and IsScanning. It raises ScanningStateChanged or
 * ErrorStateChanged on the polling thread, and only when a flag changes. An error counts when a
 * standard dialog or the thumbnail window has a title with the expected prefix. Scanning counts
 * while a window of the image-acquisition class exists. StartWatching starts the loop and
 * EndWatchingScanner stops it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScanSnapScanner
{
    public class ScannerWindowWatcher
    {
        Thread loopThread;
        bool loopContinue;

        public event Action<bool> ScanningStateChanged;
        public event Action<bool> ErrorStateChanged;

        #region Win32 API

        [DllImport("USER32.DLL")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        //返回窗体标题
        [DllImport("User32.dll")]
        private static extern Int32 GetWindowText(
            IntPtr hWnd,
            System.Text.StringBuilder lpString,
            Int32 nMaxCount
            );


        //返回窗体类名
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, out System.Text.StringBuilder ClassName, int nMaxCount);


        #endregion

        /// <summary>
        /// Window visibility from the previous poll, compared with each new poll to detect changes.
        /// </summary>
        bool isErrorPageShowPrevious;
        bool isRunningPageShowPrevious;

        bool isScanning;
        bool isError;

        public bool IsScanning
        {
            get { return isScanning; }
            private set
            {
                if (this.isScanning != value)
                {
                    isScanning = value;
                    if (ScanningStateChanged != null)
                        ScanningStateChanged(value);
                }
            }
        }

        public bool IsError
        {
            get { return isError; }
            private set
            {
                if (isError != value)
                {
                    isError = value;
                    if (ErrorStateChanged != null)
                        ErrorStateChanged(value);
                }
            }
        }

        public void StartWatching()
        {
            // A foreground thread, so the process cannot exit until EndWatchingScanner clears the
            // flag; the loop then ends within one 200 ms sleep.
            loopThread = new Thread(Loop);
            loopContinue = true;
            loopThread.Start();
        }

        public void EndWatchingScanner()
        {
            loopContinue = false;
        }

        void Loop()
        {
            while (this.loopContinue)
            {
                CheckStatus();
                Thread.Sleep(200);
            }
        }

        void CheckStatus()
        {
            var isErrorPageShow = this.IsErrorPageShow();
            var isRunningPageShow = this.IsRunningPageShow();
            // At most one flag changes per poll, and the error flag goes first. If both windows
            // appear together, IsError updates on this poll and IsScanning on the next, 200 ms
            // later.
            if (this.isErrorPageShowPrevious != isErrorPageShow)
            {
                // The previous value is stored before the setter runs, so a throwing handler is
                // not retried on later polls. The empty catch keeps the polling thread alive.
                this.isErrorPageShowPrevious = isErrorPageShow;
                try
                {
                    IsError = isErrorPageShow;
                }
                catch 
                {
                }
            }
            else if (this.isRunningPageShowPrevious != isRunningPageShow)
            {
                this.isRunningPageShowPrevious = isRunningPageShow;

                try
                {
                    IsScanning = isRunningPageShow;
                }
                catch 
                {
                }
            }
        }

        private bool IsErrorPageShow()
        {
            IntPtr thumbnailHwnd = IntPtr.Zero;
            IntPtr homeDialogHwnd = IntPtr.Zero;
            const string PfuSsThumbnailMainClassName = "PfuSsThumbnail MainWndClass";

            // #32770 is the Windows class of standard dialog boxes. FindWindow returns only one
            // matching top-level window, so when several exist only that one's title is checked.
            homeDialogHwnd = FindWindow("#32770", null);
            thumbnailHwnd = FindWindow(PfuSsThumbnailMainClassName, null);

            if (homeDialogHwnd != IntPtr.Zero)
            {
                System.Text.StringBuilder windowName = new System.Text.StringBuilder(256);//预设最大长度256位
                GetWindowText(homeDialogHwnd, windowName, windowName.Capacity);
                if (windowName.Length > 0 && windowName.ToString().StartsWith("ScanSnap Home"))
                {
                    return true;
                }
            }

            if (thumbnailHwnd != IntPtr.Zero)
            {
                System.Text.StringBuilder windowName = new System.Text.StringBuilder(256);//预设最大长度256位
                GetWindowText(thumbnailHwnd, windowName, windowName.Capacity);
                if (windowName.Length > 0 && windowName.ToString().StartsWith("ScanSnap Manager"))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsRunningPageShow()
        {
            IntPtr getImageHwnd = IntPtr.Zero;
            const string GetImageClassName = "ScanSnap Manager GetImgClass";

            getImageHwnd = FindWindow(GetImageClassName, null);

            // Only the window class is checked, not its title or visibility.
            return getImageHwnd != IntPtr.Zero;
        }
    }
}
