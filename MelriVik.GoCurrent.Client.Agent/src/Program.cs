/*
 * Entry point that chooses the agent mode from command-line switches. The isolated mode runs when
 * both name and token are given, and the fallback file mode runs when only a directory is given. A
 * directory also turns on file debug output in that directory before either mode starts. Each
 * mode's exceptions are logged and rethrown, so the process fails with the unhandled exception.
 */
using System;
using MelriVik.GoCurrent.Common;

namespace MelriVik.GoCurrent.Client.Agent
{
    class Program
    {
        private static string _name;
        private static string _token;
        private static int _parentPid;
        private static string _directory;
        
        /// <summary>
        /// Exit codes: 22 when neither the isolated nor the fallback arguments are present, 100
        /// when connecting or authentication throws.
        /// </summary>
        static void Main(string[] args)
        {
            GetServiceArguments(args);

            if (string.IsNullOrEmpty(_directory) == false)
            {
                SODebug.Init(0, 7, 7, false, _directory);
                SODebug.SetFileValues(2049000, 10);
            }

            // Isolated mode wins, so a directory passed together with name and token only sets the
            // debug output location.
            if (!string.IsNullOrEmpty(_name) &&
                !string.IsNullOrEmpty(_token))
            {
                RunIsolatedProcess();
                return;
            }

            // This check uses IsNullOrWhiteSpace while the debug setup above uses IsNullOrEmpty. A
            // directory made only of spaces therefore enables debug output but still ends with
            // exit code 22.
            if (!string.IsNullOrWhiteSpace(_directory))
            {
                RunFallbackProcess();
                return;
            }

            Environment.Exit(22);
        }

        private static void RunIsolatedProcess()
        {
            var isolatedAgentProcess= new IsolatedAgentProcess(_name, _token, _parentPid);
            try
            {
                isolatedAgentProcess.Start();
            }
            catch (Exception ex)
            {
                MelriVik.Libraries.Logger.Log.Instance.Error(ex);
                throw;
            }
        }

        private static void RunFallbackProcess()
        {
            var fallbackAgentProcess = new FallbackAgentProcess(_directory);
            try
            {
                fallbackAgentProcess.Start();
            }
            catch (Exception ex)
            {
                MelriVik.Libraries.Logger.Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Fills the static fields from switches of the form -x or --x, which are case-insensitive.
        /// For example, --Name A --Token B --Parent 42 sets _name to A, _token to B and _parentPid
        /// to 42. A switch that does not start with a dash throws. An unrecognised switch is
        /// skipped, and its following value is then checked as a switch of its own.
        /// </summary>
        private static string GetServiceArguments(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (!arg.StartsWith("-"))
                {
                    throw new ArgumentException("Unknown argument " + arg);
                }

                arg = arg.TrimStart('-').ToLower();
                string param = null;

                // The switch's value is the next argument. The known switches skip it with i++, so
                // it is not parsed again as a switch.
                if (i + 1 < args.Length)
                    param = args[i + 1];

                if (arg == "name".ToLower()) //Anyway lowering the letters to be case insensitive
                {
                    if (string.IsNullOrEmpty(param))
                    {
                        throw new ArgumentException("Name must follow --Name");
                    }

                    _name = param;
                    i++;
                }
                else if (arg == "token")
                {
                    if (string.IsNullOrEmpty(param))
                    {
                        throw new ArgumentException("Token must follow --Token");
                    }

                    _token = param;
                    i++;
                }
                else if (arg == "parent")
                {
                    if (string.IsNullOrEmpty(param))
                    {
                        throw new ArgumentException("Argument must follow --Parent");
                    }

                    // Convert.ToInt32 throws on non-numeric text. If --Parent is absent,
                    // _parentPid stays 0.
                    _parentPid = Convert.ToInt32(param);
                    i++;
                }
                else if (arg == "directory")
                {
                    if (string.IsNullOrEmpty(param))
                    {
                        throw new ArgumentException("Argument must follow --Directory");
                    }

                    _directory = param;
                    i++;
                }
            }

            return null;
        }
    }
}
