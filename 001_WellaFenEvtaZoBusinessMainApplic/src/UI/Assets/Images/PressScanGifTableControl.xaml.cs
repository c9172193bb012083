/*
 * Plays the same 28 ms looping frame animation as the press-scan control, but loads its frames
 * from the PNG_HowtoScan_ts resources. Each tick turns count into a five-digit frame name, sets
 * the image source through App.DispatcherInvoke, and then advances count. Any visibility change
 * resets count so the loop restarts from its first frame.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace WellaFen.EvtaZo.Business.MainApplication.UI.Assets.Images
{
    public partial class PressScanGifTableControl : UserControl
    {
        int count = 0;

        public PressScanGifTableControl()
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
        DispatcherTimer timer = new DispatcherTimer();
        void timer_Tick(object sender, EventArgs e)
        {
            var picCount = 60 + count;
            string numberString = string.Empty;
            // Pads two-digit frames with a zero: 75 becomes "075", which loads
            // howtoscan_00075.png.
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
                            @"pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/PNG_HowtoScan_ts/howtoscan_00" +
                            numberString + ".png", UriKind.RelativeOrAbsolute));
            });

            // The reset comes before the increment. The first pass covers frames 60 to 216, and
            // every later pass covers 61 to 216, because count becomes 1 after the reset.
            if (count == 156)
            {
                count = 0;
            }
            count++;
        }

        private void PressScanGifTableControl_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The next tick shows frame 60.
            count = 0;
        }
    }
}
