namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings
{
    /// <summary>
    /// The resource key define.
    /// </summary>
    internal static class StringResourceKeyDefine
    {
        /// <summary>
        /// The common resource key define.
        /// </summary>
        public static class Common
        {
            /// <summary>
            /// Product name.
            /// </summary>
            public const string ProductName = "KEY_COMMON_PRODUCT_NAME";

            /// <summary>
            /// Cancel.
            /// </summary>
            public const string Cancel = "KEY_COMMON_CANCEL";

            /// <summary>
            /// Confirm.
            /// </summary>
            public const string Confirm = "KEY_COMMON_CONFIRM";

            /// <summary>
            /// Introduction.
            /// </summary>
            public const string Introduction = "KEY_COMMON_INTRODUCTION";

            /// <summary>
            /// Close Outlook Note.
            /// </summary>
            public const string CloseOutlook = "KEY_COMMON_CLOSE_OUTLOOK";
        }

        /// <summary>
        /// The install resource key define.
        /// </summary>
        public static class Install
        {
            /// <summary>
            /// Privacy.
            /// </summary>
            public const string Privacy = "KEY_PRIVACY";

            /// <summary>
            /// Privacy file path.
            /// </summary>
            public const string PrivacyFilePath = "KEY_INSTALL_PRIVACY_FILE_PATH";

            /// <summary>
            /// Install location.
            /// </summary>
            public const string InstallLocation = "KEY_INSTALL_INSTALL_LOCATION";

            /// <summary>
            /// Change install location.
            /// </summary>
            public const string ChangeInstallLocation = "KEY_INSTALL_CHANGE_INSTALL_LOCATION";

            /// <summary>
            /// Agree privacy.
            /// </summary>
            public const string AgreePrivacy = "KEY_INSTALL_AGREE_PRIVACY";

            /// <summary>
            /// Start install.
            /// </summary>
            public const string StartInstall = "KEY_INSTALL_START_INSTALL";

            /// <summary>
            /// Installing progress.
            /// </summary>
            public const string InstallingProgress = "KEY_INSTALL_INSTALLING_PROGRESS";

            /// <summary>
            /// Exit.
            /// </summary>
            public const string ExitInstall = "KEY_INSTALL_EXIT_INSTALL";
            /// <summary>
            /// Successful introduction.
            /// </summary>
            public const string SuccessfulIntroduction = "KEY_INSTALL_SUCCESSFUL_INTRODUCTION";
            /// <summary>
            /// Fail introduction.
            /// </summary>
            public const string FailIntroduction = "KEY_INSTALL_FAIL_INTRODUCTION";
            /// <summary>
            /// Auto Open Outlook.
            /// </summary>
            public const string AutoOpenOutlook = "KEY_INSTALL_AUTO_OPEN_OUTLOOK";

            /// <summary>
            /// Successful Finish.
            /// </summary>
            public const string SuccessfulFinish = "KEY_INSTALL_SUCCESSFUL_FINISH";

            /// <summary>
            /// Fail Finish.
            /// </summary>
            public const string FailFinish = "KEY_INSTALL_FAIL_FINISH";

            /// <summary>
            /// Fail Error Code.
            /// </summary>
            public const string FailErrorCode = "KEY_INSTALL_FAIL_ERROR_CODE";

            /// <summary>
            /// Fail Error Message.
            /// </summary>
            public const string FailErrorMessage = "KEY_INSTALL_FAIL_ERROR_MESSAGE";

            /// <summary>
            /// Open Log File.
            /// </summary>
            public const string OpenLogFile = "KEY_INSTALL_OPEN_LOG_FILE";

            /// <summary>
            /// Install failed.
            /// </summary>
            public const string InstallFailed = "KEY_INSTALL_FAILED";
        }

        /// <summary>
        /// The uninstall resource key define.
        /// </summary>
        public static class Uninstall
        {
            /// <summary>
            /// Introduction.
            /// </summary>
            public const string Introduction = "KEY_UNINSTALL_INTRODUCTION";

            /// <summary>
            /// Confirm Uninstall.
            /// </summary>
            public const string ConfirmUninstall = "KEY_UNINSTALL_CONFIRM_UNINSTALL";

            /// <summary>
            /// Uninstalling progress.
            /// </summary>
            public const string UninstallingProgress = "KEY_UNINSTALL_UNINSTALLING_PROGRESS";

            /// <summary>
            /// Uninstall Success.
            /// </summary>
            public const string UninstallSuccess = "KEY_UNINSTALL_SUCCESS";

            /// <summary>
            /// CancelUninstall.
            /// </summary>
            public const string CancelUninstall = "KEY_CANCEL_UNINSTALL";
        }

        /// <summary>
        /// The upgrade resource key define.
        /// </summary>
        public static class Upgrade
        {
            /// <summary>
            /// Introduction.
            /// </summary>
            public const string Introduction = "KEY_UPGRADE_INTRODUCTION";

            /// <summary>
            /// Confirm Upgrade.
            /// </summary>
            public const string ConfirmUpgrade = "KEY_UPGRADE_CONFIRM_UPGRADE";
        }
    }
}
