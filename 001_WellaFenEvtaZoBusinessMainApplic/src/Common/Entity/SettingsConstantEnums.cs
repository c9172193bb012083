/*
 * Holds scanner kinds and the configuration keys that SystemConfigurationCache preloads.
 */
namespace WellaFen.EvtaZo.Business.MainApplication.Common.Entity
{
    public enum ScannerType
    {
        None = 0,
        ScanSnap = 1
    }

    /// <summary>
    /// Each constant is both the Key stored in SystemConfiguration and the cache's dictionary key.
    /// </summary>
    public  static class SystemConfigurationKeys
    {
        public const string DefaultScannerType = "DefaultScannerType";
        public const string IsTestMode = "IsTestMode";
        public const string IsMandatory = "IsMandatory";
        public const string IsAccountLogin = "IsAccountLogin";
        public const string ScanMode = "ScanMode";
        public const string DbVersion = "DbVersion";
        public const string FrontLanguage = "FrontLanguage";
    }
}
