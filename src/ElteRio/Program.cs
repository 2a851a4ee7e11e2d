using System;
using System.IO;
using System.ServiceProcess;
using Obrotro.LogSourceModule;

namespace ElteRio
{
	internal static class Program
	{
		private static string _savedExecutionPolicy;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1304:MakeCasingChangesCultureAware", Justification = "<Pending>")]
		private static int Main(string[] args)
		{

			// This is uint, but it is cast to int for the process exit code.
			uint result = 0;

			// look at the command line args
			var argumentParser = new ArgumentParser(args);
			argumentParser.ParseArguments();
			string osType = LocalHost.OSType;
			LocalHost.LogSystemInfo();  // dump some information on the host we are installing on. 
			// Runs before any early return. That is why every return path below calls
			// RestoreSavedSystemSettings.
			SaveSystemSettings();	// save current system settings and restore them on exit

			// Precheck powershell installed
			if (PowerShell.PowerShellHost.IsInstalled)
			{
				Log.TraceMsg(@" PowerShell version: {0}",
											 PowerShell.PowerShellHost.Version);
			}
			else
			{
				Log.TraceErr(@"PowerShell is not installed.");
				if (UserPrefs.PrecheckOnly)
				{
					// In precheck mode the failure is recorded and the other checks still run.
					_precheckErrorFlags |= PrecheckErrorFlags.PowershellNotInstalled;
				}
				else
				{
					// abort if PowerShell not installed
					RestoreSavedSystemSettings();
					return (int)Return.InvalidArgument;
				}

			}
			if (UserPrefs.PrecheckOnly)
			{
				// PreInstall Off Image Restore Scenario
				try
				{
					LocalHost.srFlags = RunManager.GetSystemBackupStatus();
					if (LocalHost.srFlags.HasFlag(SystemRestoreFlags.SRNotIstalled))
					{
						if (osType.Equals("Server"))
						{
							// Server restore requires the Windows Server Backup feature
							try
							{
								result = ServerOS.BackupManager.EnableWSBFeature();
							}
							catch
							{
								result = (uint) Return.InvalidArgument;
							}
							// Any nonzero code, including a thrown exception mapped to
							// InvalidArgument, counts as failure.
							if (result != 0) // basically a failed install!
							{
								Log.TraceErr($"[error:{result}] could not enable Windows Server Backup feature.");
								_precheckErrorFlags |= PrecheckErrorFlags.WSBFeatureNotInstalled;
							}
						}
						else
						{
							// try to enable system restore
							_ = ClientOS.RestoreManager.EnableSystemRestore;
							// Could not enable system restore.
							if (!ClientOS.RestoreManager.SystemRestoreEnabled)
								_precheckErrorFlags |= PrecheckErrorFlags.SystemRestoreDisabled;
						}
					}

					try
					{
						// A comma-separated list of service names.
						result = ServerOS.ServiceHandler.StartServices("vss,swprv");
						if (result != 0) // basically a failed install!
						{
							Log.TraceErr($"[error:{result}] could not start services.");
							_precheckErrorFlags |= PrecheckErrorFlags.DependentServicesStopped;
						}
					}
					catch
					{
						Log.TraceErr("Failed to start services.");
						_precheckErrorFlags |= PrecheckErrorFlags.DependentServicesStopped;
					}

					// Windows Defender check : Windows Defender 4.8.9221.0 and later are needed to make offline restore from server OS available 
					if (osType.Equals("Server"))
					{
						result = ServerOS.BackupManager.CheckWindowsDefenderVersion();
						if (result != 0)
						{
							_precheckErrorFlags |= PrecheckErrorFlags.WindowsDefenderVersionError;
						}
					}
					else
					{
						// In VDA restore case, restart of VDI cause reboot loop because failed to get lock of the VSS writer to freeze the write.
						// To prevent the issue, check VSS writer status here and if VSS writer is not in correct status, throw error and do not install software.
						if (!ClientOS.RestoreManager.PrecheckVssWriters())
						{
							_precheckErrorFlags |= PrecheckErrorFlags.VssWriterIssue;
						}
					}

					// Return combined precheck result to the caller.
					if (_precheckErrorFlags != 0)
					{
						Log.TraceErr($"PrecheckErrorFlags: {_precheckErrorFlags}");
					}
					RestoreSavedSystemSettings();
					// The combined flag bits are the exit code, so 0 means every precheck passed.
					return (int)_precheckErrorFlags;

				}

				catch (Exception e)
				{
					Log.TraceErr("Precheck failed with error " + e.Message + ".");
					RestoreSavedSystemSettings();
					return (int)Return.InvalidArgument;
				}
			}


			// do the backup/restore/delete

			try
			{
				if (UserPrefs.CmdStatus)
				{
					LocalHost.srFlags = RunManager.GetSystemBackupStatus();
				}
				// Checked after the status query but before any enable, backup or restore step.
				if (LocalHost.SystemRestoreGPODisabled > 0)
				{
					Log.TraceErr($"SystemRestore is Disabled by Policy: (DisableSR={LocalHost.SystemRestoreGPODisabled})");
					RestoreSavedSystemSettings();
					return (int)Return.SystemRestoreDisabled;
				}

				if (UserPrefs.CmdEnable)
				{
					// The status flags are passed by ref so that the enable step can update them.
					result = RunManager.EnableSystemBackupRestore(ref LocalHost.srFlags, UserPrefs.CmdStartSvc);
				}
				else if (UserPrefs.CmdStartSvc)
				{
					result = ServerOS.ServiceHandler.StartServices("vss,swprv");
				}

				if (UserPrefs.CmdRestorePointCheck)
				{
					// Stays a failure code when the OS type is neither Server nor Desktop.
					result = (uint) Return.InvalidArgument;
					Log.TraceMsg("> processing UserPrefs.CmdRestorePointCheck for: " + osType + " OS...");

					if (osType.Equals("Server"))
					{
						result = ServerOS.BackupManager.BackupCheck();
					}
					else if (osType.Equals("Desktop"))
					{
						result = ClientOS.RestoreManager.RestorePointCheck();
					}

					RestoreSavedSystemSettings();
					// The restore point check returns here; it skips any backup, restore or delete
					// action.
					return (int)result;  //for UserPrefs.CmdRestorePointCheck case, directly return result.
				}

				// check for a 'Back up' (eg snap shoot) command
				switch (UserPrefs.Action)
				{
					case Arguments.CmdBackup:
						Log.TraceMsg("> processing '" + UserPrefs.Action + "' for: " + osType + " OS...");
						if (osType.Equals("Server"))
						{
							result = ServerOS.BackupManager.Backup();
						}
						else if (osType.Equals("Desktop"))
						{
							result = ClientOS.RestoreManager.CreateRestorePoint();
						}
						break;

					case Arguments.CmdRestore:
						Log.TraceMsg("> processing '" + UserPrefs.Action + "' for: " + osType + " OS...");
						if (osType.Equals("Server"))
						{
							result = ServerOS.BackupManager.Restore();
						}
						else if (osType.Equals("Desktop"))
						{
							result = ClientOS.RestoreManager.Restore();
						}
						break;

					case Arguments.CmdDelete:
						Log.TraceMsg("> processing '" + UserPrefs.Action + "' for: " + osType + " OS...");
						if (osType.Equals("Server"))
						{
							result = ServerOS.BackupManager.Delete();
						}
						else if (osType.Equals("Desktop"))
						{
							result = ClientOS.RestoreManager.CleanupSystemRestorePoint();
						}
						break;

					// Accepted, but it leaves result unchanged.
					case Arguments.OptForce:
						Log.TraceMsg($"> '{UserPrefs.Action}' not yet implemented...");
						break;

					default:
						// An empty Action is normal when only status, enable or startsvc was asked
						// for.
						if (!UserPrefs.CmdStatus && !UserPrefs.CmdEnable && !UserPrefs.CmdStartSvc)
						{
							Log.TraceMsg($"no operation:`{UserPrefs.Action}`");
						}
						break;
				}

				Log.TraceMsg($"done({result})");
			}
			catch (Exception e)
			{
				Log.TraceErr("aborting due to exception: " + e.Message);
				Log.TraceException(e);
				RestoreSavedSystemSettings();
				return (int)Return.InvalidArgument;
			}

			RestoreSavedSystemSettings();
			return (int)result;

		}

