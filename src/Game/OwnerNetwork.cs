/*
 * Hosts the owner-request router in static state. Install builds the single OwnerNetwork and
 * starts a router on the peer protocol. Update runs the router each frame and closes it when an
 * outage is seen or the guarded update fails. Restart then builds a new router from the stopped
 * one once "owner-requests" is usable again, and Stop blocks further restarts. The instance
 * members resolve keys, owners, loaded bodies and identities for the router.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Volund.Contracts;
using Volund.Registry;
using Volund.Registry.Dependencies;
using Volund.Control;
using Volund.Net;

namespace Volund.Game;

/// <summary>Owner requests ride the peer channel. The shared routing lives in <see cref="OwnerRouter"/>, and this class
/// is the game side.</summary>
internal sealed class OwnerNetwork : IOwnerWorld
{
    private static OwnerNetwork installed;
    private static OwnerRouter stopped;
    /// <summary>
    /// The outage count of "owner-requests" at the moment the current router started. A different
    /// count later means an outage has happened since.
    /// </summary>
    private static long interruptions;
    private static bool shutDown;

    internal static OwnerRouter Router { get; private set; }

    internal static void Install()
    {
        Api.Require("peer-channel");
        installed = new OwnerNetwork();
        shutDown = false;
        stopped = null;
        Start(null);
    }

    // Used for the first start and for every restart. A restart hands over the stopped router so that its pending
    // answers are resumed.
    private static void Start(OwnerRouter previous)
    {
        // Taken before the router is built, so Interrupted stays false for this router until the
        // next outage.
        interruptions = ServiceStates.Interruptions("owner-requests");
        // Incoming messages go through Live, not through this router directly. After an outage, a
        // close, or while the service is unusable, Live is null and the message is dropped.
        Router = new OwnerRouter(installed, PeerNetwork.Instance.Protocol, Callbacks.Guard, message =>
            ServiceGate.TryRun("owner-requests", "receiving owner request", () => Live?.Receive(message)),
            previous);
        // Only a restart reopens requests on the new router.
        if (previous != null) Health.ReopenRequests(Router);
    }

    private static bool Interrupted => ServiceStates.Interruptions("owner-requests") != interruptions;
    internal static OwnerRouter Live =>
        Router is { } router && !Interrupted && Api.IsUsable("owner-requests") ? router : null;

    internal static OwnerRouter Running()
    {
        Api.Require("owner-requests");
        return Live ?? throw new ServiceUnavailableException(new ServiceStatus("owner-requests",
            ServiceState.Pending, null,
            "owner-requests: restarting after an outage; handlers registered before it are gone. " +
            "Register again after the next Volund update."));
    }

    internal static void Update()
    {
        // When the snapshot is stale, the update is not run at all. When the guarded update
        // reports failure, the router is closed as well.
        if (Router != null && (Interrupted || !ServiceGate.TryRun("owner-requests",
                "updating owner requests", () =>
            {
                // The router's update depends on the peer channel, so it is checked first.
                Api.Require("peer-channel");
                Router.Update();
            })))
            Close();
        // Runs on every Update, so a router closed here can be replaced in the same call if the
        // service is already usable.
        Restart();
    }

    /// <summary>Starts a new router from the stopped one once the service is usable again, unless it has been shut
    /// down.</summary>
    internal static void Restart()
    {
        // Does nothing while a router runs, before any Close, after Stop, or before Install.
        if (Router != null || stopped == null || installed == null || shutDown ||
            !Api.IsUsable("owner-requests")) return;
        // If the guarded start fails, stopped is kept so the next Update tries again.
        if (ServiceGate.TryRun("owner-requests", "restarting owner requests",
            () =>
            {
                // The new router's constructor depends on the peer channel.
                Api.Require("peer-channel");
                Start(stopped);
            }))
            stopped = null;
    }

    private static void Close()
    {
        var router = Router;
        Router = null;
        router?.Close();
        // Kept so that Restart can hand its pending answers to the next router.
        if (router != null) stopped = router;
    }

    internal static void Stop()
    {
        shutDown = true;
        Close();
        // Close has just stored the router, so it is cleared here to prevent any restart from it.
        stopped = null;
    }

    public Guid NewId() => Guid.NewGuid();
    public double Now => PeerNetwork.Instance.Now;
    public bool Available => PeerNetwork.Instance.Available && !Interrupted &&
                                  Api.IsUsable("owner-requests") && !Callbacks.Guard.ShutdownPending;
    public void Warn(string text) => VolundPlugin.Warn($"owner-requests: {text}");

    private readonly GameStaticField<List<long>> users = Bind.StaticField<List<long>>(OwnerDependencies.Users);
    private readonly Func<long, uint, ZDOID> key = Bind.Constructor<long, uint, ZDOID>(OwnerDependencies.Key);

    internal bool TryKey(ObjectKey target, out ZDOID id)
    {
        id = default;
        // Only users present in the bound static list yield a key. Otherwise the result is false
        // with a default id, and Owner then returns 0.
        if (!users.Get().Contains(target.User)) return false;
        id = key(target.User, target.Id);
        return true;
    }

    public long Owner(ObjectKey target) => ServiceGate.Run("owner-requests", "reading record owner", () =>
        TryKey(target, out var id) ? BodyWorld.CurrentOwner(id) : 0L, 0L);

    public object Loaded(ObjectKey target) => ServiceGate.Run("owner-requests",
        "resolving loaded body", () =>
        {
            // Returns null in batch mode, with no scene, or for an unknown key. Null is also the
            // fallback on a guarded failure.
            if (Application.isBatchMode || BodyWorld.Scene.Get() == null ||
                !TryKey(target, out var id))
                return null;
            return BodyWorld.LoadedBody(id);
        }, null);

    public PeerIdentity Identity(long peer) =>
        peer == Peers.Local ? PeerNetwork.Instance.LocalIdentity() :
            Peers.TryIdentify(peer, out var who) ? who : default;
}
