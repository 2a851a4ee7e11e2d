/*
 * Readiness bits for System Restore; Ready is zero, and LowFreeSpace and Unknown leave gaps above
 * 0x10.
 */
using System;

namespace ElteRio
{
    [Flags]
    internal enum SystemRestoreFlags
    {
        Ready = 0x0,
        SRNotIstalled = 0x1,
        VSSDisabled = 0x2,
        VSSStopped = 0x4,
        swprvDisabled = 0x8,
        swprvStopped = 0x10,
        LowFreeSpace = 0x100,
        Unknown = 0x1000
    }
}
