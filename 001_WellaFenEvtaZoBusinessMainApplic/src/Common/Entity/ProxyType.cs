namespace WellaFen.EvtaZo.Business.MainApplication.Common.Entity
{
    /// <summary>
    /// Stored as ProxyConfiguration.ProxyType; the values match Tianshu's ProxySettings.ProxyMode.
    /// </summary>
    public enum ProxyType
    {
        IE = 0,
        HttpOrHttps = 1,
        Socks = 2
    }
}
