/*
 * Uploads one mobile user's scanned card images on a dedicated background thread. AddImage appends
 * items to a locked list and signals the worker. The worker picks the first item not marked done,
 * decrypts its front and back images, enlarges them, joins them into one buffer, and uploads it
 * using the latest token and the session SyncApi from the user database. It then marks the item
 * done in memory and in the database, and notifies the UI and the mobile socket. The list and
 * UploadedCount are shared with caller threads under _lockObj, and Pause/Resume hold the worker
 * before its next item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;
using WellaFen.Tianshu.WebService;
using WellaFen.Tianshu.WebService.CorpAPIs;
using WellaFen.Tianshu.WebService.AppAPIs;
using System.Globalization;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.RemoteService
{
    /// <summary>
    /// This class uses for send image.
    /// </summary>
    internal class ImageSender
    {
        /// <summary>
        /// Items are never removed. Upload is 1 once an item is finished, and AddImage counts any
        /// non-zero value as already uploaded.
        /// </summary>
        private readonly List<ImageTagVersion> _imageList;
        private readonly object _lockObj = new object();
        /// <summary>
        /// One auto-reset event wakes the worker when an item is added; the other releases a paused
        /// worker.
        /// </summary>
        private readonly AutoResetEvent _newTaskArriveSignal = new AutoResetEvent(false), _pauseResumeSignal = new AutoResetEvent(false);
        /// <summary>
        /// The worker checks this flag only before taking each item, so a pause takes effect after
        /// the current upload finishes.
        /// </summary>
        private bool _isPause;

        /// <summary>
        /// Starts the worker at once. The thread is a background thread, so it does not keep the
        /// process alive, and its loop never exits.
        /// </summary>
        public ImageSender(MobileUser user)
        {
            User = user;
            _imageList = new List<ImageTagVersion>();
            ThreadStart job = SendImageThreadJob;
            var thread = new Thread(job)
            {
                Name = user.Name + @" Send Image Thread",
                IsBackground = true
            };
            thread.Start();
        }

        /// <summary>
        /// Perpetual wheel method depend on new task signal
        /// </summary>
        private void SendImageThreadJob()
        {
            while (true)
            {
                // Because the event is auto-reset, several AddImage calls made while the worker is
                // busy collapse into one signal. The inner loop still drains every pending item
                // before waiting again.
                _newTaskArriveSignal.WaitOne();
                while (true)
                {
                    // Blocks until Resume sets the event.
                    if (_isPause) _pauseResumeSignal.WaitOne();

                    ImageTagVersion sendImage;
                    MobileUser mobileUser;
                    bool hasBatchHead;
                    var vcfId = "";

                    //get next unfinished task or break and wait for the new task coming
                    lock (_lockObj)
                    {
                        // The inner loop ends when every item is done, which is also the case for
                        // an empty list.
                        if (_imageList.All(i => i.Upload == 1)) break;
                        mobileUser = User;
                        // The first pending item in insertion order.
                        sendImage = _imageList.First(i => i.Upload != 1);
                        // True only when no item has been finished yet, so the socket gets event
                        // type 2 once, at the start of a fresh batch.
                        hasBatchHead = _imageList.All(i => i.Upload == 0);
                    }

                    //1. read and resize image from cache folder
                    byte[] frontImageBytes, backImageBytes, imageBytes;
                    // A missing file can never be sent, so the item is marked done and counted.
                    // Otherwise First would keep picking it. An empty back path is a front-only card.
                    if (!File.Exists(sendImage.FrontImagePath) || (!string.IsNullOrEmpty(sendImage.BackImagePath) && !File.Exists(sendImage.BackImagePath)))
                    {
                        Logger.WriteInfo(null,
                                @"Send Image No FrontImagePath/BackImagePath" + sendImage.FrontImagePath + "&" +
                                sendImage.BackImagePath);
                        sendImage.Upload = 1;

                        var db = new UserDbHelper();
                        // The id is passed through EscapeSql before it is placed in the quoted SQL
                        // literal.
                        db.ExecuteSql(string.Format("UPDATE imagetagversion SET UPLOAD=1 WHERE ID='{0}'", EscapeSql(sendImage.Id)));
                        if (!string.IsNullOrEmpty(sendImage.SessionId))
                        {
                            // The session count is incremented in SQL here, while the success path
                            // writes UploadedCount as an absolute value.
                            db.ExecuteSql(string.Format("UPDATE mobileusersession SET imagecount=imagecount+1 WHERE ID='{0}'", EscapeSql(sendImage.SessionId)));
                        }
                        lock (_lockObj) UploadedCount++;
                        continue;
                    }

                    frontImageBytes = null;
                    backImageBytes = null;
                    try
                    {
                        // Each file is decrypted with the item's Id, and the back image is read
                        // only when a back path is given.
                        var decryptedFrontImage = DataEncryptUtility.DecryptBytes(File.ReadAllBytes(sendImage.FrontImagePath), sendImage.Id);
                        var decryptedBackImage = string.IsNullOrEmpty(sendImage.BackImagePath) ? null : DataEncryptUtility.DecryptBytes(File.ReadAllBytes(sendImage.BackImagePath), sendImage.Id);

                        frontImageBytes = GetResizedImageBytes(decryptedFrontImage);
                        backImageBytes = decryptedBackImage == null ? null : GetResizedImageBytes(decryptedBackImage);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException(@"ImageAsyncSender", e.ToString(), e);
                        // Counted as done for this run so the items behind it go on; its row stays
                        // pending, so the next start tries it again.
                        sendImage.Upload = 1;
                        lock (_lockObj) UploadedCount++;
                        continue;
                    }

                    //2. combine front image and back image
                    if (backImageBytes == null)
                    {
                        imageBytes = frontImageBytes;
                    }
                    else
                    {
                        // The front bytes come first and the back bytes follow. The upload call is
                        // also given the front length, so a 100 KB front and 80 KB back give a 180
                        // KB buffer with the boundary at 100 KB.
                        imageBytes = new byte[frontImageBytes.Length + backImageBytes.Length];
                        frontImageBytes.CopyTo(imageBytes, 0);
                        backImageBytes.CopyTo(imageBytes, frontImageBytes.Length);
                    }

                    //wait 1 second for server to prepare new folder.
                    if (sendImage.IsBatchFirstImage) Thread.Sleep(1000);

                    //if just begin upload mobile image
                    if (hasBatchHead)
                    {
                        MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new SimpleEventNotify { EventType = 2 }));
                    }

                    //3. send image to server, maybe the token was expired, so if exception occurs, 
                    Logger.WriteInfo(null, string.Format("Send Image Start:{0}", sendImage.Id));
                    // Counts consecutive failures for the current item.
                    var sendImageRetryCount = 0;
                    // Retries until success or a 406. Other errors back off 2, 4, 6, 8
                    // seconds. The fifth failure flags the error, notifies if this is the current
                    // user, and restarts the delay at 2 seconds, so retrying never stops.
                    while (true)
                    {
                        try
                        {
                            //because sometimes the mobile user was reconnected and get a new token, the token of the uploading may be updated. so here will get the latest token.
                            var token = new UserDbHelper().Get<MobileUser>(string.Format("SELECT * FROM MOBILEUSER WHERE ID='{0}'", EscapeSql(mobileUser.Id)))[0].Token;
                            // The SyncApi of the item's own session, which already has the product
                            // path appended.
                            var syncApi = new UserDbHelper().Get<MobileUserSession>(string.Format("SELECT * FROM MOBILEUSERSESSION WHERE ID='{0}'", EscapeSql(sendImage.SessionId)))[0].SyncApi;
                            // Without a front language, the lowercased UI culture name is used, so
                            // "en-US" becomes "en-us".
                            var language = string.IsNullOrEmpty(sendImage.FrontLanguage) ? Thread.CurrentThread.CurrentUICulture.Name.ToLower() : sendImage.FrontLanguage;

                            Logger.WriteInfo(null, string.Format("Send Image Info, frontImageBytes.Length: {0}, ", frontImageBytes.Length) + "language: " + language + ", sendImage.ScanMode: " + sendImage.ScanMode + ", sendImage.TagId" + sendImage.TagId);

                            var apiBatchUploadScannerFile = new ApiBatchUploadScannerFile(token, imageBytes, frontImageBytes.Length,
                                language, sendImage.ScanMode, sendImage.TagId, "EvtaZo_Image")
                            {
                                SpecificCorpSyncApi = syncApi,
                            };
                            apiBatchUploadScannerFile.Send();
                            // vcfId stays empty when the loop ends on a 406.
                            vcfId = apiBatchUploadScannerFile.VcfId;
                        }
                        catch (Exception e)
                        {
                            //if the token was expired 
                            if (e is WebErrorException && ((WebErrorException)e).StatusCode == HttpStatusCode.NotAcceptable) {
                                Logger.WriteException("ImageAsyncSender", "Upload Image 406", e);
                                // The item is still marked done and reported below, with an empty
                                // vcfId.
                                break;
                            } else {
                                sendImageRetryCount++;
                                Logger.WriteException("ImageAsyncSender", "Upload Image Exception", e);

                                if (sendImageRetryCount > 4) {
                                    GlobalCache.HasUploadError = true;
                                    if (GlobalCache.CurrentMobileUser != null && GlobalCache.CurrentMobileUser.Id == sendImage.MobileUserId) {
                                        MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage() { NotificationType = NotificationTypes.NetworkDisconnected, Data = e });
                                    }
                                    sendImageRetryCount = 1;
                                }
                                // A retry count from 1 to 4 waits 2 to 8 seconds.
                                Thread.Sleep(sendImageRetryCount * 2 * 1000);
                                continue;
                            }
                        }
                        break;
                    }
                    Logger.WriteInfo(null, string.Format("Send Image End:{0}, vcfId: {1}", sendImage.Id, vcfId));
                    // The flag is cleared after the item finishes. NetworkResumeConnected is
                    // raised unless a network error is still flagged.
                    if (GlobalCache.HasUploadError) {
                        GlobalCache.HasUploadError = false;
                        if (!GlobalCache.HasNetworkError) {
                            MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage() { NotificationType = NotificationTypes.NetworkResumeConnected });
                        }
                    }
                    //5. store result to local database
                    sendImage.Upload = 1;
                    lock (_lockObj) UploadedCount++;

                    var userDbHelper = new UserDbHelper();
                    userDbHelper.ExecuteSql(string.Format("UPDATE imagetagversion SET UPLOAD=1 WHERE ID='{0}'", EscapeSql(sendImage.Id)));
                    if (!string.IsNullOrEmpty(sendImage.SessionId))
                    {
                        // Writes this sender's UploadedCount as the session's image count instead
                        // of adding one.
                        userDbHelper.ExecuteSql(string.Format("UPDATE mobileusersession SET imagecount={0} WHERE ID='{1}'",
                            UploadedCount,
                            EscapeSql(sendImage.SessionId)));
                    }

                    //3. notify UI
                    MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage { NotificationType = NotificationTypes.BackgroundUploadSuccessful, Data = User });
                    //4. reply mobile to continue send image, if the sender is main sender.
                    if (IsMainSender)
                    {
                        // Only the main sender reports to the mobile socket: ScanedCount is the
                        // whole list length and UploadCount is the finished count. MobileUserId is
                        // parsed from the string id.
                        MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new ReportUploadFileResult
                        {
                            MobileUserId = int.Parse(mobileUser.Id),
                            ScanedCount = _imageList.Count,
                            UploadCount = UploadedCount,
                            ThumbnailUrl = vcfId
                        }));

                        MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage
                        {
                            NotificationType = NotificationTypes.UploadFileSuccessful,
                            Data = sendImage
                        });
                    }

                    //6. send statistic data, it not available for mobile user now.
                    if (GlobalCache.isNeedAuthority)
                    {
                        // Statistics are skipped when the UI culture is "ja-JP".
                        if (CultureInfo.CurrentUICulture.Name != "ja-JP")
                        {
                            Logger.WriteInfo("ImageSender", "send statistic data");
                            try
                            {
                                var apiScannerStatistics = new ApiScannerStatistic(new ScannerStatisticArgs
                                {
                                    ScannerId = GlobalCache.CurrentScannerId,
                                    UserId = sendImage.MobileUserId,
                                    VcfId = vcfId,
                                    Version =
                                        GlobalCache
                                            .AssemblyVersion,
                                    Language = CultureInfo
                                        .CurrentUICulture
                                        .Name,
                                    IsSerial =
                                    GlobalCache
                                        .isNeedAuthority
                                        .ToString(
                                            CultureInfo
                                                .InvariantCulture)
                                });
                                apiScannerStatistics.Send();
                            }
                            catch (Exception ff)
                            {
                                // A statistics failure is only logged; the item stays marked done.
                                Logger.WriteException("ImageAsyncSender", "Send Statistic data error", ff);
                            }
                        }
                    }
                }
            }
        }

        private static string EscapeSql(object value)
        {
            // Converts with the invariant culture and doubles single quotes, so O'Neil becomes
            // O''Neil.
            return Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''");
        }

        /// <summary>
        /// resize the image so that both sides are at least 600 pixels.
        /// </summary>
        /// <param name="imageBytes">the original image bytes</param>
        /// <returns>resized image</returns>
        private byte[] GetResizedImageBytes(byte[] imageBytes)
        {
            var imageMemoryStream = new MemoryStream(imageBytes);
            var image = System.Drawing.Image.FromStream(imageMemoryStream);
            imageMemoryStream.Flush();

            // When both sides are at least 600 pixels, the original bytes are returned unchanged,
            // not re-encoded.
            if (image.Width >= 600 && image.Height >= 600)
            {
                image.Dispose();
                return imageBytes;
            }

            // Scales so the shorter side becomes 600. For example, 400x1000 gives a rate of 1.5
            // and an output of 600x1500, re-encoded as a 24-bit JPEG at quality 80.
            var resizeRate = 600d / Math.Min(image.Width, image.Height);
            var bitmap = new Bitmap(Convert.ToInt32(resizeRate * image.Width), Convert.ToInt32(resizeRate * image.Height), PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;

                graphics.DrawImage(image,
                    0,
                    0,
                    Convert.ToInt32(resizeRate * image.Width),
                    Convert.ToInt32(resizeRate * image.Height));
            }
            image.Dispose();

            var imageCodecInfo = GetEncoderInfo(ImageFormat.Jpeg);
            var encoder = System.Drawing.Imaging.Encoder.Quality;

            var encoderParameters = new EncoderParameters(1)
                {Param = {[0] =  new EncoderParameter(encoder, 80L)}};
            var resultStream = new MemoryStream();
            bitmap.Save(resultStream, imageCodecInfo, encoderParameters);
            bitmap.Dispose();

            return resultStream.ToArray();
        }

        private static ImageCodecInfo GetEncoderInfo(ImageFormat format)
        {
            // Looks for the matching codec in the decoder list by format Guid and returns null
            // when none matches.
            return ImageCodecInfo.GetImageDecoders().SingleOrDefault(c => c.FormatID == format.Guid);
        }

        public MobileUser User { get; private set; }
        /// <summary>
        /// Incremented only under _lockObj, by AddImage and by the worker.
        /// </summary>
        public int UploadedCount { get; private set; }
        public int TotalCount { get { return _imageList.Count; } }
        public bool IsMainSender
        {
            // True when this sender's user is the user currently connected through
            // GlobalMessageFilter.
            get { return GlobalCache.CurrentMobileUser != null && User.Id == GlobalCache.CurrentMobileUser.Id; }
        }

        public bool IsFinished
        {
            // Also true for an empty list.
            get { return UploadedCount == _imageList.Count; }
        }

        /// <summary>
        /// if user wants to cancel the upload, he can remove the unfinished sending task.
        /// </summary>
        /// <returns></returns>
        public List<ImageTagVersion> GetUnfinishedList()
        {
            // Returns a new list each call, but it holds the same item objects the worker marks
            // done.
            lock (_lockObj) return new List<ImageTagVersion>(_imageList.Where(i => i.Upload != 1));
        }

        public void AddImage(ImageTagVersion image)
        {
            lock (_lockObj)
            {
                _imageList.Add(image);
                // Items added already non-zero are counted at once, so IsFinished stays correct
                // when earlier uploads are reloaded.
                if (image.Upload != 0) UploadedCount++;
                _newTaskArriveSignal.Set();
            }
        }

        public void Pause()
        {
            _isPause = true;
        }

        public void Resume()
        {
            _isPause = false;
            // Clears the flag before setting the event, so the released worker does not pause
            // again on its next item.
            _pauseResumeSignal.Set();
        }
    }
}
