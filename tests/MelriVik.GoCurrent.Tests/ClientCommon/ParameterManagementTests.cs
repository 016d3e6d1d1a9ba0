/*
 * Tests two behaviours of ParameterManagement. The first checks that LogParameters masks the value
 * of a password-widget parameter for a package whose id has capital letters. To read what was
 * logged, it swaps the process-wide log adapter for one that collects every message, then restores
 * the previous logger. The second checks that a ${package.key} reference resolves against a
 * package added with AddPackage, which has no manifest.
 */
using MelriVik.GoCurrent.Client.Common.Parameters;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.Libraries.Logger;
using Xunit;

namespace MelriVik.GoCurrent.Tests.ClientCommon;

public class ParameterManagementTests
{
    [Fact]
    public void LogParameters_MasksPasswordOfPackageWhoseIdHasCapitals()
    {
        var parameters = new ParameterManagement(new List<Manifest>
        {
            new Manifest { Id = "Shop-App", Version = "1.0.0", Parameters = new List<ParameterDto> { new ParameterDto { Key = "DbPassword", Widget = WidgetEnum.Password } } }
        });
        // The argument dictionary is keyed by the same mixed-case id "Shop-App" that the manifest
        // uses.
        parameters.SetArguments(new Dictionary<string, Dictionary<string, string>> { { "Shop-App", new Dictionary<string, string> { { "DbPassword", "TopSecret" } } } });

        var lines = new LinesAdapter();
        // Log.Instance is global to the process, so it is saved here and restored in the finally
        // block, even if LogParameters throws.
        var previous = Log.Instance;
        Log.SetLogAdapter(lines);
        try
        {
            parameters.LogParameters();
        }
        finally
        {
            Log.SetLogger(previous);
        }

        // The parameter line is indented by four spaces and a dash, and the secret is replaced by
        // ten asterisks.
        Assert.Contains("    - DbPassword: **********", lines.Messages);
        // No logged message may hold the plain value anywhere, not just on the parameter's own
        // line.
        Assert.DoesNotContain(lines.Messages, m => m.Contains("TopSecret"));
    }

    [Fact]
    public void ResolveVariables_ReadsPackageAddedWithoutManifest()
    {
        var parameters = new ParameterManagement(new List<Manifest>
        {
            new Manifest { Id = "app", Version = "1.0.0", Parameters = new List<ParameterDto> { new ParameterDto { Key = "Url" } } }
        });
        parameters.AddPackage("site");
        parameters.SetArgument("site", "Host", "db01");
        parameters.SetArgument("app", "Url", "http://${site.Host}/");
        parameters.ApplyDefaultValues();

        // No extra variables are passed in, so the value can only come from the argument set on
        // the "site" package.
        parameters.ResolveVariables(new Dictionary<string, string>());

        Assert.Equal("http://db01/", parameters.GetParameter("app", "Url"));
    }

    /// <summary>
    /// Keeps the text of each message at any level; the overload that takes an exception drops the
    /// exception.
    /// </summary>
    private sealed class LinesAdapter : ILogAdapter
    {
        public List<string> Messages { get; } = new List<string>();
        public LogLevel LogLevel => LogLevel.Debug;
        public void Write(string message, LogLevel logLevel) => Messages.Add(message);
        public void Write(string message, Exception exception, LogLevel logLevel) => Messages.Add(message);
    }
}
