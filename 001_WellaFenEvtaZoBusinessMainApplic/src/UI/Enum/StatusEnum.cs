/*
 * Implicit values 0 to 3 in declared order, so default(StatusEnum) is WaitMobileConnect.
 */
using System;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.Enum
{
    public enum StatusEnum
    {
        WaitMobileConnect,
        WaitScanning,
        Scanning,
        Uploading
    }
}
