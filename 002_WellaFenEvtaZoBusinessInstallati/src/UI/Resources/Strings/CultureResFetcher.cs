/*
 * Static lookup of UI strings by key, filled once in the static constructor according to the
 * current region. The region name "CN" loads the Chinese table and every other region loads the
 * English one. Both tables hold the same keys, so a key valid in one language is valid in the
 * other. The installer pages read their captions through GetUiString, which returns an empty
 * string for a key that is not in the table instead of throwing.
 */
using System.Collections.Generic;
using System.Globalization;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings
{
    internal static class CultureResFetcher
    {
        /// <summary>
        /// Assigned only in the static constructor; readonly stops the reference from being
        /// replaced but not entries from being added.
        /// </summary>
        private static readonly Dictionary<string, string> cultureStringDic;

        /// <summary>
        /// The "EN" initializer runs first and is then overwritten in the static constructor, so
        /// after type initialization the field holds the current region's name.
        /// </summary>
        public static readonly string CurrentRegionName = "EN";

        static CultureResFetcher()
        {
            // RegionInfo.CurrentRegion follows the user's regional settings, and its Name is a
            // code such as "CN" or "US".
            CurrentRegionName = RegionInfo.CurrentRegion.Name;
            cultureStringDic = new Dictionary<string, string>();

            // An exact, case-sensitive match: any name other than "CN", for example "US", falls to
            // the English default.
            switch (CurrentRegionName)
            {
                case "CN":
                    // Each key may be added only once per branch: Dictionary.Add throws
                    // ArgumentException on a duplicate, which would fail the static constructor
                    // and make every later use of the class throw TypeInitializationException.
                    cultureStringDic.Add("KEY_COMMON_PRODUCT_NAME", "名片全能王扫描助手");
                    cultureStringDic.Add("KEY_COMMON_CANCEL", "取消");
                    cultureStringDic.Add("KEY_COMMON_CONFIRM", "确认");
                    cultureStringDic.Add("KEY_COMMON_INTRODUCTION", "名片全能王扫描助手");
                    cultureStringDic.Add("KEY_COMMON_CLOSE_OUTLOOK", "您的名片全能王扫描助手处于打开状态\n是否立即关闭并继续安装？");
                    // This value is not shown text but the name of the license file for this
                    // language.
                    cultureStringDic.Add("KEY_INSTALL_PRIVACY_FILE_PATH", "license_zhcn.rtf");
                    cultureStringDic.Add("KEY_INSTALL_INSTALL_LOCATION", "安装路径");
                    cultureStringDic.Add("KEY_INSTALL_CHANGE_INSTALL_LOCATION", "更改...");
                    cultureStringDic.Add("KEY_INSTALL_AGREE_PRIVACY", "已阅读同意");
                    cultureStringDic.Add("KEY_PRIVACY", "名片全能王扫描助手用户服务协议");
                    cultureStringDic.Add("KEY_INSTALL_START_INSTALL", "开始安装");
                    cultureStringDic.Add("KEY_INSTALL_INSTALLING_PROGRESS", "安装进度");
                    cultureStringDic.Add("KEY_INSTALL_EXIT_INSTALL", "退出安装");
                    cultureStringDic.Add("KEY_INSTALL_SUCCESSFUL_INTRODUCTION", "安装成功！");
                    cultureStringDic.Add("KEY_INSTALL_FAIL_INTRODUCTION", "安装失败！");
                    cultureStringDic.Add("KEY_INSTALL_AUTO_OPEN_OUTLOOK", "完成后自动打开名片全能王扫描助手");
                    cultureStringDic.Add("KEY_INSTALL_SUCCESSFUL_FINISH", "完成");
                    cultureStringDic.Add("KEY_INSTALL_FAIL_FINISH", "退出");
                    cultureStringDic.Add("KEY_INSTALL_FAIL_ERROR_CODE", "错误代码：");
                    cultureStringDic.Add("KEY_INSTALL_FAIL_ERROR_MESSAGE", "错误原因：");
                    cultureStringDic.Add("KEY_INSTALL_OPEN_LOG_FILE", "打开日志文件...");
                    cultureStringDic.Add("KEY_INSTALL_FAILED", "安装过程出现问题，安装不完整");
                    cultureStringDic.Add("KEY_UPGRADE_INTRODUCTION", "是否用最新版名片全能王扫描助手覆盖当前版本？");
                    cultureStringDic.Add("KEY_UPGRADE_CONFIRM_UPGRADE", "更新");
                    cultureStringDic.Add("KEY_UNINSTALL_UNINSTALLING_PROGRESS", "卸载进度");
                    cultureStringDic.Add("KEY_UNINSTALL_CONFIRM_UNINSTALL", "卸载");
                    cultureStringDic.Add("KEY_UNINSTALL_INTRODUCTION", "是否卸载名片全能王扫描助手？");
                    cultureStringDic.Add("KEY_UNINSTALL_SUCCESS", "卸载成功！");
                    cultureStringDic.Add("KEY_CANCEL_UNINSTALL", "取消卸载");
                    break;

                default:
                    // Default branch for every region other than "CN"; it must list the same keys
                    // as the Chinese branch, or pages would show blank text in one language.
                    cultureStringDic.Add("KEY_COMMON_PRODUCT_NAME", "EvtaZo Connector for Scanners");
                    cultureStringDic.Add("KEY_COMMON_CANCEL", "Cancel");
                    cultureStringDic.Add("KEY_COMMON_CONFIRM", "Ok");
                    cultureStringDic.Add("KEY_COMMON_INTRODUCTION", "EvtaZo Connector for Scanners");
                    cultureStringDic.Add("KEY_COMMON_CLOSE_OUTLOOK", "Please close EvtaZo Connector for Scanners to continue installation.\nShut down now?");
                    // The English license file name, the counterpart of the Chinese one above.
                    cultureStringDic.Add("KEY_INSTALL_PRIVACY_FILE_PATH", "license_enus.rtf");
                    cultureStringDic.Add("KEY_INSTALL_INSTALL_LOCATION", "Install Path");
                    cultureStringDic.Add("KEY_INSTALL_CHANGE_INSTALL_LOCATION", "Modify...");
                    cultureStringDic.Add("KEY_INSTALL_AGREE_PRIVACY", "I Agree to ");
                    cultureStringDic.Add("KEY_PRIVACY", "EvtaZo Connector for Scanners Terms of Service");
                    cultureStringDic.Add("KEY_INSTALL_START_INSTALL", "Install");
                    cultureStringDic.Add("KEY_INSTALL_INSTALLING_PROGRESS", "Installation Progress");
                    cultureStringDic.Add("KEY_INSTALL_EXIT_INSTALL", "Exit");
                    cultureStringDic.Add("KEY_INSTALL_SUCCESSFUL_INTRODUCTION", "Successfully installed");
                    cultureStringDic.Add("KEY_INSTALL_FAIL_INTRODUCTION", "Failed to install");
                    cultureStringDic.Add("KEY_INSTALL_AUTO_OPEN_OUTLOOK", "Open automatically after installation is complete");
                    cultureStringDic.Add("KEY_INSTALL_SUCCESSFUL_FINISH", "Done");
                    cultureStringDic.Add("KEY_INSTALL_FAIL_FINISH", "Quit");
                    cultureStringDic.Add("KEY_INSTALL_FAIL_ERROR_CODE", "Error Code: ");
                    cultureStringDic.Add("KEY_INSTALL_FAIL_ERROR_MESSAGE", "Error Details: ");
                    cultureStringDic.Add("KEY_INSTALL_OPEN_LOG_FILE", "Open log file");
                    cultureStringDic.Add("KEY_INSTALL_FAILED", "Some problem during installing");
                    cultureStringDic.Add("KEY_UPGRADE_INTRODUCTION", "Update EvtaZo Connector for Scanners to the latest version?");
                    cultureStringDic.Add("KEY_UPGRADE_CONFIRM_UPGRADE", "Update");
                    cultureStringDic.Add("KEY_UNINSTALL_UNINSTALLING_PROGRESS", "Uninstallation Process");
                    cultureStringDic.Add("KEY_UNINSTALL_CONFIRM_UNINSTALL", "Uninstall");
                    cultureStringDic.Add("KEY_UNINSTALL_INTRODUCTION", "Are you sure you want to uninstall EvtaZo Connector for Scanners?");
                    cultureStringDic.Add("KEY_UNINSTALL_SUCCESS", "Successfully uninstalled");
                    cultureStringDic.Add("KEY_CANCEL_UNINSTALL", "Cancel");
                    break;
            }
        }

        /// <summary>
        /// Two lookups: ContainsKey, then the indexer; a missing key, such as a misspelled one,
        /// gives "" so the control shows blank text instead of failing.
        /// </summary>
        public static string GetUiString(string key)
        {
            // Returns "" rather than throwing when the table is null.
            if (cultureStringDic == null)
            {
                return "";
            }

            // A null key is not guarded here, and Dictionary.ContainsKey throws
            // ArgumentNullException for it.
            if (cultureStringDic.ContainsKey(key))
            {
                return cultureStringDic[key];
            }

            return "";
        }
    }
}
