/*
 * Answers world queries about bodies through game members bound once in static fields: liquid and
 * footing checks, lookups of networked object data by id, size-capped byte records stored on that
 * data, and aim-based selection of creatures or loose items. Selection runs a ray from the
 * caster's eye level through AimedCollider and First, then accepts the hit only if VisibleContact
 * finds an unblocked line from the eye to the target's nearest collider point within reach.
 * Writers publish only when the body is owned here and the loaded scene object for the id is the
 * same instance passed in.
 */
using System;
using Volund.Contracts.Sync;
using Volund.Contracts.Primitives;
using Volund.Registry.Dependencies;
using UnityEngine;

namespace Volund.Game;

public static class BodyWorld {
    private static readonly GameMethod<Func<ZDOMan, ZDOID, ZDO>> Lookup = Bind.Method<Func<ZDOMan, ZDOID, ZDO>>(BodyDependencies.Lookup);
    private static readonly GameMethod<Func<ZDO, long>> Owner = Bind.Method<Func<ZDO, long>>(BodyDependencies.Owner);
    private static readonly GameMethod<Func<ZNetScene, ZDOID, GameObject>> Find = Bind.Method<Func<ZNetScene, ZDOID, GameObject>>(BodyDependencies.Find);
    private static readonly GameMethod<Func<ZDO, string, byte[], byte[]>> Record = Bind.Method<Func<ZDO, string, byte[], byte[]>>(BodyDependencies.Record);
    private static readonly GameMethod<Action<ZDO, string, byte[]>> Publish = Bind.Method<Action<ZDO, string, byte[]>>(BodyDependencies.Publish);
    private static readonly GameMethod<Func<Character, Vector3>> Eye = Bind.Method<Func<Character, Vector3>>(BodyDependencies.Eye);
    internal static readonly GameMethod<Func<Character, CapsuleCollider>> Capsule = Bind.Method<Func<Character, CapsuleCollider>>(BodyDependencies.Capsule);
    private static readonly GameMethod<Func<Character, ZDOID>> ObjectId = Bind.Method<Func<Character, ZDOID>>(BodyDependencies.ObjectId);
    private static readonly GameMethod<Func<ZDO, string, long, long>> PlayerId = Bind.Method<Func<ZDO, string, long, long>>(BodyDependencies.PlayerId);
    internal static readonly GameStaticGetter<ZNetScene> Scene = Bind.StaticGetter<ZNetScene>(BodyDependencies.Scene);
    private static readonly GameStaticGetter<ZDOMan> Data = Bind.StaticGetter<ZDOMan>(BodyDependencies.Data);
    private static readonly GameMethod<Func<ZDO, string, bool, bool>> SavedFlag = Bind.Method<Func<ZDO, string, bool, bool>>(BodyDependencies.SavedFlag);
    internal static readonly GameMethod<Func<Vector3, Vector3, float, int, QueryTriggerInteraction, RaycastHit[]>> Raycast = Bind.Method<Func<Vector3, Vector3, float, int, QueryTriggerInteraction, RaycastHit[]>>(BodyDependencies.Raycast);
    internal static readonly GameMethod<Func<Collider, Vector3, Vector3>> Closest = Bind.Method<Func<Collider, Vector3, Vector3>>(BodyDependencies.Closest);
    /// <summary>
    /// The volume is returned through the ref argument; TryStillWaterline ignores the float result.
    /// </summary>
    private delegate float WaterLevel(Vector3 sample, ref WaterVolume volume);
    private static readonly GameMethod<WaterLevel> VolumeAt = Bind.Method<WaterLevel>(BodyDependencies.WaterVolumeAt);
    private static readonly GameField<WaterVolume, float> WaterOffset = Bind.Field<WaterVolume, float>(BodyDependencies.WaterOffset);
    /// <summary>
    /// Layers a foot can stand on, used only by the downward footing cast.
    /// </summary>
    private static readonly int FootingLayers = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small", "blocker", "vehicle");
    /// <summary>
    /// Layers the aim ray can hit; triggers are excluded separately by
    /// QueryTriggerInteraction.Ignore.
    /// </summary>
    private static readonly int Mask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle", "character_ghost");
    public static bool TryWaterSurface(Vector3 sample, out float height, out bool inTar) {
        inTar = false;
        height = 0f;
        if (LooseDependencies.Liquid.Resolved == null) return false;
        // Tar is tested before water; results above -10000 count as a surface, so a tar hit
        // returns false with inTar set and height left at 0.
        inTar = LooseBindings.Liquid.Call(sample, 1f, LiquidType.Tar) > -10000f;
        if (inTar) return false;
        height = LooseBindings.Liquid.Call(sample, 1f, LiquidType.Water);
        return height > -10000f;
    }

