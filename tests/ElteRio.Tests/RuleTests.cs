/*
 * Checks the error paths and flags of ElteRio on desktop and server machines: the Return codes,
 * the bit sums that -precheckonly exits with, the LowFreeSpace bit read from the binary
 * SystemRestoreFlags line, and codes above 255 read from the done(N) line. Most tests also look at
 * the machine's files after a failing command, to show that nothing was made. LogSettingsTests
 * rewrites the program's config file, so its collection is not run in parallel with others.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static ElteRio.Tests.StubMachine;

namespace ElteRio.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on. Exit codes keep 8 bits on this host, so a
    /// larger code is read from the log's done(N) line. A precheck answers the sum of its
    /// PrecheckErrorFlags.
    /// </summary>
    public class RuleTests
    {
        private const string RPSessionInterval = SystemRestoreKey + "/RPSessionInterval";
        // The exit codes of Return, and the LowFreeSpace bit of SystemRestoreFlags.
        private const int InvalidArgument = 160, SystemRestoreDisabled = 161, LowFreeSpace = 0x100;
        /// <summary>
        /// Fields split by |; the second, CryptSvc, is the service that the stuck case below
        /// disables.
        /// </summary>
        private const string SystemWriterFailed = "System Writer|CryptSvc|[8] Failed|Retryable error";

        /// <summary>
        /// Desktop points are written under restorepoints/, so a missing folder shows that no point
        /// was made.
        /// </summary>
        private static bool HasRestorePoints(StubMachine machine) => Directory.Exists(Path.Combine(machine.Folder, "restorepoints"));

        [Fact]
        public void PolicyEndsBackupBeforeAnythingIsMade()
        {
            using var machine = new StubMachine();
            machine.Write(RPSessionInterval, On);
            machine.Write(PolicyKey + "/DisableSR", On);
            // The policy wins even though RPSessionInterval is On.
            Assert.Equal(SystemRestoreDisabled, machine.Run("-backup"));
            Assert.False(HasRestorePoints(machine));
        }

        [Fact]
        public void MissingPowerShellEndsACommandButOnlyFlagsThePrecheck()
        {
            using var machine = new StubMachine();
            machine.Delete("registry/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/PowerShell");
            // Without the PowerShell key -status ends with 160, while -precheckonly only adds flag
            // 1, which is the whole sum here.
            Assert.Equal(InvalidArgument, machine.Run("-status"));
            Assert.Equal(1, machine.Run("-precheckonly"));
        }

        [Fact]
        public void PrecheckFlagsAddUp()
        {
            using var desktop = new StubMachine();
            desktop.Write(PolicyKey + "/DisableSR", On);
            desktop.Write("services/swprv", "Manual StartPending");
            desktop.Write("writers", "MSSearch Service Writer|WSearch|[8] Failed|Retryable error");
            desktop.Write("services/WSearch", "Disabled Stopped");
            // The four writes on the desktop give three bits, 4 | 16 | 32 = 52; on the server a
            // removed backup feature and an old Defender give 2 | 64 = 66.
            Assert.Equal(4 | 16 | 32,
                desktop.Run("-precheckonly"));

            using var server = new StubMachine(server: true);
            server.Write("features/Windows-Server-Backup", "Removed");
            server.Write("defender", "4.18.2105.4");
            Assert.Equal(2 | 64,
                server.Run("-precheckonly"));
        }

        [Fact]
        public void SystemDriveUnder60PercentFreeIsLowFreeSpace()
        {
            using var machine = new StubMachine();
            // 59999999999 of 100000000000 bytes free is just under 60% and sets the bit;
            // 60000000000 is exactly 60% and does not, so the bound itself passes.
            machine.Write("drives", "C: Fixed 100000000000 59999999999");
            machine.Run("-enable");
            Assert.Equal(LowFreeSpace, Flags(machine.Output) & LowFreeSpace);

            machine.Write("drives", "C: Fixed 100000000000 60000000000");
            machine.Run("-enable");
            Assert.Equal(0, Flags(machine.Output) & LowFreeSpace);
        }

        /// <summary>
        /// The flags are printed in binary, so "100000000" parses to 256, the LowFreeSpace bit
        /// 0x100.
        /// </summary>
        private static int Flags(string output) =>
            Convert.ToInt32(Regex.Match(output, @"SystemRestoreFlags:([01]+)").Groups[1].Value, 2);

        [Fact]
        public void BackupRecoversAFailedWriterOrAsksForAReboot()
        {
            using var recovered = new StubMachine();
            recovered.Write(RPSessionInterval, On);
            recovered.Write("writers", SystemWriterFailed);
            Assert.Equal(0, recovered.Run("-backup"));
            // The failed writer is brought back to Stable and the backup then goes on to make its
            // point.
            Assert.Equal("System Writer|CryptSvc|[1] Stable|No error", recovered.Read("writers"));
            Assert.True(HasRestorePoints(recovered));

            using var stuck = new StubMachine();
            stuck.Write(RPSessionInterval, On);
            stuck.Write("writers", SystemWriterFailed);
            // With CryptSvc Disabled the writer stays failed; 3010 is over 255, so it is read from
            // done(3010), not from the exit code.
            stuck.Write("services/CryptSvc", "Disabled Running");
            stuck.Run("-backup");
            Assert.Contains("done(3010)", stuck.Output);
            Assert.False(HasRestorePoints(stuck));
            // The services stopped for the restart are started again, though one of them failed.
            Assert.Equal("Auto Running", stuck.Read("services/Winmgmt"));
        }

        [Fact]
        public void BackupWithSystemRestoreOffFails()
        {
            using var machine = new StubMachine();
            // No RPSessionInterval is written, so System Restore is off, as the status test shows
            // by default.
            Assert.Equal(8, machine.Run("-backup"));
            Assert.False(HasRestorePoints(machine));
        }

        [Fact]
        public void RestorePointsMissingOrTooOld()
        {
            using var machine = new StubMachine();
            // An empty store is an error for the check (8) and for restore (2) but not for delete
            // (0).
            Assert.Equal(8, machine.Run("-restorepointcheck"));
            Assert.Equal(2, machine.Run("-restore"));
            Assert.Equal(0, machine.Run("-delete"));

            machine.RestorePoint(1, DateTime.Now.AddHours(-25));
            Assert.Equal(8, machine.Run("-restorepointcheck"));
        }

        [Fact]
        public void ServerRefusesOldDefenderAndMissingOrOldBackups()
        {
            using var machine = new StubMachine(server: true);
            machine.Write("defender", "4.18.2105.4");
            machine.Run("-backup");
            // 1001 is over 255, so it is read from done(1001); no backup set was listed in
            // wsb/backups.
            Assert.Contains("done(1001)", machine.Output);
            Assert.Null(machine.Read("wsb/backups"));

            Assert.Equal(2, machine.Run("-restore"));
            Assert.Equal(2, machine.Run("-delete"));

            // A server backup 25 hours old fails the check with 8, as an old point does on the
            // desktop.
            machine.BackupSets(DateTime.Now.AddHours(-25));
            Assert.Equal(8, machine.Run("-restorepointcheck"));
        }

        [Fact]
        public void StartsvcEndsInTheCodeOfScForAMissingService()
        {
            using var machine = new StubMachine();
            machine.Delete("services/swprv");
            // 1060 & 0xFF = 36, so the run ends done(36).
            machine.Run("-startsvc");
            // sc exits with Windows's 1060, of which this host keeps the low 8 bits.
            Assert.Contains($"done({1060 & 0xFF})", machine.Output);

            // A later service that starts does not hide the failure.
            machine.Write("services/swprv", "Manual Stopped");
            machine.Delete("services/VSS");
            machine.Run("-startsvc");
            Assert.Contains($"done({1060 & 0xFF})", machine.Output);
        }
    }
}

namespace ElteRio.Tests
{
    /// <summary>
    /// The log's settings in ElteRio.dll.config beside the program. Every run reads that file, so
    /// these cases run alone.
    /// </summary>
    [CollectionDefinition(nameof(LogSettingsTests), DisableParallelization = true)]
    [Collection(nameof(LogSettingsTests))]
    public class LogSettingsTests
    {
        [Fact]
        public void ABareLogFileNameIsWrittenAndLinesNameTheirCaller()
        {
            // Every run reads this file beside the built program, so the finally block must delete
            // it or the bare log settings reach later tests.
            string config = Path.Combine(Stubs, "../src/ElteRio/bin/Debug/net10.0/ElteRio.dll.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"LogFileName\" value=\"bare.log\" />" +
                "<add key=\"LogLocation\" value=\"1\" /></appSettings></configuration>");
            try
            {
                using var machine = new StubMachine();
                Assert.Equal(0, machine.Run("-status"));
                Assert.Contains("done(0)", machine.Read("bare.log"));
                // Output lines name the file of the code that logged them, LocalHost.cs, not the
                // logging class's own Log.cs.
                Assert.Contains("LocalHost.cs", machine.Output);
                Assert.DoesNotContain("Log.cs", machine.Output);
            }
            finally
            {
                File.Delete(config);
            }
        }
    }
}
