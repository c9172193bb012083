namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    /// <summary>
    /// Writes a usage record (start, pairing, release, account login) to the audit log.
    /// </summary>
    internal static class WriteRecordFunction
    {
        public static void WriteRecord()
        {
            var user = GlobalCache.CurrentMobileUser;
            var session = GlobalCache.CurrentMobileUserSession;
            Logger.WriteAudit("Record", string.Format("Version:{0}, Scanner:{1}, User:{2}, Session:{3}",
                GlobalCache.AssemblyVersion, GlobalCache.CurrentScannerId,
                user == null ? null : user.Id, session == null ? null : session.Id));
        }
    }
}
