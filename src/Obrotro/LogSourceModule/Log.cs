/*
 * Static logging hub: each message is formatted under one lock, with invariant culture and
 * optionally the caller's file and line, then handed to every registered sink. Each sink call is
 * wrapped, so a sink that throws does not stop the others. Messages and exceptions logged before
 * Init are queued, and Init replays them once its sinks exist. Init runs only once and reads
 * OutSinks, LogFilePath and app settings, so these must be set before Init to take effect;
 * FixedLogSink can be swapped at any time.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Configuration;
using Microsoft.Win32;

namespace Obrotro.LogSourceModule
{
   /// <summary>
   ///  Names a source of log messages.
   /// </summary>

	public class LogSourceModule
	{
		public string ModuleName
		{
			get; private set;
		}
		public LogSourceModule(string name)
		{
			// The name is fixed at construction; the setter is private and is not used anywhere
			// else.
			ModuleName = name;
		}
	}

	/// <summary>
	///  Provides A Logging Interface. Used internally by the majority of classes.
	/// </summary>

	public static partial class Log
	{

		/// <summary>
		/// Shared signature of the private per-level dispatchers; queued messages store one of
		/// these delegates so they can be replayed after Init.
		/// </summary>
		internal delegate void TraceFunction(string message, LogSourceModule source = null);

		/// <summary>
		/// Stays null until Init, and doubles as Init's run-once guard; overloads without a source
		/// pass it to the sinks.
		/// </summary>
		private static LogSourceModule baseSourceModule;
		private static ILogSink fixedLogSink;

		/// <summary>
		/// Only one fixed sink is kept: the previous one is removed from the sink list before the
		/// new value, unless null, is added.
		/// </summary>
		public static ILogSink FixedLogSink
		{
			get { return fixedLogSink; }
			set
			{
				// Locked so that a swap never happens while Trace is looping over sinks; assigning
				// null just removes the current fixed sink.
				lock (lockObject)
				{
					if (fixedLogSink != null)
					{
						sinks.Remove(fixedLogSink);
					}
					fixedLogSink = value;
					if (fixedLogSink != null)
						sinks.Add(fixedLogSink);
				}
			}
		}

		internal static string GetPSVersion(string pKey = "PowerShellVersion")
		{
			try
			{
			    // Tries the PowerShell engine key under 3 first, then the one under 1; if neither
			    // has the value, it returns "PowerShell not installed".
			    string psVersion = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\3\\PowerShellEngine", pKey, null);
			    if (psVersion != null)
			        return psVersion;
			    psVersion = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine", pKey, null);
			    return psVersion != null ? psVersion : "PowerShell not installed";
			}
			catch (Exception)
			{
			}
			// Any exception, for example a value that is not a string failing the cast, yields an
			// empty string.
			return "";
		}
		/// <summary>
		///  Initializes the base source module.
		///
		///  This function can only be called once. Attempts to call it would be ignored.
		/// </summary>

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
		public static void Init(string baseModuleName, bool overwriteLogFile = false)
		{
			// lock the essential initialization code (to ensure that it happens exactly once)
			lock (lockObject)
			{
				// A second call changes nothing, even with a different module name or overwrite
				// flag.
				if (null != baseSourceModule)
					return;

				// set output sinks
				if (OutSinks.HasFlag(SinkFlags.Console))
					sinks.Add(new ConsoleLogSink());
				if (OutSinks.HasFlag(SinkFlags.Debug))
					sinks.Add(new DebugLogSink());

				// The setting "1" forces overwrite whatever the caller passed; any other value
				// leaves the parameter as given.
				if (ConfigurationManager.AppSettings["OverwriteLogFile"] == "1")
				{
					overwriteLogFile = true;
				}

				// The LogFilePath getter falls back to the default path, so the second file sink
				// is added whenever file output is on, even when no folder was set.
				if (OutSinks.HasFlag(SinkFlags.File))
				{
					// default log file
					string defaultLogFileName = ConfigurationManager.AppSettings["LogFileName"];
					if (!String.IsNullOrEmpty(defaultLogFileName))
						sinks.Add(new FileLogSink(defaultLogFileName, overwriteLogFile));

					// also log to LogFilePath if it is set
					if (!String.IsNullOrEmpty(LogFilePath))
						sinks.Add(new FileLogSink(LogFilePath, overwriteLogFile));
				}

				// Annoying pieces of information that are mostly unnecessary for console output
				includeLocationInfo = (ConfigurationManager.AppSettings["LogLocation"] == "1");

				// Finally, initialize the source module of a base log.

				baseSourceModule = new LogSourceModule(baseModuleName);
				// Must be set before the flush: TraceException, which the flush calls, would
				// otherwise queue again into the list being iterated.
				Initialized = true;

				// Runs inside the same lock, and the lock is re-entrant, so TraceException's own
				// lock does not block here.
				FlushPendingLogMessages();
			}
		}

		public static bool Initialized { get; private set; }

		/// <summary>
		/// Read only by Init, so changes made after Init do not add or remove sinks.
		/// </summary>
		public static SinkFlags OutSinks { get; set; } = SinkFlags.Default;
		public static uint VerboseLevel { get; set; } = 3;
		private static string _logFilePath;

		/// <summary>
		///   Gets the log file path; the setter takes a folder for the default log file.
		/// </summary>

		public static string LogFilePath
		{
			get
			{
				if (null != _logFilePath)
					return _logFilePath;

				// Falls back to the default file path, which also creates the default folder as a
				// side effect.
				return DefaultLogFilePath();
			}
			internal set
			{
				// Takes a folder and appends DefaultLogFile, so "D:\logs" gives
				// "D:\logs\ElteRio.log"; null or empty keeps the previous value.
				if (!String.IsNullOrEmpty(value))
					_logFilePath = System.IO.Path.Combine(value, DefaultLogFile);
			}
		}

		public static string DefaultLogFile
		{
			get
			{
				// For example, an assembly named ElteRio gives "ElteRio.log".
				return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".log";
			}
		}

		/// <summary>
		/// Once a folder has been created, _path is cached and every later DefaultLogPath call
		/// returns it, ignoring its argument.
		/// </summary>
		private static bool _logPathCreated;
		private static string _path = string.Empty;

		public static string EventReason { get; set; }

		public static string DefaultLogPath(string LogPath = null)
		{

			if (_logPathCreated)
			{
				// ReSharper disable once ConvertIfStatementToReturnStatement
				return _path;
			}

			// try log path pass in

			// ReSharper disable once StringLiteralTypo
			const string folder = "Obrotro\\XenDesktop Installer\\";

			// A caller-supplied folder is tried first; if it cannot be created, the temp folder is
			// used instead.
			if (!String.IsNullOrEmpty(LogPath))
			{
				try
				{
					if (!Directory.Exists(LogPath))
					{
						Directory.CreateDirectory(LogPath);
					}
					_path = LogPath;
					_logPathCreated = true;
				}
				catch (Exception e)
				{
					Console.WriteLine("DefaultLogPath: User specified log path couldn't be used/created. Exception:{0}", e.ToString());
					Console.WriteLine("DefaultLogPath: Defaulting to system temp directory");
				}
			}

			// return if we are done

			if (_logPathCreated)
			{
				// ReSharper disable once ConvertIfStatementToReturnStatement
				return _path;
			}

			// return the default temp

			try
			{
				// If creating this folder fails, the combined path is still returned but not
				// cached, so the next call tries again.
				_path = Path.Combine(Path.GetTempPath(), folder);
				Directory.CreateDirectory(_path);
				_logPathCreated = true;
			}
			catch (Exception e)
			{
				Console.WriteLine("DefaultLogPath: Default system Temp directory could not be used. Exception:{0}", e.ToString());
				Console.WriteLine("DefaultLogPath: Logging abandoned");
			}
			return _path;
		}


		/// <summary>
		///   Returns the default full file path.
		/// </summary>

		public static string DefaultLogFilePath(string LogPath = null)
		{
			return System.IO.Path.Combine(DefaultLogPath(LogPath), DefaultLogFile);
		}

		/// <summary>
		/// Conditional("DEBUG") removes calls to every DebugMsg overload from non-debug builds;
		/// this overload and the string-only overload have empty bodies.
		/// </summary>
		[Conditional("DEBUG")]
		public static void DebugMsg(object theValue)
		{
		}

		[Conditional("DEBUG")]
		public static void DebugMsg(LogSourceModule source, object theValue)
		{
			// A null value is logged as the text "null" instead of throwing.
			Trace(source, TraceDebugMsgProc, theValue == null ? "null" : theValue.ToString());
		}

		[Conditional("DEBUG")]
		public static void DebugMsg(string traceMessage, params object[] args)
		{
		}

		[Conditional("DEBUG")]
		public static void DebugMsg(LogSourceModule source, string traceMessage, params object[] args)
		{
			Trace(source, TraceDebugMsgProc, traceMessage, args);
		}

		public static void TraceEntryExit(string traceMessage, params object[] args)
		{
			// Uses the base module, which is null until Init.
			Trace(baseSourceModule, TraceEntryExitProc, traceMessage, args);
		}

		public static void TraceEntryExit(LogSourceModule source, string traceMessage, params object[] args)
		{
			Trace(source, TraceEntryExitProc, traceMessage, args);
		}

		public static void TraceMsg(string traceMessage, params object[] args)
		{
			Trace(baseSourceModule, TraceMsgProc, traceMessage, args);
		}

		public static void TraceMsg(LogSourceModule source, string traceMessage, params object[] args)
		{
			Trace(source, TraceMsgProc, traceMessage, args);
		}

		public static void TraceErr(string traceMessage, params object[] args)
		{
			Trace(baseSourceModule, TraceErrProc, traceMessage, args);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Pending>")]
		public static void TraceException(Exception e)
		{
			// Exceptions raised before Init are queued and written out by FlushPendingLogMessages.
			// Locked as Trace is, so Init cannot flush the queue between the check and the add.
			lock (lockObject)
			{
				// Sinks receive the exception object itself; no formatting or location information
				// is added.
				if (Initialized)
				{
					foreach (var logSink in sinks)
					{
						try
						{
							logSink.TraceException(e, baseSourceModule);
						}
						catch (Exception)
						{
						}
					}
				}
				else
				{
					_pendingLogMessages.Add(
						new LogMessage
						{
							IsException = true,
							Exception = e
						});
				}
			}
		}

		public static void TraceErr(LogSourceModule source, string traceMessage, params object[] args)
		{
			Trace(source, TraceErrProc, traceMessage, args);
		}

		/// <summary>
		/// Replays queued entries in their original order. Plain messages go straight to the stored
		/// dispatcher with the base module, because the source given at the time of logging is not
		/// kept. Exceptions go through TraceException, which now sees Initialized as true.
		/// </summary>
		private static void FlushPendingLogMessages()
		{
			foreach (LogMessage message in _pendingLogMessages)
			{
				if (message.IsException)
				{
					TraceException(message.Exception);
				}
				else
				{
					message.TracingMethod(message.OutputMessage, baseSourceModule);
				}
			}
			// Cleared only after the loop, because removing entries while iterating would throw.
			_pendingLogMessages.Clear();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Pending>")]
		private static void Trace(LogSourceModule source, TraceFunction traceFunction, string message, params object[] args)
		{

			lock (lockObject)
			{
				// create the message to be logged

				string logMessage;

				try
				{
					var sb = new StringBuilder();
					if (includeLocationInfo)
					{
						FormatLocationInfo(sb);
					}

					// With args, the message is a format string, and a mismatch throws
					// FormatException; a null args array also throws here, and both cases fall
					// through to the fallback text below.
					if (args.Length > 0)
					{
						sb.AppendFormat(CultureInfo.InvariantCulture, message, args);
					}
					else
					{
						// Without args, braces are doubled so literal text survives; "id {a}"
						// becomes "id {{a}}" and is written out as "id {a}".
						sb.AppendFormat(CultureInfo.InvariantCulture, message.Replace("{", "{{").Replace("}", "}}"), args);
					}

					logMessage = sb.ToString();
				}
				catch (Exception e)
				{
					logMessage = "message format \"" + message + "\" failed:\n" + e;
				}

				// finally, forward it to individual sinks

				try
				{
					// Before Init, the formatted text and dispatcher are queued; the source is not
					// stored.
					if (Initialized)
						traceFunction(logMessage, source);
					else
						_pendingLogMessages.Add(
							new LogMessage
							{
								IsException = false,
								TracingMethod = traceFunction,
								OutputMessage = logMessage
							});
				}
				catch (Exception)
				{
				}
			}
		}

		#region source module filter

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Pending>")]
		private static void TraceErr(string message, LogSourceModule source)
		{
			// Every dispatcher runs under Trace's lock, so the sink list cannot change while it
			// loops, and a sink that throws is skipped.
			foreach (var logSink in sinks)
			{
				try
				{
					logSink.TraceErr(message, source);
				}
				catch (Exception)
				{
				}
			}
		}


		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Pending>")]
		private static void TraceEntryExit(string message, LogSourceModule source)
		{
			foreach (var logSink in sinks)
			{
				try
				{
					logSink.TraceEntryExit(message, source);
				}
				catch (Exception)
				{
				}
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Pending>")]
		private static void TraceMsg(string message, LogSourceModule source)
		{
			foreach (var logSink in sinks)
			{
				try
				{
					logSink.TraceMsg(message, source);
				}
				catch (Exception)
				{
				}
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Pending>")]
		private static void TraceDebugMsg(string message, LogSourceModule source)
		{
			foreach (var logSink in sinks)
			{
				try
				{
					logSink.DebugMsg(message, source);
				}
				catch (Exception)
				{
				}
			}
		}

		#endregion

		#region formatting

		/// <summary>
		/// Write abbrev location information to a string builder.
		/// Tests to see if we have symbols available first
		/// </summary>

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
		private static void FormatLocationInfo(StringBuilder sb)
		{
			try
			{
				// Skipping 3 frames (this method, Trace and the public overload) makes frame 0 the
				// code that called Log.
				StackTrace st = new StackTrace(3, true);
				StackFrame sf = st.GetFrame(0);
				// The file name is available only when symbols exist; without it, nothing is
				// appended.
				if (!string.IsNullOrEmpty(sf.GetFileName()))
				{
					// Pads the file name to 30 characters, then adds a line number padded to 5,
					// such as "L42   ".
					sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -30} ", Path.GetFileName(sf.GetFileName()));
					if (sf.GetFileLineNumber() > 0)
					{
						sb.AppendFormat(CultureInfo.InvariantCulture, "L{0, -5} ", sf.GetFileLineNumber());
					}
				}
			}
			catch (Exception)
			{
			}
		}

		#endregion

		/// <summary>
		/// Grows without limit until Init replays and clears it.
		/// </summary>
		private static List<LogMessage> _pendingLogMessages = new List<LogMessage>();

		/// <summary>
		/// Changed only under lockObject, by Init and the FixedLogSink setter.
		/// </summary>
		private static List<ILogSink> sinks = new List<ILogSink>();
		private static readonly object lockObject = new object();
		/// <summary>
		/// Messages are formatted when they are logged, so anything logged before Init gets
		/// location info, and Init then replaces this value from the LogLocation setting.
		/// </summary>
		private static bool includeLocationInfo = true;

		/// <summary>
		/// These delegates bind to the private dispatchers; they are what Trace calls, or queues
		/// before Init.
		/// </summary>
		private static TraceFunction TraceErrProc = TraceErr;
		private static TraceFunction TraceEntryExitProc = TraceEntryExit;
		private static TraceFunction TraceMsgProc = TraceMsg;
		private static TraceFunction TraceDebugMsgProc = TraceDebugMsg;
		/// <summary>
		/// IsException decides which fields matter: Exception for exception entries, and
		/// TracingMethod with OutputMessage for the rest.
		/// </summary>
		private sealed class LogMessage
		{
			internal bool IsException { get; set; }
			internal TraceFunction TracingMethod { get; set; }
			internal string OutputMessage { get; set; }
			internal Exception Exception { get; set; }
		}
	}



}
