/*
 * Runs ElteRio on a machine built with server: true and checks the Windows Server Backup files it
 * leaves: the feature's state under features/, the backup sets in wsb/backups, one line each that
 * starts with its version and ends with its drive, and the version written to wsb/recovered.
 * Version turns a set's time into that version text.
 */
using System;
using Xunit;
using static ElteRio.Tests.StubMachine;

namespace ElteRio.Tests
{
    /// <summary>
    /// One test a job on the server machine, where Windows Server Backup keeps a system-state backup.
    /// </summary>
    public class ServerJobTests
    {
        private const string Feature = "features/Windows-Server-Backup";

        [Fact]
        public void StatusReportsTheFeatureAndEnableInstallsIt()
        {
            using var machine = new StubMachine(server: true);
            Assert.Equal(0, machine.Run("-status"));
            Assert.Contains("Server SystemRestore: [Available]", machine.Output);

            // The feature, only Available before, is installed by -enable.
            Assert.Equal(0, machine.Run("-enable"));
            Assert.Equal("Installed", machine.Read(Feature));
            Assert.Contains("IsInstalled=[True]", machine.Output);
        }

        [Fact]
        public void BackupMakesASystemStateBackupOnTheSystemDrive()
        {
            using var machine = new StubMachine(server: true);
            Assert.Equal(0, machine.Run("-backup"));
            Assert.EndsWith("|C:", machine.Read("wsb/backups"));
            // The backup also writes AllowSSBToAnyVolume as On, beside the system-state backup
            // onto C:.
            Assert.Equal(On, machine.Read("registry/HKEY_LOCAL_MACHINE/SYSTEM/CurrentControlSet/Services/wbengine/SystemStateBackup/AllowSSBToAnyVolume"));
        }

        [Fact]
        public void RestorePointCheckFindsTheBackupJustMade()
        {
            using var machine = new StubMachine(server: true);
            Assert.Equal(0, machine.Run("-backup"));
            Assert.Equal(0, machine.Run("-restorepointcheck"));
        }

        [Fact]
        public void RestoreRecoversTheNewestVersion()
        {
            using var machine = new StubMachine(server: true);
            machine.Write(Feature, "Installed");
            DateTime newest = DateTime.Now.AddHours(-1);
            machine.BackupSets(DateTime.Now.AddHours(-2), newest);
            // Of two sets, one and two hours old, the newer is recovered, as its version in
            // wsb/recovered shows.
            Assert.Equal(0, machine.Run("-restore"));
            Assert.Equal(Version(newest), machine.Read("wsb/recovered"));
        }

        [Fact]
        public void DeleteRemovesTheNewestBackupSet()
        {
            using var machine = new StubMachine(server: true);
            machine.Write(Feature, "Installed");
            DateTime older = DateTime.Now.AddHours(-2);
            machine.BackupSets(older, DateTime.Now.AddHours(-1));
            Assert.Equal(0, machine.Run("-delete"));
            // Only the older set is left: a single line, starting with its version.
            Assert.StartsWith(Version(older) + "|", machine.Read("wsb/backups"));
            Assert.Single(machine.Read("wsb/backups").Split('\n'));
        }

        [Fact]
        public void PrecheckPassesOnAReadyServer()
        {
            using var machine = new StubMachine(server: true);
            Assert.Equal(0, machine.Run("-precheckonly"));
        }
    }
}
