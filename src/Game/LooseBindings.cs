/*
 * Declares delegate shapes and static handles that bind game members through Bind: physics sweeps
 * and overlap queries, heightmap data, water and liquid levels, ward areas, zone loading state and
 * item drops. Each handle comes from a descriptor in LooseDependencies, except AngularVelocity,
 * which comes from MotionDependencies. Every field is static readonly, so each binding is created
 * once when the class is first initialized and is then shared by all callers. If any Bind call
 * throws, the whole class fails to initialize and none of its handles can be used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Volund.Registry.Dependencies;

namespace Volund.Game;

internal static class LooseBindings
{
    /// <summary>
    /// A named delegate is needed because Func cannot declare an out parameter, and the RaycastHit
    /// result is returned through one.
    /// </summary>
    internal delegate bool SweepBody(Rigidbody body, Vector3 direction, out RaycastHit hit, float distance, QueryTriggerInteraction triggers);

    internal delegate int BoxCast(Vector3 center, Vector3 halfSize, Vector3 direction, RaycastHit[] results, Quaternion rotation, float distance, int mask, QueryTriggerInteraction triggers);

    internal delegate int GroundRay(Vector3 origin, Vector3 direction, RaycastHit[] hits, float distance, int mask, QueryTriggerInteraction triggers);

    /// <summary>
    /// Uses a named delegate because the separation direction and depth come back through two out
    /// parameters, which Func cannot express.
    /// </summary>
    internal delegate bool Penetration(Collider a, Vector3 atA, Quaternion rotationA, Collider b, Vector3 atB, Quaternion rotationB, out Vector3 direction, out float depth);

    /// <summary>
    /// This is the only handle bound as an accessor, and the only one whose descriptor comes from
    /// MotionDependencies.
    /// </summary>
    internal static readonly GameAccessor<Rigidbody, Vector3> AngularVelocity = Bind.Accessor<Rigidbody, Vector3>(MotionDependencies.AngularVelocity);

    internal static readonly GameMethod<SweepBody> Sweep = Bind.Method<SweepBody>(LooseDependencies.Sweep);
    internal static readonly GameMethod<BoxCast> BoxSweep = Bind.Method<BoxCast>(LooseDependencies.BoxSweep);
    internal static readonly GameMethod<Func<List<Player>>> Players = Bind.Method<Func<List<Player>>>(LooseDependencies.Players);
    internal static readonly GameMethod<GroundRay> Ground = Bind.Method<GroundRay>(LooseDependencies.Ground);
    internal static readonly GameMethod<Penetration> Intersects = Bind.Method<Penetration>(LooseDependencies.Penetration);
    /// <summary>
    /// The last type argument, int, is the return value, and the caller supplies the Collider
    /// array.
    /// </summary>
    internal static readonly GameMethod<Func<Vector3, Vector3, float, Collider[], int, QueryTriggerInteraction, int>> Nearby = Bind.Method<Func<Vector3, Vector3, float, Collider[], int, QueryTriggerInteraction, int>>(LooseDependencies.Nearby);

    /// <summary>
    /// Width and Scale are read from the same Heightmap instance that Vertex takes as its first
    /// argument.
    /// </summary>
    internal static readonly GameField<Heightmap, int> Width = Bind.Field<Heightmap, int>(LooseDependencies.Width);
    internal static readonly GameField<Heightmap, float> Scale = Bind.Field<Heightmap, float>(LooseDependencies.Scale);
    internal static readonly GameMethod<Func<Heightmap, int, int, float>> Vertex = Bind.Method<Func<Heightmap, int, int, float>>(LooseDependencies.Vertex);

    internal static readonly GameMethod<Func<WaterVolume, Vector3, float, float>> WaterSurface = Bind.Method<Func<WaterVolume, Vector3, float, float>>(LooseDependencies.WaterSurface);
    internal static readonly GameMethod<Func<LiquidSurface, Vector3, float>> LiquidSurface = Bind.Method<Func<LiquidSurface, Vector3, float>>(LooseDependencies.LiquidSurface);
    internal static readonly GameField<PrivateArea, float> WardRadius = Bind.Field<PrivateArea, float>(LooseDependencies.WardRadius);

    /// <summary>
    /// Instance members bound as Func take their target as the first argument, so Loaded needs the
    /// ZoneSystem obtained from this getter.
    /// </summary>
    internal static readonly GameStaticGetter<ZoneSystem> Zones = Bind.StaticGetter<ZoneSystem>(LooseDependencies.Zones);
    internal static readonly GameMethod<Func<ZoneSystem, Vector3, bool>> Loaded = Bind.Method<Func<ZoneSystem, Vector3, bool>>(LooseDependencies.Loaded);
    internal static readonly GameMethod<Func<Vector3, Vector2s>> Zone = Bind.Method<Func<Vector3, Vector2s>>(LooseDependencies.Zone);
    internal static readonly GameMethod<Func<ZNetScene, Vector3, bool>> Ready = Bind.Method<Func<ZNetScene, Vector3, bool>>(LooseDependencies.Ready);
    /// <summary>
    /// Enabled and Inside each take a PrivateArea as their first argument, such as an entry from
    /// this static list.
    /// </summary>
    internal static readonly GameStaticField<List<PrivateArea>> Wards = Bind.StaticField<List<PrivateArea>>(LooseDependencies.Wards);
    internal static readonly GameMethod<Func<PrivateArea, bool>> Enabled = Bind.Method<Func<PrivateArea, bool>>(LooseDependencies.Enabled);
    internal static readonly GameMethod<Func<PrivateArea, Vector3, float, bool>> Inside = Bind.Method<Func<PrivateArea, Vector3, float, bool>>(LooseDependencies.Inside);

    internal static readonly GameMethod<Func<Vector3, float, LiquidType, float>> Liquid = Bind.Method<Func<Vector3, float, LiquidType, float>>(LooseDependencies.Liquid);

    internal static readonly GameField<ZDO, ZDOID> Identity = Bind.Field<ZDO, ZDOID>(LooseDependencies.Identity);
    internal static readonly GameMethod<Func<ItemDrop, bool>> Placed = Bind.Method<Func<ItemDrop, bool>>(LooseDependencies.Placed);
    internal static readonly GameStaticField<List<ItemDrop>> Drops = Bind.StaticField<List<ItemDrop>>(LooseDependencies.Drops);
}
