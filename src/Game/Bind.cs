/*
 * Turns checked game dependencies into typed handles that resolve on first use, then uses those
 * handles to read network peers, world records, water levels and aimed bodies. Bind holds the
 * shared checks: Resolved, ExpectType and ExpectOwner. The Game* handle classes call these checks
 * once, cache the resulting delegate, accessor or member, and reuse it afterwards. BodyPeers and
 * BodyWorld keep their handles in static readonly fields, so nothing resolves until a method first
 * touches a handle. Targeting runs AimedCollider, then SelectBody, then VisibleContact, which
 * casts a second ray from the caster's eye to the nearest contact point on the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Volund.Checking;
using Volund.Registry;
using Dependencies = Volund.Registry.Dependencies;

namespace Volund.Game
{
    /// <summary>
    /// The gates that turn a checked dependency's resolved member into a live, typed handle. Every handle stores its
    /// dependency and resolves through Resolved on first use, so a member that failed its declared signature surfaces as
    /// DependencyUnavailableException instead of a NullReferenceException three frames away.
    /// </summary>
    internal static class Bind
    {
        internal static GameField<TOwner, TValue> Field<TOwner, TValue>(FieldDependency entry)
        {
            return new GameField<TOwner, TValue>(entry);
        }


        internal static GameStaticField<TValue> StaticField<TValue>(FieldDependency entry)
        {
            return new GameStaticField<TValue>(entry);
        }


        internal static GameMethod<TDelegate> Method<TDelegate>(MethodDependency entry) where TDelegate : Delegate
        {
            return new GameMethod<TDelegate>(entry);
        }


        /// <summary>
        /// A generic game method, closed over the element type given here.
        /// </summary>
        internal static GameMethod<TDelegate> GenericMethod<TDelegate, TArgument>(MethodDependency entry) where TDelegate : Delegate
        {
            return new GameMethod<TDelegate>(entry, typeof(TArgument));
        }


        /// <summary>
        /// Checks that the constructor builds exactly TResult, not a base or derived type, then
        /// compiles a one-argument factory. Each call compiles a new expression tree, so callers
        /// should keep the returned delegate.
        /// </summary>
        internal static Func<TArgument, TResult> Constructor<TArgument, TResult>(MethodDependency entry)
        {
            ConstructorInfo constructor = Resolved<ConstructorInfo>(entry);
            if (constructor.DeclaringType != typeof(TResult))
            {
                throw new DependencyUnavailableException(entry, "the constructor belongs to a different type.");
            }

            // The compiled lambda passes its single parameter straight to the constructor, so
            // TArgument must fit the constructor's only parameter or Expression.New throws.
            ParameterExpression argument = Expression.Parameter(typeof(TArgument));
            NewExpression creation = Expression.New(constructor, argument);
            return Expression.Lambda<Func<TArgument, TResult>>(creation, argument).Compile();
        }


        /// <summary>
        /// The two-argument form of the factory above: the same exact declaring-type check, with
        /// TFirst and TSecond matched to the constructor's parameters in order.
        /// </summary>
        internal static Func<TFirst, TSecond, TResult> Constructor<TFirst, TSecond, TResult>(MethodDependency entry)
        {
            ConstructorInfo constructor = Resolved<ConstructorInfo>(entry);
            if (constructor.DeclaringType != typeof(TResult))
            {
                throw new DependencyUnavailableException(entry, "the constructor belongs to a different type.");
            }

            ParameterExpression first = Expression.Parameter(typeof(TFirst));
            ParameterExpression second = Expression.Parameter(typeof(TSecond));
            NewExpression creation = Expression.New(constructor, first, second);
            return Expression.Lambda<Func<TFirst, TSecond, TResult>>(creation, first, second).Compile();
        }


        internal static GameProperty<TValue> Property<TValue>(PropertyDependency entry)
        {
            return new GameProperty<TValue>(entry);
        }


        internal static GameAccessor<TOwner, TValue> Accessor<TOwner, TValue>(PropertyDependency entry)
        {
            return new GameAccessor<TOwner, TValue>(entry);
        }


        internal static GameStaticGetter<TValue> StaticGetter<TValue>(PropertyDependency entry)
        {
            return new GameStaticGetter<TValue>(entry);
        }


        /// <summary>
        /// Builds a getter or setter delegate for a property after checking the value type and,
        /// when owner is given, the owner type. Static bindings pass a null owner and skip the
        /// owner check.
        /// </summary>
        internal static TDelegate Accessor<TDelegate>(PropertyDependency entry, Type valueType, Type owner, bool setter = false)
            where TDelegate : Delegate
        {
            PropertyInfo property = Resolved<PropertyInfo>(entry);
            ExpectType(entry, valueType, entry.PropertyType, "value");
            if (owner != null)
            {
                ExpectOwner(entry, owner, property);
            }

            string accessor = setter ? "setter" : "getter";
            // Passing true also finds non-public accessors; a property with only a getter yields
            // null here when a setter is asked for, and the reverse also holds.
            MethodInfo method = setter ? property.GetSetMethod(true) : property.GetGetMethod(true);
            if (method == null)
            {
                throw new DependencyUnavailableException(entry, "the property has no " + accessor + ".");
            }

            try
            {
                // With a null first argument, an instance accessor becomes an open delegate whose
                // first parameter receives the instance, as in Func<TOwner, TValue>; a static
                // accessor binds directly. A delegate shape that fits neither case throws
                // ArgumentException.
                return (TDelegate)Delegate.CreateDelegate(typeof(TDelegate), null, method);
            }
            catch (ArgumentException exception)
            {
                throw new DependencyUnavailableException(
                    entry,
                    "delegate type " + typeof(TDelegate).Name + " does not fit the " + accessor + " (" + exception.Message + ").");
            }
        }


        /// <summary>
        /// Every handle reaches its member through this gate. A null Resolved means the dependency
        /// failed the self-check; a non-null value of another kind, such as a MethodInfo where a
        /// FieldInfo was expected, gets the second message.
        /// </summary>
        internal static T Resolved<T>(Dependency entry) where T : class
        {
            if (entry.Resolved is T member)
            {
                return member;
            }

            string cause = entry.Resolved == null
                ? "it did not pass the start-up self-check."
                : "it resolved to an unexpected member kind.";
            throw new DependencyUnavailableException(entry, cause);
        }


        /// <summary>
        /// The comparison is textual: the text ReflectionView.Format produces for the binding's
        /// type must equal the declared text exactly, so a binding written as object against a
        /// declared long fails here.
        /// </summary>
        internal static void ExpectType(Dependency entry, Type actual, string declared, string role)
        {
            string formatted = ReflectionView.Format(actual);
            if (formatted != declared)
            {
                throw new DependencyUnavailableException(
                    entry,
                    "the binding's " + role + " type " + formatted + " does not match the declared " + declared + ".");
            }
        }


        /// <summary>
        /// The owner must be the member's declaring type or derive from it; a member with no
        /// declaring type skips the check.
        /// </summary>
        internal static void ExpectOwner(Dependency entry, Type owner, MemberInfo member)
        {
            if (member.DeclaringType != null && !member.DeclaringType.IsAssignableFrom(owner))
            {
                throw new DependencyUnavailableException(
                    entry,
                    "the binding's owner type " + owner.FullName + " is not a " + member.DeclaringType.FullName + ".");
            }
        }
    }


    /// <summary>
    /// An instance field, resolved once to an access delegate.
    /// </summary>
    internal sealed class GameField<TOwner, TValue>
    {
        /// <summary>
        /// The dependency stays as given; the accessor is built only when Accessor is first read.
        /// </summary>
        private readonly FieldDependency _entry;
        /// <summary>
        /// Null until the first successful Accessor read. A failed check throws before assignment,
        /// so the next read tries again and throws again.
        /// </summary>
        private AccessTools.FieldRef<TOwner, TValue> _ref;


        internal GameField(FieldDependency entry)
        {
            _entry = entry;
        }


        internal FieldDependency Entry
        {
            get
            {
                return _entry;
            }
        }


        /// <summary>
        /// Resolves the accessor now, so the self-check catches a malformed binding instead of the first frame that
        /// touches it.
        /// </summary>
        internal void Resolve()
        {
            _ = Accessor;
        }


        /// <summary>Writable in place, without copying the field's value.</summary>
        internal ref TValue Ref(TOwner owner)
        {
            return ref Accessor(owner);
        }


        internal TValue Get(TOwner owner)
        {
            return Accessor(owner);
        }


        internal void Set(TOwner owner, TValue value)
        {
            Accessor(owner) = value;
        }


        /// <summary>
        /// The first read resolves the field, checks the value type and then the owner type, and
        /// caches the ref accessor. Every later Get, Set, Ref or Resolve returns the cached
        /// delegate without checking again.
        /// </summary>
        private AccessTools.FieldRef<TOwner, TValue> Accessor
        {
            get
            {
                if (_ref != null)
                {
                    return _ref;
                }

                FieldInfo field = Bind.Resolved<FieldInfo>(_entry);
                Bind.ExpectType(_entry, typeof(TValue), _entry.FieldType, "value");
                Bind.ExpectOwner(_entry, typeof(TOwner), field);
                // FieldRefAccess yields a delegate that returns a reference to the field, so Set
                // writes through that reference and Ref hands it to the caller.
                return _ref = AccessTools.FieldRefAccess<TOwner, TValue>(field);
            }
        }
    }


    /// <summary>A static field, read through an expression compiled once.</summary>
    internal sealed class GameStaticField<TValue>
    {
        /// <summary>
        /// Cached after its type check so Set does not repeat it.
        /// </summary>
        private readonly FieldDependency _entry;
        private FieldInfo _field;
        /// <summary>
        /// Either a compiled field read or, when compiling fails, a reflection read; both are
        /// cached after the first Get.
        /// </summary>
        private Func<TValue> _get;


        internal GameStaticField(FieldDependency entry)
        {
            _entry = entry;
        }


        internal TValue Get()
        {
            if (_get != null)
            {
                return _get();
            }

            // Reading Field runs the resolve and type checks first, so a bad binding throws
            // DependencyUnavailableException here rather than inside the expression code.
            FieldInfo field = Field;
            try
            {
                // Expression.Field with a null instance builds a static field read; the lambda's
                // return type must match TValue, which ExpectType already checked as text.
                MemberExpression read = Expression.Field(null, field);
                _get = Expression.Lambda<Func<TValue>>(read).Compile();
            }
            catch (Exception)
            {
                // Any failure to build or compile falls back to FieldInfo.GetValue, which is
                // slower and unboxes into TValue on each call.
                _get = () => (TValue)field.GetValue(null);
            }

            return _get();
        }


        /// <summary>
        /// Writes go through reflection on every call; only the checked FieldInfo is cached.
        /// </summary>
        internal void Set(TValue value)
        {
            Field.SetValue(null, value);
        }


        /// <summary>
        /// Resolves and type-checks once, then returns the same FieldInfo on every later read.
        /// </summary>
        private FieldInfo Field
        {
            get
            {
                if (_field != null)
                {
                    return _field;
                }

                FieldInfo field = Bind.Resolved<FieldInfo>(_entry);
                Bind.ExpectType(_entry, typeof(TValue), _entry.FieldType, "value");
                return _field = field;
            }
        }
    }


    /// <summary>
    /// A method, resolved once to a typed delegate. Instance methods receive the instance as their first parameter; open
    /// generic methods are supplied their element type at bind time.
    /// </summary>
    internal sealed class GameMethod<TDelegate> where TDelegate : Delegate
    {
        private readonly MethodDependency _entry;
        private TDelegate _call;
        private readonly Type _argument;


        internal GameMethod(MethodDependency entry, Type argument = null)
        {
            _entry = entry;
            _argument = argument;
        }


        internal MethodDependency Entry
        {
            get
            {
                return _entry;
            }
        }


        /// <summary>
        /// The typed delegate, built once. An instance method becomes an open delegate whose first parameter receives the
        /// instance; a generic method is first closed over the element type given at bind time.
        /// </summary>
        internal TDelegate Call
        {
            get
            {
                if (_call != null)
                {
                    return _call;
                }

                MethodInfo method = Bind.Resolved<MethodInfo>(_entry);
                if (_argument != null)
                {
                    method = method.MakeGenericMethod(_argument);
                }

                try
                {
                    return _call = (TDelegate)Delegate.CreateDelegate(typeof(TDelegate), null, method);
                }
                catch (ArgumentException exception)
                {
                    throw new DependencyUnavailableException(
                        _entry,
                        "delegate type " + typeof(TDelegate).Name + " does not fit the method (" + exception.Message + ").");
                }
            }
        }
    }


    /// <summary>An instance property, read and written under the checked declared type.</summary>
    internal sealed class GameProperty<TValue>
    {
        private readonly PropertyDependency _entry;
        private PropertyInfo _property;


        internal GameProperty(PropertyDependency entry)
        {
            _entry = entry;
        }


        /// <summary>
        /// Reads through reflection on every call and unboxes into TValue. Only the value type is
        /// checked, so the instance is passed on as given.
        /// </summary>
        internal TValue Get(object instance)
        {
            return (TValue)Property.GetValue(instance, null);
        }


        internal void Set(object instance, TValue value)
        {
            Property.SetValue(instance, value, null);
        }


        /// <summary>
        /// Caches the PropertyInfo after the value-type check; unlike GameAccessor, no owner check
        /// and no delegate are built.
        /// </summary>
        private PropertyInfo Property
        {
            get
            {
                if (_property != null)
                {
                    return _property;
                }

                PropertyInfo property = Bind.Resolved<PropertyInfo>(_entry);
                Bind.ExpectType(_entry, typeof(TValue), _entry.PropertyType, "value");
                return _property = property;
            }
        }
    }


    /// <summary>Typed accessors for a property, resolved once per direction.</summary>
    internal sealed class GameAccessor<TOwner, TValue>
    {
        private readonly PropertyDependency _entry;
        /// <summary>
        /// Each direction is built separately, so a read-only property works for Get and throws
        /// only when Set is first called.
        /// </summary>
        private Func<TOwner, TValue> _get;
        private Action<TOwner, TValue> _set;


        internal GameAccessor(PropertyDependency entry)
        {
            _entry = entry;
        }


        internal TValue Get(TOwner owner)
        {
            // The first call builds and caches the getter, and later calls reuse it. A failed
            // build throws and leaves _get null.
            return (_get ?? (_get = Bind.Accessor<Func<TOwner, TValue>>(_entry, typeof(TValue), typeof(TOwner))))(owner);
        }


        internal void Set(TOwner owner, TValue value)
        {
            (_set ?? (_set = Bind.Accessor<Action<TOwner, TValue>>(_entry, typeof(TValue), typeof(TOwner), true)))
                (owner, value);
        }


        /// <summary>Resolves every direction the checked kind requires, so a write-only member fails the self-check.</summary>
        internal void Resolve()
        {
            // Only the directions the dependency declares as needed are forced, so a getter-only
            // dependency never checks for a setter here.
            if (_entry.NeedsGetter && _get == null)
            {
                _get = Bind.Accessor<Func<TOwner, TValue>>(_entry, typeof(TValue), typeof(TOwner));
            }

            if (_entry.NeedsSetter && _set == null)
            {
                _set = Bind.Accessor<Action<TOwner, TValue>>(_entry, typeof(TValue), typeof(TOwner), true);
            }
        }
    }


    /// <summary>A static property, read through a getter delegate resolved once.</summary>
    internal sealed class GameStaticGetter<TValue>
    {
        private readonly PropertyDependency _entry;
        private Func<TValue> _get;


        internal GameStaticGetter(PropertyDependency entry)
        {
            _entry = entry;
        }


        internal TValue Get()
        {
            // A null owner makes Bind.Accessor skip the owner check, and the static getter binds
            // with no instance parameter.
            return (_get ?? (_get = Bind.Accessor<Func<TValue>>(_entry, typeof(TValue), null)))();
        }
    }


    /// <summary>
    /// Body-side connection reads for network peers. The peer list is a live collection and an observed connection can be
    /// discarded between these reads; callers read ids only at the adapter edge and never retain the handles.
    /// </summary>
    public static class BodyPeers
    {
        /// <summary>
        /// Each handle resolves the first time a method below uses it, not when the class loads.
        /// </summary>
        private static readonly GameMethod<Func<ZNet, long, ZNetPeer>> Peer =
            Bind.Method<Func<ZNet, long, ZNetPeer>>(Dependencies.BodyDependencies.Peer);
        private static readonly GameMethod<Func<ZNet, List<ZNetPeer>>> Peers =
            Bind.Method<Func<ZNet, List<ZNetPeer>>>(Dependencies.BodyDependencies.Peers);
        private static readonly GameMethod<Func<ZNet, ZNetPeer>> ServerPeer =
            Bind.Method<Func<ZNet, ZNetPeer>>(Dependencies.BodyDependencies.ServerPeer);
        private static readonly GameMethod<Func<long>> LocalPeer =
            Bind.Method<Func<long>>(Dependencies.BodyDependencies.LocalPeer);
        private static readonly GameField<ZNetPeer, long> PeerId =
            Bind.Field<ZNetPeer, long>(Dependencies.BodyDependencies.PeerId);
        private static readonly GameField<ZNetPeer, ZRpc> Connection =
            Bind.Field<ZNetPeer, ZRpc>(Dependencies.BodyDependencies.Connection);
        private static readonly GameField<ZNetPeer, ZDOID> PeerCharacter =
            Bind.Field<ZNetPeer, ZDOID>(Dependencies.BodyDependencies.PeerCharacter);
        private static readonly GameAccessor<ZNet, ZDOID> LocalCharacter =
            Bind.Accessor<ZNet, ZDOID>(Dependencies.BodyDependencies.LocalCharacter);
        /// <summary>
        /// Reads the KeyUser property of a ZDOID value, boxed through GameProperty; Identify
        /// compares the result with the sender id.
        /// </summary>
        private static readonly GameProperty<long> Creator =
            Bind.Property<long>(Dependencies.NetDependencies.KeyUser);

        public static long Local
        {
            get
            {
                return LocalPeer.Call();
            }
        }


        /// <summary>
        /// A local server is its own peer. Otherwise the server peer's id is returned, or 0 when
        /// there is no server peer.
        /// </summary>
        public static long Server(ZNet net, bool localServer)
        {
            if (localServer)
            {
                return Local;
            }

            ZNetPeer peer = ServerPeer.Call(net);
            return peer == null ? 0L : PeerId.Get(peer);
        }


        /// <summary>
        /// Reads the peer list afresh on each call, so a count taken here can differ from the list
        /// At reads later.
        /// </summary>
        public static int Count(ZNet net)
        {
            return Peers.Call(net).Count;
        }


        public static long At(ZNet net, int index, out ZRpc rpc)
        {
            // A list index outside the current peer count throws ArgumentOutOfRangeException; no
            // bounds check runs first.
            ZNetPeer peer = Peers.Call(net)[index];
            rpc = Connection.Get(peer);
            return PeerId.Get(peer);
        }


        /// <summary>
        /// Returns null when no peer has this id, so callers must check before sending.
        /// </summary>
        public static ZRpc Route(ZNet net, long id)
        {
            ZNetPeer peer = Peer.Call(net, id);
            return peer == null ? null : Connection.Get(peer);
        }


        /// <summary>
        /// Resolves the sender's character, then accepts a player id only when both the character's
        /// KeyUser and its current owner equal the sender. For example, sender 42 with KeyUser 42,
        /// owner 42 and stored playerID 7 yields 7 and true, while owner 43 yields 0 and false.
        /// </summary>
        public static bool Identify(ZNet net, long sender, out ZDOID character, out long playerId)
        {
            ZNetPeer peer = Peer.Call(net, sender);
            // The local peer's character comes from the ZNet accessor rather than the peer list. A
            // remote sender with no peer gets the default ZDOID.
            character = sender == Local ? LocalCharacter.Get(net) : (peer == null ? default(ZDOID) : PeerCharacter.Get(peer));
            playerId = Creator.Get(character) == sender
                && BodyWorld.CurrentOwner(character) == sender
                ? BodyWorld.CharacterIdentity(character) : 0L;
            return playerId != 0L;
        }
    }

    /// <summary>Body-side direct reads for world ownership, visible bodies, storage, and collider geometry.</summary>
    public static class BodyWorld
    {
        private static readonly GameMethod<Func<ZDOMan, ZDOID, ZDO>> Lookup =
            Bind.Method<Func<ZDOMan, ZDOID, ZDO>>(Dependencies.BodyDependencies.Lookup);
        private static readonly GameMethod<Func<ZDO, long>> Owner =
            Bind.Method<Func<ZDO, long>>(Dependencies.BodyDependencies.Owner);
        private static readonly GameMethod<Func<ZNetScene, ZDOID, GameObject>> Find =
            Bind.Method<Func<ZNetScene, ZDOID, GameObject>>(Dependencies.BodyDependencies.Find);
        private static readonly GameMethod<Func<ZDO, string, byte[], byte[]>> Record =
            Bind.Method<Func<ZDO, string, byte[], byte[]>>(Dependencies.BodyDependencies.Record);
        private static readonly GameMethod<Action<ZDO, string, byte[]>> Publish =
            Bind.Method<Action<ZDO, string, byte[]>>(Dependencies.BodyDependencies.Publish);
        private static readonly GameMethod<Func<Character, Vector3>> Eye =
            Bind.Method<Func<Character, Vector3>>(Dependencies.BodyDependencies.Eye);
        internal static readonly GameMethod<Func<Character, CapsuleCollider>> Capsule =
            Bind.Method<Func<Character, CapsuleCollider>>(Dependencies.BodyDependencies.Capsule);
        private static readonly GameMethod<Func<Character, ZDOID>> ObjectId =
            Bind.Method<Func<Character, ZDOID>>(Dependencies.BodyDependencies.ObjectId);
        private static readonly GameMethod<Func<ZDO, string, long, long>> PlayerId =
            Bind.Method<Func<ZDO, string, long, long>>(Dependencies.BodyDependencies.PlayerId);
        internal static readonly GameStaticGetter<ZNetScene> Scene =
            Bind.StaticGetter<ZNetScene>(Dependencies.BodyDependencies.Scene);
        private static readonly GameStaticGetter<ZDOMan> Data =
            Bind.StaticGetter<ZDOMan>(Dependencies.BodyDependencies.Data);
        private static readonly GameMethod<Func<ZDO, string, bool, bool>> SavedFlag =
            Bind.Method<Func<ZDO, string, bool, bool>>(Dependencies.BodyDependencies.SavedFlag);
        private static readonly GameMethod<WaterLevel> VolumeAt =
            Bind.Method<WaterLevel>(Dependencies.BodyDependencies.WaterVolumeAt);
        private static readonly GameField<WaterVolume, float> WaterOffset =
            Bind.Field<WaterVolume, float>(Dependencies.BodyDependencies.WaterOffset);
        internal static readonly GameMethod<Func<Vector3, Vector3, float, int, QueryTriggerInteraction, RaycastHit[]>> Raycast =
            Bind.Method<Func<Vector3, Vector3, float, int, QueryTriggerInteraction, RaycastHit[]>>(Dependencies.BodyDependencies.Raycast);
        internal static readonly GameMethod<Func<Collider, Vector3, Vector3>> Closest =
            Bind.Method<Func<Collider, Vector3, Vector3>>(Dependencies.BodyDependencies.Closest);
        /// <summary>
        /// Layers a footing ray may stand on. Items and characters are left out, so a dropped item
        /// or a creature below the feet is not taken as ground.
        /// </summary>
        private static readonly int FootingLayers =
            LayerMask.GetMask(new[] { "terrain", "piece", "static_solid", "Default", "Default_small", "blocker", "vehicle" });
        /// <summary>
        /// Layers the aiming ray tests, covering items, characters and world geometry, so blocking
        /// walls and terrain count as first hits.
        /// </summary>
        private static readonly int Mask = LayerMask.GetMask(new[]
            {
                "item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
                "character", "character_net", "terrain", "vehicle", "character_ghost"
            });

        /// <summary>
        /// Matches a game method that reports a level for a position and hands back the containing
        /// volume through the ref parameter.
        /// </summary>
        private delegate float WaterLevel(Vector3 sample, ref WaterVolume volume);


        public static bool TryWaterSurface(Vector3 sample, out float height, out bool inTar)
        {
            inTar = false;
            height = 0.0f;
            // Returning early keeps a failed Liquid dependency from reaching its binding.
            if (Dependencies.LooseDependencies.Liquid.Resolved == null) return false;
            // Levels at or below -10000 mean no liquid. Tar is tested first, and standing in tar
            // returns false with height left at 0.
            inTar = LooseBindings.Liquid.Call(sample, 1.0f, LiquidType.Tar) > -10000.0f;
            if (inTar) return false;
            height = LooseBindings.Liquid.Call(sample, 1.0f, LiquidType.Water);
            return height > -10000.0f;
        }

        /// <summary>
        /// Casts a footing ray from just above the feet and accepts only a hit that has no
        /// rigidbody and no Ship parent. When that ground lies under the wave surface, the
        /// waterline may drop to the still-water level.
        /// </summary>
        public static bool TryWaterFooting(Player player, Vector3 feet, float reach, float wave, out RaycastHit hit, out float waterline)
        {
            hit = default;
            waterline = wave;
            if (!player || Dependencies.LooseDependencies.Ground.Resolved == null) return false;
            bool standable;
            // The start is lifted 0.01 and the reach padded by 0.02, so the ray still meets ground
            // the feet are touching or slightly below.
            if (!FixedSurface.Footprint.First(player, feet + Vector3.up * 0.01f, Vector3.down, reach + 0.02f, out hit, out standable, FootingLayers)
                || hit.rigidbody || hit.collider.GetComponentInParent<Ship>()) return false;
            // Takes the lower of the two levels: wave 30.4 with still 30.0 gives 30.0, while a
            // still level of 30.6 leaves the waterline at 30.4.
            if (hit.point.y < wave && TryStillWaterline(feet - Vector3.up * reach, wave, out float still))
                waterline = Mathf.Min(wave, still);
            return true;
        }

        /// <summary>
        /// The still-water ceiling under one centre ray: live, ready, exact at the sample's horizontal position, and
        /// actually the column the Liquid query reported there. A wave crest or a volume the query ignored fails the last
        /// test and leaves the surface alone.
        /// </summary>
        public static bool TryStillWaterline(Vector3 sample, float wave, out float still)
        {
            still = 0.0f;
            // All three dependencies must have resolved; otherwise the method returns false before
            // any binding is used.
            if (Dependencies.BodyDependencies.WaterVolumeAt.Resolved == null
                || Dependencies.BodyDependencies.WaterOffset.Resolved == null
                || Dependencies.LooseDependencies.WaterSurface.Resolved == null) return false;
            WaterVolume volume = null;
            // The game method writes the containing volume into volume, which stays null when the
            // sample lies outside all volumes.
            VolumeAt.Call(sample, ref volume);
            // Unity's bool conversion also rejects a destroyed volume. The reported surface must
            // match the caller's wave level, so a query that came from another column fails here.
            if (!volume || !Mathf.Approximately(LooseBindings.WaterSurface.Call(volume, sample, 1.0f), wave)) return false;
            // The still level is the volume's height plus its offset field: a volume at y 28 with
            // offset 2 gives 30.
            still = volume.transform.position.y + WaterOffset.Get(volume);
            return true;
        }

        /// <summary>
        /// True only when the record exists, its "playerID" is non-zero and its "dead" flag is
        /// unset, with both reads defaulting to not-a-player and alive.
        /// </summary>
        public static bool LivePlayer(ZDOID id)
        {
            ZDO zdo = Get(id);
            return zdo != null && PlayerId.Call(zdo, "playerID", 0L) != 0L && !SavedFlag.Call(zdo, "dead", false);
        }


        /// <summary>
        /// Returns null rather than throwing when there is no data manager, so every reader below
        /// treats that case as a missing record.
        /// </summary>
        internal static ZDO Get(ZDOID id)
        {
            ZDOMan data = Data.Get();
            return data == null ? null : Lookup.Call(data, id);
        }


        public static bool Exists(ZDOID id)
        {
            return Get(id) != null;
        }


        /// <summary>
        /// Returns 0 when the record is missing, the same value Identify treats as no owner.
        /// </summary>
        public static long CurrentOwner(ZDOID id)
        {
            ZDO zdo = Get(id);
            return zdo == null ? 0L : Owner.Call(zdo);
        }


        public static long CharacterIdentity(ZDOID id)
        {
            ZDO zdo = Get(id);
            return zdo == null ? 0L : PlayerId.Call(zdo, "playerID", 0L);
        }


        public static ZDOID Id(Character c)
        {
            return ObjectId.Call(c);
        }


        /// <summary>
        /// Prefers a Character on the loaded object and falls back to an ItemDrop. The result is
        /// null when the object is not loaded or carries neither component.
        /// </summary>
        public static Component LoadedBody(ZDOID id)
        {
            GameObject obj = Find.Call(Scene.Get(), id);
            if (obj == null) return null;
            Character body = obj.GetComponent<Character>();
            // The cast to object makes this a plain reference check, bypassing Unity's overloaded
            // equality.
            return (object)body == null ? obj.GetComponent<ItemDrop>() : body;
        }


        public static Character Loaded(ZDOID id)
        {
            GameObject obj = Find.Call(Scene.Get(), id);
            return obj == null ? null : obj.GetComponent<Character>();
        }


        /// <summary>
        /// Keys live under the "volund.body." prefix. A missing record or one over 4096 bytes reads
        /// as null, and the caller gets a copy of the bytes rather than the array Record returned.
        /// </summary>
        public static byte[] ReadRecord(ZDOID id, string key)
        {
            ZDO zdo = Get(id);
            byte[] bytes = zdo == null ? null : Record.Call(zdo, "volund.body." + key, null);
            return bytes != null && bytes.Length <= 4096 ? (byte[])bytes.Clone() : null;
        }


        /// <summary>
        /// Refuses during shutdown, for players, for null or oversized data and for creatures whose
        /// view this side does not own. It then writes only if the loaded object for the id is this
        /// exact instance.
        /// </summary>
        public static bool WriteRecord(Character c, string key, byte[] bytes)
        {
            if (Control.Callbacks.Guard.ShutdownPending || c == null || c is Player
                || bytes == null || bytes.Length > 4096 || !CreatureBodies.OwnsView(c)) return false;
            ZDO zdo = Get(Id(c));
            if (zdo == null || !ReferenceEquals(Loaded(Id(c)), c)) return false;
            // Publishing a copy means later edits to the caller's array do not change the bytes
            // handed to Publish.
            Publish.Call(zdo, "volund.body." + key, (byte[])bytes.Clone());
            return true;
        }


        public static bool WriteRecord(ItemDrop item, string key, byte[] bytes)
        {
            // Applies the same 4096-byte limit and the same exact-instance test as the creature
            // overload, with ownership decided by LooseBodies.
            if (!LooseBodies.Owns(item) || bytes == null || bytes.Length > 4096) return false;
            ZDOID id = LooseBodies.Id(item);
            ZDO zdo = Get(id);
            if (zdo == null || !ReferenceEquals(LoadedBody(id), item)) return false;
            Publish.Call(zdo, "volund.body." + key, (byte[])bytes.Clone());
            return true;
        }

        /// <summary>
        /// Keeps the nearest hit that does not belong to the caster, scanning every hit because
        /// none is assumed sorted. Returns null when nothing else is hit within reach.
        /// </summary>
        private static Collider First(Character caster, Vector3 origin, Vector3 direction, float reach)
        {
            RaycastHit[] hits = Raycast.Call(origin, direction, reach, Mask, QueryTriggerInteraction.Ignore);
            Collider best = null; float distance = float.PositiveInfinity;
            foreach (RaycastHit hit in hits)
                if (hit.distance < distance && hit.collider.GetComponentInParent<Character>() != caster) { distance = hit.distance; best = hit.collider; }
            return best;
        }

        public static Character Select(Character caster, Vector3 cameraOrigin, Vector3 direction, float reach)
        {
            return SelectBody(caster, cameraOrigin, direction, reach) as Character;
        }

        public static Component SelectBody(Character caster, Vector3 cameraOrigin, Vector3 direction, float reach)
        {
            return SelectBody(caster, cameraOrigin, direction, reach, reach);
        }

        /// <summary>The first collider not belonging to the caster along the camera ray, started level with the
        /// caster's eye.</summary>
        public static Collider AimedCollider(
            Character caster,
            Vector3 cameraOrigin,
            Vector3 direction,
            float reach)
        {
            // Projects the eye onto the camera ray, clamped at 0, and starts the cast there. With
            // a camera 3 units behind the eye along a unit direction, the ray starts 3 units
            // ahead, past anything between the camera and the caster.
            float advance = Mathf.Max(0.0f, Vector3.Dot(Eye.Call(caster) - cameraOrigin, direction));
            return First(caster, cameraOrigin + direction * advance, direction, reach);
        }

        /// <summary>Creature and loose-item candidates require one independently visible capsule or item contact.</summary>
        public static Component SelectBody(
            Character caster,
            Vector3 cameraOrigin,
            Vector3 direction,
            float reach,
            float itemReach)
        {
            // One cast uses the longer of the two reaches; each kind of target is then held to its
            // own reach by VisibleContact.
            Collider collider = AimedCollider(caster, cameraOrigin, direction, Mathf.Max(reach, itemReach));
            Character character = collider == null ? null : collider.GetComponentInParent<Character>();
            // A collider under a Character always decides the outcome: an ItemDrop on the same
            // collider is never considered.
            if (character != null)
            {
                float creatureDistance;
                return VisibleContact(caster, character, reach, out creatureDistance) ? character : null;
            }

            // Items count only when LooseBodies reports itself available.
            ItemDrop item = collider == null ? null : collider.GetComponentInParent<ItemDrop>();
            if (!LooseBodies.Available || item == null) return null;
            float itemDistance;
            return VisibleContact(caster, item, itemReach, out itemDistance) ? item : null;
        }

        public static bool VisibleContact(Character caster, Character target, float reach, out float distance)
        {
            // A creature is measured against its capsule collider.
            Collider first; return VisibleContact(caster, target, Capsule.Call(target), reach, out distance, out first);
        }

        public static bool VisibleContact(Character caster, ItemDrop target, float reach, out float distance)
        {
            Collider first; return VisibleContact(caster, target, reach, out distance, out first);
        }

        /// <summary>The first collider on the real tested path between the caster's own sight anchor and the nearest
        /// non-trigger target contact.</summary>
        public static bool VisibleContact(Character caster, ItemDrop target, float reach,
            out float distance, out Collider firstHit)
        {
            // Uses the first enabled, solid collider that moves with the item's own Rigidbody;
            // with none, the contact test below returns false.
            Collider targetCollider = System.Array.Find(
                target.GetComponentsInChildren<Collider>(), collider => collider.enabled && !collider.isTrigger
                && collider.attachedRigidbody == target.GetComponent<Rigidbody>());
            return VisibleContact(caster, target, targetCollider, reach, out distance, out firstHit);
        }

        /// <summary>
        /// Finds the nearest point from the eye across the main collider and its solid, enabled
        /// siblings on the same rigidbody. It then checks reach and requires the first ray hit
        /// along that line to belong to the target.
        /// </summary>
        private static bool VisibleContact(Character caster, Component target, Collider collider,
            float reach, out float distance, out Collider firstHit)
        {
            firstHit = null;
            distance = float.PositiveInfinity;
            if (collider == null || !collider.enabled) return false;
            Vector3 eye = Eye.Call(caster);
            Vector3 delta = Closest.Call(collider, eye) - eye;
            // Sibling colliders that move with a different rigidbody, such as those of a carried
            // object, are skipped so they cannot shorten the distance.
            foreach (Collider part in target.GetComponentsInChildren<Collider>())
            {
                if (part == collider || part.isTrigger || !part.enabled
                    || part.attachedRigidbody != collider.attachedRigidbody) continue;
                Vector3 candidate = Closest.Call(part, eye) - eye;
                if (candidate.sqrMagnitude < delta.sqrMagnitude) delta = candidate;
            }
            distance = delta.magnitude;
            if (distance > reach) return false;
            // An eye inside or touching the target counts as visible, and this also avoids
            // dividing by a near-zero distance.
            if (distance < 0.001f) return true;
            // The extra 0.01 lets the ray reach the contact surface itself. With the closest point
            // 2 units away, the ray is 2.01 long, and a wall at 1.5 is hit first, so the test
            // fails.
            firstHit = First(caster, eye, delta / distance, distance + 0.01f);
            // The hit collider must have this same target instance among its parents, found by
            // searching for the target's own component type.
            return firstHit != null && firstHit.GetComponentInParent(target.GetType()) == target;
        }
    }
}
