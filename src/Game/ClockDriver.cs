/*
 * Keeps a clock state fed from the game. Install hooks world load, the two time-setting methods
 * and the morning sleep step. Those hooks and the per-frame Update call Refresh, which samples the
 * day, network time, world seed and world uid into State. The session is either the loaded host
 * ZNet or the client's server peer, and when it changes the state first gets a cleared observation
 * so old and new session values never mix. On the host, Clamp asks Limits for a shorter sleep
 * target and lowers the game's target when the answer arrives. Stop clears the shared session
 * fields and replaces State and Limits.
 */
using System;
using Volund.Control;
using Volund.Net;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game;

/// <summary>
/// Samples the world clock and world identity into the clock state, and
/// limits the host's sleep skip target.
/// </summary>
internal static class ClockDriver
{
    /// <summary>
    /// Host instance recorded when loading finished; Sample accepts a host as the session only when
    /// it is this same object.
    /// </summary>
    private static ZNet? loadedServer;
    /// <summary>
    /// Last session object (host ZNet or server peer), compared by reference to detect a session
    /// change.
    /// </summary>
    private static object? session;
    /// <summary>
    /// Counts sleep-limit requests; a limit result is applied only if no newer request was made
    /// after it.
    /// </summary>
    private static long skipNumber;

    /// <summary>
    /// Whether the host is skipping time or the local player is sleeping;
    /// null when this cannot be read.
    /// </summary>
    internal static bool? ReadSkip() => ServiceGate.Run("world-clock",
        "reading sleep state", (Func<bool?>)(() =>
        {
            ZNet n = Net.Get();
            // A missing or stopped network means there is no sleep state to report.
            if (n == null || Stopped.Get(n))
                return null;
            // Host — dedicated included — sleep is the host's own Skipping.
            if (Server.Call(n))
            {
                // The host path needs the resolved skip method; without it the answer is unknown
                // rather than false.
                if (ClockDependencies.Skipping.Resolved == null)
                    return null;
                EnvMan? env = Env.Get();
                return env != null ? Skipping.Call(env) : null;
            }
            // Client path: the local player's sleep, reported only while a server peer exists and
            // both player members resolved.
            if (MotionDependencies.LocalPlayer.Resolved == null ||
                MotionDependencies.PlayerIsSleeping.Resolved == null)
                return null;
            var p = LocalPlayer.Get();
            return Peer.Call(n) != null && p != null ? Sleeping.Call(p) : null;
        }), null);

    /// <summary>
    /// The clock state after a fresh sample.
    /// </summary>
    internal static ClockState Read
    {
        get { Refresh(); return State; }
    }

    /// <summary>
    /// Registers the clock patches.
    /// </summary>
    internal static void Install()
    {
        // Finds the patch target among this class's non-public static methods; both internal and
        // private members match.
        System.Reflection.MethodInfo Patch(string name) =>
            typeof(ClockDriver).GetMethod(name,
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Static)!;

        var service = ServiceCatalog.WorldClock;
        Hooks.Postfix(service, ClockDependencies.Load, Patch(nameof(Loaded)), priority: 400);
        // Each time-setting method is sampled before it runs (prefix at priority 800) and after it
        // (postfix), so the state sees the clock on both sides of a jump.
        foreach (var dep in new[] { ClockDependencies.SetTime, ClockDependencies.ReceivedTime })
        {
            Hooks.Prefix(service, dep, Patch(nameof(Refresh)), 800);
            Hooks.Postfix(service, dep, Patch(nameof(Refresh)));
        }
        // Clamp runs after the game's morning step has set its skip target.
        Hooks.Postfix(service, ClockDependencies.Morning, Patch(nameof(Clamp)));
    }

    private static void Loaded(ZNet __instance) => loadedServer = __instance;

    /// <summary>
    /// Sample the world clock before and after <c>SetTime</c> and
    /// <c>ReceivedTime</c>.
    /// </summary>
    internal static void Refresh()
    {
        // If the gate refuses or Sample fails, the state is told all four facts are unknown.
        if (!ServiceGate.TryRun("world-clock", "reading world clock", Sample))
            State.Observe(null, null, null, null);
    }

    /// <summary>
    /// Already-queued postfixes may have staged clock facts.
    /// </summary>
    internal static void Update()
    {
        // Sampling first means delivery follows the latest clock facts.
        Refresh();
        State.Deliver();
    }

