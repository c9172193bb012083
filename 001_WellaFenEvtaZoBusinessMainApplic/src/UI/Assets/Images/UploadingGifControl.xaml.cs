using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Imaging;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.Assets.Images
{
	/// <summary>
	/// UploadingGifControl.xaml 的交互逻辑
	/// </summary>
	public partial class UploadingGifControl : UserControl
	{
		/// <summary>
		/// Fires every 42 ms, so the 24 frames play at roughly 24 per second and one loop takes
		/// about 1 s (24 × 42 = 1008 ms).
		/// </summary>
		DispatcherTimer timer = new DispatcherTimer();
		public UploadingGifControl()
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
        int count = 1;
		void timer_Tick(object sender, EventArgs e)
		{
			App.DispatcherInvoke(() =>
				{
					this.M_UploadingGifImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Images/UploadingGif/"+ count +".png", UriKind.RelativeOrAbsolute));
				});
			// Frames are numbered 1 to 24: after frame 24 the counter goes to 0 and is then
			// incremented, so the next tick shows frame 1 again.
			if (count == 24)
			{
				count = 0;	
			}
			count++;
		}

	}

}
