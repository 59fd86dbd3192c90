/*
 * Starts the framework and drives its services for the life of the game process. Awake runs a
 * self-check against the loaded assemblies, publishes it and writes its report, then installs each
 * service behind its own guard so a failure faults only that service. Update ticks the services
 * every frame in a fixed order, and FixedUpdate steps loose bodies. OnDestroy hands a shutdown
 * action to the callback guard; it stops the services and then unpatches all hooks. WindDriver
 * keeps registered wind sources, samples them before each walking tick of the local player, caches
 * the pushes, and adds them to the ground velocity in a postfix.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Splatform;
using Volund.Control;
using Volund.Registry;
using Volund.Registry.Dependencies;
using Volund.Checking;

namespace Volund.Game;

/// <summary>The plugin entry point. Thin by design.</summary>
[BepInPlugin("fennetec.volund", "Volund", "0.7.4")]
public sealed class VolundPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Joined with the BepInEx root path in Awake to give the self-check its report path.
    /// </summary>
    internal const string ReportFileName = "volund-selfcheck.json";

    /// <summary>
    /// Static so the static LogInfo and Warn helpers, handed out as callbacks, can log; until Awake
    /// assigns it, the null-conditional calls make logging a no-op.
    /// </summary>
    private static ManualLogSource? s_log;
    private SelfCheck? _check;
    /// <summary>
    /// Built after the check; set back to null after its first throw so a failing probe is not
    /// retried every frame.
    /// </summary>
    private Probes? _probes;

    /// <summary>The self-check, published once start-up has run it.</summary>
    internal static SelfCheck? Check { get; private set; }

    /// <summary>Records the identities of the assemblies that hold pending types, then completes those
    /// types against the loaded assemblies.</summary>
    internal static void CompleteWorldTypes(bool inspectingLocation)
    {
        // Does nothing before Awake has published the check, or when no types are left pending.
        if (Check == null || Check.PendingTypes.Count == 0)
            return;
        // A view taken now sees the assemblies loaded at this moment rather than at start-up.
        ReflectionView view = ReflectionView.FromLoadedAssemblies();
        // Distinct records each assembly's identity once, even when it holds several pending
        // types.
        foreach (string assemblyName in Check.PendingTypes.Select(t => t.Assembly).Distinct())
            view.RecordIdentity(Check.Report!.Game, assemblyName);
        Check.CompleteWorldTypes(view, inspectingLocation);
    }

    internal static void LogInfo(string message) { s_log?.LogInfo(message); }

    internal static void Warn(string message) { s_log?.LogWarning(message); }

    private void Awake()
    {
        // Assigned first so Warn and LogInfo work for every callback wired up below.
        s_log = Logger;
        Callbacks.Warn = Warn;
        TestOutages.Start(Environment.GetCommandLineArgs(), Application.isBatchMode);
        try
        {
            ServiceStates.HandlerError = Warn;
            ServiceStates.Warn = Warn;
            // The check reports through LogInfo and Warn, so its messages reach the BepInEx log.
            _check = new SelfCheck(Catalog.Main, LogInfo, Warn)
            {
                ReportPath = Path.Combine(Paths.BepInExRootPath, ReportFileName),
            };
            ReflectionView view = ReflectionView.FromLoadedAssemblies();
            // Headless when running a server platform build, or when the process name matches the
            // dedicated-server executable, compared without regard to case.
            bool headless = Application.platform == RuntimePlatform.LinuxServer
                            || Application.platform == RuntimePlatform.WindowsServer
                            || Application.platform == RuntimePlatform.OSXServer
                            || string.Equals(Paths.ProcessName, "valheim_server", StringComparison.OrdinalIgnoreCase);
            _check.Run(view, Identity(view), headless);
            // Published only after Run returns; if Run throws, Check stays null and
            // CompleteWorldTypes returns at once.
            Check = _check;
            // The game version is read through the diagnostics gate only when a report exists and
            // diagnostics is usable, and the report is rewritten afterwards.
            if (_check.Report is { } && Api.IsUsable("diagnostics"))
            {
                _check.Report.Game.Version = ServiceGate.Run("diagnostics", "reading the game version",
                    () => s_versionString.Call(false), null);
                _check.Write();
            }
            _check.Log("plugin start");

            // The probes take the finished check, so they are built after it has run.
            _probes = new Probes(_check);

            InstallServices();
        }
        catch (Exception e)
        {
            // Catches throws from the check and from install steps without their own guard; the
            // services after such a step are then not installed.
            Logger.LogError("Volund: start-up failed: " + e);
        }
    }

    /// <summary>Installs every service's hooks after its capability has been checked. A failure is confined
    /// to that service, and its hooks are removed where the service is unusable.</summary>
    private static void InstallServices()
    {
        // Each TryRun names the service id and the step, which a failure is recorded under.
        ServiceGate.TryRun("admin-list-guard", "protecting the server admin list", AdminListGuard.Install);
        ServiceGate.TryRun("peer-channel", "installing peer channel", PeerNetwork.Install);

        ServiceGate.TryRun("server-records", "installing record replication filters", RecordService.Install);
        // A failed install only warns here; the record service stays unusable and its state
        // appears in the summary below.
        if (!Api.IsUsable("server-records"))
            Warn("server-records unavailable. Existing vehicles in the loaded world may replicate. No new records will be created.");

        ServiceGate.TryRun("owner-requests", "installing owner requests", OwnerNetwork.Install);
        ServiceGate.TryRun("world-clock", "installing world clock", ClockDriver.Install);
        ServiceGate.TryRun("body-holds", "installing body holds", HoldNetwork.Install);
        // When test outages end, the owner and hold networks restart; the shutdown clears this
        // callback again.
        TestOutages.Ended = () => { OwnerNetwork.Restart(); HoldNetwork.Restart(); };

        // Taken from batch mode alone here, not from the platform and process-name test used in
        // Awake.
        bool headless = Application.isBatchMode;
        ServiceGate.TryRun("player-contacts", "checking character contact layers", PlayerContacts.CheckLayers);
        ServiceGate.TryRun("health", "installing owner health hooks", Health.Install);
        // Where health is unusable, its hooks are removed so no part of its patch set stays
        // active.
        if (!Api.IsUsable("health")) Hooks.Remove(ServiceCatalog.Health);
        ServiceGate.TryRun("damage-credit", "installing damage credit", Health.InstallCredit);
        if (!Api.IsUsable("damage-credit")) Hooks.Remove(ServiceCatalog.DamageCredit);
        // Kill channels and hit requests run under the damage-credit id, so their failures count
        // against that service.
        ServiceGate.TryRun("damage-credit", "opening kill channels", Kills.Install);
        ServiceGate.TryRun("damage-credit", "registering requested hits", Health.OpenRequests);
        ServiceGate.TryRun("equip-completion", "installing timed equip completion", Items.InstallEquipCompletion);
        ServiceGate.TryRun("items", "installing inventory hooks", Items.Install);
        LooseBodies.Start();
        // These installers are wrapped in plain try blocks and report a throw through
        // ServiceStates.Fault under their own ids.
        try { CreatureBodies.Install(); }
        catch (Exception e) { ServiceStates.Fault("bodies", "installing creature movement hooks", e); }
        try { MotionDriver.Install(headless); }
        catch (Exception e) { ServiceStates.Fault("motion", "installing the motion service", e); }
        try { WindDriver.Install(headless); }
        catch (Exception e) { ServiceStates.Fault("wind", "installing the wind service", e); }
        try { TestInputDriver.Install(headless); }
        catch (Exception e) { ServiceStates.Fault("test-input", "installing the test-input service", e); }
        // Holds and melee reach are installed without a guard, so a throw here ends
        // InstallServices.
        PlayerHoldsDriver.Install(headless);
        MeleeReachDriver.Install(headless);
        // Growth and traversal services are installed on clients only.
        if (!headless)
        {
            ServiceGate.TryRun("growth", "installing native maturity clocks", Growth.Install);
            if (!Api.IsUsable("growth")) Hooks.Remove(ServiceCatalog.Growth);
            ServiceGate.TryRun("traversal-input", "installing traversal input", TraversalFrame.InstallInput);
            ServiceGate.TryRun("oriented-presentation", "installing oriented presentation", TraversalFrame.InstallVisual);
            if (!Api.IsUsable("traversal-input")) Hooks.Remove(ServiceCatalog.TraversalInput);
            if (!Api.IsUsable("oriented-presentation")) Hooks.Remove(ServiceCatalog.OrientedPresentation);
        }

        // Logs one line with every catalogued service and its state, plus the role.
        s_log?.LogInfo("Volund services: " + string.Join(", ",
                ServiceCatalog.All.Select(s => s.Id + " " + Api.GetState(s.Id))) +
            "; role " + (headless ? "dedicated server (player hooks not installed)" : "client") + ".");
    }

    private void FixedUpdate()
    {
        // Loose bodies advance on the physics clock, not the frame clock.
        LooseBodies.FixedStep(Time.fixedDeltaTime);
    }

    private void Update()
    {
        // Report writes and status changes are flushed once a frame before the services tick.
        _check?.FlushPendingWrite();
        _check?.WriteStatusChanges();
        if (!ServiceGate.TryRun("peer-channel", "updating peer connections", () => PeerNetwork.Instance.Tick()))
        {
            // When the tick fails, expire queries without sending through the failed endpoint,
            // and drop work that can no longer send.
            PeerNetwork.Instance.Protocol.ExpireQueries();
            PeerNetwork.Instance.Protocol.DropKeptWhileUnavailable();
        }
        // When the record tick fails, pending registrations are cancelled instead of left waiting.
        if (!ServiceGate.TryRun("server-records", "updating records", RecordService.Tick))
            RecordService.CancelRegistrations();
        OwnerNetwork.Update();
        ClockDriver.Update();
        HoldNetwork.Update();
        // Delivery may be null; the null-conditional call then makes this step a no-op.
        ServiceGate.TryRun("damage-credit", "delivering kill reports", () => Kills.Delivery?.Update());
        ServiceStates.Deliver();
        ServiceGate.TryRun("items", "observing local inventory", Items.Observe);
        Health.RetryFloorSelections();
        ServiceGate.TryRun("damage-credit", "publishing credit records", Health.FlushCredit);
        PlayerContacts.Observe();
        PlayerHoldsDriver.Observe();
        MeleeReachDriver.Observe();
        MotionDriver.Watchdog();
        CreatureBodies.Sweep();
        // Both sweeps share one try, so a throw from the motion sweep skips the wind sweep for
        // that frame.
        try { MotionDriver.SweepRegistrations(); WindDriver.SweepRegistrations(); }
        catch (Exception e) { Logger.LogError("Volund: clearing registrations of departed players failed: " + e); }
        try { _probes?.Tick(); }
        catch (Exception e)
        {
            Logger.LogError("Volund: in-game probe failed: " + e);
            // Dropping the probes stops further probe ticks for the rest of the session.
            _probes = null;
        }
    }

    /// <summary>
    /// Set by OnApplicationQuit, which Unity sends before objects are destroyed on quit; passed to
    /// the hold and peer networks so they can tell a quit from a plugin teardown.
    /// </summary>
    private static bool quitting;

    private void OnApplicationQuit() { quitting = true; }

    /// <summary>
    /// Bound once to the diagnostics dependency; Awake calls it with false to read the version
    /// string.
    /// </summary>
    private static readonly GameMethod<Func<bool, string>> s_versionString =
        Bind.Method<Func<bool, string>>(DiagnosticsDependencies.GetVersionString);
    /// <summary>
    /// Held in a static field so the same delegate reaches the guard. Report writes come first, the
    /// body, motion and wind services next, then player services and networks, and UnpatchAll last
    /// so hooks stay patched until every service has stopped.
    /// </summary>
    private static readonly Action s_shutdown = () =>
    {
        Check?.FlushPendingWrite();
        Check?.WriteStatusChanges();
        try
        {
            // Both calls share one try, so a throw from LooseBodies.Stop skips
            // CreatureBodies.Shutdown.
            LooseBodies.Stop();
            CreatureBodies.Shutdown();
        }
        catch (Exception ex)
        {
            Warn("Volund: shutting down creature movement failed: " + ex.Message);
        }
        try { MotionDriver.ShutdownNow(); }
        catch (Exception ex) { Warn("Volund: shutting the motion service down failed: " + ex.Message); }
        try { WindDriver.ShutdownNow(); }
        catch (Exception ex) { Warn("Volund: shutting the wind service down failed: " + ex.Message); }
        TraversalFrame.Shutdown();
        PlayerContacts.Shutdown();
        PlayerHoldsDriver.Shutdown();
        MeleeReachDriver.Shutdown();
        Items.Shutdown();
        Health.Shutdown();
        RecordService.Stop();
        // Receives whether the application is quitting; PeerNetwork.Stop gets the same flag below.
        HoldNetwork.Stop(quitting);
        Health.CloseRequests();
        Kills.Stop();
        OwnerNetwork.Stop();
        // Cleared after the owner and hold networks stop, so an outage ending later cannot restart
        // them.
        TestOutages.Ended = null;
        ClockDriver.Stop();
        PeerNetwork.Stop(quitting);
        // Runs last, after every service has released its state.
        Hooks.UnpatchAll();
    };

    private void OnDestroy()
    {
        // The shutdown goes through the callback guard, whose ShutdownPending flag the wind code
        // checks before registering or sampling.
        Callbacks.Guard.RequestShutdown(s_shutdown);
    }

    private static GameIdentity Identity(ReflectionView loaded)
    {
        var identity = new GameIdentity();
        // The Unity version is optional; a throw leaves it unset and the identity is still built.
        try { identity.Unity = Application.unityVersion; } catch { }
        // Record the identity of each assembly the catalog's targets resolve in.
        foreach (string assembly in Catalog.Main.Entries.OfType<AssemblyTypeTarget>().Select(t => t.Assembly).Distinct()
                     .OrderBy(n => n))
            loaded.RecordIdentity(identity, assembly);
        return identity;
    }
}
/// <summary>Registered wind sources: sums their pushes for a point, and applies them to the local
/// player's walking velocity through a walking prefix and a ground-force postfix.</summary>
internal static class WindDriver
{
    /// <summary>
    /// Resized by ResizeBuffer to hold one contribution per registered source; empty while none are
    /// registered.
    /// </summary>
    internal static WindContribution[] Buffer { get; private set; } = new WindContribution[0];
    private static readonly GameStaticField<Player?> s_localPlayer = Bind.StaticField<Player?>(MotionDependencies.LocalPlayer);
    private static readonly GameField<Character, Rigidbody?> s_body = Bind.Field<Character, Rigidbody?>(MotionDependencies.Body);
    private static readonly GameMethod<Func<Character, bool>> s_isOnGround = Bind.Method<Func<Character, bool>>(MotionDependencies.IsOnGround);
    private static readonly GameMethod<Func<Character, Vector3>> s_centerPoint = Bind.Method<Func<Character, Vector3>>(MotionDependencies.GetCenterPoint);
    private static readonly GameMethod<Func<Character, bool>> s_isTeleporting = Bind.Method<Func<Character, bool>>(MotionDependencies.IsTeleporting);
    private static readonly GameMethod<Func<Character, bool>> s_isAttached = Bind.Method<Func<Character, bool>>(MotionDependencies.IsAttached);
    private static readonly GameMethod<Func<Character, bool>> s_isCrouching = Bind.Method<Func<Character, bool>>(WindDependencies.IsCrouching);
    private static readonly GameMethod<Func<Character, bool>> s_inIntro = Bind.Method<Func<Character, bool>>(WindDependencies.InIntro);
    private static readonly GameAccessor<Rigidbody, Vector3> s_linearVelocity = Bind.Accessor<Rigidbody, Vector3>(MotionDependencies.LinearVelocity);
    /// <summary>
    /// Keyed by source; Add returns false for a source already present.
    /// </summary>
    private static readonly RankedSet<WindSource> s_sources = new();
    /// <summary>
    /// Per-player multipliers for individual sources, read by FactorFor during sampling.
    /// </summary>
    private static readonly WindFactors s_factors = new();
    /// <summary>
    /// Volatile so every read sees the latest write from Install, the status handler or a hook
    /// fault.
    /// </summary>
    private static volatile bool s_usable;
    /// <summary>
    /// True only when both the walking prefix and the ground-force postfix were placed.
    /// </summary>
    private static bool s_installed;
    /// <summary>
    /// Set by ShutdownNow and cleared by Install; deferred registrations check it before adding.
    /// </summary>
    private static bool s_closed;
    private static Hook? s_walkingHook;
    private static Hook? s_groundForceHook;

    private static CallbackGuard Guard => Callbacks.Guard;

    internal static void Install(bool headless)
    {
        s_closed = false;
        // Removing before adding keeps a repeated Install from subscribing the handler twice.
        ServiceStates.Changed -= OnStatusChanged;
        ServiceStates.Changed += OnStatusChanged;
        s_usable = Api.IsUsable("wind");
        // On a dedicated server or with wind unusable, no hooks are placed, but the status handler
        // stays subscribed.
        if (headless || !s_usable)
            return;
        s_walkingHook = Hooks.Prefix(ServiceCatalog.Wind, MotionDependencies.UpdateWalking,
            AccessTools.Method(typeof(WindDriver), nameof(UpdateWalkingPrefix)), 200);
        // The postfix is attempted only when the prefix was placed.
        s_groundForceHook = s_walkingHook == null ? null : Hooks.Postfix(ServiceCatalog.Wind,
            MotionDependencies.ApplyGroundForce, AccessTools.Method(typeof(WindDriver), nameof(ApplyGroundForcePostfix)), 400);
        s_installed = s_walkingHook != null && s_groundForceHook != null;
        if (!s_installed)
        {
            // A lone prefix is disposed so neither hook stays in place without the other.
            s_walkingHook?.Dispose();
            s_walkingHook = null;
            // Faulted only while wind still counts as usable, so a state already marked unusable
            // is not reported again.
            if (Api.IsUsable("wind"))
                ServiceStates.Fault("wind", "installing the wind hooks", new InvalidOperationException("a hook could not be installed; see the warnings above"));
        }
    }

    private static void OnStatusChanged(ServiceStatus s)
    {
        // Keeps s_usable in step with the wind service's published state.
        if (s.Service == "wind") s_usable = s.IsUsable;
    }

    internal static WindSource Register(Source source, WindSample sample, WindResponse response)
    {
        if (sample == null) throw new ArgumentNullException(nameof(sample));
        if (!source.IsValid) throw new ArgumentException("invalid source", nameof(source));
        // The handle records this answer; when wind cannot take sources, the caller gets an
        // inactive handle and nothing is registered.
        bool usable = s_usable && s_installed && !s_closed && !Guard.ShutdownPending;
        var handle = new WindSource(source, sample, response, usable);
        if (!usable) return handle;
        if (!Guard.InCallback)
        {
            // Outside a callback a duplicate throws at once; inside one, the deferred add below
            // warns and leaves the new handle inactive.
            if (!s_sources.Add(source, handle)) throw new ArgumentException($"A wind source {source} is already registered.", nameof(source));
            ResizeBuffer();
            VolundPlugin.LogInfo($"Volund wind: source {source} registered.");
            return handle;
        }
        // Inside a callback the add is deferred; it rechecks that the handle is still active and
        // the service open, and the second action sets the handle inactive.
        Guard.DeferRegistration(
            () =>
            {
                if (!handle.IsActive || s_closed) return;
                if (!s_sources.Add(source, handle))
                {
                    handle.IsActive = false;
                    VolundPlugin.Warn($"Volund wind: a wind source {source} is already registered; this one stays inactive.");
                    return;
                }
                ResizeBuffer();
                VolundPlugin.LogInfo($"Volund wind: source {source} registered.");
            },
            () => handle.IsActive = false);
        return handle;
    }

    private static void ResizeBuffer()
    {
        // Reallocated only when the count changes, and its contents are not kept; the walk cache
        // grows to the same count.
        if (Buffer.Length != s_sources.Count) Buffer = new WindContribution[s_sources.Count];
        s_walk.EnsureCapacity(s_sources.Count);
    }

    /// <summary>Drops per-player factors whose player has left this world.</summary>
    internal static void SweepRegistrations()
    {
        // Skipped inside a callback; the next Update sweeps again.
        if (s_factors.Count == 0 || Guard.InCallback) return;
        int dropped = s_factors.RemoveWhere(MotionDriver.Gone);
        if (dropped > 0) VolundPlugin.LogInfo($"Volund wind: {dropped} per-player factor(s) dropped with their player.");
    }

    /// <summary>Deactivates and drops every source and per-player factor, and stops listening to
    /// status changes.</summary>
    internal static void ShutdownNow()
    {
        // Closing first makes deferred registrations and samples already queued do nothing.
        s_closed = true;
        s_installed = false;
        // Invalidating the walk cache leaves the ground-force postfix nothing to take.
        s_walk.Invalidate();
        // Handles held by callers are switched off before the set is cleared, so they read
        // inactive.
        foreach (RankedSet<WindSource>.Entry e in s_sources.Snapshot) e.Value.IsActive = false;
        s_sources.Clear();
        // With the set empty, this shrinks Buffer to zero length.
        ResizeBuffer();
        s_factors.Clear();
        ServiceStates.Changed -= OnStatusChanged;
    }

    internal static WindScale Scale(Source owner, Player player, Source wind, float factor)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));
        WindFactors.Entry entry = WindFactors.Create(owner, player, wind, factor);
        // The entry is inserted later through the guard, but the scale is returned at once; if the
        // insert is refused, the entry is marked removed.
        Guard.DeferRegistration(() => s_factors.Insert(entry), () => entry.Removed = true);
        var scale = new WindScale(entry);
        VolundPlugin.LogInfo($"Volund wind: {owner} scales {wind.PluginGuid}/{wind.Name} by {factor:0.###} for a player.");
        return scale;
    }

    internal static void Unscale(WindScale scale)
    {
        if (scale == null) return;
        // Marked removed at once so the entry stops counting; the set drops it later through the
        // guard.
        scale.Entry.Removed = true;
        Guard.Defer(() => s_factors.Remove(scale.Entry));
    }

    internal static void Remove(WindSource? handle)
    {
        if (handle == null) return;
        // Switched off at once so Sample skips it before the deferred removal runs.
        handle.IsActive = false;
        Guard.Defer(() =>
        {
            s_sources.Remove(handle);
            ResizeBuffer();
        });
    }

    /// <summary>
    /// Sums the active sources for one point, stopping after a source's sample returns false.
    /// Low profile applies each source's crouch factor.
    /// </summary>
    internal static bool Sample<TState>(
        Player player, Vector3 position, WindContribution[]? into,
        Func<TState, bool> decide, TState state,
        out Vector3 sum, out int count, bool lowProfile = false)
    {
        sum = Vector3.zero;
        count = 0;
        // With wind off or closed, the sum stays zero and the point counts as allowed.
        if (!s_usable || s_closed) return true;
        // A snapshot keeps removals made during sampling from changing this loop.
        RankedSet<WindSource>.Entry[] sources = s_sources.Snapshot;
        int drawn = 0;
        bool allowed = true;
        // Stops after the first source that refuses, yet that source's push is still added: with
        // three sources and the second refusing, the sum holds two pushes and false is returned.
        for (int i = 0; i < sources.Length && allowed; i++)
        {
            WindSource w = sources[i].Value;
            if (!w.IsActive) continue;
            bool answered = Call(w, player, position, decide, state, out Vector3 push);
            // Scaled by the player's factor, then by the crouch factor in low profile: a push of 2
            // with factor 0.5 and crouch factor 0.4 adds 0.4.
            push *= s_factors.FactorFor(player, w.Source);
            if (lowProfile) push *= w.Response.CrouchFactor;
            sum += push;
            // drawn keeps counting past the array's end, and count is clipped to the array length,
            // or zero when no array is given.
            if (into != null && drawn < into.Length) into[drawn] = new WindContribution(w.Source, push);
            drawn++;
            allowed = answered;
        }
        count = into == null ? 0 : Math.Min(drawn, into.Length);
        return allowed;
    }

    /// <summary>The summed wind at a point for a player, with the same per-player scales as the on-foot
    /// body; zero inside a callback or while a shutdown is pending.</summary>
    internal static Vector3 SampleAt(Player player, Vector3 position)
    {
        // Returns zero rather than calling sources from inside a callback or during shutdown.
        if (Guard.InCallback || Guard.ShutdownPending) return Vector3.zero;
        return Sample<object?>(player, position, null,
                null!, null, out Vector3 sum, out _)
            ? sum : Vector3.zero;
    }

    private static bool Call<TState>(WindSource w, Player player, Vector3 position, Func<TState, bool> decide, TState state, out Vector3 push)
    {
        // The sample reports a throw as a failure string instead of throwing here.
        bool allowed = w.Sample.Call(Guard, player, position, decide, state, out push, out string? failure);
        if (failure is not null)
        {
            VolundPlugin.Warn($"Volund wind: the sample of {w.Source} threw {failure}; the source is switched off.");
            // The failing source is removed and adds nothing, but its answer is still returned.
            Remove(w);
            push = Vector3.zero;
        }
        return allowed;
    }

    /// <summary>
    /// Runs before each walking tick. For the local player it samples every source once into the walk
    /// cache; a refused sample refuses the tick.
    /// </summary>
    private static bool UpdateWalkingPrefix(Character __instance)
    {
        // Invalidated on every tick first, so the postfix never applies pushes left from an
        // earlier tick.
        s_walk.Invalidate();
        if (s_sources.Count == 0 || !s_usable || s_closed) return true;
        // Only the local player's walking tick takes wind.
        if (!ReferenceEquals(__instance, s_localPlayer.Get())) return true;
        if (MotionDriver.WalkingSkipped(__instance)) return true;
        Player player = (Player)__instance;
        try
        {
            // Context for s_sampleOne, a static delegate with no captured state; cleared in
            // finally.
            s_ctxPlayer = player;
            // While teleporting, attached or in the intro, the player counts as calm and every
            // push is zero.
            s_ctxCalm = s_isTeleporting.Call(player) || s_isAttached.Call(player) ||
                         s_inIntro.Call(player);
            s_ctxCenter = s_centerPoint.Call(player);
            s_walkCrouching = s_isCrouching.Call(player);
            s_walkOnGround = s_isOnGround.Call(player);
            // A true answer lets the walking tick run; a refusal falls through and refuses it.
            if (s_walk.Sample(player, Time.fixedTimeAsDouble, s_sources.Snapshot, s_sampleOne)) return true;
        }
        catch (Exception failure)
        {
            // Clearing s_usable turns wind off for later ticks until a status change sets it
            // again.
            s_usable = false;
            ServiceStates.Fault("wind", "sampling wind for the walking player", failure);
            // After a fault, the tick still runs only while the player stays writable and no shutdown is pending.
            if (s_walk.AfterFault(s_mayWalkAfterFault, player)) return true;
        }
        finally
        {
            s_ctxPlayer = null;
        }
        // Returning false makes Harmony skip the original walking method for this tick.
        MotionDriver.RefuseTick(__instance);
        return false;
    }

    // Per-tick cache of the local player's sampled pushes, taken back by the ground-force postfix.
    private static readonly WalkCache<Player, RankedSet<WindSource>.Entry, Vector3> s_walk = new();

    /// <summary>
    /// Passed to sources as the decide callback: they may go on only while wind is usable and open
    /// and the player writable.
    /// </summary>
    private static readonly Func<Player, bool> s_walkDecide = (Player p) => s_usable && !s_closed &&
        MotionDriver.Writable(p);

    // After a failed sample, the tick may go on only without a pending shutdown, while the service is open
    // and the player writable.
    private static readonly Func<Player, bool> s_mayWalkAfterFault =
        (Player p) => !Guard.ShutdownPending && !s_closed && MotionDriver.Writable(p);

    /// <summary>
    /// Samples one source at the player's centre with the per-player factor; the crouch factor is
    /// applied later, in ApplyCached.
    /// </summary>
    private static readonly WalkCache<Player, RankedSet<WindSource>.Entry, Vector3>.SampleOne s_sampleOne =
        (RankedSet<WindSource>.Entry e, out Vector3 push) =>
        {
            WindSource w = e.Value;
            push = Vector3.zero;
            if (s_ctxCalm || !w.IsActive) return true;
            bool answered = Call(w, s_ctxPlayer!, s_ctxCenter, s_walkDecide, s_ctxPlayer!, out Vector3 p);
            push = p * s_factors.FactorFor(s_ctxPlayer!, w.Source);
            return answered;
        };

    /// <summary>
    /// Read at walking time and used by ApplyCached in the postfix of the same tick.
    /// </summary>
    private static bool s_walkCrouching;
    private static bool s_walkOnGround;
    private static Player? s_ctxPlayer;
    private static Vector3 s_ctxCenter;
    private static bool s_ctxCalm;

    // Applies the pushes cached by the walking prefix to the ground velocity.
    private static void ApplyGroundForcePostfix(Character __instance, ref Vector3 vel)
    {
        // Take succeeds only for a player and fixed time the prefix filled this tick.
        if (__instance is not Player player || !s_walk.Take(player, Time.fixedTimeAsDouble, out RankedSet<WindSource>.Entry[] sources, out Vector3[] pushes)) return;
        // Wind closed or faulted between prefix and postfix adds nothing.
        if (s_closed || !s_usable) return;
        try
        {
            ApplyCached(player, sources, pushes, ref vel);
        }
        catch (Exception failure)
        {
            // A fault turns wind off, and the ground velocity keeps what was added before the
            // throw.
            s_usable = false;
            ServiceStates.Fault("wind", "applying wind to the walking player", failure);
        }
    }

    /// <summary>
    /// Eases each source's drift toward its push and adds it to the horizontal velocity; in the air, tops
    /// up the body's speed along the push.
    /// </summary>
    private static void ApplyCached(Player p, RankedSet<WindSource>.Entry[] sources, Vector3[] pushes, ref Vector3 velocity)
    {
        float dt = Time.fixedDeltaTime;
        bool crouching = s_walkCrouching;
        bool groundedNow = s_walkOnGround;
        for (int i = 0; i < sources.Length; i++)
        {
            WindSource w = sources[i].Value;
            if (!w.IsActive) continue;
            // A source acting on a new player starts again from zero drift.
            if (!ReferenceEquals(w.For, p)) { w.For = p; w.Drift = Vector3.zero; }
            WindResponse r = w.Response;
            Vector3 pushed = pushes[i];
            if (pushed != Vector3.zero && crouching) pushed *= r.CrouchFactor;
            pushed.y = 0f; // Horizontal only.
            // The drift aims at push times GroundSeconds: a push of 3 with GroundSeconds 0.5 aims
            // at 1.5.
            Vector3 target = pushed * r.GroundSeconds;
            // With dt 0.02 and EaseSeconds 0.1 the fraction is about 0.18, so drift moves from 0
            // to about 0.27 toward 1.5; with no ease time it jumps to the target.
            float fraction = r.EaseSeconds > 0f ? 1f - Mathf.Exp(-dt / r.EaseSeconds) : 1f;
            w.Drift = Vector3.Lerp(w.Drift, target, fraction);
            // Once the push is gone and the drift is under 0.01 in length, the drift snaps to zero
            // and adds nothing.
            if (pushed == Vector3.zero && w.Drift.sqrMagnitude < 0.0001f)
            {
                w.Drift = Vector3.zero;
                continue;
            }
            // Drift reaches the ground velocity the game is about to use, on the horizontal axes
            // only.
            velocity.x += w.Drift.x;
            velocity.z += w.Drift.z;
            if (groundedNow) w.GroundTicks++;
            // The air top-up runs only for a nonzero push while the player is off the ground.
            if (pushed == Vector3.zero || groundedNow) continue;
            Rigidbody? body = s_body.Get(p);
            if (body == null) continue;
            w.AirTicks++;
            // Add speed along the push only up to the wanted amount.
            float speed = pushed.magnitude;
            // The push is nonzero here, so dividing by its length gives the unit direction.
            Vector3 along = pushed / speed;
            Vector3 motion = s_linearVelocity.Get(body);
            // The part of the body's horizontal velocity already along the push.
            float towards = motion.x * along.x + motion.z * along.z;
            float wanted = speed * r.AirSeconds;
            // Adds at most speed times dt per tick and never past the wanted amount: speed 4 and
            // AirSeconds 0.5 want 2, so at 1.5 along, dt 0.02 adds 0.08.
            if (towards < wanted) s_linearVelocity.Set(body, motion + along * Mathf.Min(speed * dt, wanted - towards));
        }
    }
}
