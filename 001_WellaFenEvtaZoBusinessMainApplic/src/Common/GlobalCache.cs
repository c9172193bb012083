using System.Text;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.UI.Enum;

namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    /// <summary>
    /// Process-wide state shared by the windows, the message hub and the upload threads.
    /// </summary>
    internal static class GlobalCache
    {
        public static string[] AppParameters { get; set; }

        public static bool IsJapaneseCulture { get; set; }

        public static bool IsKoreanCulture { get; set; }

        public static ProxyConfiguration ProxyConfiguration { get; set; }

        /// <summary>
        /// This is the serial-licence edition: the scanner serial must be in the server's list.
        /// </summary>
        public static bool isNeedAuthority
        {
            get { return true; }
        }

        public static string AssemblyVersion
        {
            get { return typeof(GlobalCache).Assembly.GetName().Version.ToString(); }
        }

        public static MobileUser CurrentMobileUser { get; set; }

        public static MobileUserSession CurrentMobileUserSession { get; set; }

        /// <summary>
        /// The main window opens on the QR (mobile) page.
        /// </summary>
        public static bool IsMobileConnected { get; set; } = true;

        public static bool HasSocketError { get; set; }

        /// <summary>
        /// Set by the main window's ping thread while the service cannot be reached.
        /// </summary>
        public static bool HasNetworkError { get; set; }

        public static bool HasUploadError { get; set; }

        public static readonly byte[] TianShuAESInitRgbIV = Encoding.UTF8.GetBytes("YOUR-AES-IV-16B!");

        public static string CurrentScannerId { get; set; }

        public static ScannerType CurrentScanner { get; set; }

        public static ScanMode ScanMode { get; set; }

        /// <summary>
        /// Comma-joined tag ids stored with each scanned card; the column is NOT NULL.
        /// </summary>
        public static string SelectedTag { get; set; } = "";

        public static string FrontLanguage { get; set; }

        public static string CurrentQrcodeId { get; set; }

        /// <summary>
        /// The sandbox switch set in the About window.
        /// </summary>
        public static bool IsTestMode
        {
            get { return SystemConfigurationCache.GetValue(SystemConfigurationKeys.IsTestMode, "0") == "1"; }
        }

        public static bool IsPreMode { get; set; }
    }
}
