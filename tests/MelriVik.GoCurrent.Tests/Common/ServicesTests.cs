using MelriVik.GoCurrent.Common;
using MelriVik.Libraries.Logger;
using Xunit;

// SODebug, Log.Instance and the cmdlets' client state are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriVik.GoCurrent.Tests.Common;

public class ServicesTests
{
    [Fact]
    public void SODebug_WritesLogFileUnderDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gc-sodebug-" + Guid.NewGuid().ToString("N"));
        // Init works once per process: when a cmdlet test ran first, its client directory stays the log's.
        Assert.True(SODebug.Init(0, 0, 7, false, dir));
        SODebug.WriteDbg(DebugLevel.Main, "main line");
        // Log goes through SODebugAdapter, which maps Informational to Main.
        Log.Instance.Info("info line");
        Assert.Equal("Log", new FileInfo(SODebug.LastFilePath).Directory.Name);
        using var reader = new StreamReader(new FileStream(SODebug.LastFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var text = reader.ReadToEnd();
        Assert.Contains("main line", text);
        Assert.Contains("info line", text);
    }
}
