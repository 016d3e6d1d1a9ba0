using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.UpdateService.Common.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace MelriVik.GoCurrent.Client.Wizard.Arguments
{
    public static class ArgumentProcessor
    {
        public static WizardArguments ProcessArguments(String[] args)
        {
            WizardArguments wizardArguments = new WizardArguments();

            int argumentIndex = 0;
            wizardArguments.ContinuingFromBefore = false;
            Boolean install = false;
            Boolean installIfNecessary = false;
            Boolean openLatestVersion = false;
            Boolean debug = false;
            Boolean uninstall = false;

            String clientSourceDirectory = null;
            Boolean skipAddAsInstalled = false;

            while (argumentIndex < args.Length)
            {
                String argument = args[argumentIndex];
                if (!argument.StartsWith("-") && !argument.StartsWith("updateservice://"))
                {
                    throw new ArgumentException("Unknown argument " + argument);
                }
                if (argument.StartsWith("-"))
                {
                    // Option names match without regard to case: all leading dashes are stripped
                    // and the rest lowercased, so -Silent, --silent and ---SILENT are the same;
                    // links keep their case because the base64 host inside them is case-sensitive.
                    argument = argument.TrimStart('-').ToLower();
                }
                // Options that take a value read it from the following argument; when the option
                // is last, the value is the empty string rather than null.
                String nextArgument = "";
                if (argumentIndex + 1 < args.Length)
                {
                    nextArgument = args[argumentIndex + 1];
                }

                if (argument == "installermetadata")
                {
                    wizardArguments.InstallerMetadataPath = nextArgument;

                    wizardArguments.InstallerMetadata = JsonData<InstallerMetadata>.DeserializeFromFile(wizardArguments.InstallerMetadataPath, false, false);
                    // Skips the consumed path; together with the increment at the loop's end, this
                    // advances the index by two.
                    argumentIndex++;
                }
                else if (argument == "InstallInstruction".ToLower())
                {
                    String json = System.IO.File.ReadAllText(nextArgument);
                    wizardArguments.InstallInstruction = JsonData<InstallInstruction>.DeserializeFromString(json);
                    argumentIndex++;
                }
                else if (argument == "Install".ToLower())
                {
                    install = true;
                    // The value after -Install is the source directory later passed to
                    // WizardInstall.Install.
                    clientSourceDirectory = nextArgument;
                    argumentIndex++;
                }
                else if (argument == "InstallIfNecessary".ToLower())
                {
                    installIfNecessary = true;
                }
                else if (argument == "Uninstall".ToLower()) {
                    uninstall = true;
                }
                else if (argument == "OpenLatestVersion".ToLower())
                {
                    openLatestVersion = true;
                }
                else if (argument == "SkipAddAsInstalled".ToLower())
                {
                    skipAddAsInstalled = true;
                }
                else if (argument == "Directory".ToLower())
                {
                    wizardArguments.ClientDirectory = nextArgument;
                    argumentIndex++;
                }
                else if (argument == "Debug".ToLower())
                {
                    debug = true;
                }
                else if (argument == "Silent".ToLower())
                {
                    wizardArguments.Silent = true;
                }
                else if (argument == "SelectFirst".ToLower())
                {
                    wizardArguments.SelectFirst = true;
                }
                else if (argument == "InstanceName".ToLower())
                {
                    wizardArguments.InstanceName = nextArgument;
                    argumentIndex++;
                }
                else if (argument == "UpdateInstance".ToLower())
                {
                    wizardArguments.UpdateInstance = true;
                }
                else if (argument == "UpdateInstanceMode".ToLower())
                {
                    UpdateInstanceMode im;
                    // Parsing ignores case; a value that does not parse stops all argument
                    // processing with an ArgumentException.
                    if (!Enum.TryParse<UpdateInstanceMode>(nextArgument, ignoreCase: true, result: out im))
                    {
                        throw new ArgumentException("Cannot specify \"" + nextArgument + "\" as an argument for parameter UpdateInstanceMode.");
                    }
                    wizardArguments.UpdateInstanceMode = im;
                    argumentIndex++;
                }
                else if (argument == "ContinueFromBefore".ToLower())
                {
                    wizardArguments.ContinuingFromBefore = true;
                }
                else if (argument.StartsWith("updateservice://"))
                {
                    // The link is passed unmodified and may replace InstallerMetadata set by an
                    // earlier -InstallerMetadata option, since later arguments overwrite earlier
                    // ones.
                    StartUpWizardURLProtocol(argument, wizardArguments);
                }
                else
                {
                    throw new ArgumentException("Unknown argument " + argument + ".");
                }
                argumentIndex++;
            }

            // These two versions, one for the running wizard and one looked up in the client
            // directory (or the default directory when -Directory is absent), drive the install
            // and relaunch decisions below.
            var currentVersion = WizardInstall.GetCurrentVersion();
            var installerLatestVersion = WizardInstall.GetLatestVersion(wizardArguments.ClientDirectory ?? ClientConstants.DefaultClientDirectory, null);


            if (installIfNecessary)
            {
                // With -InstallIfNecessary, -Install is overridden: installation happens only when
                // the directory's version is lower than the running one, e.g. 1.2 found while 1.3
                // runs installs, but 1.3 with 1.3 does not.
                install = installerLatestVersion < currentVersion;
            }

            if (install)
            {
                WizardInstall.Install(wizardArguments.ClientDirectory ?? ClientConstants.DefaultClientDirectory, clientSourceDirectory, currentVersion, false, skipAddAsInstalled, debug);
                // A conditional install falls through to normal processing; an explicit -Install
                // ends the process here.
                if (!installIfNecessary) { 
                    Environment.Exit(0);
                }
            }

            // Uninstall runs after any conditional install and always ends the process.
            if (uninstall) {
                WizardInstall.Uninstall(wizardArguments.ClientDirectory ?? ClientConstants.DefaultClientDirectory);
                Environment.Exit(0);
            }

            // Relaunches when this process runs from the wizard executable by that file name, or
            // when -OpenLatestVersion is given and the directory holds a newer version; this
            // process then waits for the child and exits.
            if (Assembly.GetEntryAssembly().Location.EndsWith("MelriVik.GoCurrent.Client.Wizard.exe", StringComparison.InvariantCultureIgnoreCase) || (openLatestVersion && installerLatestVersion > currentVersion))
            {
                //Open latest client
                String targetPath = System.IO.Path.Combine(System.IO.Path.Combine(wizardArguments.ClientDirectory ?? ClientConstants.DefaultClientDirectory, "Wizard", installerLatestVersion.ToString(true, false)), "MelriVik.UpdateService.Client.exe");
                // The child gets the same arguments, each quoted by QuoteArgument, except an exact
                // --InstallIfNecessary, so the child does not repeat the conditional install.
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = targetPath,
                    Arguments = String.Join(" ", args.Where(a=>!a.Equals("--InstallIfNecessary", StringComparison.InvariantCultureIgnoreCase)).Select(QuoteArgument)),
                    WorkingDirectory = System.IO.Directory.GetCurrentDirectory()
                };
                var process = System.Diagnostics.Process.Start(psi);
                process.WaitForExit();

                Environment.Exit(0);
            }

            // Reached only when no branch above exited; the module path lies under the client
            // directory's Wizard\Latest folder.
            WizardInstall.FixOldPsModule(System.IO.Path.Combine((wizardArguments.ClientDirectory ?? ClientConstants.DefaultClientDirectory), "Wizard", "Latest", @"Modules\GoCurrent\GoCurrent.psd1"));

            return wizardArguments;
        }

        /// <summary>
        /// Parses a link whose fields are separated by ';': field 0 holds the base64 host after
        /// '://', field 1 selects the case, field 2 an id, and an optional field 3 a base64 version
        /// query for Packages. Too few fields throw IndexOutOfRangeException, and a bad id or
        /// base64 text throws FormatException.
        /// </summary>
        private static void StartUpWizardURLProtocol(String arg, WizardArguments wizardArguments)
        {
            // eg. updateservice://<base64_encoded_hostname>;[Installer|Packages]/<id or queryString>/<base64_encoded_queryString_when_querystring_is_provided>

            String[] parts = arg.Split(';');
            // Splitting on "://" with empty entries removed leaves the scheme at index 0 and the
            // encoded host at index 1.
            String hostnameBase64 = parts[0].Split(new String[] { "://"}, StringSplitOptions.RemoveEmptyEntries)[1];
            // Quotes in the decoded host are dropped before it serves as both the REST base
            // address and the server URL.
            String hostname = DecodeBase64String(hostnameBase64).Replace("\"","");

            HttpClient httpClient = new HttpClient();
            RestClient rc = new RestClient(hostname, httpClient);
            string link = parts[1];
            try
            {
                // Installer and Packages build metadata locally from the link; any other value is
                // treated as a command id and fetched from the server.
                switch (link)
                {
                    case "Installer":
                        // Every '/' is removed before the id is parsed as a Guid.
                        String installerId = parts[2].Replace("/", "");
                        wizardArguments.InstallerMetadata = new InstallerMetadata
                        {
                            Guid = Guid.Parse(installerId),
                            Servers = new List<InstallerMetadataServer>() 
                            {
                                new InstallerMetadataServer
                                {
                                    Url = hostname
                                }
                            }
                        };
                        break;
                    case "Packages":
                        // Version query used when the link has no fourth field.
                        String packageQuery = "^!";
                        if (parts.Length > 3)
                        {
                            packageQuery = DecodeBase64String(parts[3].Replace("/", "")).Replace("\"", "");
                        }

                        // Unlike the installer id, only leading and trailing slashes are removed,
                        // so inner ones stay in the package id.
                        String packageId = parts[2].Trim('/');
                        wizardArguments.InstallerMetadata = new InstallerMetadata
                        {
                            Name = "Install package from web",
                            Description = "Install selected package",
                            PackageGroups = new List<InstallerPackageGroup>()
                            {
                                new InstallerPackageGroup()
                                {
                                    Packages = new List<InstallerPackageQuery>()
                                    {
                                        new InstallerPackageQuery
                                        {
                                            PackageId = packageId,
                                            VersionQuery = packageQuery
                                        }
                                    }
                                }
                            },
                            Servers = new List<InstallerMetadataServer>  {
                                new InstallerMetadataServer
                                {
                                    Url = hostname
                                }
                            }
                        };
                        // SelectFirst is set because the generated metadata has a single group
                        // holding the one package.
                        wizardArguments.SelectFirst = true;
                        break;
                    default:
                        var commandId = parts[2].Replace("/", "");
                        var task = rc.GetClientCommandAsync(Guid.Parse(commandId));
                        // Blocks on the async call; failures surface as an AggregateException,
                        // which is handled below.
                        var clientCommand = task.Result;
                        // Commands of other types leave InstallerMetadata unchanged.
                        if (clientCommand.Type == MelriVik.UpdateService.Common.Rest.ClientCommandType.ProcessInstaller)
                        {
                            wizardArguments.InstallerMetadata = JsonData<InstallerMetadata>.DeserializeFromString(clientCommand.Data);

                            // SelectFirst is set only when the fetched installer has exactly one
                            // package group.
                            if (wizardArguments.InstallerMetadata.PackageGroups.Count == 1)
                            { 
                                wizardArguments.SelectFirst = true;
                            }
                        }
                        break;
                }
            }
            catch (AggregateException ex)
            {
                ApiException apiException = ex.InnerException as ApiException;
                // A 204 or 404 from the server becomes an ArgumentException that names the host;
                // any other failure is rethrown unchanged.
                if (apiException != null && (apiException.StatusCode == 204 || apiException.StatusCode == 404))
                {
                    throw new ArgumentException("The requested installer URL was not found on the destination server(" + hostname + "). Please try again");
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Quotes an argument so the started process reads it back as one argument: backslashes
        /// before a quote or the closing quote are doubled and quotes escaped.
        /// </summary>
        private static string QuoteArgument(String argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }
            // Backslashes need doubling only where they come before a quote, including the closing
            // quote added here; e.g. C:\my dir\ becomes "C:\my dir\\", a\"b becomes "a\\\"b", and
            // an empty string becomes "" so it still counts as an argument.
            return "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        private static string DecodeBase64String(string base64String)
        {
            // Text that is not valid base64 throws FormatException; the decoded bytes are read as
            // UTF-8.
            var base64EncodedBytes = Convert.FromBase64String(base64String);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
