using System.Linq;
using Volund.Checking;
using Volund.Registry;
using Xunit;

namespace Volund.Tests;

/// <summary>Outages: test outages injected and restored, and faults of a service's own hooks.</summary>
[Collection("plug-in")]
public class OutageTests
{
    /// <summary>Fresh service states from a self-check over the loaded host assemblies.</summary>
    private static void Checked()
    {
        PluginHost.Load();
        new SelfCheck(Catalog.Main, _ => { }, _ => { }).Run(ReflectionView.FromLoadedAssemblies(), new GameIdentity());
    }

    [Fact]
    public void AnInjectedOutageDisablesTheServiceUntilDisposed()
    {
        Checked();
        TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
        Assert.True(Api.IsUsable("growth"));

        using (TestOutages.Inject(new Source("tests", "outage"), "growth", "simulated"))
            Assert.Equal(ServiceState.Disabled, Api.GetState("growth"));

        Assert.Equal(ServiceState.Available, Api.GetState("growth"));
    }

    [Fact]
    public void AThrowingHookDisablesOnlyItsOwnService()
    {
        Checked();

        var changed = new System.Collections.Generic.List<ServiceStatus>();
        System.Action<ServiceStatus> seen = changed.Add;
        Api.StatusChanged += seen;
        Assert.False(ServiceGate.TryRun("growth", "a throwing hook", () => throw new System.InvalidOperationException("hook")));
        ServiceStates.Deliver();
        Api.StatusChanged -= seen;

        Assert.Equal(ServiceState.Disabled, Api.GetState("growth"));
        Assert.Throws<ServiceUnavailableException>(() => Api.Require("growth"));
        Assert.Contains(changed, s => s.Service == "growth" && s.State == ServiceState.Disabled);
        Assert.Equal(ServiceState.Available, Api.GetState("admin-list-guard"));
    }
}