    public static bool TryWaterFooting(Player player, Vector3 feet, float reach, float wave, out RaycastHit hit, out float waterline) {
        hit = default;
        waterline = wave;
        // The cast starts 0.01 above the feet and runs reach + 0.02 so ground exactly at foot
        // level is still found; hits on rigidbodies or anything under a Ship are rejected as
        // footing.
        if (!player || LooseDependencies.Ground.Resolved == null || !FixedSurface.Footprint.First(player, feet + Vector3.up * .01f, Vector3.down, reach + .02f, out hit, out _, FootingLayers) || hit.rigidbody || hit.collider.GetComponentInParent<Ship>()) return false;
        // The waterline is only ever lowered: with wave 10.3 and a still level of 10.0 it becomes
        // 10.0, and it stays at wave when the ground is above the wave or no matching volume is
        // found.
        if (hit.point.y < wave && TryStillWaterline(feet - Vector3.up * reach, wave, out float still)) waterline = Mathf.Min(wave, still);
        return true;
    }

    public static bool TryStillWaterline(Vector3 sample, float wave, out float still) {
        still = 0f;
        if (BodyDependencies.WaterVolumeAt.Resolved == null || BodyDependencies.WaterOffset.Resolved == null || LooseDependencies.WaterSurface.Resolved == null) return false;
        WaterVolume volume = null;
        VolumeAt.Call(sample, ref volume);
        // The volume counts only if its own surface at the sample matches the wave height, so a
        // neighbouring volume's still level is not paired with this wave.
        if (!volume || !Mathf.Approximately(LooseBindings.WaterSurface.Call(volume, sample, 1f), wave)) return false;
        still = volume.transform.position.y + WaterOffset.Get(volume);
        return true;
    }
    /// <summary>
    /// A live player needs a nonzero "playerID" and a "dead" flag that is false or absent.
    /// </summary>
    public static bool LivePlayer(ZDOID id) { ZDO z = Get(id); return z != null && PlayerId.Call(z, "playerID", 0L) != 0L && !SavedFlag.Call(z, "dead", false); }
    /// <summary>
    /// Returns null whenever the data manager is not available, which every id-based query below
    /// turns into false, 0 or null.
    /// </summary>
    private static ZDO Get(ZDOID id) { ZDOMan z = Data.Get(); return z != null ? Lookup.Call(z, id) : null; }
    public static bool Exists(ZDOID id) => Get(id) != null;
    public static long CurrentOwner(ZDOID id) { ZDO z = Get(id); return z != null ? Owner.Call(z) : 0L; }
    public static long CharacterIdentity(ZDOID id) { ZDO z = Get(id); return z != null ? PlayerId.Call(z, "playerID", 0L) : 0L; }
    public static ZDOID Id(Character c) => ObjectId.Call(c);
    /// <summary>
    /// A Character component is preferred over an ItemDrop on the same object.
    /// </summary>
    public static Component LoadedBody(ZDOID id) { GameObject o = Find.Call(Scene.Get(), id); return o == null ? null : (Component)o.GetComponent<Character>() ?? o.GetComponent<ItemDrop>(); }
    public static Character Loaded(ZDOID id) { GameObject o = Find.Call(Scene.Get(), id); return o == null ? null : o.GetComponent<Character>(); }
    /// <summary>
    /// Keys are stored under the "volund.body." prefix; missing or over-4096-byte records give
    /// null, and a copy is returned so callers cannot alter the stored array.
    /// </summary>
    public static byte[] ReadRecord(ZDOID id, string key) { ZDO z = Get(id); byte[] b = z == null ? null : Record.Call(z, "volund.body." + key, null); return b != null && b.Length <= 4096 ? (byte[])b.Clone() : null; }
    public static bool WriteRecord(Character c, string key, byte[] bytes) {
        // Players, oversized or null payloads and bodies whose view is not owned here are refused,
        // as is any write once shutdown is pending.
        if (Volund.Control.Callbacks.Guard.ShutdownPending || !c || c is Player || bytes == null || bytes.Length > 4096 || !CreatureBodies.OwnsView(c)) return false;
        // Writing needs the id to resolve to this exact loaded instance; a copy is published so
        // later changes to the caller's array do not reach the record.
        ZDO z = Get(Id(c)); if (z == null || Loaded(Id(c)) != c) return false; Publish.Call(z, "volund.body." + key, (byte[])bytes.Clone()); return true;
    }
    public static bool WriteRecord(ItemDrop item, string key, byte[] bytes) {
        // Because LoadedBody prefers Character, an item that also carries a Character never
        // matches here and is refused.
        if (!LooseBodies.Owns(item) || bytes == null || bytes.Length > 4096) return false; ZDOID id = LooseBodies.Id(item); ZDO z = Get(id); if (z == null || LoadedBody(id) != (Component)item) return false; Publish.Call(z, "volund.body." + key, (byte[])bytes.Clone()); return true;
    }

