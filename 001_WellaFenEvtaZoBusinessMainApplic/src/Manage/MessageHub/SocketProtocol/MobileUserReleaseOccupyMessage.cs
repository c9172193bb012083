/*
 * JSON contract for a release. SocketMessagePackage acts on it only when uid_mobile matches the
 * current mobile user's id.
 */
using System.Runtime.Serialization;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    /// <summary>
    /// 移动端通知释放端口
    /// </summary>
    [DataContract]
    public class MobileUserReleaseOccupyMessage : ServerSocketMessageBase
    {
        [DataMember(Name = "uid_mobile")]
        public int MobileUserId { get; set; }

        public MobileUserReleaseOccupyMessage()
        {
            SocketMessageType = SocketMessageTypes.MobileUserReleaseOccupy;
        }
    }
}
