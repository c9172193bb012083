using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.RemoteService;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate
{
    class ScanTaskHandler
    {
        private static readonly ScanTaskHandler instance = new ScanTaskHandler();
        private Thread refreshThread = null;
        private readonly AutoResetEvent newFileArriveSignal = new AutoResetEvent(false);
        private bool isPaused = false;
        private readonly AutoResetEvent pauseResumeSignal = new AutoResetEvent(false);
        private readonly List<ImageTagVersion> waitToDealImageList = new List<ImageTagVersion>();
        private static FileSystemWatcher tempPicWatcher;
        private static string tempPicDir;
        private static string createdPicDir;
        private static FileSystemWatcher createdPicWatcher;

        private ImageTagVersion _currentImage;
        private object _obj = new object();

        private readonly System.Windows.Threading.DispatcherTimer scanBatchIntervalTimer =
            new System.Windows.Threading.DispatcherTimer();

        private int secondsToLastScanBatch = 0;

        private ScanTaskHandler()
        {
            scanBatchIntervalTimer.Interval = new TimeSpan(0, 0, 0, 1);
            scanBatchIntervalTimer.Tick += timer_Tick;
            scanBatchIntervalTimer.Start();
        }

        public static ScanTaskHandler Instance
        {
            get { return instance; }
        }

        public bool Processing { private set; get; }

        public static string TempPicDir
        {
            get { return tempPicDir; }
        }

        public void Start()
        {
            isPaused = false;
            tempPicDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvtaZoConnectorforScannersImageTemp");
            while (true)
            {
                try
                {
                    Directory.CreateDirectory(tempPicDir);
                    Logger.WriteInfo(null, "Create TempPicDir successfully");
                    break;
                }
                catch (Exception)
                {
                    Logger.WriteInfo(null, "Create TempPicDir fail");
                }
            }
            Thread.Sleep(100);
            if (tempPicWatcher == null)
            {
                tempPicWatcher = new FileSystemWatcher(tempPicDir);
                tempPicWatcher.Created += tempPicWatcher_Created;
            }
            tempPicWatcher.EnableRaisingEvents = true;

            createdPicDir =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "EvtaZoConnectorforScannersImageCreated");
            while (true)
            {
                try
                {
                    Directory.CreateDirectory(createdPicDir);
                    Logger.WriteInfo(null, "Create createdPicDir successfully");
                    break;
                }
                catch (Exception)
                {
                    Logger.WriteInfo(null, "Create createdPicDir fail");
                }
            }
            Thread.Sleep(100);
            if (createdPicWatcher == null)
            {
                createdPicWatcher = new FileSystemWatcher(createdPicDir);
                createdPicWatcher.Created += createdPicWatcher_Created;
            }
            createdPicWatcher.EnableRaisingEvents = true;

            newFileArriveSignal.Set();
            if (refreshThread != null) return;
            lock (typeof (ScanTaskHandler))
            {
                if (refreshThread != null) return;
                refreshThread = new Thread(FileMonitorThreadJob)
                    {
                        Name = "New File Monitor Thread",
                        IsBackground = true
                    };
                refreshThread.Start();
            }
        }

        private void tempPicWatcher_Created(object sender, FileSystemEventArgs e)
        {
            lock (_obj)
            {
                if (e.FullPath.ToLower().EndsWith(".jpg"))
                {
// ReSharper disable once AssignNullToNotNullAttribute
                    HandleScanSnap(e.FullPath);
                }
            }
        }

        private void createdPicWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (!e.FullPath.EndsWith(".sig")) return;
            lock (waitToDealImageList)
            {
                if (_currentImage == null)
                    _currentImage = new ImageTagVersion {BackImagePath = e.FullPath};

                if (GlobalCache.CurrentScanner == ScannerType.ScanSnap)
                {
                    if (_currentImage.BackImagePath == e.FullPath) return;
                    _currentImage.FrontImagePath = e.FullPath;
                }

                waitToDealImageList.Add(new ImageTagVersion
                                        {
                                            FrontImagePath = _currentImage.FrontImagePath,
                                            BackImagePath = _currentImage.BackImagePath
                                        });
                _currentImage = null;
                Processing = true;
            }
            newFileArriveSignal.Set();
        }

        private static void HandleScanSnap(string imagePath)
        {
            //init dir, image and dat file

            var tempCreateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "EvtaZoConnectorforScannersImageCreated");
            if (!Directory.Exists(tempCreateDir))
                Directory.CreateDirectory(tempCreateDir);
            var originFilePath = imagePath;
            imagePath = tempCreateDir + "\\" + Guid.NewGuid();
            var sigFileStream = File.Create(imagePath + ".jpg");
            sigFileStream.Close();
            while (true)
            {
                try
                {
                    File.Copy(originFilePath, imagePath + ".jpg", true);
                    break;
                }
                catch (FileNotFoundException)
                {
                    return;
                }
                catch (Exception)
                {
                }
            }
            sigFileStream = File.Create(imagePath + ".dat");
            sigFileStream.Close();
            File.WriteAllLines(imagePath + ".dat", new[]
                                                   {
                                                       "Scanner=ScanSnap",
                                                       "Time=" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                                                   });
            sigFileStream = File.Create(imagePath + ".sig");
            sigFileStream.Close();

            //remove file
            File.Delete(originFilePath);
        }

        private void FileMonitorThreadJob()
        {
            while (true)
            {
                newFileArriveSignal.WaitOne();
                while (true)
                {
                    if (isPaused) pauseResumeSignal.WaitOne();
                    ImageTagVersion imageTagVersion;
                    lock (waitToDealImageList)
                    {
                        if (waitToDealImageList.Count == 0) break;
                        imageTagVersion = waitToDealImageList[0];
                    }

                    var frontImageFilePath = imageTagVersion.FrontImagePath;
                    var frontImageThumbFilePath = frontImageFilePath.Replace(".sig", ".jpg");
                    var frontDatFilePath = frontImageFilePath.Replace(".sig", ".dat");
                    var backImageFilePath = imageTagVersion.BackImagePath;
                    var backImageThumbFilePath = string.IsNullOrEmpty(backImageFilePath)
                                                     ? null
                                                     : backImageFilePath.Replace(".sig", ".jpg");
                    var backDatFilePath = string.IsNullOrEmpty(backImageFilePath)
                                              ? null
                                              : backImageFilePath.Replace(".sig", ".dat");
                    try
                    {
                        ProcessFiles(frontImageThumbFilePath, frontDatFilePath, backImageThumbFilePath, backDatFilePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Log(LogLevel.Error, "New File Handler", "Process New Sig File Occur Error: ", ex);
                    }
                    finally
                    {
                        lock (waitToDealImageList)
                        {
                            waitToDealImageList.Remove(imageTagVersion);
                            if (waitToDealImageList.Count == 0)
                                Processing = false;
                        }
                    }
                }
            }
        }

        private void ProcessFiles(string frontImageFilePath, string frontDatFilePath,
            string backImageFilePath, string backDatFilePath)
        {
            if (GlobalCache.CurrentMobileUser == null || !File.Exists(frontDatFilePath) || !File.Exists(frontImageFilePath))
            {
                File.Delete(frontImageFilePath);
                File.Delete(frontDatFilePath);
                File.Delete(frontDatFilePath.Replace(".dat", ".sig"));
                File.Delete(backImageFilePath);
                File.Delete(backDatFilePath);
                File.Delete(backDatFilePath.Replace(".dat", ".sig"));
                return;
            }
            var time = DateTime.Now;
            foreach (var file in File.ReadAllLines(frontDatFilePath))
            {
                if (string.IsNullOrEmpty(file) || file.IndexOf('=') == -1) continue;
                var values = file.Split('=');
                switch (values[0])
                {
                    case "Time":
                        try
                        {
                            time = DateTime.Parse(values[1]);
                        }
                        catch (Exception)
                        {
                            Logger.WriteInfo("Process File", string.Format("Parse time error: {0}", time));
                        }
                        break;
                }
            }

            var frontImageThumbnailBytes = GetThumbmail(frontImageFilePath);
            var backImageThumbnailBytes = GetThumbmail(backImageFilePath);
            var encryptId = Path.GetFileNameWithoutExtension(frontImageFilePath) + "_" +
                            Path.GetFileNameWithoutExtension(backImageFilePath);
            var encFrontImageFilePath = EncryptImageFile(frontImageFilePath, encryptId);
            var encBackImageFilePath = string.IsNullOrEmpty(backImageFilePath)
                                           ? null
                                           : EncryptImageFile(backImageFilePath, encryptId);

            var imageTagVersion = new ImageTagVersion
                                      {
                                          Id = encryptId,
                                          FrontImagePath = encFrontImageFilePath,
                                          FrontThumbnail = frontImageThumbnailBytes,
                                          BackImagePath = encBackImageFilePath,
                                          BackThumbnail = backImageThumbnailBytes,
                                          MobileUserId = GlobalCache.CurrentMobileUser.Id,
                                          CreatedTime = time,
                                          Upload = 0,
                                          SessionId = GlobalCache.CurrentMobileUserSession.Id,
                                          ScanMode = ((int) GlobalCache.ScanMode).ToString(),
                                          TagId = GlobalCache.SelectedTag,
                                          FrontLanguage = GlobalCache.FrontLanguage
                                      };
            var userDatabase = new UserDbHelper();
            userDatabase.AddOrUpdate(imageTagVersion);
            imageTagVersion.FrontThumbnail = null;
            imageTagVersion.BackThumbnail = null;
            imageTagVersion.IsBatchFirstImage = secondsToLastScanBatch >= 2;
            secondsToLastScanBatch = 0;
            MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
                                                           {
                                                               NotificationType = NotificationTypes.ScannedFileCreated,
                                                               Data = imageTagVersion
                                                           });
            ImageDistribution.Instance.AddNewImage(imageTagVersion);

            //remove file
            File.Delete(frontImageFilePath);
            File.Delete(frontDatFilePath);
            File.Delete(frontDatFilePath.Replace(".dat", ".sig"));
            File.Delete(backImageFilePath);
            File.Delete(backDatFilePath);
            File.Delete(backDatFilePath.Replace(".dat", ".sig"));
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            secondsToLastScanBatch++;
            if (secondsToLastScanBatch > 100)
                secondsToLastScanBatch = 50;
        }

        private byte[] GetThumbmail(string imageFilePath)
        {
            var bitmap = new System.Drawing.Bitmap(imageFilePath);
            if (bitmap.Height > bitmap.Width)
            {
                bitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
            }
            var rate = Math.Min(300d/bitmap.Height, 300d/bitmap.Width);
            var iamge = bitmap.GetThumbnailImage((int) (bitmap.Width*rate), (int) (bitmap.Height*rate), () => false, IntPtr.Zero);
            var ms = new MemoryStream();
            iamge.Save(ms, ImageFormat.Bmp);
            var bytes = new byte[ms.Length];
            ms.Position = 0;
            ms.Read(bytes, 0, Convert.ToInt32(ms.Length));
            ms.Close();
            iamge.Dispose();
            bitmap.Dispose();
            return bytes;
        }

        private string EncryptImageFile(string imageFilePath, string encryptCode)
        {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "EvtaZoConnectorforScanners/Images");
            if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);

            var encryptFilePath = Path.Combine(filePath,
                                               string.Format("{0}.enbak",
                                                             Path.GetFileNameWithoutExtension(imageFilePath)));
            File.WriteAllBytes(encryptFilePath,
                               DataEncryptUtility.EncryptBytes(File.ReadAllBytes(imageFilePath), encryptCode));
            return encryptFilePath;
        }

        public void Pause()
        {
            isPaused = true;
        }

        public void Resume()
        {
            isPaused = false;
            pauseResumeSignal.Set();
        }

        public void Clear()
        {
            lock (waitToDealImageList)
            {
                waitToDealImageList.Clear();
            }
            _currentImage = null;
        }
    }
}
