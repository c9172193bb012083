/*
 * Contract holding an integer error field. Parse maps the ResponseUploadResultReport type to it,
 * and received ones are only logged.
 */
using System.Runtime.Serialization;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    [DataContract]
    public class ResponseUploadResultReportData : ServerSocketMessageBase
    {
        [DataMember(Name = "error")]
        public int Error { get; set; }
        public ResponseUploadResultReportData()
        {
            SocketMessageType = SocketMessageTypes.ResponseUploadResultReport;
        }
    }
}
