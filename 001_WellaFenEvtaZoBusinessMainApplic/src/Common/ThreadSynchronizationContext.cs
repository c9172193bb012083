using System.Threading;

namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    /// <summary>
    /// The UI thread's synchronization context, captured at startup.
    /// </summary>
    internal static class ThreadSynchronizationContext
    {
        public static SynchronizationContext Main { get; set; }
    }
}
