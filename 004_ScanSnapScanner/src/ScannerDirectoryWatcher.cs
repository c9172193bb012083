/*
 * Watches a fixed folder in the user's roaming application data for newly created .jpg and .ini
 * files and reports them on a dedicated thread. The FileSystemWatcher callback only queues the
 * path, type and arrival time. HandleEventLoop dequeues in order and raises ScannedImage for
 * images or IniFileCreated for INI files. The handler thread starts in the constructor, while
 * Start creates the folder if needed and begins watching.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace ScanSnapScanner
{
    public class ScannerDirectoryWatcher
    {
        private FileSystemWatcher fileSystemWatcher;

        class FileCreateEventInfo
        {
            public string FilePath { get; set; }

            public string FileType { get; set; }
            /// <summary>
            /// Taken when the file system event arrives, so Scanner pairs images by notification
            /// time, not by when the event is dispatched.
            /// </summary>
            public DateTime Time { get; set; }
        }

        private ConcurrentQueue<FileCreateEventInfo> fileCreateEventInfoQueue;
        private Thread fileCreateEventInfoQueueHandleThread;
        private bool continueHandleFileEvent = false;

        public event Action<DateTime, string> ScannedImage;
        public event Action IniFileCreated;

        public ScannerDirectoryWatcher()
        {
            this.fileCreateEventInfoQueue = new ConcurrentQueue<FileCreateEventInfo>();

            this.fileCreateEventInfoQueueHandleThread = new Thread(HandleEventLoop);
            // A background thread, so it never keeps the process alive.
            this.fileCreateEventInfoQueueHandleThread.IsBackground = true;
            this.fileCreateEventInfoQueueHandleThread.Start();
        }

        ~ScannerDirectoryWatcher()
        {
            continueHandleFileEvent = false;
        }

        void HandleEventLoop()
        {
            continueHandleFileEvent = true;
            while (this.continueHandleFileEvent)
            {
                // Polls every 500 ms while the queue is empty; when entries are queued, it drains
                // them one per pass without sleeping.
                if (this.fileCreateEventInfoQueue.Count == 0)
                {
                    Thread.Sleep(500);
                    continue;
                }
                FileCreateEventInfo info;
                if (this.fileCreateEventInfoQueue.TryDequeue(out info))
                {
                    if (info.FileType == "jpg")
                    {
                        ScannedImage(info.Time, info.FilePath);
                    }
                    else if (info.FileType == "ini")
                    {
                        if (IniFileCreated != null)
                            IniFileCreated();
                    }
                }
            }
        }

        public void Start()
        {
            var watchPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WellaFen ScanSnapScanner", "ScannedImages");
            if (!Directory.Exists(watchPath))
            {
                Directory.CreateDirectory(watchPath);
            }
            var watcher = new FileSystemWatcher(watchPath);
            watcher.Created += OnCreateFile;
            watcher.EnableRaisingEvents = true;
            this.fileSystemWatcher = watcher;
        }

        void OnCreateFile(object sender, FileSystemEventArgs e)
        {
            var path = e.FullPath;
            // The extension test is case-sensitive, so a file ending in .JPG or .INI is ignored.
            if (Path.GetExtension(path) == ".jpg")
            {
                this.fileCreateEventInfoQueue.Enqueue(new FileCreateEventInfo { FilePath = path, FileType = "jpg", Time = DateTime.Now });
            }
            else if (Path.GetExtension(path) == ".ini")
            {
                this.fileCreateEventInfoQueue.Enqueue(new FileCreateEventInfo { FilePath = path, FileType = "ini", Time = DateTime.Now });
            }
        }
    }
}
