/*
 * These tests exercise client-side persistence in a throwaway TempDir. They check that client data
 * and settings round-trip through their JSON files, that the package registry survives reloading
 * and answers queries by package and instance, and that file cleanup deletes stored zips no
 * installed package needs. The first two tests reopen what they wrote through fresh objects, so
 * they check what reached disk rather than in-memory state.
 */
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.PackageSources;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Tests.Common;
using Xunit;

namespace MelriVik.GoCurrent.Tests.ClientCommon;

public class ClientDataTests
{
    [Fact]
    public void ClientDataAndSettings_LoadAndSaveInClientDirectory()
    {
        using var dir = new TempDir();
        var data = ClientDataManagement.LoadData(dir.Path);
        Assert.NotEqual(Guid.Empty, data.Data.Id);
        data.Data.InstalledPackagesHistory.Add(new PackageHistory { PackageId = "app", Version = "1.0.0", InstanceName = "Shop" });
        data.Save();

        var reloaded = ClientDataManagement.LoadData(dir.Path);
        Assert.Equal(data.Data.Id, reloaded.Data.Id);
        // The one history entry was added with an InstanceName, and after reload it reports
        // IsInstance as true.
        Assert.True(Assert.Single(reloaded.Data.InstalledPackagesHistory).IsInstance);

        var settingsFile = dir.File("ClientSettings.json");
        var settings = new JsonData<ClientSettings>(settingsFile, true);
        // With no settings file yet in the temp folder, the loaded data holds the defaults: a
        // 60-day cleanup interval and the default storage directory.
        Assert.Equal(60, settings.Data.FileCleanupIntervalDays);
        Assert.Equal(ClientConstants.DefaultFileStorageDir, settings.Data.FileStorageDirectory);
        settings.Data.FileStorageDirectory = dir.File("Files");
        settings.Save();
        Assert.Equal(dir.File("Files"), new JsonData<ClientSettings>(settingsFile, true).Data.FileStorageDirectory);

        // An absolute directory comes back unchanged, while a relative one is replaced by the
        // default instances directory.
        Assert.Equal(dir.Path, ClientHelpers.GetValidInstancesDir(dir.Path));
        Assert.Equal(ClientConstants.DefaultInstancesDir, ClientHelpers.GetValidInstancesDir("relative"));
    }

    [Fact]
    public void Registry_RecordsListsAndSelectsInstalledPackagesAndInstances()
    {
        using var dir = new TempDir();
        var registry = new PackageRegistry(dir.Path);
        // Four installs touch three package/instance pairs because app in Shop is installed twice.
        // So after reload GetAllInstalled counts 3, and the Shop entry holds 2.0.0.
        registry.UpdateInstalled(Context("base", "1.0.0", null, false));
        registry.UpdateInstalled(Context("app", "1.0.0", "Shop", true));
        registry.UpdateInstalled(Context("app", "2.0.0", "Shop", true));
        registry.UpdateInstalled(Context("app", "1.0.0", "Office", false));

        registry = new PackageRegistry(dir.Path);
        Assert.Equal(3, registry.GetAllInstalled().Count());
        Assert.Equal("2.0.0", registry.GetInstalled("app", "Shop").Package.Version);
        // base was installed with no instance yet is found when asked for Shop, while app is not
        // found for Home, where nothing was installed.
        Assert.Equal("base", registry.GetInstalled("base", "Shop").Package.Id);
        Assert.Null(registry.GetInstalled("app", "Home"));
        // Asking for "shop" finds the entry installed as "Shop", so lookup by instance name
        // ignores case.
        Assert.Equal("2.0.0", Assert.Single(registry.GetInstalledInstance("shop")).Package.Version);
        Assert.Equal(new[] { "Office", "Shop" }, registry.GetOccupiedInstanceNames().OrderBy(n => n));
        // Only one entry is selected, although the earlier 1.0.0 install for Shop was also
        // selected, because the 2.0.0 record replaced it.
        Assert.Equal("Shop", Assert.Single(registry.GetSelected()).InstanceName);

        registry.RemoveInstalled(registry.GetInstalled("app", "Shop"));
        Assert.Null(new PackageRegistry(dir.Path).GetInstalled("app", "Shop"));
    }

    [Fact]
    public void FileCleanUp_RemovesStoredFilesNoInstalledPackageNeeds()
    {
        using var dir = new TempDir();
        var registry = new PackageRegistry(dir.Path);
        var storage = dir.File("FileStorage");
        var source = new FilePackageSource(registry, storage);
        // Both packages carry the same data.txt, which is stored once; with the two different
        // manifests that makes the three zips counted below.
        source.Add(Package(dir, "keep"));
        source.Add(Package(dir, "drop"));
        var keepHash = source.GetSourceList().Packages["keep"][0].Hash;
        var dropHash = source.GetSourceList().Packages["drop"][0].Hash;
        registry.UpdateInstalled(new PackageContext { Package = new PackageInfo { Id = "keep", Version = "1.0.0", Hash = keepHash } });
        Assert.Equal(3, Directory.GetFiles(storage, "*.zip", SearchOption.AllDirectories).Length);

        // Only keep is registered as installed, so cleanup drops the file list of drop.
        PackageCleanup.FileCleanUp(registry, true, storage);

        Assert.True(registry.TestFileListForPackage(keepHash));
        Assert.False(registry.TestFileListForPackage(dropHash));
        // The single zip left is keep's manifest, named by the hex form of its base64 hash; the
        // shared data.txt zip is expected to be gone as well.
        var manifestHash = registry.GetFileListForPackage(keepHash).Single(f => f.Destination == "Manifest.json").Hash;
        Assert.Equal(Path.Combine(storage, HashHelpers.GetHexFilenameFromBase64(manifestHash) + ".zip"),
            Assert.Single(Directory.GetFiles(storage, "*.zip", SearchOption.AllDirectories)));
    }

    /// <summary>
    /// Builds a context in which only id, version, instance and selection flag are set, the fields
    /// these registry tests vary.
    /// </summary>
    private static PackageContext Context(string id, string version, string instance, bool selected) =>
        new() { Package = new PackageInfo { Id = id, Version = version, InstanceName = instance, Selected = selected } };

    private static string Package(TempDir dir, string id)
    {
        var folder = Directory.CreateDirectory(dir.File("src", id)).FullName;
        // The interpolated string doubles its braces, so the manifest reads
        // {"Id":"<id>","Name":"<id>","Version":"1.0.0","Commands":{}}.
        File.WriteAllText(Path.Combine(folder, "Manifest.json"), $"{{\"Id\":\"{id}\",\"Name\":\"{id}\",\"Version\":\"1.0.0\",\"Commands\":{{}}}}");
        File.WriteAllText(Path.Combine(folder, "data.txt"), "same content in both packages");
        return folder;
    }
}
