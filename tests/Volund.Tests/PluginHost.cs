using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Volund.Game;
using Volund.Registry;

namespace Volund.Tests;

/// <summary>The loader's part in the tests: the host assemblies loaded, then a fresh plug-in started and sent its messages.</summary>
internal static class PluginHost
{
    /// <summary>As in the game, the host's assemblies are loaded before the plug-in starts; states start afresh.</summary>
    internal static void Load()
    {
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            Assembly.LoadFrom(file);
        Volund.Control.Callbacks.Guard.Reopen(); // a fresh process, after other tests' starts and faults
        ServiceStates.Reset(ServiceCatalog.All.Select(s => s.Id));
    }

    /// <summary>Awake of a new plug-in, with its report under a fresh loader root.</summary>
    internal static VolundPlugin Start()
    {
        Load();
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("volund").FullName;
        return new GameObject("Volund").AddComponent<VolundPlugin>();
    }

    /// <summary>The engine's message call: a private method of the component, found by name.</summary>
    internal static void Send(VolundPlugin plugin, string message) =>
        typeof(VolundPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

    /// <summary>The engine's message to each component of a body: the most derived declaration of it, if any.</summary>
    internal static void Message(Component body, string message)
    {
        foreach (MonoBehaviour part in body.GetComponents<MonoBehaviour>())
            for (Type t = part.GetType(); t != typeof(MonoBehaviour); t = t.BaseType!)
                if (t.GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } m)
                { m.Invoke(part, null); break; }
    }

    internal static string Report() => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, VolundPlugin.ReportFileName));
}
