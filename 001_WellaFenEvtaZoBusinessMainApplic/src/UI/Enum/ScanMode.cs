/*
 * Explicit values 1 to 3, so default(ScanMode), which is zero, matches no member.
 */
using System;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.Enum
{
    public enum ScanMode
    {
        TwoSide = 0x001,
        OneSide = 0x002,
        ForceSide = 0x003,
    }
}
