/*
 * Starts a fresh plug-in with the test-outage flag, then checks that an outage injected on growth
 * reports the service as disabled while its handle is alive and as available again once the handle
 * is disposed, before sending OnDestroy.
 */
using Volund.Registry;
using Xunit;

namespace Volund.Tests;

/// <summary>Outages: test outages injected and restored.</summary>
[Collection("plug-in")]
public class OutageTests
{
    [Fact]
    public void AnInjectedOutageDisablesTheServiceUntilDisposed()
    {
        var plugin = PluginHost.Start();
        TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
        Assert.True(Api.IsUsable("growth"));

        using (TestOutages.Inject(new Source("tests", "outage"), "growth", "simulated"))
            Assert.Equal(ServiceState.Disabled, Api.GetState("growth"));

        Assert.Equal(ServiceState.Available, Api.GetState("growth"));
        PluginHost.Send(plugin, "OnDestroy");
    }
}
