/*
 * Empties three cache folders under the local application data folder on a separate thread, so
 * ClearCache returns at once. Only files directly inside each folder are deleted; subfolders and
 * the folders themselves stay.
 */
using System;
using System.IO;
using System.Threading;

namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    public static class FileFunction
    {
        public static void ClearCache()
        {
            // The thread is not marked as background, so a running cleanup keeps the process alive
            // until it finishes.
            new Thread(() =>
            {
                try
                {
                    // A 100 ms pause comes before each folder, and a missing folder is skipped.
                    Thread.Sleep(100);
                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScannersImageTemp")))
                    {
                        var directory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScannersImageTemp"));
                        foreach (var file in directory.GetFiles())
                        {
                            // A file that cannot be deleted, for example one in use, throws and
                            // ends the whole job. The remaining files and folders are left
                            // untouched, and the exception is logged.
                            file.Delete();
                        }
                    }
                    Thread.Sleep(100);
                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScannersImageCreated")))
                    {
                        var directory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScannersImageCreated"));
                        foreach (var file in directory.GetFiles())
                        {
                            file.Delete();
                        }
                    }
                    Thread.Sleep(100);
                    if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorsCache")))
                    {
                        var directory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorsCache"));
                        foreach (var file in directory.GetFiles())
                        {
                            file.Delete();
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logger.WriteException(null,ex.ToString(),ex);
                }
            }).Start();
        }
    }
}