    private static Collider First(Character caster, Vector3 origin, Vector3 direction, float reach) {
        RaycastHit[] hits = Raycast.Call(origin, direction, reach, Mask, QueryTriggerInteraction.Ignore);
        Collider result = null; float nearest = Mathf.Infinity;
        // Hits are scanned for the smallest distance, skipping colliders under the caster;
        // colliders with no Character parent are kept.
        foreach (RaycastHit hit in hits) if (hit.distance < nearest && hit.collider.GetComponentInParent<Character>() != caster) { nearest = hit.distance; result = hit.collider; }
        return result;
    }

    /// <summary>
    /// Gives null when the selected body is an ItemDrop.
    /// </summary>
    public static Character Select(Character caster, Vector3 cameraOrigin, Vector3 direction, float reach) => SelectBody(caster, cameraOrigin, direction, reach) as Character;

    public static Component SelectBody(Character caster, Vector3 cameraOrigin, Vector3 direction, float reach) => SelectBody(caster, cameraOrigin, direction, reach, reach);

    public static Collider AimedCollider(Character caster, Vector3 cameraOrigin, Vector3 direction, float reach) {
        // Projects the camera-to-eye offset onto the direction, clamped at zero; with a unit
        // direction and a camera 4 units behind the eye the ray starts 4 units ahead, so bodies
        // between camera and caster are skipped.
        float ascent = Mathf.Max(0f, Vector3.Dot(Eye.Call(caster) - cameraOrigin, direction));
        return First(caster, cameraOrigin + direction * ascent, direction, reach);
    }

    public static Component SelectBody(Character caster, Vector3 cameraOrigin, Vector3 direction, float reach, float itemReach) {
        // The ray covers the longer of the two reaches, and each kind is then checked against its
        // own reach.
        Collider hit = AimedCollider(caster, cameraOrigin, direction, Mathf.Max(reach, itemReach));
        if (hit == null) return null;
        Character creature = hit.GetComponentInParent<Character>();
        // A hit under a Character is decided as a creature only; no item fallback is tried for it.
        if (creature != null) return VisibleContact(caster, creature, reach, out _) ? creature : null;
        ItemDrop loose = hit.GetComponentInParent<ItemDrop>();
        return LooseBodies.Available && loose != null && VisibleContact(caster, loose, itemReach, out _) ? loose : null;
    }

    public static bool VisibleContact(Character caster, Character target, float reach, out float distance) =>
        VisibleContact(caster, target, Capsule.Call(target), reach, out distance, out _);

    public static bool VisibleContact(Character caster, ItemDrop target, float reach, out float distance) =>
        VisibleContact(caster, target, reach, out distance, out _);

    public static bool VisibleContact(Character caster, ItemDrop target, float reach, out float distance, out Collider firstHit) {
        // Uses the first enabled, solid collider that moves with the item's own rigidbody; if none
        // exists the null collider makes the check fail.
        Collider collider = System.Array.Find(target.GetComponentsInChildren<Collider>(), c => c.enabled && !c.isTrigger && c.attachedRigidbody == target.GetComponent<Rigidbody>());
        return VisibleContact(caster, target, collider, reach, out distance, out firstHit);
    }

    private static bool VisibleContact(Character caster, Component target, Collider collider, float reach, out float distance, out Collider firstHit) {
        firstHit = null; distance = float.PositiveInfinity;
        if (collider == null || !collider.enabled) return false;
        Vector3 from = Eye.Call(caster), delta = Closest.Call(collider, from) - from;
        // Other solid colliders on the same rigidbody can offer a nearer point; the nearest one
        // sets the distance and ray direction.
        foreach (Collider candidate in target.GetComponentsInChildren<Collider>())
            if (candidate != collider && candidate is not null and { isTrigger: false, enabled: true } && candidate.attachedRigidbody == collider.attachedRigidbody) {
                Vector3 other = Closest.Call(candidate, from) - from;
                if (other.sqrMagnitude < delta.sqrMagnitude) delta = other;
            }
        distance = delta.magnitude;
        if (distance > reach) return false;
        // An eye at or inside the collider counts as contact with no ray, leaving firstHit null.
        if (distance < .001f) return true;
        // The ray runs 0.01 past the measured distance so it reaches the surface: a point 2.5 away
        // is cast to 2.51.
        firstHit = First(caster, from, delta / distance, distance + .01f);
        // Contact holds only if the first collider hit belongs to the target itself, matched by
        // the target's own component type.
        return firstHit != null && firstHit.GetComponentInParent(target.GetType()) == target;
    }
}
