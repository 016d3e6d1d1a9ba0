using Xunit;

// Log.Instance, SODebug and the cmdlets' client state are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriVik.GoCurrent.Tests.Common;

/// <summary>
/// A fresh folder under the temp folder, deleted on dispose.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gc-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
