/*
 * Runs ElteRio against a desktop machine folder made new for each test, then checks the exit code,
 * the output and the files the run leaves: registry values, services/ lines holding a start mode
 * and a state, restorepoints/ and restored. State set with Write, or left by one Run, is seen by
 * the next Run in the same test, which the tests with two runs rely on.
 */
using System;
using System.IO;
using Xunit;
using static ElteRio.Tests.StubMachine;

namespace ElteRio.Tests
{
    /// <summary>
    /// One test a job on the desktop machine, and the options that every job takes.
    /// </summary>
    public class DesktopJobTests
    {
        /// <summary>
        /// Registry value that the backup test sets to On before -backup, and that -enable is
        /// expected to leave at On.
        /// </summary>
        private const string RPSessionInterval = SystemRestoreKey + "/RPSessionInterval";

        [Fact]
        public void NoArgumentsPrintsTheUsage()
        {
            using var machine = new StubMachine();
            Assert.Equal(255, machine.Run());
            Assert.StartsWith("usage: ElteRio [-status,-enable,-startsvc] -<backup|restore|delete>", machine.Output);
        }

        [Fact]
        public void StatusLogsFreeSpaceSystemRestoreAndServices()
        {
            using var machine = new StubMachine();
            Assert.Equal(0, machine.Run("-status"));
            Assert.Contains("system-drive free space: C: 70.3%", machine.Output);
            Assert.Contains("Desktop SystemRestore: [Disabled]", machine.Output);
            Assert.Contains("Service   VSS:[Manual   ]:[Stopped]", machine.Output);
            Assert.Contains("Service swprv:[Manual   ]:[Stopped]", machine.Output);
            // Without -verbose each service gets only its summary line; the property lines such as
            // StartMode:[ appear only in the verbose run below.
            Assert.DoesNotContain("StartMode:[", machine.Output);

            // Started is true only for the state Running in the WMI stub, so changing this file is
            // what turns the second run's lines to Auto, Running and True.
            machine.Write("services/VSS", "Auto Running");
            Assert.Equal(0, machine.Run("-status", "-verbose"));
            Assert.Contains("Service   VSS:[Auto     ]:[Running]", machine.Output);
            Assert.Contains("  StartMode:[Auto]", machine.Output);
            Assert.Contains("  Started:[True]", machine.Output);
        }

        [Fact]
        public void EnableTurnsSystemRestoreOnAndSetsOrStartsTheServices()
        {
            using var machine = new StubMachine();
            // -enable alone sets both services to Auto but leaves them Stopped; the second run on
            // the same machine shows that -startsvc is what starts them.
            Assert.Equal(0, machine.Run("-enable"));
            Assert.Equal(On, machine.Read(RPSessionInterval));
            Assert.Equal("Auto Stopped", machine.Read("services/VSS"));
            Assert.Equal("Auto Stopped", machine.Read("services/swprv"));

            Assert.Equal(0, machine.Run("-enable", "-startsvc"));
            Assert.Equal("Auto Running", machine.Read("services/VSS"));
            Assert.Equal("Auto Running", machine.Read("services/swprv"));
        }

        [Fact]
        public void StartsvcStartsVssAndSwprv()
        {
            using var machine = new StubMachine();
            // Starting also moves both services from the default Manual to Auto, so -startsvc
            // changes the start mode as well as the state.
            Assert.Equal(0, machine.Run("-startsvc"));
            Assert.Equal("Auto Running", machine.Read("services/VSS"));
            Assert.Equal("Auto Running", machine.Read("services/swprv"));
        }

        [Fact]
        public void BackupMakesOneRestorePointADay()
        {
            using var machine = new StubMachine();
            machine.Write(RPSessionInterval, On);
            Assert.Equal(0, machine.Run("-backup"));
            // The first backup writes restorepoints/1 with Label as its first line; a second
            // backup on the same day adds no point, so one file remains.
            Assert.StartsWith(Label + "\n", machine.Read("restorepoints/1"));

            Assert.Equal(0, machine.Run("-backup"));
            Assert.Single(Directory.GetFiles(Path.Combine(machine.Folder, "restorepoints")));
        }

        [Fact]
        public void RestorePointCheckFindsAPointOfToday()
        {
            using var machine = new StubMachine();
            // A point 23 hours old still counts; in RuleTests one 25 hours old fails with 8.
            machine.RestorePoint(1, DateTime.Now.AddHours(-23));
            Assert.Equal(0, machine.Run("-restorepointcheck"));
        }

        [Fact]
        public void RestoreGoesBackToTheNewestPointWithTheLabel()
        {
            using var machine = new StubMachine();
            machine.RestorePoint(1, DateTime.Now.AddHours(-2));
            machine.RestorePoint(2, DateTime.Now.AddHours(-1));
            // Point 3 is the newest but has another label, so the restore takes point 2, the
            // newest with Label, and writes its number to restored.
            machine.RestorePoint(3, DateTime.Now, "Windows Update");
            Assert.Equal(0, machine.Run("-restore"));
            Assert.Equal("2", machine.Read("restored"));
        }

        [Fact]
        public void DeleteRemovesTheNewestPointWithTheLabel()
        {
            using var machine = new StubMachine();
            machine.RestorePoint(1, DateTime.Now.AddHours(-2));
            machine.RestorePoint(2, DateTime.Now.AddHours(-1));
            Assert.Equal(0, machine.Run("-delete"));
            // Only the newest labelled point, 2, is removed; point 1 stays.
            Assert.Null(machine.Read("restorepoints/2"));
            Assert.NotNull(machine.Read("restorepoints/1"));
        }

        [Fact]
        public void PrecheckPassesOnAReadyDesktop()
        {
            using var machine = new StubMachine();
            Assert.Equal(0, machine.Run("-precheckonly"));
        }

        [Fact]
        public void LogWritesTheRunToTheFolderAndRefusesAShortValueOrASwitch()
        {
            using var machine = new StubMachine();
            Assert.Equal(0, machine.Run("-log", "logs", "-status"));
            Assert.Contains("done(0)", File.ReadAllText(Path.Combine(machine.Folder, "logs", "ElteRio.log")));

            // A two-character -log value is refused with a message, yet the run goes on and its
            // done(0) line still reaches the output.
            Assert.Equal(0, machine.Run("-log", "ab", "-status"));
            Assert.Contains("cannot parse -log path parameter", machine.Output);
            Assert.Contains("done(0)", machine.Output);

            // A switch after -log is refused as its value and still done.
            Assert.Equal(0, machine.Run("-log", "-status"));
            Assert.Contains("cannot parse -log path parameter", machine.Output);
            Assert.Contains("Desktop SystemRestore: [Disabled]", machine.Output);
        }

        [Fact]
        public void EveryRunLeavesTheCreationFrequencyAsItWas()
        {
            // A run must leave the creation frequency as it found it: 0x1e, that is 30, is kept,
            // and a value absent before the run is absent after it.
            const string frequency = SystemRestoreKey + "/SystemRestorePointCreationFrequency";
            using var machine = new StubMachine();
            machine.Write(frequency, "dword:0000001e");
            machine.Run("-status");
            Assert.Equal("dword:0000001e", machine.Read(frequency));

            machine.Delete(frequency);
            machine.Run("-status");
            Assert.Null(machine.Read(frequency));
        }
    }
}
