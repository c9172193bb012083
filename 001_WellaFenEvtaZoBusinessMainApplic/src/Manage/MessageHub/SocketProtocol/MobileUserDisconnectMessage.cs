/*
 * JSON contract carrying a mobile user id under uid_mobile. ServerSocketMessageBase.Parse maps the
 * MobileUserDisconnected type to it, and SocketMessagePackage only logs it on receipt.
 */
using System.Runtime.Serialization;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    /// <summary>
    /// 移动端socket断开
    /// </summary>
    [DataContract]
    public class MobileUserDisconnectMessage : ServerSocketMessageBase
    {
        [DataMember(Name = "uid_mobile")]
        public int MobileUserId { get; set; }

        public MobileUserDisconnectMessage()
        {
            SocketMessageType = SocketMessageTypes.MobileUserDisconnected;
        }
    }
}
