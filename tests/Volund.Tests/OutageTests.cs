using Volund.Checking;
using Volund.Registry;
using Xunit;

namespace Volund.Tests;

/// <summary>Test outages: injected on the game thread behind the command-line flag, restored on dispose.</summary>
[Collection("plug-in")]
public class OutageTests
{
    [Fact]
    public void AnInjectedOutageDisablesTheServiceUntilDisposed()
    {
        typeof(Plant).ToString(); // the host game's assembly is loaded
        new SelfCheck(Catalog.Main, _ => { }, _ => { }).Run(ReflectionView.FromLoadedAssemblies(), new GameIdentity());
        TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
        Assert.True(Api.IsUsable("growth"));

        using (TestOutages.Inject(new Source("tests", "outage"), "growth", "simulated"))
            Assert.Equal(ServiceState.Disabled, Api.GetState("growth"));

        Assert.Equal(ServiceState.Available, Api.GetState("growth"));
    }
}
