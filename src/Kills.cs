/*
 * Exposes kill reports and damage credit as two events backed by one KillDelivery. Install builds
 * that delivery from the peer protocol, the callback guard and a World adapter, and Stop disposes
 * and clears it. Adding a handler goes through RequireDelivery, so it needs both services and an
 * installed delivery. Removing a handler tolerates a stopped delivery. The nested World gives the
 * delivery the network time, a warning sink and a player id for each connection.
 */
using System;
using Volund.Checking;
using Volund.Contracts;
using Volund.Control;
using Volund.Game;
using Volund.Net;

namespace Volund;

/// Kill evidence reported by the server to its connected clients.
public static class Kills
{
    internal static KillDelivery Delivery { get; private set; }

    internal static void Install()
    {
        // Install reads PeerNetwork.Instance.Protocol at this moment and creates a new World each
        // call. The delivery stays in place until Stop disposes it.
        Delivery = new KillDelivery(PeerNetwork.Instance.Protocol, Callbacks.Guard, new World());
    }

    internal static void Stop()
    {
        Delivery?.Dispose();
        Delivery = null;
    }

    private static KillDelivery RequireDelivery()
    {
        Api.Require("damage-credit");
        Api.Require("peer-channel");
        // The two Require calls run before the null check. When no delivery is installed, the
        // subscriber gets a ServiceUnavailableException that reports damage-credit as disabled.
        return Delivery ?? throw new ServiceUnavailableException(new ServiceStatus(
            "damage-credit", ServiceState.Disabled, null, "Kill delivery is inactive."));
    }
    /// Connected server: a validated kill is ready to report.
    public static event Action<KillReport> Reported
    {
        // Both events share Listen: the first bool picks the Reported list (true) or the Credited
        // list (false), and the last bool adds (true) or removes (false).
        add => RequireDelivery().Listen(true, value, true);
        // The null-conditional makes unsubscribing after Stop do nothing instead of throwing.
        remove => Delivery?.Listen(true, value, false);
    }
    /// Client role: this client contributed damage to a valid kill.
    public static event Action<KillReport> Credited
    {
        add => RequireDelivery().Listen(false, value, true);
        remove => Delivery?.Listen(false, value, false);
    }

    /// Connected-simulation bindings onto the dependency-free delivery core.
    private sealed class World : IKillWorld
    {
        private readonly GameStaticField<Player> local =
            Bind.StaticField<Player>(Registry.Dependencies.MotionDependencies.LocalPlayer);
        public double Now => PeerNetwork.Instance.Now;
        public void Warn(string error) => VolundPlugin.Warn(error);

        /// A peer's reported player id, or 0 when that peer cannot be identified;
        /// the local role uses its own profile identity.
        public long Player(PeerConnection connection)
        {
            // Remote peers resolve through Peers.TryIdentify, which also fails for a stale or
            // unrouted handle and then yields 0. The local node reads the identity of the bound
            // local Player instead.
            if (connection.Peer != Peers.Local)
                return Peers.TryIdentify(connection, out var who) ? who.ReportedPlayerId : 0L;
            return Health.LocalIdentity(local.Get());
        }
    }
}
