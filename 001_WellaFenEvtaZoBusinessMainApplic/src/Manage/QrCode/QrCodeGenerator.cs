/*
 * Renders QR codes for saving, display and printing. SaveQrCodeAndInfoToFile layers three controls
 * of the main window into a DrawingVisual, renders it at the display DPI reported by DeviceHelper
 * and writes a PNG. SaveQrCodeToFile and GetQrCodeBitmapImage encode a string straight to a JPEG
 * of the module matrix, in a file or in memory. PrintQrCode prints a PNG from a fixed folder under
 * local application data through a print dialog. DeviceHelper queries the screen's device context
 * through the nested P/Invoke wrappers, whose DCSafeHandle deletes that context when disposed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using Microsoft.Win32.SafeHandles;
using Brushes = System.Drawing.Brushes;
using System.Drawing.Printing;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.QrCode
{
    public static class QrCodeGenerator
    {
        public static void SaveQrCodeAndInfoToFile(string filePath)
        {
            try
            {
                // The controls' properties are read below, so this must run on the main window's
                // UI thread; from another thread WPF throws and the catch below shows the failure
                // message.
                var currentQrCodeImageControl = UI.DesktopMainWindow.Instance.MQrCodeImage;
                var currentLogoBorderControl = UI.DesktopMainWindow.Instance.MLogoBorder;
                var currentProductImageControl = UI.DesktopMainWindow.Instance.MProductImage;

                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    // The QR image fills the rectangle at the origin; Stretch.None draws each
                    // brush's visual at its own size instead of scaling it to the rectangle.
                    VisualBrush qrCodeImageBrush = new VisualBrush(currentQrCodeImageControl);
                    qrCodeImageBrush.Stretch = Stretch.None;
                    drawingContext.DrawRectangle(qrCodeImageBrush,
                        null, new Rect(0, 0, currentQrCodeImageControl.Width, currentQrCodeImageControl.Height));

                    VisualBrush logoImageBrush = new VisualBrush(currentLogoBorderControl);
                    logoImageBrush.Stretch = Stretch.None;
                    // Drawn after the QR image, so it sits on top of it, centred: a 300 wide QR
                    // control and a 60 wide logo give x = (300 - 60) / 2 = 120.
                    drawingContext.DrawRectangle(logoImageBrush, null,
                        new Rect((currentQrCodeImageControl.Width - currentLogoBorderControl.Width) / 2,
                        (currentQrCodeImageControl.Height - currentLogoBorderControl.Height) / 2,
                        currentLogoBorderControl.Width, currentLogoBorderControl.Height));

                    VisualBrush productImageBrush = new VisualBrush(currentProductImageControl);
                    productImageBrush.Stretch = Stretch.None;
                    // Drawn last and centred the same way, so the product image covers the logo
                    // where the two overlap.
                    drawingContext.DrawRectangle(productImageBrush, null,
                        new Rect((currentQrCodeImageControl.Width - currentProductImageControl.Width) / 2,
                        (currentQrCodeImageControl.Height - currentProductImageControl.Height) / 2,
                        currentProductImageControl.Width, currentProductImageControl.Height));
                    drawingContext.Close();
                }

                // Output size comes from the QR control's rendered size, at the display's DPI so
                // the saved image keeps the on-screen pixel scale: 300 units at 144 DPI are 450 pixels.
                var bmp = new RenderTargetBitmap((int)(currentQrCodeImageControl.ActualWidth * DeviceHelper.PixelsPerInch(Orientation.Horizontal) / 96),
                    (int)(currentQrCodeImageControl.ActualHeight * DeviceHelper.PixelsPerInch(Orientation.Vertical) / 96),
                    DeviceHelper.PixelsPerInch(Orientation.Horizontal),
                    DeviceHelper.PixelsPerInch(Orientation.Vertical),
                    PixelFormats.Pbgra32);

                bmp.Render(drawingVisual);

                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                // FileMode.Create replaces any existing file at the path.
                using (var saveImageStream = new FileStream(filePath, FileMode.Create))
                {
                    png.Save(saveImageStream);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown to the user in a message box; nothing is
                // rethrown.
                Business.MainApplication.Common.Logger.WriteException(null, "SaveQrCodeAndInfoToFile", ex);
                System.Windows.MessageBox.Show(Business.MainApplication.UI.Assets.CultureRes.CultureResource.Waring_SaveFail);
            }
        }

        public static void SaveQrCodeToFile(string qrCodeString, string filePath)
        {
            // Only the exact empty string returns early, and then no file is written.
            if (qrCodeString == string.Empty) return;

            // Highest error correction level; GetQrCodeBitmapImage uses Q, so the two outputs for
            // one string can differ in module count.
            QrEncoder qe = new QrEncoder(ErrorCorrectionLevel.H);
            var qc = qe.Encode(qrCodeString);
            // Each module is drawn 3 pixels square with no quiet zone, so a 25 by 25 matrix
            // becomes a 75 by 75 pixel image.
            FixedModuleSize size = new FixedModuleSize(3, QuietZoneModules.Zero);
            GraphicsRenderer gr = new GraphicsRenderer(size, Brushes.Black, Brushes.White);

            try
            {
                // Encoding above runs outside this try, so its exceptions reach the caller; from
                // here on each stage logs its own failure under a distinct tag and none escapes.
                var fs = new FileStream(filePath, FileMode.Create);
                try
                {
                    // Written as JPEG whatever extension the path has.
                    gr.WriteToStream(qc.Matrix, System.Drawing.Imaging.ImageFormat.Jpeg, fs);
                }
                catch (Exception ex)
                {
                    Business.MainApplication.Common.Logger.WriteException(null, "SaveQrCodeToFile_WriteToStream", ex);
                }
                try
                {
                    // Kept in its own try after the write, so the stream is still closed when the
                    // write failed.
                    fs.Close();
                }
                catch (Exception ex)
                {
                    Business.MainApplication.Common.Logger.WriteException(null, "SaveQrCodeToFile_CloseStream", ex);
                }
            }
            catch (Exception ex)
            {
                Business.MainApplication.Common.Logger.WriteException(null, "SaveQrCodeToFile_CreateStream", ex);
            }
        }

        public static void PrintQrCode(string qrCodePath)
        {
            PrintDialog printDialog = new PrintDialog();
            PrintDocument pdoc = new PrintDocument();
            pdoc.PrintPage += new PrintPageEventHandler(pd_PrintPage);
            // The Windows Forms dialog is bound to the document, so the printer and settings the
            // user picks apply to it when it prints.
            System.Windows.Forms.PrintDialog dlgSettings = new System.Windows.Forms.PrintDialog();
            dlgSettings.Document = pdoc;
            if (dlgSettings.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Print raises PrintPage, which loads and draws the image; an exception from
                    // that handler, such as a missing image file, is caught and logged here.
                    pdoc.Print();
                }
                catch (Exception ex)
                {
                    Common.Logger.WriteException(null, "Print Exception : ", ex);
                }
            }
        }

        private static void pd_PrintPage(object sender, PrintPageEventArgs e)
        {
            // Loads a fixed PNG from the local application data folder; the file must exist when
            // the page prints.
            System.Drawing.Bitmap img = new System.Drawing.Bitmap(
                System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                , @"EvtaZoConnectorforScanners"
                , @"EvtaZoScannerQrCode.png"));

            // Drawn at the page's graphics origin; HasMorePages is left false, so a single page
            // prints.
            e.Graphics.DrawImage(img, new System.Drawing.Point(0, 0));
            // Disposing the bitmap releases the file it was loaded from.
            img.Dispose();
        }
        public static BitmapImage GetQrCodeBitmapImage(string qrCodeString)
        {
            // Returns null for the empty string.
            if (qrCodeString == string.Empty) return null;

            var qrEncoder = new QrEncoder(ErrorCorrectionLevel.Q);
            var qrCode = qrEncoder.Encode(qrCodeString);
            var renderer = new GraphicsRenderer(new FixedModuleSize(3, QuietZoneModules.Zero), Brushes.Black, Brushes.White);
            var stream = new MemoryStream();
            renderer.WriteToStream(qrCode.Matrix, System.Drawing.Imaging.ImageFormat.Jpeg, stream);
            // The writer leaves the position at the end, so the stream is rewound before the image
            // reads it; the stream stays open as the image's source.
            stream.Seek(0, SeekOrigin.Begin);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = stream;
            bi.EndInit();
            return bi;
        }
        private static string _qrCodeString = string.Empty;

        internal class DeviceHelper
        {
            public static int PixelsPerInch(Orientation orientation)
            {
                // The capability index depends on the orientation; the value GetDeviceCaps returns
                // for it is used as pixels per inch.
                int capIndex = (orientation == Orientation.Horizontal) ? 88 : 90;
                using (DCSafeHandle handle = UnsafeNativeMethods.CreateDC("DISPLAY"))
                {
                    // A device context that could not be created falls back to 96, the WPF unit
                    // scale, so the bitmap size then equals the control size.
                    return handle.IsInvalid ? 96 : UnsafeNativeMethods.GetDeviceCaps(handle, capIndex);
                }
            }
        }

        /// <summary>
        /// Wraps the display device context so it is deleted exactly once when the handle is
        /// disposed; a zero or -1 handle marks a failed CreateDC.
        /// </summary>
        internal sealed class DCSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Private constructor for the interop marshaller, which creates the handle when
            /// IntCreateDC returns.
            /// </summary>
            private DCSafeHandle() : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                return UnsafeNativeMethods.DeleteDC(handle);
            }
        }

        /// <summary>
        /// SuppressUnmanagedCodeSecurity skips the runtime's security stack walk on these calls.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        internal static class UnsafeNativeMethods
        {
            /// <summary>
            /// Takes a raw pointer because ReleaseHandle passes the handle field.
            /// </summary>
            [DllImport("gdi32.dll", EntryPoint = "DeleteDC", ExactSpelling = true, CharSet = CharSet.Auto)]
            public static extern bool DeleteDC(IntPtr hDC);

            [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps", ExactSpelling = true, CharSet = CharSet.Auto)]
            public static extern int GetDeviceCaps(DCSafeHandle hDC, int nIndex);

            [DllImport("gdi32.dll", EntryPoint = "CreateDC", CharSet = CharSet.Auto)]
            public static extern DCSafeHandle IntCreateDC(string lpszDriver, string lpszDeviceName, string lpszOutput, IntPtr devMode);

            public static DCSafeHandle CreateDC(string lpszDriver)
            {
                // Device name, output and mode settings are all null; with "DISPLAY" this opens a
                // context for the screen.
                return IntCreateDC(lpszDriver, null, null, IntPtr.Zero);
            }
        }
    }
}
