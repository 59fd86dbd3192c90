/*
 * Reports the owned local player's body contacts with other characters to registered listeners.
 * CheckLayers queries the bound contact-matrix method for the character and character_net layers,
 * builds OverlapMask and records the result as a probe entry. Watch adds a listener and, outside a
 * guarded callback, attaches a PlayerContactProbe component to the local player. Contacts then
 * arrive through Enter for rigidbody collisions or through Overlap with a given speed. Owned
 * filters every contact, and Shutdown clears the listeners and drops the probe.
 */
using System;
using Volund.Checking;
using Volund.Control;
using Volund.Game;
using Volund.Registry;
using Volund.Registry.Dependencies;
using UnityEngine;

namespace Volund;

/// Body contacts of the owned local player with other characters, fanned out
/// as read-only events.
public static class PlayerContacts
{
    internal static int OverlapMask { get; private set; }
    internal static void CheckLayers()
    {
        var characters = LayerMask.NameToLayer("character");
        var networked = LayerMask.NameToLayer("character_net");
        // The method throws when either layer name is missing, so no bit is ever shifted by a -1
        // layer.
        if (characters < 0 || networked < 0)
            throw new InvalidOperationException("Missing character or character_net physics layer");
        // A true result from Ignored is reported as contacts not delivered, and it adds that
        // layer's bit to OverlapMask. Example: character/character_net true and
        // character/character false give OverlapMask = 1 << networked only.
        var networkedIgnored = Ignored.Call(characters, networked);
        bool charactersIgnored = Ignored.Call(characters, characters);
        OverlapMask = (networkedIgnored ? 1 << networked : 0) | (charactersIgnored ? 1 << characters : 0);
        string report = "contacts with remotely simulated bodies: " + (networkedIgnored ? "not delivered" : "delivered");
        VolundPlugin.LogInfo("player-contacts: " + report);
        VolundPlugin.Check.ApplyProbe(new[] { new EntryResult(MotionDependencies.ContactMatrix, EntryOutcome.Ok, report) }, false);
    }
    internal static readonly ContactListeners Listeners = new ContactListeners(Callbacks.Guard, VolundPlugin.Warn);
    static readonly GameStaticField<Player> Local = Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
    static readonly GameField<Character, ZNetView> View = Bind.Field<Character, ZNetView>(MotionDependencies.NView);
    static readonly GameMethod<Func<ZNetView, bool>> Valid = Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsValid);
    static readonly GameMethod<Func<ZNetView, bool>> Owner = Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsOwner);
    static readonly GameAccessor<Collision, Rigidbody> Other = Bind.Accessor<Collision, Rigidbody>(MotionDependencies.CollisionRigidbody);
    static readonly GameAccessor<Collision, Vector3> Relative = Bind.Accessor<Collision, Vector3>(MotionDependencies.RelativeVelocity);
    static readonly GameMethod<Func<int, int, bool>> Ignored = Bind.Method<Func<int, int, bool>>(MotionDependencies.ContactMatrix);
    internal static readonly GameMethod<Func<Character, Vector3>> Velocity = Bind.Method<Func<Character, Vector3>>(MotionDependencies.ContactSpeed);

    static PlayerContactProbe _probe;
    internal static PlayerContactProbe CurrentProbe => _probe;

    /// Watch the local player's body contacts with other characters.
    public static IDisposable Watch(Source source, Action<PlayerBodyContact> entered)
    {
        var subscription = Listeners.Add(source, entered);
        // Inside a guarded callback, the listener is added but attaching is skipped here.
        if (!Callbacks.Guard.InCallback) Observe();
        return subscription;
    }

    internal static void Observe()
    {
        // Nothing is attached while no listener is registered. Attach runs under the
        // player-contacts service gate.
        if (!Listeners.Active) return;
        ServiceGate.TryRun("player-contacts", "attaching local collision receiver", Attach);
    }

    static void Attach()
    {
        var p = Local.Get();
        // Attach returns when there is no local player, or when the probe already watches that
        // same player. Otherwise it reuses an existing probe component on the player or adds one,
        // then points it at the player.
        if (!p || (_probe && _probe.Player == p)) return;
        _probe = p.GetComponent<PlayerContactProbe>()
            ?? p.gameObject.AddComponent<PlayerContactProbe>();
        _probe.Player = p;
    }

    static bool Owned(PlayerBodyContact contact)
    {
        var player = (Player)contact.Player;
        // A contact counts only when its player is the current local player and the other
        // character is alive as a Unity object. The player's network view must also be valid and
        // owned.
        if (!player || player != Local.Get() || !(Character)contact.Other) return false;
        var owner = View.Get(player);
        return owner && Valid.Call(owner) && Owner.Call(owner);
    }

    internal static void Overlap(Player p, Character c, float speed)
        => Listeners.Enter(new PlayerBodyContact(p, c, speed), Owned);

    /// A collision of the player with another character's rigidbody.
    internal static void Enter(Player p, Collision collision)
    {
        // Returning early avoids reading the collision when nobody listens.
        if (!Listeners.Active) return;
        ServiceGate.TryRun("player-contacts", "reading a body collision", () =>
        {
            var r = Other.Get(collision);
            // A collision is reported only when its rigidbody carries a Character other than the
            // player. The speed is the magnitude of the relative velocity: (3, 0, 4) gives 5.
            if (r && r.TryGetComponent<Character>(out var c) && c != p)
                Listeners.Enter(new PlayerBodyContact(p, c, Relative.Get(collision).magnitude), Owned);
        });
    }

    internal static void Shutdown() { Listeners.Clear(); _probe = null; }
}
