namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    /// <summary>
    /// PC-to-mobile codes set bits 6 and 5 (101 to 105). Mobile-to-PC codes set bits 7 and 6 (201
    /// to 208).
    /// </summary>
    public enum SocketMessageTypes
    {
        /// <summary>
        /// Pc to Mobile.
        /// </summary>
        ReportPcInitData = 1 << 6 | 1 << 5 | 1 << 2 | 1 << 0,
        /// <summary>
        /// Pc to Mobile.
        /// </summary>
        ReportUploadResult = 1 << 6 | 1 << 5 | 1 << 2 | 1 << 1 | 1 << 0,
        /// <summary>
        /// Pc and Mobile bidirecional message.
        /// </summary>
        SimpleEventNotify = 1 << 6 | 1 << 5 | 1 << 3 | 1 << 0,

        /// <summary>
        /// Mobile to Pc.
        /// </summary>
        ResponsePcInitData = 1 << 7 | 1 << 6 | 1 << 3 | 1 << 0,
        /// <summary>
        /// Mobile to Pc.
        /// </summary>
        ResponseUploadResultReport = 1 << 7 | 1 << 6 | 1 << 3 | 1 << 1 | 1 << 0,
        KickOff = 1 << 7 | 1 << 6 | 1 << 3 | 1 << 2 | 1 << 0,
        /// <summary>
        /// Value 206, unlike NotificationTypes.MobileUserOccupy at 239, so don't cast between the
        /// two enums.
        /// </summary>
        MobileUserOccupy = 1 << 7 | 1 << 6 | 1 << 3 | 1 << 2 | 1 << 1,
        MobileUserReleaseOccupy = 1 << 7 | 1 << 6 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        MobileUserDisconnected = 1 << 7 | 1 << 6 | 1 << 4,
    }
}
