/*
 * Sends the current log file to the server in the background. It takes an id from XGuid, copies
 * the log to a .bak file next to the log folder, compresses the copy with zlib, uploads it through
 * ApiUploadLog and deletes the copy.
 */
using System;
using System.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.Tianshu.WebService;
using WellaFen.Tianshu.WebService.SyncAPIs;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.AccountOperation
{
    public static class ReportBugHandler
    {
        static ReportBugHandler()
        {
        }

        public static void SendReportBug()
        {
            try
            {
                Logger.WriteInfo(null, "SendReportBugEmail");
                string log_id = XGuid.GetOne();
                // Without an existing log file, nothing is sent and no thread starts.
                if (System.IO.File.Exists(Logger.LogFilePath))
                {
                    new Thread(() =>
                                   {
                                       string logpath = String.Empty;
                                       try
                                       {
                                           // The path is built from the log folder itself, e.g.
                                           // ...\EvtaZoConnectorforScanners becomes
                                           // ...\EvtaZoConnectorforScanners.bak in its parent
                                           // folder; any old copy there is deleted first.
                                           logpath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Logger.LogFileFolder),System.IO.Path.GetFileNameWithoutExtension(Logger.LogFileFolder)+".bak");
                                           System.IO.File.Delete(logpath);
                                           Logger.CopyLogFile(logpath);
                                           byte[] bytes = System.IO.File.ReadAllBytes(logpath);
                                           bytes = Ionic.Zlib.ZlibStream.CompressBuffer(bytes);

                                           new ApiUploadLog(log_id, bytes).Send();
                                           System.IO.File.Delete(logpath);
                                       }
                                       catch (Exception e)
                                       {
                                           // A failed copy, compression or upload only writes to
                                           // the log, and the .bak copy may then stay on disk
                                           // until the next report deletes it.
                                           Logger.WriteException("ReportBugHandler","Cannot compress the log file",e);
                                       }                                      
                                   }).Start();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(null, "ReportBugHandler", ex);
            }
        }
    }
}
