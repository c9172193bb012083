/*
 * Keeps one tray icon for the whole application in the static _ni field. CreateNotifyIcon builds
 * the icon the first time it is called; later calls make the existing icon visible again. A left
 * click on the icon shows the main window. The context menu has one item, tagged "Exit", which
 * hides the icon, stops the USB device watcher and shuts the application down. CloseNotifyIcon
 * only hides the icon and keeps the instance, so a later CreateNotifyIcon call reuses it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate;
namespace WellaFen.EvtaZo.Business.MainApplication.UI.BriefMode
{
    internal static class NotifyIconManager
    {
        private static NotifyIcon _ni;

        public static void CreateNotifyIcon()
        {
            // The icon already exists, so it is made visible again rather than built a second
            // time, which would put a second icon in the tray.
            if (_ni != null)
            {
                _ni.Visible = true;

                return;
            }

            var container = new Container();

            var iconStreamResourceInfo = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/EvtaZo Connector for Scanners;component/UI/Assets/Icons/CCIcon.ico"));

            // The icon resource must be found in the application package; if it is missing, this
            // throws before any NotifyIcon is created, so _ni stays null.
            if (iconStreamResourceInfo == null)
            {
                throw new ArgumentNullException();
            }

            _ni = new NotifyIcon(container)
            {
                Visible = true,

                ContextMenuStrip = new ContextMenuStrip(),

                Icon = new Icon(iconStreamResourceInfo.Stream)
            };

            _ni.ContextMenuStrip.Items.Add(new ToolStripMenuItem
            {
                Text = Assets.CultureRes.CultureResource.CloseWindow,
                ForeColor = Color.Black,
                Tag = "Exit"
            });

            _ni.ContextMenuStrip.ItemClicked += ContextMenuStrip_ItemClicked;

            _ni.MouseClick += ni_MouseClick;
        }

        private static void ni_MouseClick(object sender, MouseEventArgs e)
        {
            // Only a left click shows the window; a right click is left to the context menu.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            System.Windows.Application.Current.MainWindow.Show();
        }

        private static void ContextMenuStrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            string exitString = e.ClickedItem.Tag.ToString();

            // Matches on the Tag rather than the Text, because the Text comes from localized
            // resources.
            if (exitString != null && exitString == "Exit")
            {
                // The icon is hidden first so it does not stay in the tray after shutdown. The
                // device watcher is stopped before Shutdown is called.
                CloseNotifyIcon();

                UsbDeviceDetecter.StopWatch();

                System.Windows.Application.Current.Shutdown();
            }
        }

        public static void CloseNotifyIcon()
        {
            if (_ni == null)
            {
                return;
            }

            // The instance is kept rather than disposed, so CreateNotifyIcon can show it again.
            _ni.Visible = false; 
        }
    }
}
