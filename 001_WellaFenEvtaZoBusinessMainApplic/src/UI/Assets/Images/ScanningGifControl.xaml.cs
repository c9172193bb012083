/*
 * Cycles the M_UploadingGifImage source through 49 PNG frames from PNG_ScanningDesktop, one every
 * 42 ms, on a DispatcherTimer that runs only while the control is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace WellaFen.EvtaZo.Business.MainApplication.UI.Assets.Images
{
    public partial class ScanningGifControl : UserControl
    {
        public ScanningGifControl()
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
        int count = 0;
        void timer_Tick(object sender, EventArgs e)
        {
            App.DispatcherInvoke(() =>
            {
                M_UploadingGifImage.Source =
                    new BitmapImage(
                        new Uri(
                            @"pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/PNG_ScanningDesktop/Comp 1_000" +
                            (count + 24).ToString() + ".png", UriKind.RelativeOrAbsolute));
            });

            // The increment comes before the check, so count never reaches 49 when a frame is
            // drawn. After frame 72, it wraps to frame 24.
            count++;
            if (count == 49)
            {
                count = 0;
            }
        }
    }
}
