/*
 * Delivers contacts between the local player's body and other characters to registered listeners.
 * Watch adds a listener and, when not inside a listener callback, calls Observe, which attaches a
 * PlayerContactProbe to the current local player through Attach. Collisions arrive through Enter
 * with a Unity Collision, or through Overlap with a precomputed speed. Both pass the contact to
 * Listeners.Enter together with Owned as the filter. CheckLayers reads the game's layer-collision
 * matrix to build OverlapMask and reports the result as a probe outcome, and Shutdown clears the
 * listeners and forgets the probe.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;
using Volund.Checking;
using Volund.Control;
using Volund.Game;
using Volund.Registry.Dependencies;

namespace Volund;

/// <summary>
/// Character collisions on the local player: other creatures pushing the player body.
/// </summary>
public static class PlayerContacts
{
    internal static readonly ContactListeners Listeners = new(Callbacks.Guard, VolundPlugin.Warn);
    private static GameStaticField<Player> Local { get; } =
        Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
    private static GameField<Character, ZNetView> View { get; } =
        Bind.Field<Character, ZNetView>(MotionDependencies.NView);
    private static GameMethod<Func<ZNetView, bool>> Valid { get; } =
        Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsValid);
    private static GameMethod<Func<ZNetView, bool>> Owner { get; } =
        Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsOwner);
    private static GameAccessor<Collision, Rigidbody> Other { get; } =
        Bind.Accessor<Collision, Rigidbody>(MotionDependencies.CollisionRigidbody);
    private static GameAccessor<Collision, Vector3> Relative { get; } =
        Bind.Accessor<Collision, Vector3>(MotionDependencies.RelativeVelocity);
    private static GameMethod<Func<int, int, bool>> Ignored { get; } =
        Bind.Method<Func<int, int, bool>>(MotionDependencies.ContactMatrix);
    internal static readonly GameMethod<Func<Character, Vector3>> Velocity =
        Bind.Method<Func<Character, Vector3>>(MotionDependencies.ContactSpeed);
    private static PlayerContactProbe? _probe;
    internal static int OverlapMask { get; private set; }
    internal static void CheckLayers()
    {
        int player = LayerMask.NameToLayer("character");
        int peer = LayerMask.NameToLayer("character_net");
        if (player < 0 || peer < 0)
            throw new InvalidOperationException(
                "Missing character or character_net physics layer");
        // body is true when the matrix reports character against character_net as ignored, and
        // self when character against itself is.
        bool body = Ignored.Call(player, peer), self = Ignored.Call(player, player);
        // Only ignored pairs go into the mask: if just body is true the mask is 1 << peer, and if
        // neither is true it is 0.
        OverlapMask = (body ? (1 << peer) : 0) | (self ? (1 << player) : 0);
        string detail = "contacts with remotely simulated bodies: "
            + (body ? "not delivered" : "delivered");
        VolundPlugin.LogInfo("player-contacts: " + detail);
        VolundPlugin.Check.ApplyProbe([new EntryResult(MotionDependencies.ContactMatrix,
            EntryOutcome.Ok, detail)]);
    }
    public static IDisposable Watch(Source source, Action<PlayerBodyContact> entered)
    {
        var handle = Listeners.Add(source, entered);
        // While a listener callback is running, the listener is still added but attaching is
        // skipped here.
        if (!Callbacks.Guard.InCallback) Observe();
        return handle;
    }
    internal static void Observe()
    {
        if (!Listeners.Active) return;
        ServiceGate.TryRun(
            "player-contacts", "attaching local collision receiver", Attach);
    }
    internal static PlayerContactProbe? CurrentProbe => _probe;
    private static void Attach()
    {
        Player? player = Local.Get();
        // Returns early when there is no local player, or when the probe already belongs to this
        // player, so repeated Observe calls keep one probe.
        if ((player == null)
            || (_probe != null && _probe.Player == (UnityEngine.Object)player)) return;
        // An existing probe component is reused before a new one is added, so reattaching after
        // Shutdown clears _probe does not stack components.
        _probe = player.GetComponent<PlayerContactProbe>()
            ?? player.gameObject.AddComponent<PlayerContactProbe>();
        _probe.Player = player;
    }
    internal static void Overlap(Player? p, Character? c, float speed)
    {
        Listeners.Enter(new(p!, c!, speed), Owned);
    }
    private static bool Owned(PlayerBodyContact contact)
    {
        var p = (Player?)contact.Player;
        // A contact counts only for the current local player with a non-null other character, and
        // only while that player's ZNetView is valid and owned here.
        if (p == null || p != Local.Get() || (Character?)contact.Other == null)
            return false;
        var v = View.Get(p);
        return v != null && Valid.Call(v) && Owner.Call(v);
    }
    internal static void Enter(Player p, Collision collision)
    {
        if (!Listeners.Active) return;
        ServiceGate.TryRun("player-contacts", "reading a body collision", () =>
        {
            Rigidbody other = Other.Get(collision);
            // The Rigidbody check uses Unity's bool conversion, which is false for a missing or
            // destroyed body, and contacts with the player itself are dropped.
            if (other && other.TryGetComponent<Character>(out var character)
                && character != p)
                Listeners.Enter(new(p, character,
                    Relative.Get(collision).magnitude), Owned);
        });
    }
    internal static void Shutdown()
    {
        Listeners.Clear();
        _probe = null;
    }
}
