/*
 * JSON contract for a mobile user occupying this client. Parse picks it from the type field, and
 * SocketMessagePackage passes it to the hub as the data of a MobileUserOccupy notification before
 * writing a record and clearing the file cache.
 */
using System.Runtime.Serialization;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    /// <summary>
    /// 移动端通知占据端口
    /// </summary>
    [DataContract]
    public class MobileUserOccupyMessage : ServerSocketMessageBase
    {
        [DataMember(Name = "uid_mobile")]
        public int MobileUserId { get; set; }

        [DataMember(Name = "user_name")]
        public string MobileUserName { get; set; }

        [DataMember(Name = "account")]
        public string Account { get; set; }

        [DataMember(Name = "token")]
        public string Token { get; set; }

        [DataMember(Name = "sync_api")]
        public string SyncApi { get; set; }

        #region 产品标识 companynoteOC dictaOCR
        [DataMember(Name = "product")]
        public string Product { get; set; }
        #endregion

        /// <summary>
        /// Has no DataMember attribute, so the serializer neither writes nor reads it. It stays
        /// null on parsed messages unless code sets it.
        /// </summary>
        public string TagApi { get; set; }

        public MobileUserOccupyMessage()
        {
            SocketMessageType = SocketMessageTypes.MobileUserOccupy;
        }
    }
}
