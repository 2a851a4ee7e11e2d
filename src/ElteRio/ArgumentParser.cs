using System;
using System.IO;
using System.Management;
using System.ServiceProcess;
using Obrotro.LogSourceModule;

namespace ElteRio
{
    // Mute warning for "class with only static members"
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1052:StaticHolderTypesShouldBeSealed", Justification = "<Pending>")]
    internal static class UserPrefs
    {
        public static string Action = string.Empty;
        public static bool CmdStatus = false;
        public static bool CmdEnable = false;
        public static bool CmdStartSvc = false;
        public static bool CmdRestorePointCheck = false;
        public static bool Log = false;
        public static string LogPath;
        public static bool Quiet = false;
        public static bool Force = false;
        public static bool PrecheckOnly = false;
    }

    /// <summary>
    ///  Parses Command line arguments and generates error messages
    /// </summary>

    public class ArgumentParser
    {

        /// <summary>
        ///   Constructor Method
        /// </summary>
        ///
        /// <param name="Args">Command Line Array from "Main ( )"</param>

        public ArgumentParser(string[] Args)
        {
            args = Args;
        }

        /// <summary>
        ///  Displays the Usage Message if requested or required.
        /// </summary>

        public void ShowUsage()
        {
            Console.WriteLine("usage: ElteRio [-status,-enable,-startsvc] -<backup|restore|delete> [-force,-quiet,-verbose] [-log [path]]");
        }

        /// <summary>
        ///  Parse a command line argument
        /// </summary>
        ///
        /// <param name="arg">String Containing Argument to Parse</param>
        /// <param name="throwEx">True if an exception should be thrown</param>
        /// <returns></returns>

        protected static string GetOption(string arg, bool throwEx = false)
        {
            // Accepts both "-" and "/" and strips repeats, so "--Log" gives "log". Plain words
            // return empty, and no switch case matches empty.
            if (arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal))
            {
                // Ignore case, all lowercase.
                // ReSharper disable once StringLiteralTypo
                arg = arg.TrimStart(new char[] { '-', '/' });
                // ReSharper disable once StringLiteralTypo
                arg = arg.ToLowerInvariant();
            }
            else
            {
                return string.Empty;
            }
            return arg;
        }

        /// <summary>
        ///  True if we have another argument to process
        /// </summary>
        ///
        /// <returns>True if we have another argument to process</returns>

        protected bool MoreArgumentsExist()
        {
            return (index < args.Length);
        }

        /// <summary>
        ///  pulls the next argument off the list and tries to match with a switch.
        /// </summary>
        ///
        /// <returns>parsed string from the command line</returns>

        // ReSharper disable once InconsistentNaming
        protected string GetNextArgumentAsSwitch()
        {
            // Advances the index even when the argument is not a switch, so stray words are
            // skipped.
            return GetOption(args[index++], true);
        }

        /// <summary>
        /// Accepts a parameter / string.
        /// </summary>
        ///
        /// <returns>a string parsed from a parameter</returns>

        protected string GetNextArgumentAsString()
        {
            // check there are more arguments in the command line
            if (!MoreArgumentsExist())
                throw new Exception("CmdLineMissingLogValue");

            // retrieve the argument
            string arg = args[index++];

            // -log will contain at least 3 chars
            if (arg.Length < 3)
                throw new Exception(string.Format("CmdLineBadLogValue:'{0}'", arg));

            // can't be an empty or a switch-only string; a switch is left for the parser to read next
            if (arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal))
            {
                index--;
                throw new Exception(string.Format("CmdLineUnexpectedValue:'{0}'", arg));
            }

            // chop off last char if it's a sequence trailing a backslash '\"'
            if ((1 < arg.Length) && ('"' == arg[arg.Length - 1]))
            {
                arg = arg.Substring(0, arg.Length - 1);
                arg += "\\";
            }

            // concatenate strings until we find a closing '\'' char
            if ('\'' == arg[0])
            {
                char theQuote = arg[0];
                while ((1 == arg.Length) || (arg[arg.Length - 1] != theQuote))
                {
                    if (!MoreArgumentsExist())
                        throw new Exception(string.Format("CmdLineCannotParseValue:{0}", arg));

                    arg = arg + " " + args[index++];
                }

                // suck out the quotes from the string
                arg = arg.Substring(1, arg.Length - 2);
            }

            // An empty result after quote removal is returned as null.
            return string.IsNullOrEmpty(arg) ? null : arg;
        }

        /// <summary>
        ///  Parses the command line. Shows usage and exits if no arguments are given.
        /// </summary>

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "<Pending>")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Pending>")]
        public void ParseArguments()
        {
            try
            {
                // No arguments, or a leading -? or /?, prints usage and ends the process with -1.
                if (args.Length == 0 || args[0].StartsWith("-?", StringComparison.Ordinal) ||
                    args[0].StartsWith("/?", StringComparison.Ordinal))
                {
                    ShowUsage();
                    Environment.Exit(-1);
                }

                // Current pointer to the command line argument list
                index = 0;

                // Keep parsing till the end
                while (index < args.Length)
                {
                    // Unknown switches match no case and are ignored.
                    switch (GetNextArgumentAsSwitch())
                    {
                        case Arguments.OptLog:
                            UserPrefs.Log = true;
                            try
                            {
                                // The setter appends the default log file name to this folder. If
                                // parsing fails, the error is reported and parsing of the other
                                // switches continues.
                                Log.LogFilePath = UserPrefs.LogPath = GetNextArgumentAsString();
                                // Must be set before Log.Init, which reads OutSinks only once.
                                Log.OutSinks |= SinkFlags.File;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("cannot parse -log path parameter:" + e.Message);
                                Log.TraceException(e);
                            }
                            break;

                        // backup
                        case Arguments.CmdBackup:
                            UserPrefs.Action = Arguments.CmdBackup;
                            break;

                        // delete
                        case Arguments.CmdDelete:
                            UserPrefs.Action = Arguments.CmdDelete;
                            break;

                        // restore
                        case Arguments.CmdRestore:
                            UserPrefs.Action = Arguments.CmdRestore;
                            break;

                        // enable
                        case Arguments.CmdEnable:
                            UserPrefs.CmdEnable = true;
                            break;

                        // startsvc
                        case Arguments.CmdStartSvc:
                            UserPrefs.CmdStartSvc = true;
                            break;

                        // status
                        case Arguments.CmdStatus:
                            UserPrefs.CmdStatus = true;
                            break;

                        // restorepointcheck
                        case Arguments.CmdRestorePointCheck:
                            UserPrefs.CmdRestorePointCheck = true;
                            break;

                        // force
                        case Arguments.OptForce:
                            UserPrefs.Force = true;
                            break;

                        // verbose
                        case Arguments.Verbose:
                            Log.VerboseLevel = 5;
                            break;

                        // quiet
                        case Arguments.Quiet:
                            Log.VerboseLevel = 0;
                            break;

                        // Precheck flag
                        case Arguments.PrecheckOnly:
                            UserPrefs.PrecheckOnly = true;
                            break;

                    }

                }
                // Init runs after parsing so that OutSinks and LogFilePath from -log take effect.
                if (!Log.Initialized)
                {
                    // initialize the log file system
                    Log.Init(Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("cannot parse the arguments or start the log:" + e);
            }


        }

        // Member data (trivial)
        int index;
        string[] args;
    };

}
