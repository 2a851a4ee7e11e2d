/*
 * Holds compile-time string constants, all lower-case, that name the program's commands, such as
 * backup and restore, and its options, such as force, log and the verbosity switches.
 */
namespace ElteRio
{
    internal static class Arguments
    {
        public const string CmdBackup = "backup";
        public const string CmdRestore = "restore";
        public const string CmdDelete = "delete";
        public const string CmdStatus = "status";
        public const string CmdEnable = "enable";
        public const string CmdStartSvc = "startsvc";
        public const string CmdRestorePointCheck = "restorepointcheck";
        public const string OptForce = "force";
        public const string OptLog = "log";
        public const string Verbose = "verbose";
        public const string Quiet = "quiet";

        public const string PrecheckOnly = "precheckonly";
    }
}
