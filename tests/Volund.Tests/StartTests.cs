/*
 * Starts a fresh plug-in and sends it one FixedUpdate and one Update, then checks that every
 * catalogue service is available. It then sends OnDestroy and checks that the report file names
 * every service id in quotes.
 */
using Volund.Registry;
using Xunit;

namespace Volund.Tests;

/// <summary>The start: the plug-in's lifecycle as the loader drives it.</summary>
[Collection("plug-in")]
public class StartTests
{
    [Fact]
    public void AwakeInstallsEveryServiceAndWritesTheReportAndOnDestroyEndsCleanly()
    {
        var plugin = PluginHost.Start();
        foreach (string message in new[] { "FixedUpdate", "Update" })
            PluginHost.Send(plugin, message);
        Assert.All(ServiceCatalog.All, s => Assert.Equal(ServiceState.Available, Api.GetState(s.Id)));
        PluginHost.Send(plugin, "OnDestroy");

        string report = PluginHost.Report();
        foreach (var service in ServiceCatalog.All)
            Assert.Contains("\"" + service.Id + "\"", report);
    }
}
