/*
 * JSON contract holding a mobile user id, scanned and uploaded counts, and a thumbnail URL. Parse
 * maps the ReportUploadResult type to it, and SocketMessagePackage only logs it on receipt.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    [DataContract]
    public class ReportUploadFileResult : ServerSocketMessageBase
    {
        [DataMember(Name = "uid_mobile")]
        public int MobileUserId { get; set; }

        [DataMember(Name = "scaned_num")]
        public int ScanedCount { get; set; }

        [DataMember(Name = "upload_num")]
        public int UploadCount { get; set; }

        [DataMember(Name = "thumbnail_url")]
        public string ThumbnailUrl { get; set; }

        public ReportUploadFileResult()
        {
            SocketMessageType = SocketMessageTypes.ReportUploadResult;
        }
    }
}
