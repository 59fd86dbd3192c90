/*
 * A BepInEx plugin that, on Awake, runs a self-check of loaded game assemblies against the
 * registry catalog, writes a report that includes the game version when diagnostics is usable,
 * then installs the services. Each service install is wrapped so that a failure marks that service
 * faulted instead of stopping start-up. Update drives per-frame observation, watchdogs,
 * registration sweeps and probes, and FixedUpdate steps loose bodies on the physics clock.
 * OnDestroy hands Guard a shutdown delegate that stops the services and unpatches hooks last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Volund.Checking;
using Volund.Contracts;
using Volund.Game;
using static Volund.Control.Callbacks;
using Volund.Registry;
using Traversal = Volund.Control.TraversalButtons;
using Volund.Registry.Dependencies;

namespace Volund.Game;

[BepInPlugin("fennetec.volund","Volund","0.6.0")]
public sealed class VolundPlugin:BaseUnityPlugin
{
    public VolundPlugin(){}
    internal const string ReportFileName="volund-selfcheck.json";
    /// <summary>
    /// Bound once at type initialization and called only from Awake, inside ServiceGate under the
    /// diagnostics service.
    /// </summary>
    static readonly GameMethod<Func<bool,string>> s_versionString=Bind.Method<Func<bool,string>>(DiagnosticsDependencies.GetVersionString);
    static ManualLogSource s_log;
    Volund.Checking.SelfCheck _check;
    Probes _probes;
    /// <summary>
    /// The null-conditional drops messages logged before Awake assigns s_log instead of throwing.
    /// </summary>
    internal static void LogInfo(string message)=>s_log?.LogInfo(message);
    internal static void Warn(string message)=>s_log?.LogWarning(message);
    /// <summary>
    /// Each of the first three steps has its own try, so a failure in one still lets the later
    /// steps run; unpatching runs after every service has been shut down.
    /// </summary>
    static readonly Action s_shutdown=() =>
    {
        try{LooseBodies.Stop();CreatureBodies.Shutdown();
        }catch(Exception e){Warn("Volund: shutting down creature movement failed: "+e.Message);}
        try{MotionDriver.ShutdownNow();
        }catch(Exception e){Warn("Volund: shutting the motion service down failed: "+e.Message);}
        try{WindDriver.ShutdownNow();
        }catch(Exception e){Warn("Volund: shutting the wind service down failed: "+e.Message);}
        TraversalFrame.Shutdown();
        PlayerContacts.Shutdown();PlayerHoldsDriver.Shutdown();Items.Shutdown();Health.Shutdown();
        Hooks.UnpatchAll();
    };
    void Awake()
    {
        // Assigned first so Warn and LogInfo work for the callback and handler wiring just below
        // and for everything after it.
        s_log=Logger;
        Volund.Control.Callbacks.Warn=Warn;
        try
        {
            ServiceStates.HandlerError=Warn;
            var catalog=Volund.Registry.Catalog.Main;
            // The JSON report path sits in the BepInEx root folder.
            _check=new Volund.Checking.SelfCheck(catalog,LogInfo,Warn)
            {
                ReportPath=System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,ReportFileName)
            };
            // The reflection view covers only the catalog's TypeDependency entries, and Identity()
            // supplies the Unity version and assembly hashes.
            _check.Run(
                Volund.Checking.ReflectionView.OfCurrentDomain(
                    catalog.Entries.OfType<Volund.Registry.TypeDependency>()),
                Identity());
            Check=_check;
            // Report can be null, so the version is read and the report written only when there is
            // a report and diagnostics is usable; Log runs in either case.
            if (_check.Report != null && Api.IsUsable("diagnostics"))
            {
                _check.Report.Game.Version = ServiceGate.Run(
                    "diagnostics", "reading the game version",
                    () => s_versionString.Call(false));
                _check.Write();
            }
            _check.Log();
            _probes = new Probes(_check);
            InstallServices();
        }
        catch (Exception e) { Logger.LogError($"Volund: start-up failed: {e}"); }
    }
    /// <summary>
    /// Installs go through ServiceGate.TryRun or a try that records ServiceStates.Fault, and after
    /// a gated install the service's hooks are removed if it ended up unusable. LooseBodies.Start
    /// and PlayerHoldsDriver.Install are not wrapped, so an exception from either escapes to
    /// Awake's catch and skips the installs after it.
    /// </summary>
    static void InstallServices()
    {
        bool batch=Application.isBatchMode;
        ServiceGate.TryRun("player-contacts","checking character contact layers",PlayerContacts.CheckLayers);
        ServiceGate.TryRun("health","installing owner health hooks",Health.Install);
        if(!Api.IsUsable("health"))Hooks.Remove(ServiceCatalog.Health);
        ServiceGate.TryRun("equip-completion","installing timed equip completion",Items.InstallEquipCompletion);
        ServiceGate.TryRun("items","installing inventory hooks",Items.Install);
        LooseBodies.Start();
        try{CreatureBodies.Install();
        }catch(Exception e){ServiceStates.Fault("bodies","installing creature movement hooks",e);}
        try{MotionDriver.Install(batch);
        }catch(Exception e){ServiceStates.Fault("motion","installing the motion service",e);}
        try{WindDriver.Install(batch);
        }catch(Exception e){ServiceStates.Fault("wind","installing the wind service",e);}
        try{TestInputDriver.Install(batch);
        }catch(Exception e){ServiceStates.Fault("test-input","installing the test-input service",e);}
        PlayerHoldsDriver.Install(batch);
        // Batch mode is treated as a dedicated server, so the growth, traversal-input and
        // oriented-presentation services are not installed there.
        if(!batch)
        {
            ServiceGate.TryRun("growth","installing native maturity clocks",Growth.Install);
            if(!Api.IsUsable("growth"))Hooks.Remove(ServiceCatalog.Growth);
            ServiceGate.TryRun("traversal-input","installing traversal input",TraversalFrame.InstallInput);
            ServiceGate.TryRun("oriented-presentation","installing oriented presentation",TraversalFrame.InstallVisual);
            // Both traversal installs run before either usability check, so each check sees the
            // final state of its own service.
            if(!Api.IsUsable("traversal-input"))Hooks.Remove(ServiceCatalog.TraversalInput);
            if(!Api.IsUsable("oriented-presentation"))Hooks.Remove(ServiceCatalog.OrientedPresentation);
        }
        s_log?.LogInfo(
            $"Volund services: growth {Api.GetState("growth")}, " +
            $"player-speed {Api.GetState("player-speed")}, " +
            $"player-pose {Api.GetState("player-pose")}, " +
            $"player-contacts {Api.GetState("player-contacts")}, " +
            $"health {Api.GetState("health")}, " +
            $"motion {Api.GetState("motion")}, " +
            $"wind {Api.GetState("wind")}, " +
            $"test-input {Api.GetState("test-input")}; " +
            $"role {(batch ? "dedicated server (player hooks not installed)" : "client")}.");
    }
    void FixedUpdate()=>LooseBodies.FixedStep(Time.fixedDeltaTime);
    void Update()
    {
        // Pending service-state notifications are delivered before this frame's observers and
        // sweeps run.
        ServiceStates.Deliver();
        ServiceGate.TryRun("items","observing local inventory",Items.Observe);
        PlayerContacts.Observe();PlayerHoldsDriver.Observe();
        MotionDriver.Watchdog();CreatureBodies.Sweep();
        try { MotionDriver.SweepRegistrations(); WindDriver.SweepRegistrations(); }
        catch (Exception e) { Logger.LogError($"Volund: clearing registrations of departed players failed: {e}"); }
        try { _probes?.Tick(); }
        catch (Exception e) { Logger.LogError($"Volund: in-game probe failed: {e}"); _probes = null; }
    }
    void OnDestroy()=>Guard.RequestShutdown(s_shutdown);
    internal static Volund.Checking.SelfCheck Check { get; private set; }
    /// <summary>
    /// For each distinct catalog assembly name, in sorted order, finds the first loaded assembly
    /// with that name and skips names that are not loaded. The MVID is always recorded, and the
    /// SHA-256 is recorded only when the file exists on disk; read errors leave it unset. For
    /// example, the bytes AB CD become "AB-CD", then "abcd".
    /// </summary>
    static Volund.Checking.GameIdentity Identity()
    {
        var g = new Volund.Checking.GameIdentity();
        try { g.Unity = Application.unityVersion; } catch { }
        foreach (var name in Volund.Registry.Catalog.Main.Entries.OfType<Volund.Registry.AssemblyTypeTarget>()
                     .Select(t => t.Assembly).Distinct().OrderBy(n => n))
        {
            var asm = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == name);
            if (asm == null) continue;
            var id = new Volund.Checking.AssemblyIdentity { Name = name, Mvid = asm.ManifestModule.ModuleVersionId.ToString() };
            try { if (!string.IsNullOrEmpty(asm.Location) && File.Exists(asm.Location))
                { using var sha = SHA256.Create(); using var fs = File.OpenRead(asm.Location);
                  id.Sha256 = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); } }
            catch { }
            g.Assemblies.Add(id);
        }
        return g;
    }
}
