/*
 * Contract holding an integer error field. Parse maps the ResponsePcInitData type to it, and
 * received ones are only logged.
 */
using System.Runtime.Serialization;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    [DataContract]
    public class ResponsePcInitData : ServerSocketMessageBase
    {
        [DataMember(Name = "error")]
        public int Error { get; set; }
        public ResponsePcInitData()
        {
            SocketMessageType = SocketMessageTypes.ResponsePcInitData;
        }
    }
}
