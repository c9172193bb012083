/*
 * Cycles the M_UploadingGifImage source through the PNG_Scanning frames 1.png to 48.png, one every
 * 42 ms, on a DispatcherTimer that runs only while the control is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace WellaFen.EvtaZo.Business.MainApplication.UI.Assets.Images
{
    public partial class ScanningGifTableControl : UserControl
    {
        public ScanningGifTableControl()
        {
            InitializeComponent();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 42);
            timer.Tick += timer_Tick;
            timer.Start();
            // Stopped while unloaded, so the timer does not keep the control alive, and started
            // again when the control is loaded again.
            Loaded += (s, e) => timer.Start();
            Unloaded += (s, e) => timer.Stop();
        }

        DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Starts at 1 because the frame files are named from 1 and the number goes into the path
        /// without padding.
        /// </summary>
        int count = 1;
        void timer_Tick(object sender, EventArgs e)
        {
            App.DispatcherInvoke(() =>
            {
                M_UploadingGifImage.Source =
                    new BitmapImage(
                        new Uri(
                            @"pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/PNG_Scanning/" +
                            count.ToString() + ".png", UriKind.RelativeOrAbsolute));
            });

            count++;
            // Frames 1 to 48 are shown. When count reaches 49, it goes back to 1 before any frame
            // is drawn.
            if (count == 49)
            {
                count = 1;
            }
        }
    }
}
