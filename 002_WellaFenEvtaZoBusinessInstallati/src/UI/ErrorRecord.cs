/*
 * Error flag, code and message that the install window shows on failure.
 */
namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI
{
    public class ErrorRecord
    {
        public bool IsError { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorReason { get; set; }
    }
}
