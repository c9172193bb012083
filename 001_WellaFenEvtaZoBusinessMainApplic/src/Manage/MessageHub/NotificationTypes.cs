/*
 * Declares internal notification codes for scanner, TCP/network, upload, version and mobile-user
 * events, each an explicit integer built by OR-ing bit shifts. Values rise strictly through the
 * declaration, from 32 to 255, so every member is distinct and fits in one byte.
 */
using System;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub
{
    enum NotificationTypes
    {
        #region State

        ChangeMode = 1 << 5,

        //Scanner
        ScannerConnected = 1 << 5 | 1 << 4,
        /// <summary>
        /// Worked value: 32 | 16 | 2 = 50. This contains every bit of ScannerConnected (48), so a
        /// bitwise mask test for one member also matches others.
        /// </summary>
        ScannerReady = 1 << 5 | 1 << 4 | 1 << 1,
        ScannerWaitScanning = 1 << 5 | 1 << 4 | 1 << 1 | 1 << 0,
        ScannerScanning = 1 << 5 | 1 << 4 | 1 << 2 | 1 << 0,
        ScannerOccurError = 1 << 5 | 1 << 4 | 1 << 2 | 1 << 1 | 1 << 0,
        ScanManagerStoped = 1 << 6,
        ScanManagerResume = 1 << 6 | 1 << 1 | 1 << 0,
        ScannerDisconnected = 1 << 6 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        DefaultScannerCleared = 1 << 6 | 1 << 4,
        DefaultScannerSetted = 1 << 6 | 1 << 4 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        ScannedFileCreated = 1 << 6 | 1 << 5 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,

        //Tcp
        TcpResumeConnected = 1 << 6 | 1 << 5 | 1 << 4,
        NetworkResumeConnected = 1 << 6 | 1 << 5 | 1 << 4 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        TcpDisconnected = 1 << 7,
        NetworkDisconnected = 1 << 7 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,

        //Upload
        BackgroundUploadSuccessful = 1 << 7 | 1 << 4,
        BackgroundUploadFinished = 1 << 7 | 1 << 4 | 1 << 1,
        UploadFileSuccessful = 1 << 7 | 1 << 4 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        UploadFileFailed = 1 << 7 | 1 << 5 | 1 << 5 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,

        //Version
        AppVersionQueryAnswer = 1 << 7 | 1 << 5 | 1 << 4 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        ReceiveUploadFileUrl = 1 << 7 | 1 << 6,

        //MobileOccupy
        MobileUserExpiredNotify = 1 << 7 | 1 << 6 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        MobileUserOccupy = 1 << 7 | 1 << 6 | 1 << 5 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        MobileUserDisconnected = 1 << 7 | 1 << 6 | 1 << 5 | 1 << 4 | 1 << 2 | 1 << 0,
        /// <summary>
        /// This evaluates to 255, the byte maximum. SocketMessageTypes.MobileUserReleaseOccupy is
        /// 207, so same-named members of the two enums do not share values.
        /// </summary>
        MobileUserReleaseOccupy = 1 << 7 | 1 << 7 | 1 << 6 | 1 << 5 | 1 << 4 | 1 << 3 | 1 << 2 | 1 << 1 | 1 << 0,
        #endregion
    }
}
