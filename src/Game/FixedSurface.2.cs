/*
 * Decides whether a body is touching fixed world geometry and keeps that contact as a surface that
 * can be checked again later. Capture casts rays from each of the body's own solid colliders and
 * keeps the nearest hit within the gap. It screens that hit through FixedRejection, which accepts
 * terrain with a Heightmap, natural prefabs, or parts of a static location or dungeon layout that
 * carry a network identity, and then sweeps the body to it with Clear. Restore, TryError and
 * Recapture trace a stored point along its normal again and compare identity, pose and normals
 * against the tolerance and alignment. The nested Footprint works from an aimed surface for the
 * local player: Sample and Measure cast a middle and two side support rays, test capsule clearance
 * and turns, and cache accepted contacts. WalkOn and StandingRoute build and check routes onto
 * adjoining supports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Volund.Bodies;
using Volund.Contracts;
using Volund.Control.Callbacks;
using Volund.Registry.Dependencies;

namespace Volund.Game;

/// <summary>
/// A contact between a body and fixed world geometry.
/// </summary>
public sealed partial class FixedSurface : IFixedContact, IFixedGroundContact
{
    /// <summary>
    /// The body this contact belongs to; TryError and Clear read its current transform, so
    /// BodyPoint stays usable as the body moves.
    /// </summary>
    private readonly Rigidbody _body;
    /// <summary>
    /// The collider that was hit. Later checks, from TryError to Footprint.CheckHere, compare new
    /// hits against this exact collider instance.
    /// </summary>
    private readonly Collider _surface;
    /// <summary>
    /// The support group chosen by FixedRejection: the Heightmap for terrain, the ZNetView for a
    /// natural prefab, or the Location or DungeonGenerator found by Layout. Clear and
    /// Footprint.Connected treat colliders with an equal group as one support.
    /// </summary>
    private readonly Component _supportGroup;
    /// <summary>
    /// Used twice: as the largest allowed drift of the stored point, and as half the length of the
    /// ray in Trace.
    /// </summary>
    private readonly float _tolerance;
    /// <summary>
    /// A cosine, not an angle: normals pass while their dot product is at least this value, so 1
    /// demands identical normals and lower values allow more tilt.
    /// </summary>
    private readonly float _alignment;
    /// <summary>
    /// Null for terrain, where FixedRejection returns before looking up a view; TryError then skips
    /// the identity check.
    /// </summary>
    private readonly ZNetView _view;

    /// <summary>
    /// The default ZDOID marks a surface with no network identity; FixedRejection refuses it for
    /// anything but terrain, and TryError and Restore compare identities with this comparer.
    /// </summary>
    private static readonly EqualityComparer<ZDOID> Ids = EqualityComparer<ZDOID>.Default;
    /// <summary>
    /// Casts the whole rigidbody along a direction and returns every hit; Clear uses it after the
    /// character box sweeps have passed.
    /// </summary>
    private static readonly GameMethod<Func<Rigidbody, Vector3, float, QueryTriggerInteraction, RaycastHit[]>> SweepAll =
        Bind.Method<Func<Rigidbody, Vector3, float, QueryTriggerInteraction, RaycastHit[]>>(BodyDependencies.ContactSweepAll);
    /// <summary>
    /// Finds a location near a world position; Layout calls it only after checking that
    /// ContactLocation resolved.
    /// </summary>
    private static readonly GameMethod<Func<Vector3, bool, Location>> LocationAt =
        Bind.Method<Func<Vector3, bool, Location>>(BodyDependencies.ContactLocation);
    /// <summary>
    /// GroundHeight and SnapOffset together rebuild the height at which a SnapToGround child would
    /// be placed, so Layout can match a snapped copy against its template.
    /// </summary>
    private static readonly GameMethod<Func<ZoneSystem, Vector3, float>> GroundHeight =
        Bind.Method<Func<ZoneSystem, Vector3, float>>(BodyDependencies.ContactGroundHeight);
    private static readonly GameField<SnapToGround, float> SnapOffset =
        Bind.Field<SnapToGround, float>(BodyDependencies.ContactSnapOffset);
    /// <summary>
    /// The collider a character last stood on; SupportsBody, Capture tracing, Clear and
    /// StandingRoute.Measure compare it with a surface's collider.
    /// </summary>
    private static readonly GameMethod<Func<Character, Collider>> GroundCollider =
        Bind.Method<Func<Character, Collider>>(BodyDependencies.GroundCollider);
    /// <summary>
    /// Vegetation and Prefab list the prefabs the zone system places, which Natural compares by
    /// name to decide whether a view counts as natural geometry.
    /// </summary>
    private static readonly GameField<ZoneSystem, List<ZoneSystem.ZoneVegetation>> Vegetation =
        Bind.Field<ZoneSystem, List<ZoneSystem.ZoneVegetation>>(BodyDependencies.Vegetation);
    private static readonly GameField<ZoneSystem.ZoneVegetation, GameObject> Prefab =
        Bind.Field<ZoneSystem.ZoneVegetation, GameObject>(BodyDependencies.VegetationPrefab);
    /// <summary>
    /// Prefab name of a network view, used by Natural and by Layout to pair an instance with its
    /// location template.
    /// </summary>
    private static readonly GameMethod<Func<ZNetView, string>> PrefabName =
        Bind.Method<Func<ZNetView, string>>(BodyDependencies.ViewPrefabName);
    /// <summary>
    /// StandVisual and StoneEffect give the child objects of an item stand and a boss stone under
    /// which LocationRejection refuses a collider.
    /// </summary>
    private static readonly GameField<ItemStand, GameObject> StandVisual =
        Bind.Field<ItemStand, GameObject>(BodyDependencies.StandVisual);
    private static readonly GameField<BossStone, GameObject> StoneEffect =
        Bind.Field<BossStone, GameObject>(BodyDependencies.StoneEffect);
    /// <summary>
    /// Masks built from layer names; a mask is 0 when the name is not a defined layer, and
    /// AvailableFor refuses capture when either character mask is 0.
    /// </summary>
    private static readonly int Terrain = LayerMask.GetMask("terrain");
    private static readonly int LocalCharacters = LayerMask.GetMask("character");
    private static readonly int RemoteCharacters = LayerMask.GetMask("character_net");
    /// <summary>
    /// Static, so Trace and CharacterPathClear share it across all instances. A query that fills
    /// all 32 slots may have dropped hits, so both callers treat a full buffer as failure.
    /// </summary>
    private static readonly RaycastHit[] TraceHits = new RaycastHit[32];
    /// <summary>
    /// Eye position of a character; AimFrom casts from it.
    /// </summary>
    private static readonly GameMethod<Func<Character, Vector3>> Eye =
        Bind.Method<Func<Character, Vector3>>(BodyDependencies.Eye);
    /// <summary>
    /// Reused by CharacterPathClear, which refills it on each sweep instead of allocating a new
    /// list.
    /// </summary>
    private readonly List<Collider> _sweepParts = [];

    /// <summary>Whether the body's character currently stands on this surface.</summary>
    public bool SupportsBody =>
        BodyDependencies.GroundCollider.Resolved != null && _body &&
        _body.TryGetComponent(out Character character) &&
        CreatureBodies.Ground.Call(character) &&
        GroundCollider.Call(character) == _surface;
    /// <summary>Whether every binding needed to capture a surface for this subject is resolved.</summary>
    public static bool AvailableFor(Component subject) =>
        subject &&
        (subject is Character
            ? Api.IsUsable("bodies") && BodyDependencies.GroundCollider.Resolved != null
            : subject is ItemDrop && LooseBodies.Available &&
              MotionDependencies.AngularVelocity.Resolved != null) &&
        BodyDependencies.Vegetation.Resolved != null &&
        BodyDependencies.VegetationPrefab.Resolved != null &&
        BodyDependencies.ViewPrefabName.Resolved != null &&
        LooseDependencies.Ground.Resolved != null &&
        LooseDependencies.BoxSweep.Resolved != null &&
        BodyDependencies.ContactSweepAll.Resolved != null &&
        LocalCharacters != 0 && RemoteCharacters != 0 &&
        LooseDependencies.Zones.Resolved != null &&
        LooseDependencies.Identity.Resolved != null;
    /// <summary>A tree, rock or a prefab that the zone system places as vegetation.</summary>
    private static bool Natural(ZNetView view)
    {
        // Trees and mine rocks qualify by component alone. Any other view qualifies only if its
        // prefab name equals the name of a vegetation prefab, so without a zone system nothing
        // else does.
        if (view.GetComponent<TreeBase>() || view.GetComponent<MineRock>() ||
            view.GetComponent<MineRock5>()) return true;
        ZoneSystem zones = LooseBindings.Zones.Get();
        if (!zones) return false;
        string prefab = PrefabName.Call(view);
        // Null placements and destroyed prefabs are skipped; the first exact, case-sensitive name
        // match returns true.
        foreach (ZoneSystem.ZoneVegetation placement in Vegetation.Get(zones))
            if (placement != null && Prefab.Get(placement) is { } placed && placed &&
                placed.name == prefab) return true;
        return false;
    }
    /// <summary>
    /// Default for terrain, because FixedRejection leaves the identity unset when it accepts a
    /// Heightmap.
    /// </summary>
    public ZDOID Id { get; }
    public Vector3 Point { get; private set; }
    public Vector3 Normal { get; private set; }
    /// <summary>
    /// Point and normal in the hit collider's local space, taken when the surface is built.
    /// Transforming them back and comparing with Point and Normal shows whether the collider has
    /// moved.
    /// </summary>
    public Vector3 LocalPoint { get; private set; }
    public Vector3 LocalNormal { get; private set; }
    /// <summary>
    /// The contact in the body's local space; TryError and Capture turn it back into world space
    /// through the body's current transform. Footprint builds its surfaces with a zero body point.
    /// </summary>
    public Vector3 BodyPoint { get; }
    /// <summary>
    /// Computes the local point and normal from the collider's transform at construction time;
    /// Restore afterwards overwrites all four geometry properties with the stored values.
    /// </summary>
    private FixedSurface(Rigidbody body, RaycastHit hit, ZNetView view, ZDOID id, Component group, Vector3 bodyPoint, float tolerance, float alignment)
    {
        _body = body;
        _surface = hit.collider;
        _view = view;
        _supportGroup = group;
        Id = id;
        Point = hit.point;
        Normal = hit.normal;
        LocalPoint = _surface.transform.InverseTransformPoint(Point);
        LocalNormal = _surface.transform.InverseTransformDirection(Normal);
        BodyPoint = bodyPoint;
        _tolerance = tolerance;
        _alignment = alignment;
    }
    /// <summary>
    /// Finds the static layout a non-natural collider belongs to, trying in order: a Location under
    /// a LocationProxy among its parents, the DungeonGenerator above its Room, and finally an
    /// inactive template child of a nearby location that matches the view. Returns null when none
    /// applies, which FixedRejection turns into a refusal.
    /// </summary>
    private static Component Layout(Collider c, ZNetView view)
    {
        Location location = c.GetComponentInParent<Location>();
        // A location counts only when a LocationProxy sits above it.
        if (location && location.GetComponentInParent<LocationProxy>()) return location;
        Room room = c.GetComponentInParent<Room>();
        if (room && room.GetComponentInParent<DungeonGenerator>() is { } generator) return generator;
        // The template search needs a view for its position and prefab name, and the location
        // lookup binding; without either the collider has no layout.
        if (!view || BodyDependencies.ContactLocation.Resolved == null) return null;
        location = LocationAt.Call(view.transform.position, true);
        if (!location || !location.GetComponentInParent<LocationProxy>()) return null;
        string prefab = PrefabName.Call(view);
        // Inactive children are included, because only inactive ones are compared below.
        foreach (ZNetView child in location.GetComponentsInChildren<ZNetView>(true))
        {
            // A template must be inactive, share the view's prefab name and be rotated within half
            // a degree of the view.
            if (child.gameObject.activeSelf || PrefabName.Call(child) != prefab ||
                Quaternion.Angle(child.transform.rotation, view.transform.rotation) > 0.5f) continue;
            Vector3 position = child.transform.position;
            // Within 0.03 units of the view's position, the instance is taken to be this
            // template's copy.
            if (Vector3.Distance(position, view.transform.position) <= 0.03f) return location;
            // Once placed, a snapped template sits at ground height plus its snap offset. For
            // example, a template child at y 10 with ground height 12.4 and offset 0.1 is compared
            // at y 12.5, keeping its x and z.
            if (BodyDependencies.ContactGroundHeight.Resolved != null &&
                BodyDependencies.ContactSnapOffset.Resolved != null &&
                child.TryGetComponent(out SnapToGround built))
            {
                position.y = GroundHeight.Call(LooseBindings.Zones.Get(), position) +
                             SnapOffset.Get(built);
                if (Vector3.Distance(position, view.transform.position) <= 0.03f)
                    return location;
            }
        }
        return null;
    }
    /// <summary>
    /// Returns a reason when a layout collider sits under something that can change, or null when
    /// every behaviour in its parents is allowed. Destructibles and animation refuse first. Then
    /// each behaviour, active or not, must be allowed by LocationComponents, be one of the listed
    /// static kinds, or be an item stand or boss stone whose changing child does not contain the
    /// collider.
    /// </summary>
    private static string LocationRejection(Collider c)
    {
        if (c.GetComponentInParent<IDestructible>() != null)
            return "destructible location part";
        if (c.GetComponentInParent<Animator>() || c.GetComponentInParent<Animation>())
            return "animated location part";
        foreach (Behaviour behaviour in c.GetComponentsInParent<Behaviour>(true))
        {
            // A missing script makes the behaviour test false, so it skips the allow check and
            // reaches the default case, which names it as a missing script.
            if (behaviour && LocationComponents.Allows(behaviour.GetType())) continue;
            switch (behaviour)
            {
                case ZNetView: case LocationProxy: case Location: case Room:
                case DungeonGenerator: case SnapToGround: case TerrainModifier:
                case RuneStone: case Vegvisir: case OfferingBowl:
                case Teleport: case TeleportWorldTrigger:
                case SpawnArea: case SpawnPrefab: case TriggerSpawner: case LootSpawner:
                    continue;
                // Colliders under the stand's displayed item refuse, since that display can come
                // and go; without the bound field the stand cannot be checked and refuses
                // outright.
                case ItemStand stand: {
                    if (BodyDependencies.StandVisual.Resolved == null)
                        return "unverified stand display";
                    GameObject display = StandVisual.Get(stand);
                    if (display && c.transform.IsChildOf(display.transform))
                        return "removable stand display";
                    continue;
                }
                // The same rule applies to a boss stone: colliders under its lit effect object
                // refuse, and an unresolved field refuses every stone.
                case BossStone stone: {
                    if (BodyDependencies.StoneEffect.Resolved == null)
                        return "unverified boss stone effect";
                    GameObject lit = StoneEffect.Get(stone);
                    if (lit && c.transform.IsChildOf(lit.transform))
                        return "switchable boss stone effect";
                    continue;
                }
                // Any behaviour not listed above makes the collider unfit, and the reason names
                // its type.
                default:
                    return "unverified location behaviour " +
                           (behaviour ? behaviour.GetType().Name : "missing script");
            }
        }
        return null;
    }
    private static string FixedRejection(RaycastHit hit, out ZNetView view, out ZDOID id, out Component group) =>
        FixedRejection(hit.collider, out view, out id, out group);
    /// <summary>
    /// Classifies a collider as fixed or not, returning null when it is accepted or a reason when
    /// it is not. The outputs are reset first so a refusal leaves them empty. Dynamic kinds refuse
    /// before the terrain test. Terrain needs a Heightmap and gets no view or identity. Every other
    /// collider needs a valid network view, must be natural or part of a layout, and must carry a
    /// non-default identity.
    /// </summary>
    private static string FixedRejection(Collider c, out ZNetView view, out ZDOID id, out Component group)
    {
        view = null; id = default; group = null;
        if (!c) return "no collider";
        // The checks run in this order, so a movable part reports the first kind that matches even
        // when it is also on the terrain layer.
        if (c.attachedRigidbody) return "attached rigidbody";
        if (c.GetComponentInParent<Piece>()) return "piece";
        if (c.GetComponentInParent<WearNTear>()) return "wear and tear";
        if (c.GetComponentInParent<Door>()) return "door";
        if (c.GetComponentInParent<Ship>()) return "ship";
        if (c.GetComponentInParent<Character>()) return "character";
        if (c.GetComponentInParent<ItemDrop>()) return "item drop";
        if (c.GetComponentInParent<ZSyncTransform>()) return "synced transform";
        // Shift binds tighter than bitwise and, so this tests the collider's layer bit against the
        // terrain mask.
        if ((1 << c.gameObject.layer & Terrain) != 0)
        {
            group = c.GetComponentInParent<Heightmap>();
            return group ? null : "terrain without Heightmap";
        }
        view = c.GetComponentInParent<ZNetView>();
        if (!view) return "no network view";
        if (!CreatureBodies.Valid.Call(view)) return "invalid network view";
        // A natural prefab becomes its own group and skips the location rules.
        if (Natural(view)) group = view;
        else
        {
            group = Layout(c, view);
            if (!group) return "no matching location layout or natural prefab";
            // Only layout parts are screened by LocationRejection.
            if (LocationRejection(c) is { } reason) return reason;
        }
        // The identity read from the view's data must not be the default, or the surface could not
        // be matched again later.
        id = LooseBindings.Identity.Get(CreatureBodies.ViewData.Call(view));
        return Ids.Equals(id, default) ? "empty network identity" : null;
    }
    private static void Log(string text) => VolundPlugin.LogInfo("[Bind contact] " + text);
    /// <summary>
    /// Writes one diagnostic line per hit. It runs FixedRejection again with discarded outputs, so
    /// the line ends in the refusal reason or in accepted.
    /// </summary>
    private static void LogHit(RaycastHit hit, Rigidbody subject)
    {
        Collider collider = hit.collider;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        string rejected = FixedRejection(hit, out _, out _, out _) ?? "accepted";
        Log($"hit collider={collider.name}#{collider.GetInstanceID()} " +
            $"layer={LayerMask.LayerToName(collider.gameObject.layer)} " +
            $"prefabRoot={(view ? view.name : collider.transform.root.name)} " +
            $"Heightmap={collider.GetComponentInParent<Heightmap>() != null} " +
            $"Piece={collider.GetComponentInParent<Piece>() != null} " +
            $"Character={collider.GetComponentInParent<Character>() != null} " +
            $"ItemDrop={collider.GetComponentInParent<ItemDrop>() != null} " +
            $"ZSyncTransform={collider.GetComponentInParent<ZSyncTransform>() != null} " +
            $"rigidbody={(collider.attachedRigidbody ? collider.attachedRigidbody.name : "none")} " +
            $"ownBody={hit.rigidbody == subject} " +
            $"distance={hit.distance:R} point={hit.point:F5} normal={hit.normal:F5} " +
            $"fixed={rejected}");
    }
    /// <summary>
    /// The direction overloads cast every body part along the same direction.
    /// </summary>
    public static FixedSurface Capture(Component subject, Vector3 direction,
        float gap, float tolerance, float alignment) =>
        Capture(subject, direction, false, gap, tolerance, alignment, false);
    public static FixedSurface Capture(Component subject, Vector3 direction,
        float gap, float tolerance, float alignment, bool trace) =>
        Capture(subject, direction, false, gap, tolerance, alignment, trace);
    /// <summary>
    /// The point overloads aim each part from its bounds centre at a world point, and also require
    /// the chosen hit to land within tolerance of that point.
    /// </summary>
    public static FixedSurface CaptureAt(Component subject, Vector3 point,
        float gap, float tolerance, float alignment) =>
        Capture(subject, point, true, gap, tolerance, alignment, false);
    public static FixedSurface CaptureAt(Component subject, Vector3 point,
        float gap, float tolerance, float alignment, bool trace) =>
        Capture(subject, point, true, gap, tolerance, alignment, trace);
    /// <summary>
    /// Over all of the body's own solid colliders, picks the hit with the smallest gap between part
    /// and surface. It accepts that hit only if FixedRejection passes and the body can be swept to
    /// it. Returns null when capture is unavailable, when the subject has no rigidbody, or when no
    /// part found a close enough fixed hit.
    /// </summary>
    private static FixedSurface Capture(Component subject, Vector3 aim, bool worldPoint,
        float gap, float tolerance, float alignment, bool trace)
    {
        if (trace)
            Log($"capture subject={subject} aim={aim:F5} worldPoint={worldPoint} " +
                $"gap={gap:R} tolerance={tolerance:R} terrainMask={Terrain}");
        if (!AvailableFor(subject))
        {
            if (trace) Log("capture unavailable");
            return null;
        }
        Rigidbody body = subject.GetComponent<Rigidbody>();
        if (!body)
        {
            if (trace) Log("subject has no rigidbody");
            return null;
        }
        RaycastHit hit = default;
        float best = float.PositiveInfinity;
        Vector3 bestBodyPoint = default;
        // Only enabled, non-trigger colliders attached to this very rigidbody are probed;
        // colliders of other rigidbodies in the hierarchy are skipped.
        foreach (Collider collider in subject.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != body)
            {
                if (trace)
                    Log($"skip part={collider.name} enabled={collider.enabled} " +
                        $"trigger={collider.isTrigger} ownBody={collider.attachedRigidbody == body}");
                continue;
            }
            // The direction argument is used as given, so it must already be unit length.
            Vector3 direction = worldPoint
                ? (aim - collider.bounds.center).normalized
                : aim;
            // Written as a negation so that a NaN direction also skips. A zero vector skips too,
            // for instance when the aim point is the part's own centre.
            if (!(direction.sqrMagnitude >= .99f))
            {
                if (trace)
                    Log($"skip part={collider.name} direction={direction:F5}");
                continue;
            }
            // The ray starts at the bounds centre, so the bounds' half-diagonal reaches its corner
            // and the gap extends past it. Extents of (0.5, 1, 0.5) give about 1.225, and a gap of
            // 0.1 makes a ray of about 1.325.
            float length = collider.bounds.extents.magnitude + gap;
            RaycastHit[] hits = BodyWorld.Raycast.Call(
                collider.bounds.center, direction, length, -5,
                QueryTriggerInteraction.Ignore);
            if (trace)
            {
                Log($"part={collider.name} ray origin={collider.bounds.center:F5} " +
                    $"extents={collider.bounds.extents:F5} direction={direction:F5} " +
                    $"length={length:R} mask=-5 hits={hits.Length}");
                foreach (RaycastHit traceHit in hits.OrderBy(h => h.distance)) LogHit(traceHit, body);
            }
            RaycastHit candidate = default;
            float candidateDistance = float.PositiveInfinity;
            // The nearest hit that is not the body itself becomes this part's candidate.
            foreach (RaycastHit found in hits)
            {
                if (found.rigidbody == body) continue;
                if (found.distance >= candidateDistance) continue;
                candidateDistance = found.distance;
                candidate = found;
            }
            if (!candidate.collider) continue;
            // The distance from the part's closest point to the hit is the real gap, whatever
            // point the ray started from.
            Vector3 onBody = BodyWorld.Closest.Call(collider, candidate.point);
            float separation = Vector3.Distance(onBody, candidate.point);
            // A candidate counts only if its gap is within the allowed gap and strictly smaller
            // than the best so far, and, for a point aim, if it lies within tolerance of the aim.
            // An equal gap keeps the earlier part.
            bool consider = !(separation > gap || separation >= best ||
                              worldPoint && Vector3.Distance(candidate.point, aim) > tolerance);
            if (trace)
                Log($"nearest={candidate.collider.name}#{candidate.collider.GetInstanceID()} " +
                    $"onBody={onBody:F5} gap={separation:R}/{gap:R} " +
                    $"previousBest={best:R} aimError={Vector3.Distance(candidate.point, aim):R} " +
                    $"consider={consider}");
            if (!consider)
                continue;
            best = separation;
            hit = candidate;
            // Stored in the body's local space so it moves with the body later.
            bestBodyPoint = body.transform.InverseTransformPoint(onBody);
        }
        // If no part qualified, hit is still default with no collider, and FixedRejection refuses
        // it as having no collider.
        string rejected = FixedRejection(hit, out ZNetView view, out ZDOID id, out Component group);
        if (rejected != null) { if (trace) Log($"capture rejected: {rejected}"); return null; }
        FixedSurface surface = new(
            body, hit, view, id, group, bestBodyPoint,
            tolerance, alignment);
        // Sweeps the body along the vector from its chosen point to the surface point; a blocked
        // path discards the capture.
        bool clear = surface.Clear(ToN(hit.point - body.transform.TransformPoint(bestBodyPoint)), trace);
        if (trace)
        {
            if (subject is Character character)
            {
                Collider ground = GroundCollider.Call(character);
                Log($"grounded={CreatureBodies.Ground.Call(character)} " +
                    $"lastGround={ground?.name}#{ground?.GetInstanceID()} " +
                    $"matches={ground == hit.collider}");
            }
            Log($"selected={hit.collider.name}#{hit.collider.GetInstanceID()} " +
                $"normal={hit.normal:F5} clearance={clear}");
        }
        return clear ? surface : null;
    }
    /// <summary>
    /// Rebuilds a saved surface by tracing again along the saved normal. The traced collider must
    /// pass FixedRejection with the same identity. The saved local point and normal must still map
    /// to within tolerance and alignment of the saved world ones, and the traced normal must align
    /// as well. The saved geometry is kept, not the traced hit.
    /// </summary>
    public static FixedSurface Restore(Component subject, ZDOID id, Vector3 point,
        Vector3 normal, Vector3 localPoint, Vector3 localNormal, Vector3 bodyPoint,
        float tolerance, float alignment)
    {
        if (!AvailableFor(subject) || !Trace(point, normal, tolerance, out RaycastHit hit))
            return null;
        if (FixedRejection(hit, out ZNetView view, out ZDOID current, out Component group) != null ||
            !Ids.Equals(current, id) ||
            Vector3.Distance(hit.collider.transform.TransformPoint(localPoint), point) > tolerance ||
            Vector3.Dot(hit.collider.transform.TransformDirection(localNormal), normal) < alignment ||
            Vector3.Dot(hit.normal, normal) < alignment) return null;
        Rigidbody body = subject.GetComponent<Rigidbody>();
        return body == null ? null :
            new FixedSurface(body, hit, view, id, group, bodyPoint, tolerance, alignment)
            { Point = point, Normal = normal, LocalPoint = localPoint, LocalNormal = localNormal };
    }
    /// <summary>
    /// Casts from tolerance above the point back along its normal over twice the tolerance, so the
    /// ray brackets the point by tolerance on each side; a tolerance of 0.05 starts 0.05 out and
    /// runs 0.1. The nearest hit without a rigidbody wins, and a full buffer fails.
    /// </summary>
    private static bool Trace(Vector3 p, Vector3 n, float tolerance, out RaycastHit hit)
    {
        hit = default;
        int count = LooseBindings.Ground.Call(p + n * tolerance, -n, TraceHits,
            tolerance * 2f, -5, QueryTriggerInteraction.Ignore);
        if (count == TraceHits.Length) return false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit candidate = TraceHits[i];
            if (!candidate.rigidbody && (!hit.collider || candidate.distance < hit.distance)) hit = candidate;
        }
        return hit.collider;
    }
    private static System.Numerics.Vector3 ToN(Vector3 v) => new(v.x, v.y, v.z);
    /// <summary>
    /// Only a surface that still passes TryError is recaptured. Capture runs again along the
    /// reverse of the stored normal, using the body's Character or else its ItemDrop. The result
    /// must hit the same collider with a normal that is still aligned. With neither component the
    /// subject is null, AvailableFor refuses, and the result is null.
    /// </summary>
    public FixedSurface Recapture(float gap)
    {
        if (!TryError(out System.Numerics.Vector3 _)) return null;
        Component subject = _body.GetComponent<Character>();
        subject = subject ? subject : _body.GetComponent<ItemDrop>();
        FixedSurface reacquired = Capture(subject, -Normal, gap, _tolerance, _alignment);
        return reacquired == null || reacquired._surface != _surface ||
               Vector3.Dot(reacquired.Normal, Normal) < _alignment ? null : reacquired;
    }
    /// <summary>
    /// Succeeds only when the body, collider and identity are still present, the stored local
    /// geometry still maps onto the stored world point and normal, and a fresh Trace returns the
    /// same collider with an aligned normal. The displacement is then the vector from the body's
    /// contact point, in its current pose, to the surface point.
    /// </summary>
    public bool TryError(out System.Numerics.Vector3 displacement)
    {
        displacement = default;
        // The identity clause applies when the surface had a view or an identity: the view must
        // still be valid and still carry the same identity. Terrain has neither and skips it.
        if (!_body || !_surface || !_surface.enabled ||
            !_surface.gameObject.activeInHierarchy ||
            ((_view || !Ids.Equals(Id, default)) &&
             (!_view || !CreatureBodies.Valid.Call(_view) ||
              !Ids.Equals(LooseBindings.Identity.Get(CreatureBodies.ViewData.Call(_view)), Id))) ||
            Vector3.Distance(_surface.transform.TransformPoint(LocalPoint), Point) > _tolerance ||
            Vector3.Dot(_surface.transform.TransformDirection(LocalNormal), Normal) < _alignment ||
            !Trace(Point, Normal, _tolerance, out RaycastHit traced) || traced.collider != _surface ||
            Vector3.Dot(traced.normal, Normal) < _alignment) return false;
        displacement = ToN(Point - _body.transform.TransformPoint(BodyPoint));
        return true;
    }
    public bool Clear(System.Numerics.Vector3 step) => Clear(step, false);
    /// <summary>
    /// Box-sweeps the world bounds of each of the body's own solid colliders against the local and
    /// remote character layers. The boxes are axis-aligned, so they cover the collider and possibly
    /// more. Any hit that is not on the body blocks, and so does a full buffer.
    /// </summary>
    private bool CharacterPathClear(Vector3 dir, float distance, bool trace)
    {
        _body.GetComponentsInChildren(false, _sweepParts);
        int layers = LocalCharacters | RemoteCharacters;
        foreach (Collider collider in _sweepParts)
        {
            // Uses the same part filter as Capture, so only colliders of this rigidbody are swept.
            if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != _body) continue;
            Bounds bounds = collider.bounds;
            int hits = LooseBindings.BoxSweep.Call(bounds.center, bounds.extents, dir,
                TraceHits, Quaternion.identity, distance, layers,
                QueryTriggerInteraction.Ignore);
            if (trace)
                Log($"character sweep part={collider.name} origin={bounds.center:F5} " +
                    $"extents={bounds.extents:F5} direction={dir:F5} " +
                    $"length={distance:R} mask={layers} hits={hits}/{TraceHits.Length}");
            if (hits == TraceHits.Length) return false;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = TraceHits[i];
                if (hit.rigidbody == _body) continue;
                if (trace) { LogHit(hit, _body); Log("clearance=Obstacle (character sweep)"); }
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Checks that the body can travel the step. A non-finite length fails and zero passes at once.
    /// Characters in the way fail. Otherwise every hit of the whole-body sweep goes to a
    /// FixedSweep, whose Blocked flag decides the result.
    /// </summary>
    private bool Clear(System.Numerics.Vector3 step, bool trace)
    {
        Vector3 moveVector = new(step.X, step.Y, step.Z);
        float distance = moveVector.magnitude;
        if (!float.IsFinite(distance)) return false;
        if (distance == 0f) { if (trace) Log("clear: zero displacement"); return true; }
        Vector3 dir = moveVector / distance;
        if (!CharacterPathClear(dir, distance, trace)) return false;
        RaycastHit[] hits = SweepAll.Call(_body, dir, distance, QueryTriggerInteraction.Ignore);
        if (trace)
            Log($"rigidbody sweep origin={_body.position:F5} direction={dir:F5} " +
                $"length={distance:R} mask=body-collision-layers hits={hits.Length}");
        if (hits.Length == 0) return true;
        FixedSweep sweep = default;
        Character subject = _body.GetComponent<Character>();
        // Only a grounded character gives a standing collider; other bodies have none and use a
        // floor dot of 0.
        Collider standingOn = subject && CreatureBodies.Ground.Call(subject)
            ? GroundCollider.Call(subject) : null;
        float floorDot = standingOn ? Vector3.Dot(dir, CreatureBodies.Normal.Get(subject)) : 0f;
        void Inspect(RaycastHit hit)
        {
            Collider surface = hit.collider;
            bool same = surface == _surface;
            bool suspended = FixedRejection(hit, out _, out _, out Component supportGroup) == null;
            // A hit is part of the same support when it is the stored collider, or an accepted
            // fixed collider whose group equals the stored group, which must not be null.
            bool sameTerrain = same || suspended &&
                (bool)_supportGroup && supportGroup == _supportGroup;
            bool sameStandingSupport = suspended && standingOn && standingOn == surface;
            // In Unity, hits that already overlap at the start of a sweep have distance 0 and no
            // usable normal, so only the floor dot is used for them; for other hits the lower of
            // the two dots is passed on.
            float minimumSupportDot = hit.distance <= 0f
                ? floorDot
                : Mathf.Min(floorDot, Vector3.Dot(dir, hit.normal));
            FixedSweep.Hit verdict = sweep.Check(
                distance, hit.distance, same, sameTerrain, sameStandingSupport,
                minimumSupportDot);
            if (trace) { LogHit(hit, _body); Log($"clearance={verdict}"); }
        }
        // Sorting by distance happens only when tracing, to keep the log in order.
        if (trace) Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits) Inspect(hit);
        return !sweep.Blocked;
    }
    /// <summary>
    /// The Aim overloads cast from the player's eye; Survey does the same as if the capsule stood
    /// at another centre.
    /// </summary>
    public static Footprint Aim(Player player, Vector3 point, float reach, float skin, float alignment) =>
        Aim(player, point, reach, skin, alignment, out _);
    public static Footprint Aim(Player player, Vector3 point, float reach, float skin, float alignment,
        out SurfaceRefusal refusal)
    {
        return AimFrom(player, null, point, reach, skin, alignment, out refusal, false, out _);
    }
    public static Footprint Aim(Player player, Vector3 point, float reach, float skin, float alignment,
        out SurfaceRefusal refusal, out string detail) =>
        AimFrom(player, null, point, reach, skin, alignment, out refusal, true, out detail);
    /// <summary>
    /// Aims as if the body's capsule were centred on <paramref name="center"/>.
    /// </summary>
    public static Footprint Survey(Player player, Vector3 center, Vector3 point, float reach,
        float skin, float alignment, out SurfaceRefusal refusal)
    {
        return AimFrom(player, center, point, reach, skin, alignment, out refusal, false, out _);
    }
    public static Footprint Survey(Player player, Vector3 center, Vector3 point, float reach,
        float skin, float alignment, out SurfaceRefusal refusal, out string detail)
    {
        return AimFrom(player, center, point, reach, skin, alignment, out refusal, true, out detail);
    }
    /// <summary>
    /// Builds a footprint around the surface the local player's eye ray hits. The refusal starts as
    /// SubjectNotFollowed, which each early return before the geometry checks reports. The hit must
    /// be within reach, found without a full buffer, and accepted by FixedRejection. The new
    /// surface uses skin as its tolerance and has a zero body point.
    /// </summary>
    private static Footprint AimFrom(Player player, Vector3? center, Vector3 point,
        float reach, float skin, float alignment, out SurfaceRefusal refusal, bool describe,
        out string detail)
    {
        detail = null;
        refusal = SurfaceRefusal.SubjectNotFollowed;
        if (!player || player != TraversalFrame.Local.Get() ||
            !CreatureBodies.OwnsView(player) ||
            !Api.IsUsable("surface-footprints")) return null;
        // A survey is refused while PlayerMotion controls the player.
        if (center.HasValue && PlayerMotion.Controls(player)) return null;
        Vector3 origin = Eye.Call(player);
        if (center.HasValue)
        {
            // A NaN or infinite component makes the squared length non-finite.
            if (!float.IsFinite(center.Value.sqrMagnitude))
            {
                refusal = SurfaceRefusal.InvalidGeometry;
                return null;
            }
            // The eye moves by the offset from the capsule's centre to the survey centre; a
            // capsule centre of (0, 1, 0) and a survey centre of (2, 1, 0) shift the eye 2 units
            // along x.
            origin += center.Value - BodyWorld.Capsule.Call(player).bounds.center;
        }
        Vector3 delta = point - origin;
        // Compared squared to avoid a square root; a reach of 3 allows a squared distance of up to
        // 9.
        if (delta.sqrMagnitude > reach * reach)
        {
            refusal = SurfaceRefusal.AimTooFar;
            return null;
        }
        if (!Footprint.First(player, origin, delta.normalized, reach, out RaycastHit hit, out bool full, -5))
        {
            // A full hit buffer may have cut off the real first hit, so this reports truncation
            // rather than no surface.
            refusal = full ? SurfaceRefusal.ReachTruncated : SurfaceRefusal.NoSurface;
            return null;
        }
        string rejected = FixedRejection(hit, out ZNetView view, out ZDOID id, out Component group);
        if (rejected != null)
        {
            refusal = SurfaceRefusal.DynamicSurface;
            // The detail, built only when requested, lists the hit collider, its layer, the root
            // name and every component type above it.
            if (describe)
            {
                Collider c = hit.collider;
                ZNetView root = c.GetComponentInParent<ZNetView>();
                Component[] parents = c.GetComponentsInParent<Component>(true);
                detail = $"eye hit {c.name} [{LayerMask.LayerToName(c.gameObject.layer)}] " +
                    $"at {hit.point:F3}, root={(root ? root.name : c.transform.root.name)}, " +
                    $"components={string.Join(",", Array.ConvertAll(parents, part => part ? part.GetType().Name : "missing"))}; " +
                    $"refused: {rejected}";
            }
            return null;
        }
        refusal = SurfaceRefusal.None;
        Rigidbody body = player.GetComponent<Rigidbody>();
        return new Footprint(player, new FixedSurface(
            body, hit, view, id, group, Vector3.zero, skin, alignment), center);
    }

    /// <summary>
    /// One surface reading for the local player: the support under the body,
    /// its side samples and the clearance of the body above it.
    /// </summary>
    public sealed partial class Footprint : IFittedFootprint, IFittedRayDiagnostics,
        IFittedSurfaceDiagnostics, IFittedWalkOnFootprint, IFittedRestTrail,
        ICommandedRestTrail, ICheckedCapsuleCenter, ISurfaceFootprint, IWalkableFootprint,
        IStandingFootprint, ISurfaceDiagnostics, ISurfaceAngles
    {
        /// <summary>
        /// Layer mask of solid geometry used by support rays and clearance queries; PivotClear
        /// refuses outright when it is 0.
        /// </summary>
        private static readonly GameStaticField<int> Solids = Bind.StaticField<int>(SurfaceDependencies.Solid);
        /// <summary>
        /// Hits and Parts are shared by every footprint; a query that fills all 64 slots is treated
        /// as truncated.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly Collider[] Parts = new Collider[64];
        /// <summary>
        /// A capsule sweep into a buffer that takes both end centres, the radius, direction,
        /// results, distance, mask and trigger mode, and returns a hit count.
        /// </summary>
        private static readonly GameMethod<Func<Vector3, Vector3, float, Vector3, RaycastHit[], float, int,
            QueryTriggerInteraction, int>> Sweep = Bind.Method<Func<Vector3, Vector3, float, Vector3, RaycastHit[],
            float, int, QueryTriggerInteraction, int>>(SurfaceDependencies.Sweep);
        private static readonly GameMethod<Func<Character, float>> SlideAngle =
            Bind.Method<Func<Character, float>>(SurfaceDependencies.SlideAngle);
        /// <summary>
        /// Read by StandingRoute.Measure, which requires it to be within one fixed time step.
        /// </summary>
        private static readonly GameField<Character, float> GroundAge =
            Bind.Field<Character, float>(MotionDependencies.LastGroundTouch);
        /// <summary>Local, remote and non-environment character layers.</summary>
        private static readonly int CharacterLayers = LocalCharacters | RemoteCharacters |
            LayerMask.GetMask("character_noenv", "character_ghost");

        /// <summary>
        /// rest, trail and fitExtents feed Retrace, TryReturn and SameRestContacts.
        /// </summary>
        private DiscRest rest;
        private DiscTrail trail;
        private System.Numerics.Vector3 fitExtents;
        /// <summary>
        /// The support ahead; cleared at the start of each Sample and read by WalkableAhead and
        /// FindWalkOnAhead.
        /// </summary>
        private RaycastHit leadingGround;
        /// <summary>
        /// How many entries of readings the Rays span exposes.
        /// </summary>
        private int raysCast;
        /// <summary>
        /// Pose of the current support's collider when it became the support; StillFixed requires
        /// an exact match with it.
        /// </summary>
        private Matrix4x4 supportTransform;
        private readonly Player _player;
        /// <summary>
        /// Starts as the aimed surface and is replaced whenever CheckHere accepts a different
        /// collider, while aimedPatch keeps the original aim.
        /// </summary>
        private FixedSurface _patch;
        private readonly FixedSurface aimedPatch;
        private readonly Matrix4x4 aimedTransform;
        /// <summary>The requested centre for a survey measurement.</summary>
        private Vector3? surveyCenter;
        /// <summary>
        /// The checked fields hold the last accepted stationary measurement. A moving sample
        /// measures relative to them and is refused unless checkedHere is set.
        /// </summary>
        private Vector3 checkedCenter;
        private Vector3 checkedFoot;
        private Vector3 checkedNormal;
        private Vector3 checkedAxis;
        /// <summary>
        /// Middle hit of the last accepted sample, used by FindWalkOnRoute.
        /// </summary>
        private RaycastHit sampled;
        private bool checkedHere;
        /// <summary>
        /// Set only for surveys; a rejected turn then records its blocker in turnHit.
        /// </summary>
        private bool traceSurveyTurns;
        private SurveyTurnHit turnHit;

        /// <summary>
        /// Nine slots each for disc hits, rest witnesses and ray readings.
        /// </summary>
        private readonly RaycastHit[] discHits = new RaycastHit[9];
        private readonly Witness[] restContacts = new Witness[9];
        private readonly DiscRayReading[] readings = new DiscRayReading[9];
        /// <summary>
        /// Cached proofs of accepted measurements, which Sample uses to fall back on a stationary
        /// reading.
        /// </summary>
        private readonly FootingHistory<Contacts> footing = new();

        internal Footprint(Player player, FixedSurface patch)
            : this(player, patch, null) { }
        internal Footprint(Player player, FixedSurface patch, Vector3? center)
        {
            _player = player;
            aimedPatch = _patch = patch;
            // The surface transform at creation is kept for both the aimed and the current
            // support, so later StillFixed checks can detect any motion.
            aimedTransform = supportTransform = patch._surface.transform.localToWorldMatrix;
            surveyCenter = center;
        }
        /// <summary>
        /// Without a checked position or a trail, the proposed travel passes through unchanged.
        /// </summary>
        public System.Numerics.Vector3 Retrace(System.Numerics.Vector3 proposedTravel,
            in FittedFootprintSettings settings) =>
            checkedHere && trail != null
                ? trail.Retrace(in rest, ToN(checkedCenter), fitExtents, proposedTravel, in settings)
                : proposedTravel;
        public System.Numerics.Vector3 CheckedCenter => ToN(checkedCenter);
        public RestWalkCommand LastWalk => trail?.LastWalk ?? default;
        public void RecordWalk(RestWalkCommand command)
        {
            if (trail != null) trail.Pending = command;
        }
        public void CancelReturn() => trail?.CancelReturn();
        /// <summary>
        /// Returns false with zero travel unless there is a checked position and a trail that
        /// returns one.
        /// </summary>
        public bool TryReturn(in FittedFootprintSettings settings, out System.Numerics.Vector3 travel)
        {
            travel = default;
            return checkedHere && trail != null &&
                   trail.TryReturn(in rest, ToN(checkedCenter), fitExtents, in settings, out travel);
        }
        public void ClearTrail() => trail?.Clear();
        /// <summary>Whether a support ahead was recorded.</summary>
        public bool WalkableAhead => (bool)leadingGround.collider;
        public IStandingRoute FindWalkOnAhead(float skin) => WalkOn(leadingGround, skin);
        public System.Numerics.Vector3 DisplayNormal { get; private set; }
        public ReadOnlySpan<DiscRayReading> Rays => readings.AsSpan(0, raysCast);
        public bool HasMeasuredPlane { get; private set; }
        public SurfaceRefusal FitRefusal { get; private set; }
        public int RaysHit { get; private set; }
        public float LargestResidual { get; private set; }
        public float WorstRayDegrees { get; private set; }
        /// <summary>
        /// True when each rest witness still finds its contact from its offset around the rest
        /// centre. There is one witness per ray, so RayCount must stay within the nine slots.
        /// </summary>
        private bool SameRestContacts(in FittedFootprintSettings settings)
        {
            for (int i = 0; i < settings.RayCount; i++)
            {
                Vector3 offset = V(DiscFooting.Offset(i, rest.Axis, in settings));
                if (!restContacts[i].StillThere(_player, V(rest.Center) + offset, V(rest.Axis), settings.Reach))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// With a proven rest, first sweeps the turn from the last checked foot and display normal
        /// to the new ones, then checks a capsule standing on the foot along the display normal. A
        /// radius of r minus skin, starting at r plus skin, leaves the capsule 2·skin above the
        /// foot and reaching exactly 2·h; with r 0.4, skin 0.02 and h 0.9 it spans 0.04 to 1.8.
        /// </summary>
        private SurfaceRefusal DisplayClearance(Vector3 foot, Vector3 display, float h, float r, float skin)
        {
            if (rest.Proven)
            {
                SurfaceRefusal turn = SweepTurn(checkedFoot, V(DisplayNormal), foot, display, h, r, skin, true);
                if (turn != SurfaceRefusal.None) return turn;
            }
            Vector3 sole = foot + display * (r + skin);
            return Clearance(sole, sole + display * (2f * (h - r)), r - skin, default,
                SurfaceRefusal.DisplayNotClear);
        }
        /// <summary>
        /// The matrix comparison is exact, so any motion of the collider, however small, fails
        /// before TryError is tried.
        /// </summary>
        private static bool StillFixed(FixedSurface support, Matrix4x4 whenMeasured) =>
            support._surface &&
            whenMeasured.Equals(support._surface.transform.localToWorldMatrix) &&
            support.TryError(out _);
        /// <summary>
        /// A stationary fallback built from a cached proof. It checks the upright body and then the
        /// capsule along the cached middle normal, and records the cached middle hit as checked and
        /// saved. The separation stays 0.
        /// </summary>
        private SurfaceResult AtFooting(Bounds bounds, FootingHistory<Contacts>.Proof proof,
            out System.Numerics.Vector3 feet, out System.Numerics.Vector3 normal, out float separation)
        {
            Contacts contacts = proof.Contacts;
            RaycastHit middle = contacts.Middle.Hit;
            float height = bounds.extents.y;
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            Vector3 half = Vector3.up * (height - radius);
            SurfaceRefusal status = Clearance(bounds.center - half, bounds.center + half,
                radius - proof.Skin, default, SurfaceRefusal.BodyNotClear);
            Vector3 sole = middle.point + middle.normal * (radius + proof.Skin);
            if (status == SurfaceRefusal.None)
                status = Clearance(sole, sole + middle.normal * (2f * (height - radius)),
                    radius - proof.Skin, default, SurfaceRefusal.DisplayNotClear);
            feet = normal = default;
            separation = 0f;
            if (status != SurfaceRefusal.None)
                return RefuseSample(status, SurfaceResult.Blocked);
            if (!CheckHere(middle, bounds.center, contacts.Axis, proof.Skin))
                return RefuseSample(SurfaceRefusal.DynamicSurface);
            sampled = middle;
            feet = ToN(middle.point);
            normal = ToN(middle.normal);
            footing.Save(true, proof);
            LastRefusal = SurfaceRefusal.None;
            return SurfaceResult.Accepted;
        }
        /// <summary>
        /// A hit on another collider becomes the new current support only if it passes
        /// FixedRejection; the new surface keeps the old body and alignment and uses skin as its
        /// tolerance. The checked values are then recorded in either case.
        /// </summary>
        private bool CheckHere(RaycastHit hit, Vector3 center, Vector3 axis, float skin)
        {
            if (hit.collider != _patch._surface)
            {
                if (FixedRejection(hit, out ZNetView view, out ZDOID id, out Component group) != null)
                    return false;
                _patch = new FixedSurface(_patch._body, hit, view, id, group, default, skin, _patch._alignment);
                supportTransform = hit.collider.transform.localToWorldMatrix;
            }
            checkedHere = true;
            checkedCenter = center;
            checkedFoot = hit.point;
            checkedNormal = hit.normal;
            checkedAxis = axis;
            return true;
        }
        /// <summary>
        /// Only a survey whose player can still be measured can move. Moving clears the checked
        /// position, so the next sample must be stationary.
        /// </summary>
        public bool MoveSurvey(Vector3 center)
        {
            if (surveyCenter == null || !CanMeasure || !float.IsFinite(center.sqrMagnitude))
                return false;
            surveyCenter = center;
            checkedHere = false;
            return true;
        }
        /// <summary>The capsule bounds, moved to the survey centre when there is one.</summary>
        private Bounds CapsuleBounds()
        {
            Bounds bounds = BodyWorld.Capsule.Call(_player).bounds;
            if (surveyCenter.HasValue) bounds.center = surveyCenter.Value;
            return bounds;
        }
        /// <summary>The current sample's refusal; <see cref="SurfaceRefusal.None"/> after success.</summary>
        public SurfaceRefusal LastRefusal { get; private set; }
        /// <summary>Angle between the reference axis and the sampled support normal.</summary>
        public float FaceDegrees { get; private set; }
        /// <summary>The surface fit's tilt threshold.</summary>
        public float LimitDegrees => SurfaceFit.Degrees(_patch._alignment);
        /// <summary>Signed offset of the left side sample from the middle sample's plane.</summary>
        public float LeftOffset { get; private set; }
        /// <summary>Signed offset of the right side sample from the middle sample's plane.</summary>
        public float RightOffset { get; private set; }
        /// <summary>Angle between the two side-sample normals.</summary>
        public float BootDegrees { get; private set; }
        /// <summary>Turn-segment limit for the measured body.</summary>
        public float SweepLimitDegrees { get; private set; }
        /// <summary>
        /// Records the refusal and returns the result, which is Rejected unless the caller asks for
        /// Blocked.
        /// </summary>
        private SurfaceResult RefuseSample(SurfaceRefusal reason, SurfaceResult result = SurfaceResult.Rejected)
        {
            LastRefusal = reason;
            return result;
        }
        /// <summary>The point the aim hit.</summary>
        public Vector3 AimPoint => aimedPatch.Point;
        /// <summary>The current support normal.</summary>
        public Vector3 Up => _patch.Normal;
        /// <summary>
        /// Two supports are connected when they share a group, or when they are
        /// adjoining terrain facets whose seam can be traced from both sides.
        /// </summary>
        private bool Connected(Component a, Collider ca, Vector3 pa, Vector3 na,
            Component b, Collider cb, Vector3 pb, Vector3 nb, float skin)
        {
            // Equal groups connect at once; otherwise both must be terrain tiles whose facets meet
            // within skin.
            if (a == b) return true;
            if (a is not Heightmap || b is not Heightmap) return false;
            if (!Facet(ca, pa, na).Joins(Facet(cb, pb, nb), skin,
                out System.Numerics.Vector3 joint)) return false;
            Vector3 seam = V(joint);
            bool OnTile(Collider tile, out RaycastHit hit)
            {
                // From the seam, steps 0.002 horizontally towards the tile's bounds centre so the
                // ray lands on that tile. The ray starts 2·skin above and runs 4·skin down,
                // bracketing the seam by 2·skin; a skin of 0.05 gives a 0.2 ray from 0.1 above.
                // The first hit must be the tile itself.
                Vector3 inward = Vector3.ProjectOnPlane(tile.bounds.center - seam, Vector3.up).normalized;
                return First(_player, seam + inward * .002f + Vector3.up * (2f * skin),
                    Vector3.down, 4f * skin, out hit, out _, Solids.Get()) &&
                       hit.collider == tile;
            }
            // Both tiles must be hit near the seam, and their heights there must satisfy
            // EdgeClear.
            return OnTile(ca, out RaycastHit first) && OnTile(cb, out RaycastHit second) &&
                   TerrainFacet.EdgeClear(first.point.y, second.point.y, seam.y, skin);
        }
        /// <summary>
        /// Uses the collider's world bounds in x and z as the tile's extent, together with the
        /// contact point and normal.
        /// </summary>
        private static TerrainFacet Facet(Collider c, Vector3 point, Vector3 normal)
        {
            Bounds bounds = c.bounds;
            return new TerrainFacet(
                new System.Numerics.Vector2(bounds.min.x, bounds.min.z),
                new System.Numerics.Vector2(bounds.max.x, bounds.max.z),
                ToN(point), ToN(normal));
        }
        /// <summary>
        /// Uses the last checked foot and normal when a stationary measurement exists, or else the
        /// patch's own point and normal, with the patch tolerance as skin.
        /// </summary>
        private bool ConnectedToPatch(Component group, RaycastHit hit) =>
            Connected(_patch._supportGroup, _patch._surface,
                checkedNormal == default ? _patch.Point : checkedFoot,
                checkedNormal == default ? _patch.Normal : checkedNormal,
                group, hit.collider, hit.point, hit.normal, _patch._tolerance);
        /// <summary>Whether another measurement accepted the same support surface.</summary>
        public bool SameFace(Footprint other) => CompareFace(other) == SurfaceRefusal.None;
        /// <summary>
        /// Compares the two original aims rather than the current supports; this footprint's own
        /// aim must still be unmoved.
        /// </summary>
        public SurfaceRefusal CompareHeldAim(Footprint other)
        {
            if (!CanMeasure || (other != null && !other.CanMeasure))
                return SurfaceRefusal.SubjectNotFollowed;
            if (!StillFixed(aimedPatch, aimedTransform))
                return SurfaceRefusal.SupportChanged;
            return CompareFace(aimedPatch, other?.aimedPatch);
        }
        /// <summary>
        /// Only survey footprints are checked again for measurability; a null other has no surface.
        /// </summary>
        public SurfaceRefusal CompareFace(Footprint other)
        {
            if (other == null)
                return SurfaceRefusal.NoSurface;
            if ((surveyCenter != null && !CanMeasure) ||
                (other.surveyCenter != null && !other.CanMeasure))
                return SurfaceRefusal.SubjectNotFollowed;
            return CompareFace(_patch, other._patch);
        }
        /// <summary>
        /// Needs connected supports, then compares the normals against the first surface's
        /// alignment. As a side effect it stores the angle in FaceDegrees.
        /// </summary>
        private SurfaceRefusal CompareFace(FixedSurface first, FixedSurface other)
        {
            if (other == null)
                return SurfaceRefusal.NoSurface;
            if (!Connected(first._supportGroup, first._surface,
                first.Point, first.Normal, other._supportGroup, other._surface,
                other.Point, other.Normal,
                first._tolerance))
                return SurfaceRefusal.SeparatedSupport;
            float dot = Vector3.Dot(other.Normal, first.Normal);
            FaceDegrees = SurfaceFit.Degrees(dot);
            return dot < first._alignment ? SurfaceRefusal.SurfaceChanged : SurfaceRefusal.None;
        }
        /// <summary>
        /// Finds the nearest hit that is not one of the player's own colliders. When every buffer
        /// slot was used, it returns false with full set, so callers can report truncation.
        /// </summary>
        internal static bool First(Player p, Vector3 from, Vector3 direction, float length,
            out RaycastHit hit, out bool full, int mask = -5)
        {
            int count = LooseBindings.Ground.Call(from, direction, Hits, length, mask,
                QueryTriggerInteraction.Ignore);
            hit = default; full = count == Hits.Length;
            if (full) return false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = Hits[i];
                if (candidate.collider.transform.IsChildOf(p.transform)) continue;
                if (!hit.collider || candidate.distance < hit.distance) hit = candidate;
            }
            return hit.collider;
        }
        /// <summary>
        /// Whether nothing solid but the player's own colliders occupies the point.
        /// </summary>
        internal static bool PivotClear(Player p, Vector3 head)
        {
            // With no solid mask there is nothing to test, and the point is not called clear.
            if (Solids.Get() == 0) return false;
            // Both ends of the query are the head point, so the query covers a ball of radius 0.1.
            int count = LooseBindings.Nearby.Call(head, head, .1f, Parts, Solids.Get(),
                QueryTriggerInteraction.Ignore);
            if (count == Parts.Length) return false;
            for (int i = 0; i < count; i++)
                if (!Parts[i].transform.IsChildOf(p.transform)) return false;
            return true;
        }
        /// <summary>
        /// Casts down the axis and accepts the current support collider, or a fixed collider
        /// without a rigidbody that is connected to it. A miss reports the caller's missing reason.
        /// </summary>
        private SurfaceRefusal SupportAt(Vector3 from, Vector3 axis, float reach, SurfaceRefusal missing,
            out RaycastHit hit)
        {
            if (!First(_player, from, -axis, reach, out hit, out bool full,
                Solids.Get())) return full ? SurfaceRefusal.ReachTruncated : missing;
            if (hit.rigidbody) return SurfaceRefusal.DynamicSurface;
            if (hit.collider == _patch._surface) return SurfaceRefusal.None;
            if (FixedRejection(hit, out ZNetView _, out ZDOID _,
                out Component group) != null) return SurfaceRefusal.DynamicSurface;
            if (!ConnectedToPatch(group, hit)) return SurfaceRefusal.SeparatedSupport;
            return SurfaceRefusal.None;
        }
        private SurfaceRefusal Clearance(Vector3 a, Vector3 b, float r, Vector3 travel, SurfaceRefusal blocked,
            int? layers = null) => Clearance(a, b, r, travel, blocked, layers ?? Solids.Get(), out _);
        /// <summary>
        /// Tests the capsule at its destination first, then sweeps it there from the start along
        /// travel. The player's own colliders never block, and with skipSupport the current
        /// support's colliders don't either. The blocker and distance are returned for diagnostics.
        /// </summary>
        private SurfaceRefusal Clearance(Vector3 a, Vector3 b, float r, Vector3 travel, SurfaceRefusal blocked,
            int layers, out (Collider Blocker, float Distance) hit, bool skipSupport = false)
        {
            SurfaceRefusal status = Overlap(a + travel, b + travel, r, layers, blocked, skipSupport, out hit);
            if (status != SurfaceRefusal.None) return status;
            // Without travel, the destination overlap is the whole test.
            if (travel.sqrMagnitude == 0f) return SurfaceRefusal.None;
            int count = Sweep.Call(a, b, r, travel.normalized, Hits, travel.magnitude, layers, QueryTriggerInteraction.Ignore);
            if (count == Hits.Length) return SurfaceRefusal.ReachTruncated;
            for (int i = 0; i < count; i++)
                if (!Hits[i].collider.transform.IsChildOf(_player.transform) &&
                    (!skipSupport || !SameTurnSupport(Hits[i].collider)))
                {
                    hit = (Hits[i].collider, Hits[i].distance);
                    return blocked;
                }
            return SurfaceRefusal.None;
        }
        /// <summary>
        /// An overlap of the capsule at one place; the first foreign collider blocks, and a full
        /// buffer reports truncation.
        /// </summary>
        private SurfaceRefusal Overlap(Vector3 a, Vector3 b, float radius, int layers,
            SurfaceRefusal blocked, bool skipSupport, out (Collider Blocker, float Distance) hit)
        {
            hit = default;
            int count = LooseBindings.Nearby.Call(a, b, radius, Parts, layers, QueryTriggerInteraction.Ignore);
            if (count == Parts.Length) return SurfaceRefusal.ReachTruncated;
            for (int i = 0; i < count; i++)
                if (!Parts[i].transform.IsChildOf(_player.transform) &&
                    (!skipSupport || !SameTurnSupport(Parts[i])))
                {
                    // An overlap has no sweep distance.
                    hit = (Parts[i], float.NaN);
                    return blocked;
                }
            return SurfaceRefusal.None;
        }
        /// <summary>
        /// The same collider, or an accepted fixed collider in the same group and under the same
        /// view as the current support.
        /// </summary>
        private bool SameTurnSupport(Collider c)
        {
            if (c == _patch._surface) return true;
            return FixedRejection(c, out ZNetView view, out ZDOID _, out Component group) == null &&
                   group == _patch._supportGroup && view == _patch._view;
        }
        private SurfaceRefusal CheckTurn(Vector3 foot, Vector3 normal, float h, float r, float skin) =>
            SweepTurn(checkedFoot, checkedNormal, foot, normal, h, r, skin);
        /// <summary>
        /// Breaks a change of support normal into segments and checks a capsule for each one. The
        /// support point moves linearly while the axis slerps, and the radius grows by the arc the
        /// head end can travel within a segment. A total of 0.2 radians, a length of 1.42 and 4
        /// segments add 0.071. No segments means the turn is too strong.
        /// </summary>
        private SurfaceRefusal SweepTurn(Vector3 fromFoot, Vector3 fromNormal, Vector3 foot,
            Vector3 normal, float h, float r, float skin, bool fitted = false)
        {
            float total = Vector3.Angle(fromNormal, normal) * Mathf.Deg2Rad;
            float length = 2f * h - r + skin;
            int segments = SurfaceFit.TurnSegments(total, length, skin);
            if (segments == 0) return SurfaceRefusal.TurnTooStrong;
            Vector3 axis = fromNormal;
            Vector3 support = fromFoot;
            for (int i = 1; i <= segments; i++)
            {
                float fraction = (float)i / segments;
                Vector3 step = Vector3.Lerp(fromFoot, foot, fraction);
                Vector3 radiusSole = support + axis * (r + skin);
                Vector3 radiusHead = support + axis * length;
                float swept = r - skin + length * total / segments;
                int layers = Solids.Get();
                Vector3 travel = step - support;
                Vector3 endAxis = Vector3.Slerp(fromNormal, normal, fraction);
                TurnPass pass = TurnPass.Original;
                SurfaceRefusal status = Clearance(radiusSole, radiusHead, swept, travel,
                    SurfaceRefusal.CapsuleNotClear, layers, out (Collider Blocker, float Distance) found);
                // In fitted mode, a block by the current support itself while the radius is
                // enlarged is checked a second time by SupportTurn, and the probe's final geometry
                // replaces what is recorded.
                if (fitted && status == SurfaceRefusal.CapsuleNotClear &&
                    swept > r - skin && SameTurnSupport(found.Blocker))
                {
                    TurnProbe probe = new() { Face = this, Mask = layers };
                    status = SupportTurn.Check(ref probe,
                        ToN(support), ToN(step), ToN(axis), ToN(endAxis),
                        r + skin, length, r - skin, swept, total / segments);
                    radiusSole = probe.Sole;
                    radiusHead = probe.Head;
                    travel = probe.Travel;
                    swept = probe.Radius;
                    found = probe.Hit;
                    pass = probe.Pass;
                }
                if (status != SurfaceRefusal.None)
                {
                    // For surveys, the failing segment's geometry is kept so LastSurveyTurn can
                    // report it.
                    if (traceSurveyTurns && status == SurfaceRefusal.CapsuleNotClear)
                        turnHit = new SurveyTurnHit(
                            found.Blocker, _patch._surface, i, segments, layers,
                            radiusSole, radiusHead, travel, endAxis,
                            r - skin, swept, found.Distance, pass);
                    return status;
                }
                axis = endAxis;
                support = step;
            }
            return SurfaceRefusal.None;
        }
        private static Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
        /// <summary>
        /// Resets the outputs and per-sample state, then measures. A stationary sample clears the
        /// checked position and may load a cached proof. A moving sample needs a checked position
        /// and calls ForgetProposal. The support must be unmoved and a cached proof's contacts
        /// unchanged, and a borderline rejection with a cache falls back to AtFooting.
        /// </summary>
        public SurfaceResult Sample(System.Numerics.Vector3 travel, System.Numerics.Vector3 heading,
            float reach, float width, float skin, out System.Numerics.Vector3 feet,
            out System.Numerics.Vector3 normal, out float separation)
        {
            LastRefusal = SurfaceRefusal.None;
            sampled = default;
            leadingGround = default;
            feet = normal = default;
            separation = 0f;
            if (!CanMeasure)
            {
                checkedHere = false;
                return RefuseSample(SurfaceRefusal.SubjectNotFollowed);
            }
            bool moving = travel != default;
            if (!moving) checkedHere = false;
            else if (!checkedHere) return RefuseSample(SurfaceRefusal.IndeterminateSurface);
            Bounds bounds = CapsuleBounds();
            FootingHistory<Contacts>.Proof proof = default;
            bool cached = !moving && footing.TryAt(ToN(bounds.center), heading, ToN(bounds.extents),
                reach, width, skin, out proof);
            if (moving) footing.ForgetProposal();
            if (!StillFixed(_patch, supportTransform))
                return RefuseSample(SurfaceRefusal.SupportChanged);
            if (cached && !proof.Contacts.Unchanged(_player, V(proof.Center), reach))
                return RefuseSample(SurfaceRefusal.SupportChanged);
            SurfaceResult result = Measure(bounds, travel, heading, reach, width, skin,
                out feet, out normal, out separation);
            if (cached && result == SurfaceResult.Rejected && SurfaceFit.Borderline(LastRefusal))
                return AtFooting(bounds, proof, out feet, out normal, out separation);
            return result;
        }
        private SurfaceResult Measure(Bounds bounds, System.Numerics.Vector3 travel,
            System.Numerics.Vector3 heading, float reach, float width, float skin,
            out System.Numerics.Vector3 feet, out System.Numerics.Vector3 normal, out float separation)
        {
            feet = normal = default;
            separation = 0f;
            bool moving = travel != default;
            // A moving sample must start within skin of the checked centre; a larger offset
            // refuses and clears the check.
            if (moving && (checkedCenter - bounds.center).sqrMagnitude > skin * skin)
            {
                checkedHere = false;
                return RefuseSample(SurfaceRefusal.CenterMoved);
            }
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            float height = bounds.extents.y;
            // The measurement requires a positive skin, a radius larger than the skin, a capsule
            // at least as tall as it is wide, and a positive width.
            if (skin <= 0f || radius <= skin || height < radius || width <= 0f)
                return RefuseSample(SurfaceRefusal.InvalidGeometry, SurfaceResult.Blocked);
            SweepLimitDegrees = SurfaceFit.SweepLimit(2f * height - radius + skin, skin);
            Vector3 step = V(travel);
            Vector3 center = bounds.center + step;
            // Moving samples reuse the checked axis; stationary ones use the last checked normal
            // or, before any check, the patch normal.
            Vector3 axis = moving ? checkedAxis : checkedNormal == default ? Up : checkedNormal;
            // The side rays start half the width to each side, perpendicular to axis and heading.
            // If heading is parallel to the axis this offset is zero and both rays start at the
            // centre.
            Vector3 across = Vector3.Cross(axis, V(heading)).normalized * (width * .5f);
            SurfaceRefusal status = SupportAt(center, axis, reach, SurfaceRefusal.NoSurface, out RaycastHit middle);
            if (status != SurfaceRefusal.None) return RefuseSample(status);
            float dot = Vector3.Dot(middle.normal, axis);
            FaceDegrees = SurfaceFit.Degrees(dot);
            if (dot < _patch._alignment) return RefuseSample(SurfaceRefusal.SurfaceChanged);
            // While moving, the new middle normal must also stay aligned with the checked normal,
            // and the turn between them must divide into segments.
            if (moving)
            {
                dot = Vector3.Dot(middle.normal, checkedNormal);
                FaceDegrees = SurfaceFit.Degrees(dot);
                if (dot < _patch._alignment) return RefuseSample(SurfaceRefusal.SurfaceChanged);
                if (SurfaceFit.TurnSegments(FaceDegrees * Mathf.Deg2Rad, 2f * height - radius + skin, skin) == 0)
                    return RefuseSample(SurfaceRefusal.TurnTooStrong, SurfaceResult.Blocked);
            }
            status = SupportAt(center + across, axis, reach, SurfaceRefusal.LeftFootMissing, out RaycastHit left);
            if (status != SurfaceRefusal.None) return RefuseSample(status);
            status = SupportAt(center - across, axis, reach, SurfaceRefusal.RightFootMissing, out RaycastHit right);
            if (status != SurfaceRefusal.None) return RefuseSample(status);
            Vector3 foot = middle.point;
            Vector3 up = middle.normal;
            // Heights of the side contacts above the middle contact's plane; a left contact 0.03
            // above it gives a LeftOffset of 0.03.
            LeftOffset = Vector3.Dot(left.point - foot, up);
            RightOffset = Vector3.Dot(right.point - foot, up);
            float boots = Vector3.Dot(left.normal, right.normal);
            BootDegrees = SurfaceFit.Degrees(boots);
            if (!SurfaceFit.BothFeet(LeftOffset, Vector3.Dot(left.normal, up), RightOffset,
                Vector3.Dot(right.normal, up), boots, width * .5f, _patch._alignment, skin))
                return RefuseSample(SurfaceRefusal.FeetDisagree);
            float inner = radius - skin;
            Vector3 half = Vector3.up * (height - radius);
            // The upright body at its current centre is swept by the step with a radius of the
            // capsule radius minus skin.
            status = Clearance(bounds.center - half, bounds.center + half, inner, step,
                SurfaceRefusal.BodyNotClear);
            if (status != SurfaceRefusal.None) return RefuseSample(status, SurfaceResult.Blocked);
            Vector3 sole = foot + up * (radius + skin);
            Vector3 head = sole + up * (2f * (height - radius));
            if (step.sqrMagnitude > 0f)
            {
                // The new foot must stay within skin of the checked support plane, measured along
                // the checked normal.
                if (Mathf.Abs(Vector3.Dot(foot - checkedFoot, checkedNormal)) > skin)
                    return RefuseSample(SurfaceRefusal.StepOffPlane);
                status = CheckTurn(foot, up, height, radius, skin);
                if (status != SurfaceRefusal.None) return RefuseSample(status, SurfaceResult.Blocked);
            }
            status = Clearance(sole, head, inner, default, SurfaceRefusal.DisplayNotClear);
            if (status != SurfaceRefusal.None) return RefuseSample(status, SurfaceResult.Blocked);
            if (!moving && !CheckHere(middle, bounds.center, axis, skin))
                return RefuseSample(SurfaceRefusal.DynamicSurface);
            // Stores the measurement as a proof; the first argument is true only for stationary
            // samples.
            footing.Save(!moving, new FootingHistory<Contacts>.Proof
            {
                Center = ToN(center),
                Extents = ToN(bounds.extents),
                Heading = heading,
                Reach = reach,
                Width = width,
                Skin = skin,
                Contacts = new Contacts
                {
                    Middle = new Witness(middle),
                    Left = new Witness(left),
                    Right = new Witness(right),
                    Axis = axis,
                    Across = across
                }
            });
            sampled = middle;
            feet = ToN(foot);
            normal = ToN(up);
            // The middle ray starts at the centre, so its distance runs from centre to foot; a
            // half-height of 0.9 and a distance of 0.95 give -0.05.
            separation = height - middle.distance;
            return SurfaceResult.Accepted;
        }
        /// <summary>
        /// Measuring needs no pending shutdown, the API to be usable, and the local player owning
        /// its view; for surveys the player must also not be under PlayerMotion control.
        /// </summary>
        private bool CanMeasure =>
            !Guard.ShutdownPending && Api.IsUsable("surface-footprints") && _player &&
            _player == TraversalFrame.Local.Get() && CreatureBodies.OwnsView(_player) &&
            (!surveyCenter.HasValue || !PlayerMotion.Controls(_player));
        /// <summary>The lowest accepted surface cosine for walking, derived from the game's own slide limit.</summary>
        public float WalkableNormalY => Mathf.Cos(SlideAngle.Call(_player) * Mathf.Deg2Rad);
        /// <summary>The last clearance check found a character at the landing.</summary>
        public bool LandingOccupied { get; private set; }
        /// <summary>
        /// Two passes over the step: solids with the radius minus skin report the given
        /// obstruction, then characters with the full radius report LandingOccupied. LastRefusal
        /// holds the outcome of the last pass that ran.
        /// </summary>
        private bool UprightClear(Bounds bounds, Vector3 center, Vector3 step, float skin,
            SurfaceRefusal obstruction)
        {
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            Vector3 half = Vector3.up * (bounds.extents.y - radius);
            LastRefusal = Clearance(center - half, center + half, radius - skin,
                step, obstruction);
            if (LastRefusal != SurfaceRefusal.None) return false;
            LastRefusal = Clearance(center - half, center + half, radius, step,
                SurfaceRefusal.LandingOccupied, CharacterLayers);
            LandingOccupied = LastRefusal != SurfaceRefusal.None;
            return !LandingOccupied;
        }
        private IStandingRoute RefuseRoute(SurfaceRefusal reason)
        {
            LastRefusal = reason;
            return null;
        }
        /// <summary>
        /// Preconditions shared by every route; it also clears LastRefusal and LandingOccupied.
        /// </summary>
        private SurfaceRefusal RouteStart(float skin)
        {
            LastRefusal = SurfaceRefusal.None;
            LandingOccupied = false;
            if (!CanMeasure) return SurfaceRefusal.SubjectNotFollowed;
            if (!checkedHere) return SurfaceRefusal.IndeterminateSurface;
            if (!(skin > 0f)) return SurfaceRefusal.InvalidGeometry;
            if (!StillFixed(_patch, supportTransform)) return SurfaceRefusal.SupportChanged;
            return SurfaceRefusal.None;
        }
        /// <summary>Prepares a walk-on route from the sampled support without moving.</summary>
        public IStandingRoute FindWalkOnRoute(float skin) => WalkOn(sampled, skin);
        /// <summary>
        /// Decides whether the support at one contact can carry the body. The caller
        /// still owns the step.
        /// </summary>
        private IStandingRoute WalkOn(RaycastHit contact, float skin)
        {
            // The contact must be walkable under the slide limit, dry, fixed and connected to the
            // patch, and the capsule must not have moved more than skin from the checked centre. A
            // downward ray from the standing centre above the contact must land on connected, dry,
            // fixed ground. The upright capsule must then reach that centre clear of solids and
            // characters.
            SurfaceRefusal refusal = RouteStart(skin);
            if (refusal != SurfaceRefusal.None) return RefuseRoute(refusal);
            if (!contact.collider) return RefuseRoute(SurfaceRefusal.NoSurface);
            // WalkableNormalY is the cosine of the slide angle; a slide angle of 50 degrees needs
            // a normal y of about 0.643.
            if (contact.normal.y < WalkableNormalY)
                return RefuseRoute(SurfaceRefusal.WalkTooSteep);
            if (!Dry(contact.point))
                return RefuseRoute(SurfaceRefusal.LiquidSurface);
            if (FixedRejection(contact, out ZNetView groundView, out ZDOID groundId,
                out Component groundGroup) != null)
                return RefuseRoute(SurfaceRefusal.DynamicSurface);
            if (!ConnectedToPatch(groundGroup, contact))
                return RefuseRoute(SurfaceRefusal.SeparatedSupport);

            Bounds bounds = CapsuleBounds();
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            if (radius <= skin) return RefuseRoute(SurfaceRefusal.InvalidGeometry);
            Vector3 nearby = bounds.center - checkedCenter;
            if (nearby.sqrMagnitude > skin * skin)
                return RefuseRoute(SurfaceRefusal.CenterMoved);

            // Where the capsule centre would stand on the contact: out along the normal by the
            // radius, then up by half-height minus radius. With a radius of 0.4 and a half-height
            // of 0.9 on flat ground, that is 0.9 above the contact.
            Vector3 from = contact.point + contact.normal * radius +
                Vector3.up * (bounds.extents.y - radius);
            // The ray runs half-height plus radius, 1.3 in that example, so it reaches below the
            // contact.
            if (!First(_player, from, Vector3.down, bounds.extents.y + radius,
                out RaycastHit ground, out bool full,
                Solids.Get()))
                return RefuseRoute(full ? SurfaceRefusal.ReachTruncated : SurfaceRefusal.NoLanding);
            if (FixedRejection(ground, out ZNetView _, out ZDOID _,
                out Component group) != null)
                return RefuseRoute(SurfaceRefusal.DynamicSurface);
            if (!Connected(groundGroup, contact.collider, contact.point, contact.normal,
                group, ground.collider, ground.point, ground.normal, skin))
                return RefuseRoute(SurfaceRefusal.SeparatedSupport);
            if (!Dry(ground.point))
                return RefuseRoute(SurfaceRefusal.LiquidSurface);
            return UprightClear(bounds, bounds.center, from - bounds.center, skin,
                SurfaceRefusal.WalkOnObstacle)
                ? new StandingRoute(this, new FixedSurface(
                    _patch._body, contact, groundView, groundId, groundGroup, Vector3.zero, skin, _patch._alignment),
                    from, bounds.center.y, skin)
                : null;
        }
        /// <summary>
        /// Dry when the level LooseBindings.Liquid reports for the point is below the point's
        /// height.
        /// </summary>
        private static bool Dry(Vector3 point) =>
            LooseBindings.Liquid.Call(point, 1f, LiquidType.All) < point.y;

        /// <summary>The next survey samples record the blocker of a rejected turn.</summary>
        public void TraceSurveyTurns() => traceSurveyTurns = surveyCenter != null;
        /// <summary>The support and blocker measured by a surveyed rejection.</summary>
        public SurveyTurnHit LastSurveyTurn =>
            LastRefusal == SurfaceRefusal.CapsuleNotClear ? turnHit : null;

        /// <summary>
        /// These explicit interface members forward to the members of the same names.
        /// </summary>
        SurfaceResult IFittedFootprint.SampleFitted(System.Numerics.Vector3 travel,
            in FittedFootprintSettings settings, float seconds, out System.Numerics.Vector3 feet,
            out System.Numerics.Vector3 normal, out float separation) =>
            SampleFitted(travel, in settings, seconds, out feet, out normal, out separation);
        System.Numerics.Vector3 IFittedRestTrail.Retrace(System.Numerics.Vector3 proposedTravel,
            in FittedFootprintSettings settings) => Retrace(proposedTravel, in settings);
        bool ICommandedRestTrail.TryReturn(in FittedFootprintSettings settings,
            out System.Numerics.Vector3 travel) => TryReturn(in settings, out travel);

        /// <summary>
        /// A sampled contact together with its collider's pose when it was taken.
        /// </summary>
        private readonly struct Witness
        {
            /// <summary>
            /// The collider and its pose at sampling time are kept separately from the hit.
            /// </summary>
            internal readonly RaycastHit Hit;
            private readonly Collider collider;
            private readonly Matrix4x4 transform;
            internal Witness(RaycastHit hit)
            {
                Hit = hit;
                collider = hit.collider;
                transform = collider.transform.localToWorldMatrix;
            }
            /// <summary>The witness's collider and pose are unchanged and the ray still finds the same hit.</summary>
            internal bool StillThere(Player player, Vector3 from, Vector3 axis, float reach)
            {
                // Fails on a disabled, inactive, rigidbody-attached or moved collider. The ray
                // must then hit the same collider at the same point and normal, compared with
                // Unity's Vector3 equality, which allows differences of about 1e-5.
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                    collider.attachedRigidbody ||
                    !transform.Equals(collider.transform.localToWorldMatrix)) return false;
                return First(player, from, -axis, reach, out RaycastHit found,
                    out _, Solids.Get()) && found.collider == collider &&
                       found.point == Hit.point && found.normal == Hit.normal;
            }
        }
        /// <summary>
        /// The middle and both side contacts of one measurement.
        /// </summary>
        private struct Contacts
        {
            internal Witness Middle, Left, Right;
            internal Vector3 Axis, Across;
            /// <summary>
            /// The side witnesses are cast again from the centre, offset by Across each way, as
            /// when they were taken.
            /// </summary>
            internal bool Unchanged(Player player, Vector3 center, float reach) =>
                Middle.StillThere(player, center, Axis, reach) &&
                Left.StillThere(player, center + Across, Axis, reach) &&
                Right.StillThere(player, center - Across, Axis, reach);
        }
        /// <summary>
        /// Clearance probe used by <see cref="SupportTurn"/> for one turn segment.
        /// </summary>
        private struct TurnProbe : ITurnProbe
        {
            /// <summary>
            /// Records the last geometry probed, so SweepTurn can report what blocked.
            /// </summary>
            internal Footprint Face;
            internal int Mask;
            internal Vector3 Sole, Head, Travel;
            internal float Radius;
            internal TurnPass Pass;
            internal (Collider Blocker, float Distance) Hit;

            public SurfaceRefusal Probe(System.Numerics.Vector3 sole, System.Numerics.Vector3 head,
                System.Numerics.Vector3 travel, float radius, TurnPass pass)
            {
                Sole = V(sole);
                Head = V(head);
                Travel = V(travel);
                Radius = radius;
                Pass = pass;
                // The OtherRoots pass ignores colliders of the current support.
                bool skipSupport = pass == TurnPass.OtherRoots;
                // When moving, the capsule at its start must already be clear; a block there
                // clears Travel, so the record shows a static overlap.
                if (travel != default)
                {
                    SurfaceRefusal overlap = Face.Overlap(Sole, Head, radius, Mask,
                        SurfaceRefusal.CapsuleNotClear, skipSupport, out Hit);
                    if (overlap != SurfaceRefusal.None)
                    {
                        Travel = default;
                        return overlap;
                    }
                }
                return Face.Clearance(Sole, Head, radius, Travel,
                    SurfaceRefusal.CapsuleNotClear, Mask, out Hit, skipSupport);
            }
        }
        /// <summary>
        /// A route onto a support found by a footprint. Measuring is read-only.
        /// </summary>
        private sealed class StandingRoute : IStandingRoute, ISurfaceDiagnostics
        {
            /// <summary>
            /// Holds the landing surface and its pose when the route was found; Measure refuses if
            /// either support has moved since.
            /// </summary>
            private readonly Footprint footprint;
            private readonly FixedSurface support;
            private readonly Matrix4x4 landingTransform;
            private readonly float skin;
            public SurfaceRefusal LastRefusal => footprint.LastRefusal;
            public System.Numerics.Vector3 Destination { get; }
            /// <summary>The capsule centre height when the route was found.</summary>
            public float CrossingHeight { get; }
            internal StandingRoute(Footprint footprint, FixedSurface support,
                Vector3 destination, float height, float skin)
            {
                this.footprint = footprint;
                this.support = support;
                landingTransform = support._surface.transform.localToWorldMatrix;
                this.skin = skin;
                Destination = ToN(destination);
                CrossingHeight = height;
            }
            /// <summary>
            /// Checks the route again without moving. It outputs the current centre and whether the
            /// player is grounded on the landing: grounded within one fixed step, on a walkable
            /// normal, and on the landing collider, its group, or any terrain when the landing is
            /// terrain. Surveys never count as grounded. The result is whether the destination is
            /// clear.
            /// </summary>
            public bool Measure(out System.Numerics.Vector3 center, out bool grounded)
            {
                center = default;
                grounded = false;
                footprint.LandingOccupied = false;
                footprint.LastRefusal = SurfaceRefusal.None;
                if (!footprint.CanMeasure) return Refuse(SurfaceRefusal.SubjectNotFollowed);
                if (!StillFixed(footprint._patch, footprint.supportTransform) ||
                    !StillFixed(support, landingTransform))
                    return Refuse(SurfaceRefusal.SupportChanged);
                if (!Dry(support.Point))
                    return Refuse(SurfaceRefusal.LiquidSurface);
                Bounds bounds = footprint.CapsuleBounds();
                center = ToN(bounds.center);
                Player subject = footprint._player;
                Collider standing = footprint.surveyCenter == null &&
                    CreatureBodies.Ground.Call(subject)
                    ? GroundCollider.Call(subject) : null;
                Component current;
                grounded = standing &&
                    GroundAge.Get(subject) <= Time.fixedDeltaTime &&
                    CreatureBodies.Normal.Get(subject).y >=
                        footprint.WalkableNormalY &&
                    (standing == support._surface ||
                     (FixedRejection(
                         standing, out ZNetView _, out ZDOID _,
                         out current) == null &&
                      (current == support._supportGroup ||
                       (current is Heightmap &&
                        support._supportGroup is Heightmap))));
                return footprint.UprightClear(bounds, V(Destination), default, skin,
                    SurfaceRefusal.DestinationObstacle);
            }
            private bool Refuse(SurfaceRefusal reason)
            {
                footprint.LastRefusal = reason;
                return false;
            }
            /// <summary>
            /// Checks one displacement of the upright capsule from its current centre, against
            /// solids and characters.
            /// </summary>
            public bool ClearStep(System.Numerics.Vector3 displacement)
            {
                footprint.LandingOccupied = false;
                footprint.LastRefusal = SurfaceRefusal.None;
                if (!footprint.CanMeasure) return Refuse(SurfaceRefusal.SubjectNotFollowed);
                if (!float.IsFinite(displacement.LengthSquared()))
                    return Refuse(SurfaceRefusal.InvalidGeometry);
                Bounds bounds = footprint.CapsuleBounds();
                return footprint.UprightClear(bounds, bounds.center, V(displacement), skin,
                    SurfaceRefusal.LocomotorObstacle);
            }
        }
    }

    /// <summary>
    /// The blocker and geometry of a rejected turn segment during a survey.
    /// </summary>
    public sealed class SurveyTurnHit
    {
        /// <summary>
        /// Captured when a survey turn segment is refused; Segment counts from 1 up to Segments.
        /// </summary>
        public readonly Collider Blocker;
        public readonly Collider Support;
        public readonly Vector3 Sole;
        public readonly Vector3 Head;
        public readonly Vector3 Travel;
        public readonly Vector3 EndAxis;
        public readonly int Segment;
        public readonly int Segments;
        public readonly int LayerMask;
        public readonly float BaseRadius;
        public readonly float SweptRadius;
        public readonly float Distance;
        /// <summary>
        /// The TurnPass name as text.
        /// </summary>
        public readonly string Pass;
        /// <summary>
        /// Defaults the pass to Original.
        /// </summary>
        internal SurveyTurnHit(Collider blocker, Collider support, int segment, int segments, int mask,
            Vector3 sole, Vector3 head, Vector3 travel, Vector3 endAxis,
            float baseRadius, float sweptRadius, float distance)
            : this(blocker, support, segment, segments, mask, sole, head, travel, endAxis,
                baseRadius, sweptRadius, distance, TurnPass.Original) { }
        internal SurveyTurnHit(Collider blocker, Collider support, int segment, int segments, int mask,
            Vector3 sole, Vector3 head, Vector3 travel, Vector3 endAxis,
            float baseRadius, float sweptRadius, float distance, TurnPass pass)
        {
            Blocker = blocker;
            Support = support;
            Segment = segment;
            Segments = segments;
            LayerMask = mask;
            Sole = sole;
            Head = head;
            Travel = travel;
            EndAxis = endAxis;
            BaseRadius = baseRadius;
            SweptRadius = sweptRadius;
            Distance = distance;
            Pass = pass.ToString();
        }
    }
}
