/*
 * Acts as the game-side world behind the body-hold service and manages that service's lifecycle.
 * Install creates this adapter, installs the note hooks and starts a service. Update advances it,
 * and on an interruption or failure it closes the service, delivers owed endings and keeps the
 * closed service as stopped. Restart then builds a successor from stopped once the service is
 * usable again. Stop shuts everything down and, when needed, hands owed endings to a persistent
 * object. The instance members map ObjectKeys to identities through OwnerNetwork and BodyWorld to
 * answer ownership, loading, record and clock queries, and to claim creatures or loose items. A
 * per-body note under a hashed field is cleaned up by hooks on incoming data, outgoing data and
 * world load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Volund.Bodies;
using Volund.Contracts;
using Volund.Net;
using Volund.Registry;
using static Volund.Registry.Dependencies.HoldDependencies;
using static Volund.Registry.Dependencies.PresentationDependencies;
using Volund.Registry.Dependencies;

namespace Volund.Game;

/// <summary>Adapts ZNet, ZDO, and local body actuation to the hold contracts.</summary>
/// <remarks>
///     Requesters, servers, receivers, and observers remain independent. This adapter
///     supplies short identifiers and local actuation; it does not bundle those roles.
/// </remarks>
internal sealed class HoldNetwork : IHoldWorld, IOwnerWorld
{
    private static readonly GameMethod<Func<string, int>> Hash = Bind.Method<Func<string, int>>(HoldDependencies.Hash);

    private static readonly GameMethod<Func<ZDO, int, byte[]?, byte[]?>> Note =
        Bind.Method<Func<ZDO, int, byte[]?, byte[]?>>(HoldDependencies.Read);

    private static readonly GameMethod<Func<ZDO, int, bool>> Erase = Bind.Method<Func<ZDO, int, bool>>(HoldDependencies.Remove);

    private static readonly GameMethod<Action<ZDO>> Dirty = Bind.Method<Action<ZDO>>(HoldDependencies.Dirty);

    private static readonly GameMethod<Func<List<int>, int>> Sweep = Bind.Method<Func<List<int>, int>>(HoldDependencies.Sweep);

    /// <summary>
    /// Set by Install and used by every Start; Restart does nothing while it is null.
    /// </summary>
    private static HoldNetwork? installed;

    /// <summary>
    /// The last closed service, kept so Restart can hand it to its replacement. It is cleared by
    /// Install, by Stop and by a successful restart.
    /// </summary>
    private static HoldService? stopped;

    private readonly OwnerNetwork objects = new OwnerNetwork();

    private readonly GameStaticGetter<ZNet?> net =
        Bind.StaticGetter<ZNet?>(PresentationDependencies.Net);

    private readonly GameMethod<Func<ZNet, double>> clock = Bind.Method<Func<ZNet, double>>(PresentationDependencies.Time);

    private readonly GameMethod<Func<ZNet, long>> worldUid = Bind.Method<Func<ZNet, long>>(HoldDependencies.WorldUid);

    /// <summary>
    /// The interruption count captured at Start. Any later change to the count marks the running
    /// service as interrupted.
    /// </summary>
    private static long interruptions;

    /// <summary>
    /// Set by Stop and cleared by Install, so no restart happens after a shutdown.
    /// </summary>
    private static bool shutDown;

    /// <summary>
    /// Reads through the current ZNet instance every time it is accessed.
    /// </summary>
    public long WorldUid => worldUid.Call(net.Get()!);

    internal static HoldService? Service { get; private set; }

    /// <summary>Returns the running service, or null while the service is unavailable.</summary>
    internal static HoldService? Live =>
        Service != null && !Interrupted && Api.IsUsable(ServiceNames.BodyHolds) ? Service : null;

    /// <summary>Longest capacity confirmation since the current session's timing began.</summary>
    internal static double LongestConfirm => Service?.LongestConfirm ?? stopped?.LongestConfirm ?? 0;

    // A fixed string key, so every peer derives the same field identifier without
    // coordinating.
    private static int @field;

    internal static void Install()
    {
        // Checked before anything is built, because Start hands the peer protocol to the new
        // service.
        Api.Require(ServiceNames.PeerChannel);
        var network = new HoldNetwork();
        // Note hooks go in before installed is assigned, so if hook installation throws, no
        // adapter is left behind for Restart to use.
        network.InstallNotes();
        installed = network;
        shutDown = false;
        stopped = null;
        // A fresh install passes null and inherits nothing from an earlier service.
        Start(null);
    }

    private static void Start(HoldService? previous)
    {
        // The count is captured before the service is constructed, so an interruption during
        // construction already counts as one.
        interruptions = ServiceStates.Interruptions(ServiceNames.BodyHolds);
        Service = new HoldService(installed!, PeerNetwork.Instance.Protocol, Volund.Control.Callbacks.Guard, previous);
    }

    private static bool Interrupted => ServiceStates.Interruptions(ServiceNames.BodyHolds) != interruptions;

    /// <summary>Returns the running service, or names the outage.</summary>
    /// <exception cref="ServiceUnavailableException">
    ///     The service is down or restarting. Command endpoints turn this into an ordinary result.
    /// </exception>
    internal static HoldService Running()
    {
        Api.Require(ServiceNames.BodyHolds);
        if (Service == null || Interrupted)
        {
            throw new ServiceUnavailableException(new ServiceStatus(ServiceNames.BodyHolds,
                ServiceState.Pending, null,
                "body-holds: restarting after an outage; registrations from before it are gone. " +
                "Register again after the next Volund update."));
        }

        return Service;
    }

    /// <summary>Advances the running service (its own frame guard makes calling every frame cheap).</summary>
    internal static void Update()
    {
        if (Service != null)
        {
            // An interruption, or an update that TryRun reports as failed, closes the service. Its
            // owed endings are delivered at once, and Close keeps it as stopped.
            if (Interrupted || !ServiceGate.TryRun(ServiceNames.BodyHolds, "updating body holds", () => Service?.Update()))
            {
                Close()?.DeliverEndings();
            }
        }

        // Runs every frame, including the frame that just closed the service, so a successor can
        // start as soon as every condition allows.
        Restart();
    }

    /// <summary>
    ///     Builds a fresh service once a broken one's interruption has been repaired.
    /// </summary>
    internal static void Restart()
    {
        // A restart needs a closed predecessor and an installed adapter, with no live service, no
        // shutdown, and a usable service state.
        if (Service != null || stopped == null || installed == null || shutDown ||
            !Api.IsUsable(ServiceNames.BodyHolds))
        {
            return;
        }

        if (ServiceGate.TryRun(ServiceNames.BodyHolds, "restarting body holds", () =>
                {
                    Api.Require(ServiceNames.PeerChannel);
                    Start(stopped);
                }))
        {
            // stopped is cleared only after success. A failed attempt is retried on the next
            // Update with the same predecessor.
            stopped = null;
        }
    }

    private static HoldService? Close()
    {
        var service = Service;
        // Service is cleared before Close runs, so anything reached during the close sees no live
        // service.
        Service = null;
        service?.Close();
        if (service != null)
        {
            stopped = service;
        }

        return service;
    }

    /// <summary>Stops the service, delivering owed endings outside it or handing them on.</summary>
    internal static void Stop(bool quitting)
    {
        shutDown = true;
        var service = Close();
        stopped = null;
        // Nothing is carried over when the game is quitting or no service was running. It is also
        // skipped when the service owes no endings and is not inside a callback. Operator
        // precedence groups the last two conditions together.
        if (quitting || service == null || !service.HasEndings && !service.Guard.InCallback)
        {
            return;
        }

        var host = new UnityEngine.GameObject("Volund hold endings");
        // Keeps the delivery object alive across scene loads until it has finished.
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<HoldEndingDelivery>().Service = service;
    }

    public Guid NewId() => Guid.NewGuid();

    /// <summary>
    /// Combines peer availability with the same interruption and usability checks that Live uses.
    /// </summary>
    public bool Available => PeerNetwork.Instance.Available && !Interrupted &&
                              Api.IsUsable(ServiceNames.BodyHolds);

    public double Now => PeerNetwork.Instance.Now;

    public double WorldTime
    {
        get
        {
            var zNet = net.Get();
            // NaN stands for no world clock while no ZNet exists.
            return zNet == null ? double.NaN : clock.Call(zNet);
        }
    }

    public long Owner(ObjectKey key)
    {
        // An unknown key reports owner 0.
        return objects.TryKey(key, out var identity) ? BodyWorld.CurrentOwner(identity) : 0L;
    }

    public object? Loaded(ObjectKey key)
    {
        // Returns null in batch mode, while no scene is present, or for an unknown key.
        if (UnityEngine.Application.isBatchMode || BodyWorld.Scene.Get() == null || !objects.TryKey(key, out var identity))
        {
            return null;
        }

        return BodyWorld.LoadedBody(identity);
    }

    public PeerIdentity Identity(long peer) => objects.Identity(peer);

    public void Warn(string text) => VolundPlugin.Warn($"body-holds: {text}");

    public byte[]? Read(ObjectKey key, string name)
    {
        return objects.TryKey(key, out var identity) ? BodyWorld.ReadRecord(identity, name) : null;
    }

    /// <summary>
    /// Only creatures and dropped items receive records; any other body type is ignored.
    /// </summary>
    public void Write(object body, string name, byte[] bytes)
    {
        if (body is Character creature)
        {
            BodyWorld.WriteRecord(creature, name, bytes);
        }

        if (body is ItemDrop item)
        {
            BodyWorld.WriteRecord(item, name, bytes);
        }
    }

    public Volund.Bodies.BodyLease? Claim(object body, Source source, Func<BodyFrame, float, Vector3> step)
    {
        if (body is Character creature)
        {
            return ClaimCreature(creature, source, step);
        }

        return body is ItemDrop item ? ClaimItem(item, source, step) : null;
    }

    private static Volund.Bodies.BodyLease? ClaimCreature(Character creature, Source source,
        Func<BodyFrame, float, Vector3> step)
    {
        // A null lease means the claim was declined, either because the bodies service is unusable
        // or because the creature is not ready for handoff.
        return Api.IsUsable(ServiceNames.Bodies) &&
               CreatureBodies.HandoffReady(creature, out _)
            ? CreatureBodies.Claim(creature, source, step, null)
            : null;
    }

    private static Volund.Bodies.BodyLease? ClaimItem(ItemDrop item, Source source,
        Func<BodyFrame, float, Vector3> step)
    {
        return Api.IsUsable(ServiceNames.LooseBodies)
            ? LooseBodies.Claim(item, source, step, null)
            : null;
    }

    // Note observations take no actuation: they change no body's force, so there is
    // nothing to sleep or wake — everyone applies the same notes the same way.
    public void Observed(Guid id, double deadline)
    {
    }

    public void Paid(Guid id)
    {
    }

    private void InstallNotes()
    {
        @field = Hash.Call("volund.body.hold-note.v1");
        var discard = typeof(HoldNetwork).GetMethod(nameof(DiscardNote),
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var inspect = typeof(HoldNetwork).GetMethod(nameof(InspectNote),
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var sweep = typeof(HoldNetwork).GetMethod(nameof(WorldLoaded),
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;

        var service = ServiceCatalog.BodyHolds;
        // The discard hook runs as a prefix on incoming data. The inspect hook runs as a postfix
        // on incoming data and as a prefix on outgoing data. The sweep runs as a prefix on world
        // load. If any one fails, every hook installed for the body-holds service is removed
        // before the exception is thrown.
        if (Hooks.Prefix(service, Incoming, discard) == null ||
            Hooks.Postfix(service, Incoming, inspect) == null ||
            Hooks.Prefix(service, Outgoing, inspect) == null ||
            Hooks.Prefix(service, HoldDependencies.Loaded, sweep) == null)
        {
            Hooks.Remove(service);
            throw new InvalidOperationException("Could not install observer note cleanup.");
        }
    }

    /// <summary>Removes the target's note when it still belongs to the given hold.</summary>
    public void Remove(ObjectKey target, Guid hold, bool publish, bool confirmAbsence = false)
    {
        if (!objects.TryKey(target, out var identity) || BodyWorld.Get(identity) is not { } zdo)
        {
            return;
        }

        var value = Note.Call(zdo, @field, null);
        // When a note exists, removal continues only if its id matches hold. When no note exists,
        // it continues only if confirmAbsence is set.
        if (value == null ? !confirmAbsence : HoldNote.Id(value) != hold)
        {
            return;
        }

        // An absent note counts as erased, so a confirmed absence can still be published.
        var erased = value == null || Erase.Call(zdo, @field);
        var local = PeerNetwork.Instance.Protocol.Local;
        // The data is marked dirty only when publish is requested, a nonzero local peer id exists,
        // and this peer currently owns the target.
        if (erased && publish && local != 0 && Owner(target) == local)
        {
            Dirty.Call(zdo);
        }
    }

    private static void DiscardNote([SuppressMessage("ReSharper", "InconsistentNaming")] ZDO __instance)
    {
        // The hooks stay installed while the service is down, but they do nothing during that
        // time.
        if (Live == null)
        {
            return;
        }

        try
        {
            // Erases the note from this data before the incoming method runs.
            Erase.Call(__instance!, @field);
        }
        catch (Exception exception)
        {
            // Errors are turned into a service fault instead of propagating into the patched game
            // method.
            ServiceStates.Fault(ServiceNames.BodyHolds, "removing an observer note", exception);
        }
    }

    private static void WorldLoaded()
    {
        if (Live == null)
        {
            return;
        }

        try
        {
            // The collection expression builds a one-element list holding the note field.
            Sweep.Call([@field]);
        }
        catch (Exception exception)
        {
            ServiceStates.Fault(ServiceNames.BodyHolds, "clearing saved observer notes", exception);
        }
    }

    /// <summary>Revalidates only a current note's local mirror against its current body.</summary>
    private static void InspectNote([SuppressMessage("ReSharper", "InconsistentNaming")] ZDO __instance)
    {
        var service = Live;
        if (service == null)
        {
            return;
        }

        try
        {
            var value = Note.Call(__instance!, @field, null);
            if (value == null)
            {
                return;
            }

            var target = PeerNetwork.Key(LooseBindings.Identity.Get(__instance!));
            // The note is erased unless the running service still recognises it as live for its
            // target.
            if (!service.NoteIsLive(target, value))
            {
                Erase.Call(__instance!, @field);
            }
        }
        catch (Exception exception)
        {
            ServiceStates.Fault(ServiceNames.BodyHolds, "checking an observer note", exception);
        }
    }
}

/// <summary>
///     Carries one service instance's owed endings across a load screen after its own
///     guard has closed. A replacement service never inherits the old set.
/// </summary>
internal sealed class HoldEndingDelivery : UnityEngine.MonoBehaviour
{
    internal HoldService? Service;

    private void Update()
    {
        // Update first runs after AddComponent has returned and Service has been assigned, so the
        // field is set by then.
        Service!.DeliverEndings();
        if (!Service.HasEndings)
        {
            // The object removes itself once no owed endings remain.
            Destroy(gameObject);
        }
    }
}
