using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Volund.Game;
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
        // As in the game, the host's assemblies are loaded before the plug-in starts.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            Assembly.LoadFrom(file);
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("volund").FullName;
        Volund.Control.Callbacks.Guard.Reopen(); // a fresh process, after other tests' starts and faults
        ServiceStates.Reset(ServiceCatalog.All.Select(s => s.Id));

        var plugin = new GameObject("Volund").AddComponent<VolundPlugin>();
        foreach (string message in new[] { "FixedUpdate", "Update" })
            typeof(VolundPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);
        Assert.All(ServiceCatalog.All, s => Assert.Equal(ServiceState.Available, Api.GetState(s.Id)));
        typeof(VolundPlugin).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

        string report = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, VolundPlugin.ReportFileName));
        foreach (var service in ServiceCatalog.All)
            Assert.Contains("\"" + service.Id + "\"", report);
    }
}
