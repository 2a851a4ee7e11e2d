/*
 * Error codes that start at 1001, with each later member one higher, so NoRestorePoint is 1003 and
 * RestoreScheduleBackupFailed is 1008.
 */
namespace ElteRio.ServerOS
{
    public enum WindowsServerBackupErrorCode
    {
        WindowsDefenderAntivirusVersionError = 1001,
        EnableWSBFeatureFailed,
        NoRestorePoint,
        GetScheduleBackupFailed,
        CreateScheduleBackupFailed,
        DisableScheduleBackupFailed,
        ExportWbpolicyFailed,
        RestoreScheduleBackupFailed,
    }
}
