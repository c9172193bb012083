/*
 * Contract with an integer event_type. It can be serialized for sending, but Parse has no case for
 * its type, so received ones come back null.
 */
using System.Runtime.Serialization;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    /// <summary>
    /// 简单的事件通知消息
    /// </summary>
    [DataContract]
    public class SimpleEventNotify:ServerSocketMessageBase
    {
        [DataMember(Name = "event_type")]
        public int EventType { get; set; }

        public SimpleEventNotify()
        {
            SocketMessageType = SocketMessageTypes.SimpleEventNotify;
        }
    }
}
