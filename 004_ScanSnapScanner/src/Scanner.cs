/*
 * Keeps the scan state machine (Idle, Scanning, Error) and turns three inputs into events for
 * clients. Window polling reports scanning and error states, the image receiver delivers finished
 * image lists, and the directory watcher reports new JPEG and INI files. All status changes pass
 * through SetStatus, which picks the event from the old and new state. Received images are copied
 * to a cache folder and the originals deleted, and JPEGs that arrive within a second of each other
 * are reported as a pair. The constructor starts every source, so creating a Scanner begins
 * watching at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace ScanSnapScanner
{
    public class Scanner : IDisposable
    {
        public event Action ScanBegin;
        public event Action<string[]> ScannedImages;
        public event Action ScanEnd;
        public event Action ErrorOccurred;
        public event Action ErrorResumed;

        ScannerWindowWatcher windowWatcher = new ScannerWindowWatcher();
        ScannerDirectoryWatcher scannerDirectoryWatcher = new ScannerDirectoryWatcher();
        ScannedImageReceiverAdapter imageReceiverAdapter = new ScannedImageReceiverAdapter();

        ScannerStatus status = ScannerStatus.Idle;
        DateTime resumeTime;

        /// <summary>
        /// Created unscheduled. It fires once, 10 seconds after StartScanTimeoutTimer, on a pool
        /// thread, and returns the state to Idle.
        /// </summary>
        Timer scanTimeOutTimer;

        string imageCacheDir;
        Random random4CacheImageFileName = new Random();

        /// <summary>
        /// Pairing state for ScannerDirectoryWatcher_ScannedImage: the first JPEG of a possible
        /// pair and its arrival time.
        /// </summary>
        string lastScannedImage;
        DateTime lastScanTime;

        public Scanner()
        {

            this.scanTimeOutTimer = new Timer(OnScanTimeoutTimerTick);
            InitWindowWatcher();

            imageCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WellaFen ScanSnapScanner", "ScannedImageCache");

            scannerDirectoryWatcher.ScannedImage += ScannerDirectoryWatcher_ScannedImage;
            scannerDirectoryWatcher.IniFileCreated += ScannerDirectoryWatcher_IniFileCreated;
            scannerDirectoryWatcher.Start();

            imageReceiverAdapter.Received += OnImageReceiverReceived;
            imageReceiverAdapter.Start();

            // Old cache files are removed in the background, so construction does not wait on the
            // folder scan.
            ThreadPool.QueueUserWorkItem(_ => { DeleteImageCache(); });
        }

        void ScannerDirectoryWatcher_IniFileCreated()
        {
            SetStatus(ScannerStatus.Idle);
        }

        void ScannerDirectoryWatcher_ScannedImage(DateTime time, string filepath)
        {
            // Pairs two JPEGs whose arrival times are at most 1 second apart. For example, a file
            // at 0.0 s is stored, one at 0.4 s forms a pair and clears the store, and one at 3.0 s
            // is stored afresh. If the second file comes at 1.5 s, it replaces the stored file
            // instead, since lastScanTime only moves on the first file of a pair.
            if ((time - lastScanTime) > TimeSpan.FromSeconds(1) || lastScannedImage == null)
            {
                this.lastScannedImage = filepath;
                lastScanTime = time;
                return;
            }

            var ori = this.lastScannedImage;
            this.lastScannedImage = null;
            new Logger().Info("scanned card, " + ori + ", " + filepath);

            if (ScannedImages != null)
                this.ScannedImages(new string[] { ori, filepath });
        }

        public ScannerStatus GetStatus()
        {
            return status;
        }

        /// <summary>
        /// Runs StartScanProcedure.Scan on a pool thread; its exceptions surface only through the
        /// returned task.
        /// </summary>
        public Task ScanAsync()
        {
            return Task.Factory.StartNew(() => {
                var startscanProcedure = new StartScanProcedure();
                startscanProcedure.Scan();
            });
        }


        string CacheImage(string oriImgFile) // return cache image file full path, or oriImgFile if it could not be copied
        {
            if (!Directory.Exists(this.imageCacheDir))
            {
                Directory.CreateDirectory(this.imageCacheDir);
            }

            // Names combine a millisecond timestamp with a random number, so two copies in the
            // same millisecond still get different names. File.Copy does not overwrite, so a name
            // clash falls back to the original path.
            var cacheFile = DateTime.Now.ToString("yyyyMMdd-hhmmss-fff") + "-" + random4CacheImageFileName.Next() + ".jpg";
            var cacheImgFilePath = Path.Combine(this.imageCacheDir, cacheFile);

            try
            {
                File.Copy(oriImgFile, cacheImgFilePath);
            }
            catch (Exception ex)
            {
                new Logger().Trace(ex.ToString());
                return oriImgFile;
            }

            return cacheImgFilePath;
        }

        void StartScanTimeoutTimer()
        {
            // One-shot: the infinite period means the timer does not repeat.
            this.scanTimeOutTimer.Change(TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
        }

        void StopScanTimeoutTimer()
        {
            this.scanTimeOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        void OnScanTimeoutTimerTick(object state)
        {
            SetStatus(ScannerStatus.Idle);
        }

        void InitWindowWatcher()
        {
            windowWatcher.ScanningStateChanged += OnWindowWatcherScanningStateChanged;
            windowWatcher.ErrorStateChanged += OnWindowWatcherErrorStateChanged;
            windowWatcher.StartWatching();
        }

        void OnWindowWatcherScanningStateChanged(bool scanning)
        {
            // A scanning window appearing cancels any pending timeout. Its disappearance is
            // ignored here, since the end of a scan comes from received images, an INI file or the
            // timeout.
            if (scanning)
            {
                this.StopScanTimeoutTimer();
                if (this.status == ScannerStatus.Idle)
                {
                    this.SetStatus(ScannerStatus.Scanning);
                }
            }
        }

        void OnWindowWatcherErrorStateChanged(bool error)
        {
            if (error)
            {
                this.StopScanTimeoutTimer();
                this.SetStatus(ScannerStatus.Error);
            }
            else
            {
                this.SetStatus(ScannerStatus.Scanning);
                this.StartScanTimeoutTimer();
            }
        }

        void OnImageReceiverReceived(string[] imageFiles)
        {
            new Logger().Trace(string.Format("received image files, count: {0}", imageFiles.Length));

            this.StopScanTimeoutTimer();

            var cachedImages = new List<string>();
            foreach(var file in imageFiles)
            {
                cachedImages.Add(CacheImage(file));
            }

            // This works because CacheImage returns the original path on failure; that path then
            // appears in cachedImages and is dropped by Except.
            foreach (var file in imageFiles.Except(cachedImages)) // an image that could not be cached is kept
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                    new Logger().Trace("delete ScanSnap Home image file failed, file path: " + file);
                }
                
            }

            // When no scan was seen, switching to Scanning first raises ScanBegin, so the client
            // still gets it before the images and ScanEnd.
            if (this.status == ScannerStatus.Idle)
            {
                this.SetStatus(ScannerStatus.Scanning);
            }

            new Logger().Trace(DateTime.Now + "---Scaner status: idle" + "\r\n" +
                (cachedImages.Count == 0 ? "" : String.Join(";\r\n", cachedImages)));
            if (ScannedImages != null)
                this.ScannedImages(cachedImages.ToArray());

            this.SetStatus(ScannerStatus.Idle);
        }

        void DeleteImageCache()
        {
            if (!Directory.Exists(imageCacheDir))
            {
                return; // no need.
            }
            var files = Directory.GetFiles(imageCacheDir);
            foreach (var file in files)
            {
                var fileBirthTime = File.GetCreationTime(file);
                // Only files created more than 5 hours ago are deleted; a failed delete is logged
                // and the remaining files are still processed.
                if (DateTime.Now - fileBirthTime > TimeSpan.FromHours(5))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        new Logger().Trace("delete file failed: " + file + ", " + ex.Message);
                    }

                }
            }
        }

        private void SetStatus(ScannerStatus value)
        {
            var prevStatus = status;
            status = value;

            // The event depends on the transition: Idle to Scanning raises ScanBegin, Error to
            // Scanning raises ErrorResumed, and Scanning to Scanning raises nothing. Entering
            // Error or Idle raises ErrorOccurred or ScanEnd even when the state was already the
            // same; for example, an INI file arriving while Idle sends another ScanEnd.
            if (status == ScannerStatus.Scanning)
            {
                if (prevStatus == ScannerStatus.Error)
                {
                    this.OnErrorResumed();
                }
                else if (prevStatus == ScannerStatus.Idle)
                {
                    this.OnScanBegin();
                }
                new Logger().Trace(DateTime.Now + "---Scaner status: scanning");
            }
            else if (status == ScannerStatus.Error)
            {
                this.OnErrorOccurred();
                new Logger().Trace(DateTime.Now + "---Scaner status: error");

            }
            else if (status == ScannerStatus.Idle)
            {
                this.OnScanEnd();
                new Logger().Trace(DateTime.Now + "---Scaner status: idle");
            }
        }

        private void OnScanEnd()
        {
            if (ScanEnd != null)
                this.ScanEnd();
        }

        private void OnErrorOccurred()
        {
            if (ErrorOccurred != null)
                this.ErrorOccurred(); 
        }

        private void OnScanBegin()
        {
            if (ScanBegin != null)
                this.ScanBegin();
        }   

        private void OnErrorResumed()
        {
            if (ErrorResumed != null)
                this.ErrorResumed();
        }

        /// <summary>
        /// Stops the window polling loop, which ends within one 200 ms cycle, and closes the
        /// receiver's listening socket so its pending accept returns.
        /// </summary>
        public void Dispose()
        {
            this.windowWatcher.EndWatchingScanner();
            this.imageReceiverAdapter.Close();
        }
    }
}
