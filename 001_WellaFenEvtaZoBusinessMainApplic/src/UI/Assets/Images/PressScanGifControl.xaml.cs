/*
 * Drives a looping frame animation in the M_UploadingGifImage control by swapping in a new PNG
 * from the PNG_PressScan resources every 28 ms on a DispatcherTimer. Each tick builds a frame
 * number from _count, loads that frame through App.DispatcherInvoke, then advances _count. The
 * visibility handler resets _count so the loop starts over. The FirstComplete event is declared
 * here, but nothing in this class raises it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace WellaFen.EvtaZo.Business.MainApplication.UI.Assets.Images
{
    public partial class PressScanGifControl : UserControl
    {
        /// <summary>
        /// Frame offset shared by the tick and the visibility handler; a tick shows frame 60 +
        /// _count.
        /// </summary>
        int _count = 0;
        public PressScanGifControl()
        {
            InitializeComponent();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 28);
            timer.Tick += timer_Tick;
            timer.Start();
            // Stopped while unloaded, so the timer does not keep the control alive, and started
            // again when the control is loaded again.
            Loaded += (s, e) => timer.Start();
            Unloaded += (s, e) => timer.Stop();
        }

        public event EventHandler FirstComplete;

        protected virtual void OnFirstComplete()
        {
            // Copied to a local so the null check and the call see the same delegate, even if a
            // handler unsubscribes in between.
            EventHandler handler = FirstComplete;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        DispatcherTimer timer = new DispatcherTimer();
        void timer_Tick(object sender, EventArgs e)
        {
            
            var picCount = 60 + _count;
            string numberString = string.Empty;
            // Frame numbers below 100 get a leading zero so every name has five digits: 60 gives
            // "060", which makes howtoscan_00060.png; 156 gives "156", which makes
            // howtoscan_00156.png.
            if (picCount < 100)
            {
                numberString = "0" + picCount.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                numberString = picCount.ToString(CultureInfo.InvariantCulture);
            }
            App.DispatcherInvoke(() =>
                                     {
                                         M_UploadingGifImage.Source =
                                             new BitmapImage(
                                                 new Uri(
                                                     @"pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/PNG_PressScan/howtoscan_00" +
                                                     numberString + ".png", UriKind.RelativeOrAbsolute));
                                     });

            // The check runs before the increment, so only the first loop starts at frame 60. The
            // frame for 156 is 216; after it, _count becomes 1, and later loops run from frame 61
            // to frame 216.
            if (_count == 156)
            {
                _count = 0;
            }
            _count++;
        }

        private void PressScanGifControl_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The next tick shows frame 60 again.
            _count = 0;
        }
    }
}
