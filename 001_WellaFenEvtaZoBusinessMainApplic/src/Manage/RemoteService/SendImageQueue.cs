/*
 * Holds a mobile user, an upload count and a list of images; the list is created once and returned
 * by reference, so callers change its contents directly.
 */
using System.Collections.Generic;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.RemoteService
{
    internal class SendImageQueue
    {
        public MobileUser User { get; set; }
        public int UploadedCount { get; set; }

        public List<ImageTagVersion> ImageList
        {
            get { return _imageQueue; }
        }

        private readonly List<ImageTagVersion> _imageQueue = new List<ImageTagVersion>();
    }
}
