namespace WellaFen.EvtaZo.Business.MainApplication.Manage.Authority
{
    /// <summary>
    /// Members take implicit values in declaration order, from OK = 0 to ReLogin = 14, so an unset
    /// SerialState is OK. Inserting or reordering members shifts every later value.
    /// </summary>
    public enum SerialState
    {
        /// <summary>
        /// 校验成功
        /// </summary>
        OK,
        /// <summary>
        /// 这个机器上合法的序列号与此次而输入的序列号不同
        /// </summary>
        SerialIdChanged,
        /// <summary>
        /// 代理配置已变化
        /// </summary>
        ProxyChanged,
        /// <summary>
        /// 没有完全普通卡
        /// </summary>
        NoSuperAdmin,
        /// <summary>
        /// 没有可用卡,需要购买
        /// </summary>
        NeedPurchase,
        /// <summary>
        /// 没有可用卡,需要分一部分到完全普通卡
        /// </summary>
        NoEnoughCard,
        /// <summary>
        /// 无新版本
        /// </summary>
        UpToDate,
        /// <summary>
        /// 版本号验证失败
        /// </summary>
        CheckFailed,
        /// <summary>
        /// 新版本下载失败
        /// </summary>
        DownloadFailed,
        /// <summary>
        /// 新版本下载成功,启动setup失败
        /// </summary>
        LauchSetupFailed,
        /// <summary>
        /// 在线卡已经过期
        /// </summary>
        EvtaZoExpire,
        /// <summary>
        /// 扫描过程中无法设置
        /// </summary>
        CannotSetWhileScanning,
        /// <summary>
        /// 扫描过程中无法退出
        /// </summary>
        CannotQuitWhileScanning,
        /// <summary>
        /// 退出CCBS时警告信息
        /// </summary>
        QuitWarning,

        /// <summary>
        /// 账户信息不一致，需要直接退出重新登录
        /// </summary>
        ReLogin
    }
}
