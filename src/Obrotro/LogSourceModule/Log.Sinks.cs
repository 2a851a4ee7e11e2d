using System;
using System.Text;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace Obrotro.LogSourceModule
{
	public static partial class Log
	{
		/// <summary>
		///  Kind of a log entry.
		/// </summary>
		private enum LogEntryType
		{
			Info,
			Error,
			Exception,
			Debug,
			EntryExit,
		}


		private abstract class LogSink : ILogSink
		{
			public abstract void WriteLine(LogEntryType msgType, string message);

			// append module name and a colon before the actual message
			private static string PrependModule(string message, LogSourceModule source)
			{
				var sb = new StringBuilder();
				sb.Append(source.ModuleName);
				sb.Append(':');
				sb.Append(message);
				return sb.ToString();
			}

			public void DebugMsg(string message, LogSourceModule source)
			{
				WriteLine(LogEntryType.Debug, PrependModule(message, source));
			}

			public void TraceEntryExit(string message, LogSourceModule source)
			{
				WriteLine(LogEntryType.EntryExit, PrependModule(message, source));
			}

			public void TraceMsg(string message, LogSourceModule source)
			{
				WriteLine(LogEntryType.Info, PrependModule(message, source));
			}

			public void TraceErr(string message, LogSourceModule source)
			{
				WriteLine(LogEntryType.Error, PrependModule(message, source));
			}

			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Pending>")]
			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "<Pending>")]
			public void TraceException(Exception e, LogSourceModule source)
			{
				WriteLine(Log.LogEntryType.Exception, e.GetType().ToString());
				WriteLine(Log.LogEntryType.Exception, e.Message);
				WriteLine(Log.LogEntryType.Exception, e.StackTrace);
			}

		}

		/// <summary>
		///  console log sinks
		/// </summary>
		private class ConsoleLogSink : LogSink
		{
			public override void WriteLine(LogEntryType msgType, string message)
			{
				// Console is a global resource - make threadsafe
				lock (this)
				{
					Console.WriteLine(message);
				}
			}
		}

		/// <summary>
		///  debug.writeline log sinks
		/// </summary>
		private class DebugLogSink : LogSink
		{
			public override void WriteLine(LogEntryType msgType, string message)
			{
#if DEBUG
				Debug.WriteLine(message);
#endif
			}
		}

		/// <summary>
		///  file log sink
		/// </summary>

		private class FileLogSink : LogSink
		{
			private StreamWriter theFile;

			public FileLogSink(bool overwriteLogFile)
				: this(DefaultLogFilePath(), overwriteLogFile)
			{
			}

			public FileLogSink(string fileName, bool overwriteLogFile)
			{
				try
				{
					// create a writer and open the file
					if (!overwriteLogFile && File.Exists(fileName))
					{
						theFile = File.AppendText(fileName);
					}
					else
					{
						string folder = Path.GetDirectoryName(fileName);
						if (folder == null)
							throw new Exception(String.Format("Path not found:{0}", fileName));

						// A bare file name has an empty folder: the current one, which exists.
						if (folder.Length > 0)
							Directory.CreateDirectory(folder);
						theFile = File.CreateText(fileName);
					}


					// pretty heading

					theFile.WriteLine("\n" + "************************************* Date: " + DateTime.Now.ToLongDateString() + " ***********************************");

					// pretty known intro stuff

					FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
					theFile.WriteLine(Assembly.GetExecutingAssembly().Location + " -- version: " + fileInfo.FileVersion);

					if (Environment.GetCommandLineArgs().Length > 1)
					{
						string strParams = string.Join(" ", Environment.GetCommandLineArgs(), 1, Environment.GetCommandLineArgs().Length - 1);
						// ReSharper disable once StringLiteralTypo
						theFile.WriteLine("Arguments: " + strParams);
					}

					// pretty indented PowerShell info

					theFile.WriteLine("PowerShell:   " + GetPSVersion("PowerShellVersion") + "\n"
						+ ".NET Runtime: " + GetPSVersion("RuntimeVersion"));

					theFile.AutoFlush = true;//write to file immediately
				}
				catch (Exception)
				{
				}
			}

			public override void WriteLine(LogEntryType messageType, string message)
			{
				lock (this)
				{
					if (null != theFile)
					{
						string prefix;
						switch (messageType)
						{
							case LogEntryType.Error:
								prefix = "$ERR";
								break;
							case LogEntryType.Info:
								prefix = "    ";
								break;
							case LogEntryType.Exception:
								prefix = "$EXC";
								break;
							case LogEntryType.Debug:
								prefix = "$DBG";
								break;
							case LogEntryType.EntryExit:
								prefix = "PROC";
								break;
							default:
								prefix = "????";
								break;
						}

						theFile.WriteLine("{0} {2}:{1}", DateTime.Now.ToString("HH:mm:ss.ffff", CultureInfo.InvariantCulture), message, prefix);
						theFile.Flush();
					}
				}
			}
		}
	}
}
