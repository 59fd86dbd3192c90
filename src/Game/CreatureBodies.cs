/*
 * Lets an outside source take over the movement of non-player monster characters through a lease,
 * by hooking the game's walking update, collision-stay and AI tick. Claim resolves a Creature
 * adapter, hands it to a BodySubject, and records it in Held and ByAI so the hooks can find it.
 * While a creature is held, Walk runs the subject's fixed step and skips the game's own walking
 * when the subject drove the body. Contact feeds collision contacts that the next Measure reports,
 * and Decision turns off AI decisions when the subject asks. Install must succeed before anything
 * resolves, and Shutdown closes every lease and empties both maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Volund.Bodies;
using static Volund.Control.Callbacks;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game;

public static class CreatureBodies
{
    /// <summary>
    /// True only when all three hooks attached; Resolve and Owns refuse to work while it is false.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Creatures with a live lease, keyed by character; Creature.End removes the entry unless a
    /// successor lease follows.
    /// </summary>
    private static readonly Dictionary<Character, Creature> Held = new();
    /// <summary>
    /// The same creatures keyed by their AI, so the AI tick postfix can find them.
    /// </summary>
    private static readonly Dictionary<BaseAI, Creature> ByAI = new();

    /// <summary>
    /// Handles bound through the registry to game members; the dependency key, not the field name,
    /// decides what each one reads, writes or calls.
    /// </summary>
    private static readonly GameField<Character, Rigidbody> Body = Bind.Field<Character, Rigidbody>(MotionDependencies.Body);
    private static readonly GameField<Character, ZNetView> View = Bind.Field<Character, ZNetView>(MotionDependencies.NView);
    internal static readonly GameField<Character, Vector3> Normal = Bind.Field<Character, Vector3>(MotionDependencies.LastGroundNormal);
    private static readonly GameField<Character, Vector3> Move = Bind.Field<Character, Vector3>(MotionDependencies.MoveDir);
    private static readonly GameField<Character, Vector3> Current = Bind.Field<Character, Vector3>(MotionDependencies.CurrentVel);
    private static readonly GameMethod<Func<Character, BaseAI>> AI = Bind.Method<Func<Character, BaseAI>>(BodyDependencies.GetAI);
    private static readonly GameMethod<Func<BaseAI, bool>> Sleeping = Bind.Method<Func<BaseAI, bool>>(BodyDependencies.Sleeping);
    private static readonly GameMethod<Func<Character, bool>> Flying = Bind.Method<Func<Character, bool>>(BodyDependencies.Flying);
    private static readonly GameMethod<Func<Character, bool>> Liquid = Bind.Method<Func<Character, bool>>(BodyDependencies.Liquid);
    private static readonly GameMethod<Func<Character, bool>> Attack = Bind.Method<Func<Character, bool>>(BodyDependencies.Attack);
    private static readonly GameMethod<Func<Character, bool>> Dead = Bind.Method<Func<Character, bool>>(MotionDependencies.IsDead);
    private static readonly GameMethod<Func<Character, bool>> Attached = Bind.Method<Func<Character, bool>>(MotionDependencies.IsAttached);
    internal static readonly GameMethod<Func<Character, bool>> Ground = Bind.Method<Func<Character, bool>>(MotionDependencies.IsOnGround);
    private static readonly GameMethod<Func<Character, Vector3>> Center = Bind.Method<Func<Character, Vector3>>(MotionDependencies.GetCenterPoint);
    internal static readonly GameMethod<Func<ZNetView, bool>> Valid = Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsValid);
    internal static readonly GameMethod<Func<ZNetView, bool>> Owner = Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsOwner);
    internal static readonly GameAccessor<Rigidbody, bool> Kinematic = Bind.Accessor<Rigidbody, bool>(MotionDependencies.IsKinematic);
    internal static readonly GameAccessor<Rigidbody, float> Mass = Bind.Accessor<Rigidbody, float>(MotionDependencies.Mass);
    internal static readonly GameAccessor<Rigidbody, bool> UsesGravity = Bind.Accessor<Rigidbody, bool>(MotionDependencies.UseGravity);
    internal static readonly GameAccessor<Rigidbody, Vector3> Velocity = Bind.Accessor<Rigidbody, Vector3>(MotionDependencies.LinearVelocity);
    internal static readonly GameStaticGetter<Vector3> Gravity = Bind.StaticGetter<Vector3>(MotionDependencies.Gravity);
    private static readonly GameField<BaseAI, float> PathTime = Bind.Field<BaseAI, float>(BodyDependencies.PathTime);
    private static readonly GameField<BaseAI, float> JumpTime = Bind.Field<BaseAI, float>(BodyDependencies.JumpTime);
    private static readonly GameField<BaseAI, List<Vector3>> Path = Bind.Field<BaseAI, List<Vector3>>(BodyDependencies.Path);
    /// <summary>
    /// Bound under the gravity-cancelling key; Write calls it with minus gravity as an
    /// acceleration.
    /// </summary>
    internal static readonly GameMethod<Action<Rigidbody, Vector3, ForceMode>> AddForce = Bind.Method<Action<Rigidbody, Vector3, ForceMode>>(BodyDependencies.CancelGravity);
    internal static readonly GameField<ZSyncTransform, bool> SyncedOwner = Bind.Field<ZSyncTransform, bool>(BodyDependencies.SyncedOwner);
    internal static readonly GameField<ZSyncTransform, bool> SyncVelocity = Bind.Field<ZSyncTransform, bool>(BodyDependencies.SyncVelocity);
    private static readonly GameField<Character, Rigidbody> Support = Bind.Field<Character, Rigidbody>(MotionDependencies.LastGroundBody);
    private static readonly GameMethod<Func<Rigidbody, Vector3, Vector3>> PointVelocity = Bind.Method<Func<Rigidbody, Vector3, Vector3>>(MotionDependencies.GetPointVelocity);
    private static readonly GameMethod<Func<Collision, ContactPoint[], int>> Contacts = Bind.Method<Func<Collision, ContactPoint[], int>>(MotionDependencies.CollisionGetContacts);
    /// <summary>
    /// One buffer shared by all creatures and reused on every collision, so its contents only hold
    /// for the Observe call that filled it.
    /// </summary>
    private static readonly ContactPoint[] ContactBuffer = new ContactPoint[32];
    internal static readonly GameMethod<Func<ZNetView, ZDO>> ViewData = Bind.Method<Func<ZNetView, ZDO>>(BodyDependencies.ViewData);

    /// <summary>
    /// True when the character has a ZSyncTransform with its synced-owner flag set and the local
    /// peer owns a valid view. carriesVelocity reports that transform's velocity-sync flag and is
    /// false without one; a null character gives false for both.
    /// </summary>
    public static bool HandoffReady(Character character, out bool carriesVelocity)
    {
        ZSyncTransform sync = character?.GetComponent<ZSyncTransform>();
        carriesVelocity = sync != null && SyncVelocity.Get(sync);
        return sync != null && SyncedOwner.Get(sync) && OwnsView(character);
    }

    /// <summary>
    /// Attaches the three hooks at priority 400. The &amp;&amp; chain stops at the first hook that
    /// returns null, so later hooks are not attempted and _installed stays false.
    /// </summary>
    internal static void Install()
    {
        if (!Api.IsUsable("bodies")) return;
        var owner = typeof(CreatureBodies);
        _installed =
            Hooks.Prefix(ServiceCatalog.Bodies, MotionDependencies.UpdateWalking,
                owner.GetMethod(nameof(Walk), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic), 400) != null &&
            Hooks.Postfix(ServiceCatalog.Bodies, MotionDependencies.OnCollisionStay,
                owner.GetMethod(nameof(Contact), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic), 400) != null &&
            Hooks.Postfix(ServiceCatalog.Bodies, BodyDependencies.BaseTick,
                owner.GetMethod(nameof(Decision), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic), 400) != null;
    }

    /// <summary>
    /// False whenever Resolve yields nothing, for example for a player, a non-monster AI or a
    /// creature whose Authority is not null.
    /// </summary>
    public static bool CanClaim(Character character, Source source) => Resolve(character)?.Subject.CanClaim(source) ?? false;

    /// <summary>
    /// frame is filled only when Resolve yields a creature; otherwise it stays default and the
    /// result is false.
    /// </summary>
    public static bool TryMeasure(Character character, out BodyFrame frame)
    {
        frame = default;
        Creature creature = Resolve(character);
        if (creature == null) return false;
        frame = creature.Measure();
        return true;
    }

    /// <summary>
    /// Returns null when the character cannot be resolved or the subject refuses the source. Only a
    /// granted lease registers the creature in both maps, and that registration is what makes Walk,
    /// Contact and Decision act on it.
    /// </summary>
    public static BodyLease Claim(Character character, Source source,
        Func<BodyFrame, float, System.Numerics.Vector3> step, Action<MotionEnd> ended)
    {
        Creature creature = Resolve(character);
        if (creature == null) return null;
        BodyLease lease = creature.Subject.Claim(source, step, ended);
        if (lease == null) return null;
        Held[character] = creature;
        ByAI[creature.AI] = creature;
        return lease;
    }

    /// <summary>
    /// Requires a view that is both valid and locally owned.
    /// </summary>
    internal static bool OwnsView(Character c)
    {
        ZNetView view = View.Get(c);
        return view != null && Valid.Call(view) && Owner.Call(view);
    }

    /// <summary>
    /// Reuses a held creature so its lease state carries over; otherwise builds a fresh,
    /// unregistered adapter, and only for MonsterAI characters. Players, calls from inside a
    /// callback, a pending shutdown and an unusable service all give null. Even a held creature is
    /// returned only while its Authority is null.
    /// </summary>
    private static Creature Resolve(Character character)
    {
        if (!_installed || Guard.InCallback || Guard.ShutdownPending || character == null ||
            character is Player || !Api.IsUsable("bodies")) return null;
        if (!Held.TryGetValue(character, out Creature creature))
        {
            BaseAI ai = AI.Call(character);
            if (ai is not MonsterAI) return null;
            creature = new Creature(character, ai);
        }
        return creature.Authority == null ? creature : null;
    }

    /// <summary>
    /// Prefix on the walking update, where returning true lets the game walk as usual. A held
    /// creature whose subject drove this step returns false, so the game's walking is skipped. On a
    /// fault the lease is closed and the game's walking is still skipped for this step.
    /// </summary>
    private static bool Walk(Character __instance, float dt)
    {
        if (Held.Count == 0 || !Held.TryGetValue(__instance, out Creature creature)) return true;
        try { return !creature.Tick(dt); }
        catch (Exception exception)
        {
            ServiceStates.Fault("bodies", "applying creature movement", exception);
            creature.Subject.Close();
            return false;
        }
    }

    private static void Contact(Character __instance, Collision collision)
    {
        // Only held creatures sample contacts.
        if (Held.TryGetValue(__instance, out Creature creature))
            ServiceGate.TryRun("bodies", "sampling creature contacts", () => creature.Observe(collision));
    }

    /// <summary>
    /// Postfix on the AI tick: a true result from the game can only be turned off here, never
    /// turned on. A held creature's subject may suppress the decision, and a fault closes the lease
    /// and forces false.
    /// </summary>
    private static void Decision(BaseAI __instance, ref bool __result)
    {
        if (!__result || !ByAI.TryGetValue(__instance, out Creature creature)) return;
        try { __result = !creature.Subject.SuppressDecision(); }
        catch (Exception exception)
        {
            ServiceStates.Fault("bodies", "checking creature control", exception);
            creature.Subject.Close();
            __result = false;
        }
    }

    internal static void Sweep()
    {
        if (Held.Count == 0) return;
        // A copy is iterated so Held can change while the subjects run.
        foreach (var creature in Held.Values.ToArray()) creature.Subject.Check();
    }

    internal static void Shutdown()
    {
        // Cleared first, so Owns and Resolve turn false while the leases close; both maps are then
        // cleared whatever Close left behind.
        _installed = false;
        foreach (var creature in Held.Values.ToArray()) creature.Subject.Close();
        Held.Clear();
        ByAI.Clear();
    }

    /// <summary>
    /// Adapter the BodySubject drives: it reads the character into BodyFrames and writes velocities
    /// back to its rigidbody. Body, view and ZDO are captured once, so Owns can tell when the
    /// character's components have been replaced.
    /// </summary>
    private sealed class Creature : IBodyAdapter, IBodyLocomotion
    {
        internal readonly BaseAI AI;
        internal readonly BodySubject Subject;
        private readonly Character _character;
        private readonly Rigidbody _body;
        private readonly ZNetView _view;
        private readonly ZDO _zdo;
        /// <summary>
        /// Set by any velocity write or stop; End restores AI state only when it is set.
        /// </summary>
        private bool _drove;
        /// <summary>
        /// Contacts seen since the last Tick; reset in Tick's finally block and in End.
        /// </summary>
        private int _contacts;
        private Vector3 _contact;
        /// <summary>
        /// Normal with the smallest y among those contacts; _contact holds its point.
        /// </summary>
        private Vector3 _steepest;
        /// <summary>
        /// The first contact after a reset is always kept. Later ones replace it only when their
        /// normal's y is lower or not comparable, as with NaN. Example: normals with y 1.0, 0.3 and
        /// 0.7 leave _steepest at y 0.3 and _contacts at 3. Non-owners ignore contacts.
        /// </summary>
        internal void Observe(Collision collision)
        {
            if (!Owns) return;
            int count = Contacts.Call(collision, ContactBuffer);
            for (int i = 0; i < count; i++)
            {
                ContactPoint point = ContactBuffer[i];
                if (_contacts++ <= 0 || !(point.normal.y >= _steepest.y))
                { _contact = point.point; _steepest = point.normal; }
            }
        }

        internal Creature(Character character, BaseAI ai)
        {
            _character = character; AI = ai;
            _body = Body.Get(character); _view = View.Get(character);
            // A null view leaves _zdo null, which makes Owns false from the start.
            _zdo = _view == null ? null : ViewData.Call(_view);
            Subject = new BodySubject(this, Guard, VolundPlugin.Warn);
        }

        /// <summary>
        /// Any swap of body, view or network object ends ownership instead of following the new
        /// component.
        /// </summary>
        private bool Owns => _installed && !Guard.ShutdownPending && _character != null && _body != null &&
            _view != null && _body == Body.Get(_character) && _view == View.Get(_character) &&
            Valid.Call(_view) && Owner.Call(_view) && _zdo != null && _zdo == ViewData.Call(_view) &&
            Api.IsUsable("bodies");
        /// <summary>
        /// Null means the subject may drive. Lost ownership gives OwnershipLost; a changed AI,
        /// kinematic body, death, liquid, flight, attack, attachment or sleep gives Blocked.
        /// </summary>
        public MotionEnd? Authority => !Owns ? MotionEnd.OwnershipLost :
            AI == null || CreatureBodies.AI.Call(_character) != AI || Kinematic.Get(_body) || Dead.Call(_character) ||
            Liquid.Call(_character) || Flying.Call(_character) || Attack.Call(_character) ||
            Attached.Call(_character) || Sleeping.Call(AI) ? MotionEnd.Blocked : null;
        /// <summary>
        /// Returns whether the subject drove this step. Contacts are cleared even when FixedStep
        /// throws, so each step counts only its own contacts.
        /// </summary>
        internal bool Tick(float dt) { try { return Subject.FixedStep(dt); } finally { _contacts = 0; } }
        private static System.Numerics.Vector3 Value(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);

        /// <summary>
        /// Support velocity is the grounded support body's velocity at the center point; it is zero
        /// when airborne or when no support body is recorded.
        /// </summary>
        public BodyFrame Measure()
        {
            UnityEngine.Vector3 body = Center.Call(_character);
            bool grounded = Ground.Call(_character);
            Rigidbody support = grounded ? Support.Get(_character) : null;
            return new BodyFrame(Value(body), Value(Velocity.Get(_body)), Value(Gravity.Get()), Value(Normal.Get(_character)),
                Mass.Get(_body), grounded, _contacts, Value(_contact), Value(_steepest),
                support == null ? default : Value(PointVelocity.Call(support, body)));
        }

        /// <summary>
        /// Zeros the game's move direction, its stored current velocity and the rigidbody velocity,
        /// so the creature halts in place, and marks the creature as driven.
        /// </summary>
        public void StopLocomotion()
        {
            Move.Set(_character, UnityEngine.Vector3.zero);
            Current.Set(_character, UnityEngine.Vector3.zero);
            Velocity.Set(_body, UnityEngine.Vector3.zero);
            _drove = true;
        }

        /// <summary>
        /// When the body uses gravity, an acceleration of minus gravity is added first to offset
        /// gravity's pull for this step. The move direction is zeroed along with the velocity
        /// write.
        /// </summary>
        public void Write(System.Numerics.Vector3 velocity)
        {
            var value = new UnityEngine.Vector3(velocity.X, velocity.Y, velocity.Z);
            if (UsesGravity.Get(_body)) AddForce.Call(_body, -Gravity.Get(), ForceMode.Acceleration);
            Move.Set(_character, UnityEngine.Vector3.zero);
            Velocity.Set(_body, value);
            _drove = true;
        }

        /// <summary>
        /// With a successor lease, only the contacts reset and the creature stays registered.
        /// Otherwise it leaves both maps. If it drove and still owns a living character with an AI,
        /// the path is emptied, path time is set to negative infinity, jump time is reset to zero
        /// and both movement vectors are zeroed.
        /// </summary>
        public void End(bool successor)
        {
            _contacts = 0;
            if (successor) return;
            Held.Remove(_character); ByAI.Remove(AI);
            if (!_drove || !Owns || AI == null || Dead.Call(_character)) return;
            Path.Get(AI).Clear(); PathTime.Set(AI, float.NegativeInfinity); JumpTime.Set(AI, 0f);
            Current.Set(_character, UnityEngine.Vector3.zero);
            Move.Set(_character, UnityEngine.Vector3.zero);
        }
    }
}
