/*
 * Groups pending image records by mobile user so that each user has one ImageSender. Images arrive
 * singly through AddNewImage, or in bulk from the imagetagversion table through UploadOldImage,
 * which passes each row to AddNewImage. The sender list lives in a lazily created singleton and is
 * guarded by a lock on the class type, which IsFinished and GetImageSender also take.
 */
using System.Collections.Generic;
using System.Linq;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.RemoteService
{
    /// <summary>
    /// 服务器图片分发器
    /// </summary>
    internal class ImageDistribution
    {
        private static ImageDistribution _instance;
        public static ImageDistribution Instance
        {
            get { return _instance ?? (_instance = new ImageDistribution()); }
        }

        /// <summary>
        /// 图片发送者
        /// </summary>
        public List<ImageSender> ImageSenders
        {
            get { return _imageSenders; }
        }

        public bool IsFinished
        {
            // True while no senders exist yet, because All over an empty list returns true.
            get { lock (typeof(ImageDistribution)) return _imageSenders.All(s => s.IsFinished); }
        }

        private readonly List<ImageSender> _imageSenders = new List<ImageSender>();

        private ImageDistribution()
        {
        }

        /// <summary>
        /// 上传旧图片
        /// </summary>
        public void UploadOldImage()
        {
            // Reads every row of the table, whatever its upload column holds.
            List<ImageTagVersion> images = new UserDbHelper().Get<ImageTagVersion>(@"SELECT id, frontimagepath, backimagepath, createdtime, upload, mobileuserid, scanmode, tagid, sessionid FROM imagetagversion");
            Logger.WriteInfo(GetType().Name, "Send UnUploadImages Count:" + images.Count);
            foreach (ImageTagVersion item in images)
            {
                AddNewImage(item);
            }
        }

        /// <summary>
        /// 添加新图片
        /// </summary>
        /// <param name="image"></param>
        public void AddNewImage(ImageTagVersion image)
        {
            lock (typeof(ImageDistribution))
            {
                // Picks the first sender whose user id equals the image's MobileUserId.
                ImageSender imageSender = _imageSenders.FirstOrDefault(w => w.User.Id == image.MobileUserId);
                if (imageSender == null)
                {
                    // Doubles single quotes so the id fits inside the quoted SQL literal; a null
                    // id is queried as an empty string.
                    string safeUserId = (image.MobileUserId ?? string.Empty).Replace("'", "''");
                    List<MobileUser> users = new UserDbHelper().Get<MobileUser>(string.Format("SELECT * FROM mobileUser WHERE id = '{0}'", safeUserId));
                    // With no matching user row, a user carrying only the id is built, so the
                    // image still gets a sender.
                    imageSender = users.Count == 0 ? new ImageSender(new MobileUser { Id = image.MobileUserId, }) : new ImageSender(users[0]);
                    _imageSenders.Add(imageSender);
                }
                imageSender.AddImage(image);
            }
        }

        public ImageSender GetImageSender(string userId)
        {
            // Null when the user has no sender yet.
            lock (typeof(ImageDistribution)) return _imageSenders.FirstOrDefault(s => s.User.Id == userId);
        }
    }
}
