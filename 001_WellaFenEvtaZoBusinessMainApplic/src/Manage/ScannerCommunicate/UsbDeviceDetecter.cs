using System;
using System.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using X.USB.Utils;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate
{
    /// <summary>
    /// Polls the ScanSnap USB devices and raises ScannerConnected / ScannerDisconnected when the
    /// first one is plugged in or the last one is removed.
    /// </summary>
    internal static class UsbDeviceDetecter
    {
        private const int PollInterval = 2000;

        private static readonly object SyncRoot = new object();

        private static ManualResetEvent _stopSignal;

        public static void StartWatch()
        {
            lock (SyncRoot)
            {
                if (_stopSignal != null) return;
                var stopSignal = _stopSignal = new ManualResetEvent(false);
                new Thread(() => Watch(stopSignal)) {Name = "Usb Device Watch Thread", IsBackground = true}.Start();
            }
        }

        public static void StopWatch()
        {
            lock (SyncRoot)
            {
                if (_stopSignal == null) return;
                _stopSignal.Set();
                _stopSignal = null;
            }
        }

        private static void Watch(ManualResetEvent stopSignal)
        {
            var isConnected = IsScannerConnected(false);
            while (!stopSignal.WaitOne(PollInterval))
            {
                var nowConnected = IsScannerConnected(isConnected);
                if (nowConnected == isConnected) continue;
                isConnected = nowConnected;
                Logger.WriteInfo("UsbDeviceDetecter", isConnected ? "ScanSnap connected" : "ScanSnap disconnected");
                MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
                    {
                        NotificationType = isConnected ? NotificationTypes.ScannerConnected : NotificationTypes.ScannerDisconnected
                    });
            }
        }

        private static bool IsScannerConnected(bool lastState)
        {
            try
            {
                return ScannerFetcher.GetScanSnapUsbIds().Count > 0;
            }
            catch (Exception ex)
            {
                Logger.WriteException("UsbDeviceDetecter", "Get ScanSnap usb ids fail", ex);
                return lastState;
            }
        }
    }
}
