using System;
using System.Diagnostics;
using System.IO;

namespace Obrotro.LogSourceModule
{
    /// <summary>
    /// Each trace level receives the module that produced the message so a sink can route or tag
    /// it.
    /// </summary>
    public interface ILogSink
    {
        void DebugMsg(string message, LogSourceModule source);
        void TraceEntryExit(string message, LogSourceModule source);
        void TraceMsg(string message, LogSourceModule source);
        void TraceErr(string message, LogSourceModule source);
        void TraceException(Exception ex, LogSourceModule source);
    }

    /// <summary>
    /// Enum is to indicate which location should trace message go. 
    /// These values can be bit-flagged to make trace go multiple places
    /// </summary>
    [Flags]
    public enum SinkFlags
    {
        None = 0,
        File = 1,
        Console = 2,
        Debug = 4,
        Default = File | Console,
        All = File | Console | Debug
    }
}
