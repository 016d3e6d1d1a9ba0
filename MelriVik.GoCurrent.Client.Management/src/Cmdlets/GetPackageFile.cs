/*
 * Cmdlets that query packages: they list or download the files of package versions, list the
 * packages behind an installer, list locally installed packages, collect the arguments a package
 * set still needs, and list the versions available on servers. All of them use members inherited
 * from BaseCmdlet, such as ServersCache, ProcessServersWithAuthentication and connection buckets
 * that scope server connections. GetPackageVersionFile and GetArguments gather one request per
 * pipeline record and do the server or engine work once in EndProcessing. The other cmdlets
 * resolve and write results inside each ProcessRecord call. Installed and available packages are
 * returned as PSObjects built from note properties, so they can be piped onward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using MelriVik.GoCurrent.Client.Management.Models;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Management.Cmdlets;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using Newtonsoft.Json;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    /// <summary>
    /// Without -Download the cmdlet stays in the List set and writes file entries. With -Download
    /// and -OutputDir it downloads into per-package folders, and with -Download, -OutputPath and
    /// -FilePath it downloads a single file to an exact path.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "PackageVersionFile", DefaultParameterSetName = ParamSetDefault)]
    public class GetPackageVersionFile : BaseCmdlet
    {
        private const string ParamSetDefault = "List";
        private const string ParamSetDownload = "Download";
        private const string ParamSetDownloadSingleFile = "DownloadSingleFile";

        /// <summary>
        /// One argument object per pipeline record is added in ProcessRecord; servers are assigned
        /// only in EndProcessing, so every request is served through one shared connection bucket.
        /// </summary>
        private readonly List<UpdateService.Common.Cmdlets.Helpers.GetFilesArguments> _requests = new List<UpdateService.Common.Cmdlets.Helpers.GetFilesArguments>();
        /// <summary>
        /// Set once in BeginProcessing from -Server; EndProcessing restricts the package lookup to
        /// the Guids of these servers.
        /// </summary>
        private List<Server> _servers;

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [Alias("Package", "Id")]
        public string PackageId { get; set; }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        public SemanticVersion Version { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Download")]
        [Parameter(Mandatory = true, ParameterSetName = "DownloadSingleFile")]
        public SwitchParameter Download { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Download")]
        public string OutputDir { get; set; }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "DownloadSingleFile")]
        public string OutputPath { get; set; }

        /// <summary>
        /// Mandatory only for a single-file download; in the Download set it may be omitted and is
        /// passed on as given in each request.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "DownloadSingleFile")]
        [Parameter(ValueFromPipelineByPropertyName = true, ParameterSetName = "Download")]
        public string FilePath { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, ParameterSetName = "DownloadSingleFile")]
        [Parameter(ValueFromPipelineByPropertyName = true, ParameterSetName = "Download")]
        public SwitchParameter Force { get; set; }

        [Parameter]
        [Alias("Servers")]
        public Server[] Server { get; set; }

        protected override void BeginProcessing()
        {
            base.BeginProcessing();
            // -Server is not bound from the pipeline, so authentication is resolved once, before
            // any record is processed.
            _servers = ProcessServersWithAuthentication(Server);

            // Only the Download set binds OutputDir, so in the other sets nothing is created;
            // CreateDirectory leaves an existing directory untouched.
            if (!string.IsNullOrWhiteSpace(OutputDir))
            {
                System.IO.Directory.CreateDirectory(OutputDir);
            }
        }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // Each request gets its own subfolder: OutputDir "C:\out" and PackageId "My.Pkg" give
            // "C:\out\my.pkg". In the List and single-file sets this stays null, and OutputPath is
            // used instead.
            _requests.Add(new UpdateService.Common.Cmdlets.Helpers.GetFilesArguments
            {
                PackageId = PackageId,
                Version = Version,
                FilePath = FilePath,
                OutputDir = !string.IsNullOrEmpty(OutputDir)
                    ? System.IO.Path.Combine(OutputDir, PackageId.ToLower())
                    : null,
                OutputPath = OutputPath
            });
        }

        protected override void EndProcessing()
        {
            foreach (var request in _requests)
            {
                // Every request is resolved before the bucket is opened, so the first package that
                // no selected server holds throws and nothing is downloaded or written for any
                // request.
                var serverGuid = ServersCache.GetServerForPackage(request.PackageId, request.Version, _servers.Select(s => s.Guid));
                if (!serverGuid.HasValue)
                {
                    throw new GoCurrentException($"Could not find server containing package \"{request.PackageId}\" v{request.Version}.");
                }

                request.Server = ServersCache.GetServerOrDefault(serverGuid);
            }

            // The bucket is shared by the downloader and the helpers and is disposed only after
            // all requests have finished.
            using (var bucket = ServersCache.NewConnectionBucket())
            {
                if (Download.IsPresent)
                {
                    // Downloads go through the client's file storage directory and run with no
                    // cancellation token, so they cannot be cancelled this way.
                    var downloader = Client.Common.Downloader.ClientDownloaderHelpers.GetDownloader(ClientSettings.Data.FileStorageDirectory, System.Threading.CancellationToken.None, bucket);

                    // Force.IsPresent is forwarded to the helper, and progress is reported through
                    // the cmdlet's own WriteProgress.
                    GetFileHelpers.DownloadFiles(ServersCache.ClientsProviderService, bucket, _requests, Force.IsPresent, WriteProgress, downloader);
                }
                else
                {
                    // In List mode the helper hands each file entry back through WriteObject
                    // instead of saving anything.
                    GetFileHelpers.WriteFiles(ServersCache.ClientsProviderService, bucket, _requests, WriteObject);
                }
            }
        }
    }

    /// <summary>
    /// Writes one InstallerPackage object for each package entry that an online server reports for
    /// the given installer.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "InstallerPackage")]
    public class GetInstallerPackage : BaseCmdlet
    {
        [Parameter(Mandatory = true)]
        [Alias("Guid", "Installer")]
        public Guid InstallerId { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            // Any failure becomes a PowerShell error record tagged with the cmdlet name, and
            // processing is then stopped.
            try
            {
                Process();
            }
            catch (Exception e)
            {
                UpdateService.Common.Cmdlets.Helpers.ExceptionHelpers.WriteAsErrorRecord(e, this, nameof(GetInstallerPackage));
                StopProcessing();
            }
        }

        private void Process()
        {
            // Candidate servers come from the local installer and server data and are ordered by
            // their configured priority before any server is contacted.
            var serverInstances = Client.Common.Installer.InstallerHelpers.GetServerInstancesForInstaller(InstallerId, InstallersData.Data, ServersData.Data);
            var prioritizedServers = ServersCache.GetPrioritizedServers(ServersCache.OrderServersByPriority(serverInstances.Select(s => s.Guid).ToList()));
            var usedServerGuid = default(Guid);
            using (var connectionBucket = ServersCache.NewConnectionBucket())
            {
                // The delegate is run through the online servers with the shared bucket;
                // usedServerGuid receives the server reported by Execute.
                var installers = ServersCache.OnlineServers.Execute(
                    (serverGuid, bucket) =>
                    {
                        var client = ServersCache.GetClient<Client.Common.Servers.ServerClientService.Contracts.IInstallersContract>(serverGuid, bucket);

                        // If no client can be obtained for a server, the null-conditional call
                        // yields null for that server instead of throwing.
                        return client?.GetInstallerPackages(InstallerId);
                    },
                    connectionBucket,
                    prioritizedServers,
                    out usedServerGuid);

                // A null result is treated as an unknown installer and ends up as an error record
                // through the catch in ProcessRecord.
                if (installers == null)
                {
                    throw new GoCurrentException("Installer does not exists.");
                }

                foreach (var packageInstaller in installers)
                {
                    // UpdateStrategy is turned into its string name, and the requested InstallerId
                    // is copied into each object so the output identifies its installer.
                    var installerPackage = new GoCurrent.Common.Management.Models.InstallerPackage
                    {
                        PackageId = packageInstaller.PackageId,
                        VersionQuery = packageInstaller.VersionQuery,
                        Description = packageInstaller.Description,
                        InstanceNameSuggestion = packageInstaller.InstanceNameSuggestion,
                        UpdateStrategy = packageInstaller.UpdateStrategy.ToString(),
                        Index = packageInstaller.Index,
                        Installer = InstallerId
                    };
                    WriteObject(installerPackage);
                }
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "InstalledPackage", DefaultParameterSetName = "any")]
    public class GetInstalledPackage : BaseCmdlet
    {
        private const string ParamSetByInstanceName = "By Instance Name";
        private const string ParamSetOnlyInstance = "Only Instance";
        private const string ParamSetNotInstance = "Not Instance";
        private const string ParamSetHashtable = "Hashtable";

        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Position = 1)]
        [Alias("Id")]
        public string PackageId { get; set; }

        [Parameter(ParameterSetName = ParamSetByInstanceName, ValueFromPipelineByPropertyName = true, Position = 2)]
        [Parameter(ParameterSetName = ParamSetHashtable, ValueFromPipelineByPropertyName = true, Position = 2)]
        public string InstanceName { get; set; }

        [Parameter(ParameterSetName = ParamSetOnlyInstance)]
        public SwitchParameter OnlyInstance { get; set; }

        [Parameter(ParameterSetName = ParamSetNotInstance)]
        public SwitchParameter NotInstance { get; set; }

        /// <summary>
        /// Mandatory in the Hashtable set; its entries are converted to a query together with any
        /// InstanceName that is bound.
        /// </summary>
        [Parameter(ValueFromPipeline = true, ParameterSetName = ParamSetHashtable, Mandatory = true)]
        public System.Collections.Hashtable InputHashtable { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            try
            {
                // Without a hashtable the query uses an empty aggressive version query; Process
                // filters only on Id and InstanceName, so the version plays no part.
                var packageQuery = InputHashtable != null
                    ? Helpers.HashtableToQueryClient.ConvertToPackageQuery(InputHashtable, InstanceName)
                    : new GoCurrent.Common.Messages.PackageQuery(PackageId, VersionQuery.EmptyAggressive, InstanceName);
                Process(packageQuery);
            }
            catch (Exception e)
            {
                UpdateService.Common.Cmdlets.Helpers.ExceptionHelpers.WriteAsErrorRecord(e, this, nameof(GetInstalledPackage));
                StopProcessing();
            }
        }

        private void Process(GoCurrent.Common.Messages.PackageQuery packageQuery)
        {
            // All installed packages under ClientDirectory are sorted by instance name and then by
            // Order. The sequence is lazy, so the Where filters below compose before anything is
            // enumerated.
            IEnumerable<Client.Common.Packages.PackageContext> packages = new Client.Common.Packages.PackageRegistry(ClientDirectory)
                .GetAllInstalled()
                .OrderBy(i => i.Package.InstanceName)
                .ThenBy(i => i.Package.Order);

            if (!string.IsNullOrEmpty(packageQuery.Id))
            {
                if (!string.IsNullOrEmpty(packageQuery.InstanceName))
                {
                    // Id matching is exact, but instance matching ignores case, and packages with
                    // no instance still match. For example, Id "x" with instance "Prod" matches x
                    // in "prod" and x with no instance, but not x in "test".
                    packages = packages.Where(c => c.Package.Id == packageQuery.Id && ((!string.IsNullOrEmpty(c.Package.InstanceName) && c.Package.InstanceName?.ToLower() == packageQuery.InstanceName.ToLower()) || string.IsNullOrEmpty(c.Package.InstanceName)));
                }
                else
                {
                    packages = packages.Where(c => c.Package.Id == packageQuery.Id);
                }
            }
            else if (!string.IsNullOrEmpty(packageQuery.InstanceName))
            {
                // A package with no instance name gives null here, which never equals the lowered
                // query, so it is excluded.
                packages = packages.Where(c => c.Package.InstanceName?.ToLower() == packageQuery.InstanceName.ToLower());
            }

            // OnlyInstance and NotInstance belong to separate parameter sets, so at most one of
            // these filters applies.
            if (OnlyInstance.IsPresent)
            {
                packages = packages.Where(c => !string.IsNullOrEmpty(c.Package.InstanceName));
            }

            if (NotInstance.IsPresent)
            {
                packages = packages.Where(c => string.IsNullOrEmpty(c.Package.InstanceName));
            }

            foreach (var package in packages)
            {
                WriteObject(ConvertPackageContext(package));
            }
        }

        /// <summary>
        /// Converts PackageContext to PSObject
        /// </summary>
        /// <param name="context">Installed package</param>
        /// <returns>Installed package as powershell object</returns>
        public static PSObject ConvertPackageContext(Client.Common.Packages.PackageContext context)
        {
            PSObject po = new PSObject();
            po.Members.Add(new PSNoteProperty("Id", context.Package.Id));
            po.Members.Add(new PSNoteProperty("Version", context.Package.Version));
            po.Members.Add(new PSNoteProperty("VersionQuery", context.Package.VersionQuery));
            po.Members.Add(new PSNoteProperty("InstanceName", context.Package.InstanceName));
            po.Members.Add(new PSNoteProperty("Arguments", context.Parameters));
            po.Members.Add(new PSNoteProperty("InstanceDirectory", context.InstanceDirectory));
            po.Members.Add(new PSNoteProperty("Selected", context.Package.Selected));
            // The info file is named after the package id with "/" replaced by "-", so "a/b"
            // becomes "a-b.json". When InstanceDirectory is null, a fixed fallback directory keeps
            // Path.Combine from receiving null.
            var file = Path.Combine(context.InstanceDirectory ?? @"c:\n0D1r", context.Package.Id.Replace("/", "-") + ".json");
            // Info is read only for packages with an instance and an existing file; otherwise it
            // is null, so the Info property is always present.
            if (!string.IsNullOrEmpty(context.Package.InstanceName) && File.Exists(file))
            {
                po.Members.Add(new PSNoteProperty("Info", ConvertJsonToObject(file)));
            }
            else
            {
                po.Members.Add(new PSNoteProperty("Info", null));
            }

            return po;
        }

        private static PSObject ConvertJsonToObject(string filePath)
        {
            // ConvertJsonToObject checks the file itself, so it returns null for a missing file
            // even when it is called outside ConvertPackageContext.
            if (!File.Exists(filePath))
            {
                return null;
            }

            // A nested PowerShell runs Get-Content -Raw piped into ConvertFrom-Json, so the JSON
            // becomes the same PSObject shape a script would get. FirstOrDefault returns null when
            // the script produces no output.
            using (PowerShell jsonToPsObjectConverter = PowerShell.Create())
            {
                jsonToPsObjectConverter.AddScript(@"param($filePath);Get-Content $filePath -Raw | ConvertFrom-Json");
                jsonToPsObjectConverter.AddParameter("filePath", filePath);

                return jsonToPsObjectConverter.Invoke().FirstOrDefault();
            }
        }
    }

    /// <summary>
    /// Queries from every pipeline record are prepared together in EndProcessing. The cmdlet writes
    /// the package arguments that no value fills, each mapped to its default value.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "Arguments")]
    public class GetArguments : BaseCmdlet
    {
        private const string ParamSetDefault = "Default";
        private const string ParamSetHashtable = "Hashtable";

        private readonly List<GoCurrent.Common.Messages.PackageQuery> _requestedPackages = new List<GoCurrent.Common.Messages.PackageQuery>();

        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetDefault)]
        [Alias("Package", "PackageVersion", "Id")]
        public string PackageId { get; set; }

        [Parameter(Position = 2, ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetDefault)]
        public VersionQuery Version { get; set; } = VersionQuery.EmptyAggressive;

        [Parameter(ValueFromPipeline = true, ParameterSetName = ParamSetHashtable, Mandatory = true)]
        public System.Collections.Hashtable InputHashtable { get; set; }

        [Parameter(Mandatory = false, Position = 5)]
        public object Parameters { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            if (InputHashtable != null)
            {
                _requestedPackages.Add(Helpers.HashtableToQueryClient.ConvertToPackageQuery(InputHashtable, null));
            }
            else
            {
                // Queries built from PackageId carry no instance name, just like the hashtable
                // branch, which passes null.
                _requestedPackages.Add(new GoCurrent.Common.Messages.PackageQuery(PackageId, Version));
            }
        }
        protected override void EndProcessing()
        {
            base.EndProcessing();

            using (var packageEngine = GetPackageEngine())
            {
                // All queries are prepared in one call in JustPackages mode, with missing packages
                // reported, so arguments across the whole dependency tree are collected together.
                var installInstruction = packageEngine.PrepareInstall(_requestedPackages, null, GoCurrent.Common.Enums.UpdateInstanceMode.JustPackages, informAboutMissingPackages: true);
                var unfilledParameters = new Dictionary<string, Dictionary<string, string>>();
                foreach (var packageTree in installInstruction.Cache.ParameterRequests)
                {

                    foreach (var unfilledPackageParameters in packageTree.UnfilledParameters)
                    {
                        // The "system" and "environment" groups are left out of the output.
                        if (unfilledPackageParameters.Key == "system" || unfilledPackageParameters.Key == "environment")
                        {
                            continue;
                        }

                        // The group is replaced rather than merged, so if two trees both request
                        // group "p", only the defaults from the later tree remain.
                        unfilledParameters[unfilledPackageParameters.Key] = new Dictionary<string, string>();

                        foreach (var unfilledDefaultPackageParameters in unfilledPackageParameters.Value)
                        {
                            // Each parameter key maps to its DefaultValue, which gives a
                            // ready-to-edit hashtable for the caller.
                            unfilledParameters[unfilledPackageParameters.Key][unfilledDefaultPackageParameters.Key] = unfilledDefaultPackageParameters.DefaultValue;
                        }
                    }
                }

                // One dictionary gathers the arguments of every package tree and is written once.
                if (installInstruction.Cache.ParameterRequests.Count > 0)
                {
                    // This is written whenever any tree made requests, so an empty dictionary
                    // comes out if every group was system or environment.
                    WriteObject(unfilledParameters);
                }
            }
        }
    }

    /// <summary>
    /// Runs per pipeline record; the default Version Range set is the only one that allows
    /// IncludePreReleases and Descending.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "PackageVersion", DefaultParameterSetName = ParamSetVersionRange)]
    public class GetPackageVersion : BaseCmdlet
    {
        private const string ParamSetVersion = "Version";
        private const string ParamSetVersionRange = "Version Range";
        private const string ParamSetVersionQuery = "Version Query";

        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = true)]
        [Alias("Package", "Id")]
        public string PackageId { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetVersion)]
        public SemanticVersion Version { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetVersionRange)]
        public VersionRange VersionRange { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetVersionQuery)]
        public VersionQuery VersionQuery { get; set; }

        [Parameter]
        public SwitchParameter IncludeDependencies { get; set; }

        [Parameter(ParameterSetName = ParamSetVersionRange)]
        public SwitchParameter IncludePreReleases { get; set; }

        [Parameter(ParameterSetName = ParamSetVersionRange)]
        public SwitchParameter Descending { get; set; }

        [Parameter]
        [Alias("Servers")]
        public Server[] Server { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // Servers are resolved again for every record, because -Server is read inside
            // ProcessRecord.
            var currentServers = ProcessServersWithAuthentication(Server);
            using (var bucket = ServersCache.NewConnectionBucket())
            {
                var sourceList = ServersCache.GetSourceListForPackage(PackageId, currentServers.Select(s => s.Guid), false, bucket);

                // A package that no server holds only raises a warning, and the pipeline continues
                // with the next record.
                if (sourceList == null)
                {
                    WriteWarning($"Package \"{PackageId}\" not found on any known servers.");
                    return;
                }

                // Only the filter from the active parameter set is non-null; each one is passed as
                // a string, and the others are passed as null.
                var results = GoCurrent.Common.Packages.PackageHelpers.GetPackageVersion(
                    PackageId,
                    Version?.ToString(),
                    VersionRange?.ToString(),
                    VersionQuery?.ToString(),
                    sourceList,
                    IncludePreReleases.IsPresent,
                    Descending.IsPresent);

                foreach (var packageVersion in results)
                {
                    WriteObject(ConvertToPsObject(packageVersion, IncludeDependencies.IsPresent));
                }
            }
        }


        /// <summary>
        /// Dependencies are added as a materialized list only when requested, so the plain output
        /// stays flat.
        /// </summary>
        public static PSObject ConvertToPsObject(GoCurrent.Common.Models.PackageVersion packageVersion, bool includeDependencies)
        {
            PSObject po = new PSObject();
            po.Members.Add(new PSNoteProperty("Id", packageVersion.Id));
            po.Members.Add(new PSNoteProperty("Version", packageVersion.Version));
            po.Members.Add(new PSNoteProperty("Instance", packageVersion.Instance));
            po.Members.Add(new PSNoteProperty("Name", packageVersion.Name));
            if (includeDependencies)
            {
                po.Members.Add(new PSNoteProperty("Dependencies", ConvertToPsObject(packageVersion.Dependencies).ToList()));
            }

            return po;
        }

        /// <summary>
        /// Dependencies flagged OnlyRestrictVersion are skipped. The iterator is lazy until the
        /// caller materializes it with ToList.
        /// </summary>
        public static IEnumerable<PSObject> ConvertToPsObject(List<GoCurrent.Common.Models.Dependency> dependencies)
        {
            foreach (var dependency in dependencies.Where(d => !d.OnlyRestrictVersion))
            {
                yield return ConvertToPsObject(dependency);
            }
        }

        /// <summary>
        /// Each dependency becomes its id, version query and optional flag; the dependency's own
        /// dependencies are not expanded.
        /// </summary>
        public static PSObject ConvertToPsObject(GoCurrent.Common.Models.Dependency dependency)
        {
            PSObject po = new PSObject();
            po.Members.Add(new PSNoteProperty("Id", dependency.PackageId));
            po.Members.Add(new PSNoteProperty("VersionQuery", dependency.VersionQuery));
            po.Members.Add(new PSNoteProperty("Optional", dependency.Optional));

            return po;
        }
    }
}
