using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using PackageServer;

namespace MelriVik.GoCurrent.Tests.Rest;

/// <summary>
/// stubs/PackageServer started on a free loopback port over a data folder; stopped on dispose.
/// </summary>
public sealed class TestPackageServer : IDisposable
{
    private readonly WebApplication _server;

    public string DataDir { get; }

    /// <summary>
    /// The server URL, ending with '/'.
    /// </summary>
    public string Url { get; }

    public TestPackageServer(string dataDir)
    {
        DataDir = dataDir;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _server = PackageServerApp.Create(port, dataDir);
        _server.StartAsync().GetAwaiter().GetResult();
        Url = $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// stubs/PackageServer/sample-data, found from this source file wherever the tests are built.
    /// </summary>
    public static string SampleData { get; } = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ThisFile())!, "..", "..", "..", "stubs", "PackageServer", "sample-data"));

    /// <summary>
    /// Copies the sample data (sample-app, sample-tools and the instance package sample-site, two
    /// versions each; one installer; the user sample@example.com with the token sample-token) to
    /// dir, where the server may write.
    /// </summary>
    public static string CopySampleData(string dir)
    {
        foreach (var file in Directory.GetFiles(SampleData, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dir, Path.GetRelativePath(SampleData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return dir;
    }

    private static string ThisFile([CallerFilePath] string path = "") => path;

    public HttpClient Http() => new HttpClient { BaseAddress = new Uri(Url) };

    public void Dispose() => _server.StopAsync().GetAwaiter().GetResult();
}