    private static void Sample()
    {
        EnvMan? env = Env.Get();
        long? day = env == null ? (long?)null : Day.Get(env);
        ZNet? net = Net.Get();
        object? current = null;
        if (net != null && !Stopped.Get(net))
        {
            if (Server.Call(net))
            {
                // A host counts only once Loaded recorded this instance and no load error is
                // flagged.
                if (ReferenceEquals(net, loadedServer) && !LoadError.Get())
                    current = net;
            }
            else
            {
                current = Peer.Call(net);
            }
        }
        // On a session change, time, seed and uid are cleared first, keeping only the day, before
        // the new values are observed.
        if (!ReferenceEquals(session, current))
        {
            session = current;
            State.Observe(null, null, null, day);
        }
        World? world = current == null ? null : World.Get();
        if (world == null)
        {
            State.Observe(null, null, null, day);
            return;
        }
        // net is non-null here because current can only have been taken from it.
        State.Observe(Time.Call(net!), Seed.Get(world), Uid.Get(world), day);
    }

    private static void Clamp(EnvMan __instance)
    {
        ServiceGate.TryRun("world-clock", "limiting sleep", () =>
        {
            ZNet? net = Net.Get();
            // Only a running host limits sleep.
            if (net == null || !Server.Call(net) || Stopped.Get(net))
                return;
            double target = Target.Get(__instance);
            // Incremented before the finiteness check, so even a rejected skip makes any earlier
            // pending result stale.
            long number = ++skipNumber;
            double start = Time.Call(net);
            if (!double.IsFinite(start) || !double.IsFinite(target))
            {
                VolundPlugin.Warn("Sleep limit could not be applied to a non-finite time or target.");
                return;
            }
            // The result may arrive later, so number, net, the stopped flag and the EnvMan
            // instance are checked again then, and a result for an old skip or world is dropped.
            Limits.Request(start, target, result =>
            {
                if (!ServiceGate.TryRun("world-clock", "applying sleep limits", () =>
                {
                    if (number != skipNumber || !ReferenceEquals(net, Net.Get()) ||
                        Stopped.Get(net) || !ReferenceEquals(__instance, Env.Get()))
                    {
                        VolundPlugin.Warn("Sleep limit could not be applied after the skip or world changed.");
                        return;
                    }
                    // Only shortens: with target 2000 and result 1500 the target becomes the
                    // smaller of its current value and 1500; a result of 2500 leaves it untouched.
                    if (result < target)
                        Target.Set(__instance, Math.Min(Target.Get(__instance), result));
                }))
                    VolundPlugin.Warn("Sleep limit could not be applied while world-clock was unavailable.");
            });
        });
    }

    internal static void Stop()
    {
        session = null;
        loadedServer = null;
        // Replaced rather than cleared; both new instances use the process-wide guard.
        State = new ClockState(Callbacks.Guard, VolundPlugin.Warn);
        Limits = new(Callbacks.Guard, VolundPlugin.Warn);
    }

    internal static ClockState State = new(Callbacks.Guard, VolundPlugin.Warn);
    internal static SkipLimits Limits = new(Callbacks.Guard, VolundPlugin.Warn);

    /// <summary>
    /// Bound game members resolved through dependency descriptors; each reads or calls one member
    /// of a game type.
    /// </summary>
    private static readonly GameStaticGetter<EnvMan> Env =
        Bind.StaticGetter<EnvMan>(DiagnosticsDependencies.EnvInstance);
    private static readonly GameField<EnvMan, long> Day =
        Bind.Field<EnvMan, long>(ClockDependencies.Day);
    private static readonly GameField<EnvMan, double> Target =
        Bind.Field<EnvMan, double>(ClockDependencies.Target);
    private static readonly GameStaticGetter<ZNet> Net =
        Bind.StaticGetter<ZNet>(PresentationDependencies.Net);
    private static readonly GameMethod<Func<ZNet, double>> Time =
        Bind.Method<Func<ZNet, double>>(PresentationDependencies.Time);
    private static readonly GameMethod<Func<ZNet, bool>> Server =
        Bind.Method<Func<ZNet, bool>>(NetDependencies.Server);
    private static readonly GameMethod<Func<ZNet, ZNetPeer?>> Peer =
        Bind.Method<Func<ZNet, ZNetPeer?>>(BodyDependencies.ServerPeer);
    private static readonly GameAccessor<ZNet, bool> Stopped =
        Bind.Accessor<ZNet, bool>(ClockDependencies.Stopped);
    private static readonly GameStaticField<bool> LoadError =
        Bind.StaticField<bool>(ClockDependencies.LoadError);
    private static readonly GameStaticField<World> World =
        Bind.StaticField<World>(ClockDependencies.World);
    private static readonly GameField<World, int> Seed =
        Bind.Field<World, int>(ClockDependencies.Seed);
    private static readonly GameField<World, long> Uid =
        Bind.Field<World, long>(ClockDependencies.Uid);
    private static readonly GameMethod<Func<EnvMan, bool>> Skipping =
        Bind.Method<Func<EnvMan, bool>>(ClockDependencies.Skipping);
    private static readonly GameStaticField<Player> LocalPlayer =
        Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
    private static readonly GameMethod<Func<Player, bool>> Sleeping =
        Bind.Method<Func<Player, bool>>(MotionDependencies.PlayerIsSleeping);
}
