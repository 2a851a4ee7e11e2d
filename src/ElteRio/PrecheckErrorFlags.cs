/*
 * Precheck failure bits: each non-zero value is its own power of two, so results combine with OR;
 * zero means Success.
 */
using System;

namespace ElteRio
{
    [Flags]
    public enum PrecheckErrorFlags
    {
        Success = 0,
        PowershellNotInstalled = 1,
        WSBFeatureNotInstalled = 2,
        SystemRestoreDisabled = 4,
        Unknown = 8,
        DependentServicesStopped = 16,
        VssWriterIssue = 32,
        WindowsDefenderVersionError = 64
    };
}
