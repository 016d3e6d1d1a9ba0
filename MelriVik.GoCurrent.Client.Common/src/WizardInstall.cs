/*
 * Installs the client wizard side by side under <clients>\Wizard\<version> and keeps a Latest
 * folder whose PowerShell module manifests point back into the newest version folder. Install
 * picks the highest version found on disk or supplied. It copies files only for a new version
 * folder or a forced reinstall of the same version, and registers the package, Start menu shortcut
 * and URL protocol. It then rewrites both manifests and prunes older version folders via CleanUp.
 * Version folders are found by parsing directory names, so non-version folders such as Latest are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.Libraries.Logger;
using Microsoft.Win32;

namespace MelriVik.GoCurrent.Client.Common
{
    public static class WizardInstall
    {
        public const string WizardDirName = @"Wizard";
        /// <summary>
        /// Subfolder name that Install looks for inside a source folder that does not itself hold
        /// the wizard executable.
        /// </summary>
        public const string WizardTempDirName = @"Client.Wizard";

        /// <summary>
        /// Written into the source root, holding the path of the version folder used.
        /// </summary>
        public const string OutputFileName = "Output.txt"; 

        public const string PsAssemblyFileName = @"MelriVik.UpdateService.Client.Cmdlets.dll";
        public const string PsModuleManifestPath = @"Modules\UpdateService\UpdateService.psd1";
        public const string OldPsModuleManifestPath = @"Modules\GoCurrent\GoCurrent.psd1";
        public const string WizardExeFileName = @"MelriVik.UpdateService.Client.exe";
        public const string GoCurrentPsm1 = "GoCurrent.psm1";

        public const string LatestDirName = @"Latest";

        public static void Install(string clientsDir, string clientSourceDir, SemanticVersion currentVersion, bool skipAddPsPath = false, bool skipAddAsInstalled = false, bool force = false)
        {
            // Read at entry, before any step below runs; CleanUp keeps any version folder named in
            // this original machine PSModulePath.
            string origPsPath = Environment.GetEnvironmentVariable("PSModulePath", EnvironmentVariableTarget.Machine);

            string clientsRootPath = null;
            // A source that holds the wizard only one level down in Client.Wizard is treated as a
            // root: files come from the subfolder, and Output.txt is later written to the root.
            if (clientSourceDir != null && !File.Exists(Path.Combine(clientSourceDir, WizardExeFileName))
                && File.Exists(Path.Combine(clientSourceDir, WizardTempDirName, WizardExeFileName)))
            {
                clientsRootPath = clientSourceDir;
                clientSourceDir = Path.Combine(clientSourceDir, WizardTempDirName);
            }
            if (clientSourceDir == null)
            {
                clientSourceDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            // The highest version on disk wins over the running one. With 1.2.0 running and
            // Wizard\1.3.0 present, the folder exists, nothing is copied, and the manifests below
            // still point at 1.3.0.
            string latestVersion = WizardInstall.GetLatestVersion(clientsDir, currentVersion).ToString(true, false);
            string wizardVersionedDir = Path.Combine(clientsDir, WizardDirName, latestVersion);
            bool newInstall = !Directory.Exists(wizardVersionedDir);

            string wizardLatestDir = Path.Combine(clientsDir, WizardDirName, LatestDirName);

            // Files, registry entry and shortcuts are only written for a version folder that is
            // new, unless force is set; force never lets an older client write over a newer one.
            if (newInstall || (force && latestVersion == currentVersion.ToString(true, false)))
            {
                if (Directory.Exists(clientSourceDir))
                {
                    WizardInstall.Copy(clientSourceDir, wizardVersionedDir);
                }
                if (!skipAddAsInstalled)
                {
                    WizardInstall.AddWizardAsInstalled(clientsDir, currentVersion, force);
                }
                RemoveStartShortcut("Go Current.url");
                WizardInstall.AddStartShortcut(Path.Combine(wizardVersionedDir, @"MelriVik.UpdateService.Client.Startup.exe"), @"LS Retail\Update Service.url");
                RegisterCustomProtocol(wizardVersionedDir);
            }

            // From Latest\Modules\UpdateService, three levels up is the Wizard folder, so the
            // RootModule resolves to Wizard\<latest>\<assembly>.
            UpdateModuleManifest(Path.Combine(wizardVersionedDir, PsModuleManifestPath), Path.Combine(wizardLatestDir, PsModuleManifestPath), @"..\..\..\" + latestVersion + @"\" + PsAssemblyFileName);

            UpdateModuleManifest(Path.Combine(wizardVersionedDir, OldPsModuleManifestPath), Path.Combine(wizardLatestDir, OldPsModuleManifestPath), @"..\..\..\" + latestVersion + @"\" + GoCurrentPsm1);

            if (!skipAddPsPath)
            {
                PsUtils.InstallWizardPsModule(wizardLatestDir, Path.Combine(clientsDir, WizardDirName));
            }

            // Only folders below the three newest versions are pruned, so the latest folder that
            // the manifests reference is kept.
            CleanUp(Path.Combine(clientsDir, WizardDirName), origPsPath);

            if (clientsRootPath != null)
            {
                File.WriteAllText(Path.Combine(clientsRootPath, OutputFileName), wizardVersionedDir);
            }
        }

        public static void Uninstall(string clientDirectory)
        {
            RemoveStartShortcut(@"LS Retail\Update Service.url");
            // Removes PowerShell module path entries that contain the Wizard folder and leaves the
            // version folders on disk.
            PsUtils.RemovePsModuleByPart(Path.Combine(clientDirectory, WizardDirName));
        }

        /// <summary>
        /// Keeps the three newest parsed versions and tries to delete each older folder. A folder
        /// is skipped when the original PSModulePath names it or when its cmdlet assembly or wizard
        /// executable is locked. With 1.0, 1.1, 1.2 and 1.3 present, only 1.0 is considered.
        /// </summary>
        public static void CleanUp(string wizardVersionsDir, string originalPsPath)
        {
            List<SemanticVersion> versions = new List<SemanticVersion>();
            foreach (string versionString in EnumerateDirectoryNames(wizardVersionsDir))
            {
                try
                {
                    versions.Add(SemanticVersion.Parse(versionString));
                }
                catch (SemanticVersionParseException)
                {
                    // ignore non-version strings
                }
            }
            versions.Sort();
            versions.Reverse();

            foreach (SemanticVersion version in versions.Skip(3))
            {
                string versionedDir = Path.Combine(wizardVersionsDir, version.ToString(true, false));
                string psPath = Path.Combine(versionedDir, PsAssemblyFileName);
                string dotnetPath = Path.Combine(versionedDir, WizardExeFileName);
                // Case-insensitive substring test against the whole original path list.
                if (!originalPsPath.ToLower().Contains(versionedDir.ToLower()))
                {
                    if (!File.Exists(psPath) || !IsFileLocked(new FileInfo(psPath)))
                    {
                        if (!File.Exists(dotnetPath) || !IsFileLocked(new FileInfo(dotnetPath)))
                        {
                            // The two known files are deleted first, so a failure stops before the
                            // folder itself is touched; a missing file counts as deleted.
                            if (TryDelete(psPath) && TryDelete(dotnetPath))
                            {
                                try
                                {
                                    Directory.Delete(versionedDir, true);
                                }
                                catch (Exception ex)
                                {
                                    // Delete failures are logged, and the loop moves on to the
                                    // next version.
                                    Log.Instance.Error(ex, "Error during delete of " + versionedDir);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opening with FileShare.None fails with IOException while another handle is open, which
        /// is read as locked; a successful probe is closed at once.
        /// </summary>
        private static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                stream?.Close();
            }

            return false;
        }

        private static bool TryDelete(string path)
        {
            if (!File.Exists(path))
            {
                return true;
            }

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Recreates the source tree under the destination and overwrites existing files. Each
        /// target path is formed by replacing sourcePath with destinationPath in the enumerated
        /// path.
        /// </summary>
        private static void Copy(string sourcePath, string destinationPath)
        {
            Directory.CreateDirectory(destinationPath);

            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destinationPath));
            }

            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(newPath, newPath.Replace(sourcePath, destinationPath), true);
            }
        }

        /// <summary>
        /// Returns the larger of thisVersion and every directory name under Wizard that parses as a
        /// version; unparsable names and a missing Wizard folder leave thisVersion.
        /// </summary>
        public static SemanticVersion GetLatestVersion(string clientDirectory, SemanticVersion thisVersion)
        {
            var wizardDir = Path.Combine(clientDirectory, WizardDirName);

            if (!Directory.Exists(wizardDir))
            {
                return thisVersion;
            }

            SemanticVersion latestVersion = thisVersion;
            SemanticVersion wizardVersion;
            foreach (string versionStr in EnumerateDirectoryNames(wizardDir))
            {
                if (SemanticVersion.TryParse(versionStr, out wizardVersion) && wizardVersion > latestVersion)
                {
                    latestVersion = wizardVersion;
                }
            }

            return latestVersion;
        }

        /// <summary>
        /// Yields folder names only, lazily, so the directory is read as the caller iterates.
        /// </summary>
        public static IEnumerable<string> EnumerateDirectoryNames(string path)
        {
            foreach (string dirStr in Directory.EnumerateDirectories(path))
            {
                yield return Path.GetFileName(dirStr);
            }
        }

        /// <summary>
        /// Records the wizard as the installed go-current-client package. An existing entry is
        /// updated, with its hash cleared, only when forced or when the running version is newer;
        /// otherwise the method returns without saving. A missing entry is created as selected,
        /// with version query "^" and automatic updates.
        /// </summary>
        private static void AddWizardAsInstalled(string clientDirectory, SemanticVersion currentVersion, bool force)
        {
            PackageRegistry packageRegistry = new PackageRegistry(clientDirectory);

            PackageContext packageContext = packageRegistry.GetInstalled("go-current-client", null);

            if (packageContext != null)
            {
                if (force || currentVersion > packageContext.Package.GetVersion())
                {
                    packageContext.Package.Version = currentVersion.ToString();
                    packageContext.Package.Hash = null;
                }
                else
                {
                    return;
                }
            }
            else
            {
                packageContext = new PackageContext
                {
                    Package = new PackageInfo
                    {
                        Id = "go-current-client",
                        Name = "Update Service Client",
                        Version = currentVersion.ToString(),
                        VersionQuery = "^",
                        Selected = true
                    },
                    UpdateStrategy = UpdateStrategy.Automatic
                };
            }

            packageRegistry.UpdateInstalled(packageContext);
        }

        public static void AddStartShortcut(string filePath, string destPath)
        {
            // The shortcut goes under the all-users Start menu Programs folder, and any subfolder
            // in destPath is created first.
            string fullDestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), destPath);

            string dir = Path.GetDirectoryName(fullDestPath);
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (StreamWriter writer = new StreamWriter(fullDestPath))
            {
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=file:///" + filePath);
                writer.WriteLine("IconIndex=0");
                string icon = filePath.Replace('\\', '/');
                writer.WriteLine("IconFile=" + icon);
                writer.Flush();
            }
        }

        public static void RemoveStartShortcut(string destPath)
        {
            string fullDestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), destPath);
            if (File.Exists(fullDestPath))
            {
                File.Delete(fullDestPath);
            }
        }

        /// <summary>
        /// Rewrites, in place, RootModule lines that name the old management assembly so that they
        /// name GoCurrent.psm1. A missing file is left alone, and the file is rewritten only when a
        /// line changed.
        /// </summary>
        public static void FixOldPsModule(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            var resultPath = filePath + "-";

            // Greedy capture: the Path group runs from the first quote after '=' to the last quote
            // on the line.
            const string pattern = @"\s*RootModule\s*=\s*['""](?<Path>.*)['""]";
            Regex regex = new Regex(pattern);

            var content = new List<string>();

            bool changed = false;
            using (StreamReader reader = File.OpenText(filePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (regex.Match(line).Success)
                    {
                        var newLine = line.Replace(@"MelriVik.GoCurrent.Client.Management.dll", GoCurrentPsm1);
                        changed = changed || newLine != line;
                        content.Add(newLine);
                    }
                    else
                    {
                        content.Add(line);
                    }
                }
            }

            if (changed)
            {
                using (StreamWriter writer = new StreamWriter(resultPath))
                {
                    foreach (string line in content)
                    {
                        writer.WriteLine(line);
                    }
                }

                // just for insurance
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                File.Move(resultPath, filePath);
            }
        }

        /// <summary>
        /// Copies sourcePath to destinationPath and replaces the RootModule value with newValue.
        /// For RootModule = 'a.dll' and newValue ..\..\..\1.3.0\a.dll, the line becomes RootModule
        /// = '..\..\..\1.3.0\a.dll'. The source must exist, since it is opened directly.
        /// </summary>
        public static void UpdateModuleManifest(string sourcePath, string destinationPath, string newValue)
        {
            var resultPath = destinationPath + "-";

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? throw new InvalidOperationException());
            
            // regular expresion to get RootModule value
            const string pattern = @"\s*RootModule\s*=\s*['""](?<Path>.*)['""]";
            Regex regex = new Regex(pattern);

            var content = new List<string>();

            bool changed = false;
            using (StreamReader reader = File.OpenText(sourcePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var match = regex.Match(line);
                    // Replace swaps every occurrence of the captured text on that line, not only
                    // the one inside the quotes.
                    var newLine = match.Success ? line.Replace(match.Groups["Path"].Value, newValue) : line;
                    changed = changed || newLine != line;
                    content.Add(newLine);
                }
            }

            // When no line changes, destinationPath is not written at all, so a copy is made only
            // when the value differs.
            if ( changed )
            {
                // Content goes first to a sibling file ending in "-" and is moved over the
                // destination only after it is fully written.
                using (StreamWriter writer = new StreamWriter(resultPath))
                {
                    foreach (string line in content)
                    {
                        writer.WriteLine(line);
                    }
                }

                // just for insurance
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                File.Move(resultPath, destinationPath);
            }
        }

        public static SemanticVersion GetCurrentVersion()
        {
            // Only the first space-separated token of ProductVersion is parsed, so "1.2.3 extra"
            // yields 1.2.3.
            return SemanticVersion.Parse(System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion.Split(' ')[0]);
        }

        public static bool IsPreRelease()
        {
            // A non-empty pre-release label marks a pre-release build.
            return !string.IsNullOrEmpty(WizardInstall.GetCurrentVersion().PreRelease);
        }

        /// <summary>
        /// Registers the UpdateService: URL scheme under HKEY_CLASSES_ROOT, so opening such a link
        /// starts the wizard executable in the given folder with the URL as its one argument. Any
        /// failure is printed to the console and swallowed.
        /// </summary>
        public static void RegisterCustomProtocol(string latestDir)
        {
            string startupPath = Path.Combine(latestDir, WizardInstall.WizardExeFileName);
            try
            {
                // Open or create the registry key for the custom protocol
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("UpdateService"))
                {
                    if (key == null)
                    {
                        return;
                    }

                    // Set the URL Protocol value to indicate this is a custom protocol
                    key.SetValue("", "URL:Update Service Protocol");
                    // An empty "URL Protocol" value is what marks the key as a URL scheme handler.
                    key.SetValue("URL Protocol", "");

                    // Create the additional keys to specify the command to launch the app
                    using (RegistryKey shellKey = key.CreateSubKey("shell"))
                    {
                        using (RegistryKey openKey = shellKey?.CreateSubKey("open"))
                        {
                            using (RegistryKey commandKey = openKey?.CreateSubKey("command"))
                            {
                                // Set the command to launch the app with the URL argument
                                commandKey?.SetValue(string.Empty, "\"" + startupPath + "\" \"%1\"");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any exceptions
                Console.WriteLine("Error: " + ex.Message);
            }
        }
    }
}
