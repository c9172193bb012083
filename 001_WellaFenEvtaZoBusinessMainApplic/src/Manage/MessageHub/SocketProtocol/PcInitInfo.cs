/*
 * Outgoing message carrying the scanner id under sid. Connect queues one after recovering from a
 * socket error.
 */
using System.Runtime.Serialization;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    [DataContract]
    public class PcInitInfo : ServerSocketMessageBase
    {
        [DataMember(Name = "sid")]
        public string ScannerId { get; set; }

        public PcInitInfo()
        {
            SocketMessageType = SocketMessageTypes.ReportPcInitData;
        }
    }
}