		private const string RegKeySystemRestore = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
		private const string FrequencyName = "SystemRestorePointCreationFrequency";
		/// <summary>
		/// Null means the value was absent before the run, so restoring deletes it.
		/// </summary>
		private static int? _savedCreationFrequency;

		private static PrecheckErrorFlags _precheckErrorFlags;

		private static void SaveSystemSettings()
		{
			var ps = PowerShell.PowerShellHost.Create();
			_savedExecutionPolicy =
				ps.ExecutePSScript("Get-Executionpolicy ", out _, false, false)[0].ToString();
			ps.Dispose();
			Log.TraceMsg("Get-Executionpolicy Saving: " + _savedExecutionPolicy);

			// Frequency
			using (var key =
				Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegKeySystemRestore,
				Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				if (key == null) // sanity check for key existence
				{
					Log.TraceMsg("SaveSystemSettings - can't save SystemRestorePointCreationFrequency");
					return;
				}
				// -1 stands for a missing value. Only a present value is saved.
				int currentValue = (int)key.GetValue(FrequencyName, -1);
				if (currentValue != -1) // if we succeed in reading the value...
				{
					_savedCreationFrequency = currentValue;
					Log.TraceMsg($"Saving SystemRestorePointCreationFrequency: {_savedCreationFrequency}");
				}
				// Set to 0 after the old value is saved, for the rest of the run;
				// RestoreSavedSystemSettings puts it back.
				key.SetValue(FrequencyName, 0, Microsoft.Win32.RegistryValueKind.DWord);
			}
		}

		private static void RestoreSavedSystemSettings()
		{
			var executionPolicyCommand = "set-executionpolicy -scope process " + _savedExecutionPolicy;
			var ps = PowerShell.PowerShellHost.Create();
			ps.ExecutePSCommand(executionPolicyCommand);
			ps.Dispose();
			Log.TraceMsg("Restored execution policy of: '" + _savedExecutionPolicy + "'.");

			// Frequency
			using (var key =
				Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegKeySystemRestore,
				Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				if (key == null) // sanity check for key existence
				{
					Log.TraceMsg("RestoreSavedSystemSettings - can't restore SystemRestorePointCreationFrequency");
					return;
				}
				if (_savedCreationFrequency != null)
				{
					key.SetValue(FrequencyName, _savedCreationFrequency, Microsoft.Win32.RegistryValueKind.DWord);
					Log.TraceMsg($"Restored SystemRestorePointCreationFrequency of: '{_savedCreationFrequency}'.");
				}
				else
				{
					// The value did not exist before the run; a missing value does not throw here.
					key.DeleteValue(FrequencyName, throwOnMissingValue: false);
				}
			}
		}
	}
}
