/*
 * Holds a body (a character or an item drop) against a static world collider and, through the
 * nested Footprint, measures where the local player can stand, turn and step onto nearby ground.
 * Capture casts from each of the body's enabled, non-trigger colliders and keeps the nearest
 * acceptable hit. FixedRejection then admits only terrain with a Heightmap, natural network
 * objects, or matched location and dungeon layout parts; Restore rebuilds the same contact from
 * saved world and local coordinates. TryError rechecks a stored contact and yields the
 * displacement to the body point, which Clear sweeps for obstacles. Footprint keeps a current
 * support patch and a checked pose: a sample with zero travel (a turn) proves that pose, and every
 * moving sample and route search requires it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volund;
using Volund.Bodies;
using Volund.Contracts;
using Volund.Registry.Dependencies;
using UnityEngine;
using Vector3Number = System.Numerics.Vector3;

namespace Volund.Game;

public sealed class FixedSurface : IFixedContact, IFixedGroundContact
{
    /// <summary>
    /// Rigidbody of the held subject; TryError, Clear and Recapture read its transform and
    /// colliders, and a destroyed body makes TryError fail.
    /// </summary>
    private readonly Rigidbody _body;
    /// <summary>
    /// Compares network identities; a default id stands for "no identity", which terrain contacts
    /// keep and which FixedRejection refuses for any other surface.
    /// </summary>
    private static readonly EqualityComparer<ZDOID> Ids = EqualityComparer<ZDOID>.Default;
    /// <summary>
    /// Collider the contact was made on; TryError requires a fresh trace to hit this exact collider
    /// again, not merely a neighbour.
    /// </summary>
    private readonly Collider _surface;
    /// <summary>
    /// Component that groups colliders into one surface: the Heightmap for terrain, the ZNetView
    /// for natural objects, or the Location or DungeonGenerator returned by Layout. Clear and
    /// Footprint treat colliders in the same group as part of the support.
    /// </summary>
    private readonly Component _supportGroup;
    /// <summary>
    /// _tolerance is how far, in world units, a re-derived point may drift from Point; _alignment
    /// is the lowest accepted dot product between a stored and a current normal.
    /// </summary>
    private readonly float _tolerance, _alignment;
    private readonly ZNetView _view;
    /// <summary>
    /// Bound game method that returns the collider a character is recorded as standing on;
    /// SupportsBody and Clear compare it with _surface.
    /// </summary>
    private static readonly GameMethod<Func<Character, Collider>> GroundCollider =
        Bind.Method<Func<Character, Collider>>(BodyDependencies.GroundCollider);
    /// <summary>
    /// Zone vegetation list and its prefab field; Natural matches a view's prefab name against
    /// these entries.
    /// </summary>
    private static readonly GameField<ZoneSystem, List<ZoneSystem.ZoneVegetation>> Vegetation =
        Bind.Field<ZoneSystem, List<ZoneSystem.ZoneVegetation>>(BodyDependencies.Vegetation);
    private static readonly GameField<ZoneSystem.ZoneVegetation, GameObject> Prefab =
        Bind.Field<ZoneSystem.ZoneVegetation, GameObject>(BodyDependencies.VegetationPrefab);
    /// <summary>
    /// Returns the prefab name of a network view; Natural and Layout compare these names as exact
    /// strings.
    /// </summary>
    private static readonly GameMethod<Func<ZNetView, string>> PrefabName =
        Bind.Method<Func<ZNetView, string>>(BodyDependencies.ViewPrefabName);
    /// <summary>
    /// Rigidbody sweep that returns every hit along a direction; Clear classifies each of them.
    /// </summary>
    private static readonly GameMethod<Func<Rigidbody, Vector3, float,
        QueryTriggerInteraction, RaycastHit[]>>
        SweepAll = Bind.Method<Func<Rigidbody, Vector3, float,
            QueryTriggerInteraction, RaycastHit[]>>(BodyDependencies.ContactSweepAll);
    /// <summary>
    /// Bit mask of the terrain layer; FixedRejection tests a collider's layer bit against it to
    /// pick the Heightmap path.
    /// </summary>
    private static readonly int Terrain = LayerMask.GetMask("terrain");
    /// <summary>
    /// AvailableFor requires both character masks to be nonzero, so a missing layer name disables
    /// captures.
    /// </summary>
    private static readonly int LocalCharacters = LayerMask.GetMask("character");
    private static readonly int RemoteCharacters = LayerMask.GetMask("character_net");
    /// <summary>
    /// One 32-slot buffer shared by Trace and CharacterPathClear; when a query fills every slot,
    /// further hits may have been dropped, so both callers treat a full count as failure.
    /// </summary>
    private static readonly RaycastHit[] TraceHits = new RaycastHit[32];
    /// <summary>
    /// Finds the location at a world position; Layout uses it only when the collider has no
    /// location or dungeon parent.
    /// </summary>
    private static readonly GameMethod<Func<Vector3, bool, Location>> LocationAt =
        Bind.Method<Func<Vector3, bool, Location>>(BodyDependencies.ContactLocation);
    /// <summary>
    /// Ground height at a position plus the snap offset of a SnapToGround template reproduce where
    /// a snapped layout object would be placed.
    /// </summary>
    private static readonly GameMethod<Func<ZoneSystem, Vector3, float>> GroundHeight =
        Bind.Method<Func<ZoneSystem, Vector3, float>>(BodyDependencies.ContactGroundHeight);
    private static readonly GameField<SnapToGround, float> SnapOffset =
        Bind.Field<SnapToGround, float>(BodyDependencies.ContactSnapOffset);
    /// <summary>
    /// Display object of an item stand and the effect object of a boss stone; LocationRejection
    /// refuses colliders parented under either.
    /// </summary>
    private static readonly GameField<ItemStand, GameObject> StandVisual =
        Bind.Field<ItemStand, GameObject>(BodyDependencies.StandVisual);
    private static readonly GameField<BossStone, GameObject> StoneEffect =
        Bind.Field<BossStone, GameObject>(BodyDependencies.StoneEffect);

    /// <summary>
    /// True only when the subject is a character, the game reports it grounded, and its recorded
    /// ground collider is exactly this contact's collider.
    /// </summary>
    public bool SupportsBody { get {
        return BodyDependencies.GroundCollider.Resolved != null && _body != null &&
            _body.TryGetComponent(out Character body) && CreatureBodies.Ground.Call(body) &&
            GroundCollider.Call(body) == _surface;
    } }
    /// <summary>
    /// Characters need the "bodies" API and the ground-collider binding; item drops need loose
    /// bodies and the angular-velocity binding; any other subject yields false. Every subject also
    /// needs all the shared bindings resolved and both character layers present.
    /// </summary>
    public static bool AvailableFor(Component subject) { return subject != null &&
        (subject switch
        {
            Character => Api.IsUsable("bodies") &&
                BodyDependencies.GroundCollider.Resolved != null,
            ItemDrop => LooseBodies.Available &&
                MotionDependencies.AngularVelocity.Resolved != null,
            _ => false
        }) && BodyDependencies.Vegetation.Resolved != null &&
            BodyDependencies.VegetationPrefab.Resolved != null &&
            BodyDependencies.ViewPrefabName.Resolved != null &&
            LooseDependencies.Ground.Resolved != null &&
            LooseDependencies.BoxSweep.Resolved != null &&
            BodyDependencies.ContactSweepAll.Resolved != null &&
            LocalCharacters != 0 && RemoteCharacters != 0 &&
            LooseDependencies.Zones.Resolved != null &&
            LooseDependencies.Identity.Resolved != null; }
    /// <summary>
    /// A view counts as natural when it carries a tree or mine-rock component, or when its prefab
    /// name equals the prefab name of any zone vegetation entry; without a zone system only the
    /// components decide.
    /// </summary>
    private static bool Natural(ZNetView view) { return
        view.GetComponent<TreeBase>() != null ||
        view.GetComponent<MineRock>() != null ||
        view.GetComponent<MineRock5>() != null ||
        LooseBindings.Zones.Get() is { } zones && zones != null && PrefabName.Call(view) is var name &&
            Vegetation.Get(zones).Any(v => v is { } vegetation &&
                Prefab.Get(vegetation) is { } prefab && prefab != null &&
                prefab.name == name); }
    /// <summary>
    /// Network identity of the contacted object; stays default for terrain, which has no view.
    /// </summary>
    public ZDOID Id { get; }
    /// <summary>
    /// World point and normal of the contact; Restore overwrites them with the saved values so a
    /// restored contact keeps its stored coordinates.
    /// </summary>
    public Vector3 Point { get; private set; }
    public Vector3 Normal { get; private set; }
    /// <summary>
    /// The contact point and normal in the surface's local space; transforming them back lets later
    /// checks notice that the surface moved or rotated.
    /// </summary>
    public Vector3 LocalPoint { get; private set; }
    public Vector3 LocalNormal { get; private set; }
    /// <summary>
    /// Contact point in the body's local space; TryError transforms it to world space to find how
    /// far the body has drifted from the contact.
    /// </summary>
    public Vector3 BodyPoint { get; }

    /// <summary>
    /// Copies the hit and derives the surface-local point and normal; callers have already checked
    /// the hit with FixedRejection, so this does no validation.
    /// </summary>
    private FixedSurface(Rigidbody body, RaycastHit hit, ZNetView view, ZDOID id,
        Component group, Vector3 bodyPoint, float tolerance, float alignment)
    { _body = body; _surface = hit.collider; _view = view; _supportGroup = group;
      Id = id; Point = hit.point; Normal = hit.normal;
      LocalPoint = _surface.transform.InverseTransformPoint(Point);
      LocalNormal = _surface.transform.InverseTransformDirection(Normal);
      BodyPoint = bodyPoint; _tolerance = tolerance; _alignment = alignment; }

    /// <summary>
    /// Finds the layout that makes a non-natural object acceptable, trying in turn: a Location
    /// under a LocationProxy, a Room inside a DungeonGenerator, and finally a location found at the
    /// view's position whose inactive children include a template matching this object.
    /// </summary>
    private static Component Layout(Collider c, ZNetView view) {
        Location location = c.GetComponentInParent<Location>();
        // A Location counts only when it sits under a LocationProxy; a bare Location component is
        // not enough.
        if (location && location.GetComponentInParent<LocationProxy>()) return location;
        if (c.GetComponentInParent<Room>() is var room && room &&
            room.GetComponentInParent<DungeonGenerator>() is { } dungeon) return dungeon;
        // The template search needs both the view's position and the location lookup; without
        // either there is no fallback match.
        if (!view || BodyDependencies.ContactLocation.Resolved == null) return null;
        location = LocationAt.Call(view.transform.position, true);
        if (!location || !location.GetComponentInParent<LocationProxy>()) return null;
        string name = PrefabName.Call(view);
        // Only inactive templates (activeSelf false) with the same prefab name and a rotation
        // within half a degree are compared; GetComponentsInChildren(true) is needed to see them.
        foreach (ZNetView potential in location.GetComponentsInChildren<ZNetView>(true))
            if (!potential.gameObject.activeSelf && PrefabName.Call(potential) == name &&
                !(Quaternion.Angle(potential.transform.rotation, view.transform.rotation) > .5f)) {
                Vector3 position = potential.transform.position;
                // A template at the same spot within 0.03 units matches directly.
                if (Vector3.Distance(position, view.transform.position) <= .03f) return location;
                // Snapped templates are compared at their snapped height: a template at (10, 0, 5)
                // with ground height 32.4 and snap offset 0.1 is compared at (10, 32.5, 5), and
                // matches if the view lies within 0.03 of that.
                if (BodyDependencies.ContactGroundHeight.Resolved != null &&
                    BodyDependencies.ContactSnapOffset.Resolved != null &&
                    potential.TryGetComponent(out SnapToGround snap)) {
                    position.y = GroundHeight.Call(LooseBindings.Zones.Get(), position) + SnapOffset.Get(snap);
                    if (Vector3.Distance(position, view.transform.position) <= .03f) return location;
                }
            }
        return null;
    }

    /// <summary>
    /// Returns null when every behaviour on the collider and its parents is an allowed, static kind
    /// of location part; otherwise returns the first reason found. Destructible and animated
    /// parents are refused before the loop.
    /// </summary>
    private static string LocationRejection(Collider c) {
        if (c.GetComponentInParent<IDestructible>() != null) return "destructible location part";
        if (c.GetComponentInParent<Animator>() || c.GetComponentInParent<Animation>()) return "animated location part";
        VolundPlugin.CompleteWorldTypes(true);
        foreach (Behaviour part in c.GetComponentsInParent<Behaviour>(true))
        {
            // Types on the external allow list pass first, before the built-in list of location,
            // teleport and spawner types.
            if (part && LocationComponents.Allows(part.GetType())) continue;
            if (part is ZNetView or LocationProxy or Location or Room or DungeonGenerator
                or SnapToGround or TerrainModifier or RuneStone or Vegvisir or OfferingBowl
                or Teleport or TeleportWorldTrigger or SpawnArea or SpawnPrefab
                or TriggerSpawner or LootSpawner) continue;
            // Item stands pass unless the collider lies under the stand's display object; without
            // the binding to read that object the stand is refused.
            if (part is ItemStand)
            {
                if (BodyDependencies.StandVisual.Resolved == null) return "unverified stand display";
                var visual = StandVisual.Get(part as ItemStand);
                if (visual && c.transform.IsChildOf(visual.transform)) return "removable stand display";
                continue;
            }
            // Boss stones follow the same rule with their effect object.
            if (part is BossStone)
            {
                if (BodyDependencies.StoneEffect.Resolved == null) return "unverified boss stone effect";
                var effect = StoneEffect.Get(part as BossStone);
                if (effect && c.transform.IsChildOf(effect.transform)) return "switchable boss stone effect";
                continue;
            }
            // Any other behaviour refuses the collider; a slot that Unity reports as null is named
            // "missing script".
            return "unverified location behaviour " + (part ? part.GetType().Name : "missing script");
        }
        return null;
    }

    private static string FixedRejection(RaycastHit hit, out ZNetView view, out ZDOID id, out Component group)
    { return FixedRejection(hit.collider, out view, out id, out group); }

    /// <summary>
    /// Returns null and fills view, id and group when the collider is an acceptable fixed support,
    /// or returns a reason and leaves the outputs cleared. Moving or buildable things go first:
    /// bodies, pieces, doors, ships, characters, drops and synced transforms.
    /// </summary>
    private static string FixedRejection(Collider c, out ZNetView view, out ZDOID id, out Component group)
    {
        // Outputs are cleared first so every early return hands back empty values.
        view = null; id = default; group = null;
        if (c == null) return "no collider";
        if (c.attachedRigidbody != null) return "attached rigidbody";
        if (c.GetComponentInParent<Piece>() != null) return "piece";
        if (c.GetComponentInParent<WearNTear>() != null) return "wear and tear";
        if (c.GetComponentInParent<Door>() != null) return "door";
        if (c.GetComponentInParent<Ship>() != null) return "ship";
        if (c.GetComponentInParent<Character>() != null) return "character";
        if (c.GetComponentInParent<ItemDrop>() != null) return "item drop";
        if (c.GetComponentInParent<ZSyncTransform>() != null) return "synced transform";
        // Shift binds tighter than &, so this tests the collider's own layer bit: a collider on
        // layer 11 gives 2048, which must overlap the terrain mask.
        if ((1 << c.gameObject.layer & Terrain) != 0)
        { group = c.GetComponentInParent<Heightmap>();
          return group ? null : "terrain without Heightmap"; }
        view = c.GetComponentInParent<ZNetView>();
        if (view == null) return "no network view";
        if (!CreatureBodies.Valid.Call(view)) return "invalid network view";
        // Natural objects are grouped by their own view and skip the layout search and the
        // location behaviour checks.
        if (Natural(view)) group = view;
        else
        {
            // Anything else must belong to a matched layout and contain only allowed location
            // behaviours.
            group = Layout(c, view);
            if (!group) return "no matching location layout or natural prefab";
            if (LocationRejection(c) is { } location) return location;
        }
        // The identity comes from the view's data; an all-default identity is refused because
        // TryError could not tell two such objects apart.
        id = LooseBindings.Identity.Get(CreatureBodies.ViewData.Call(view));
        return Ids.Equals(id, default) ? "empty network identity" : null;
    }

    private static void Log(string text) { VolundPlugin.LogInfo("[Bind contact] " + text); }

    /// <summary>
    /// Writes one diagnostic line per hit, re-running FixedRejection only to show why the hit would
    /// be accepted or refused.
    /// </summary>
    private static void LogHit(RaycastHit hit, Rigidbody subject)
    {
        Collider c = hit.collider;
        ZNetView view = c.GetComponentInParent<ZNetView>();
        string reason = FixedRejection(hit, out _, out _, out _) ?? "accepted";
        Log($"hit collider={c.name}#{c.GetInstanceID()} layer={LayerMask.LayerToName(c.gameObject.layer)} " +
        $"prefabRoot={(view ? view.name : c.transform.root.name)} " +
        $"Heightmap={c.GetComponentInParent<Heightmap>() != null} " +
        $"Piece={c.GetComponentInParent<Piece>() != null} Character={c.GetComponentInParent<Character>() != null} " +
        $"ItemDrop={c.GetComponentInParent<ItemDrop>() != null} ZSyncTransform={c.GetComponentInParent<ZSyncTransform>() != null} " +
        $"rigidbody={(c.attachedRigidbody ? c.attachedRigidbody.name : "none")} ownBody={hit.rigidbody == subject} " +
        $"distance={hit.distance:R} point={hit.point:F5} normal={hit.normal:F5} fixed={reason}");
    }

    /// <summary>
    /// Direction overloads: the aim is a unit direction used as given for every collider part.
    /// </summary>
    public static FixedSurface Capture(Component subject, Vector3 direction, float gap,
        float tolerance, float alignment) => Capture(subject, direction, false, gap, tolerance, alignment, false);

    public static FixedSurface Capture(Component subject, Vector3 direction, float gap,
        float tolerance, float alignment, bool trace) =>
        Capture(subject, direction, false, gap, tolerance, alignment, trace);

    /// <summary>
    /// Point overloads: each part casts toward a world point, and the chosen hit must land within
    /// tolerance of that point.
    /// </summary>
    public static FixedSurface CaptureAt(Component subject, Vector3 point, float gap,
        float tolerance, float alignment) =>
        Capture(subject, point, true, gap, tolerance, alignment, false);

    public static FixedSurface CaptureAt(Component subject, Vector3 point, float gap,
        float tolerance, float alignment, bool trace) =>
        Capture(subject, point, true, gap, tolerance, alignment, trace);

    /// <summary>
    /// Casts one ray from each qualifying collider of the body, keeps the candidate FixedCapture
    /// judges best, then refuses it unless FixedRejection accepts the hit, an immediate TryError
    /// recheck passes, and Clear finds the step to the contact unobstructed.
    /// </summary>
    private static FixedSurface Capture(Component subject, Vector3 aim, bool worldPoint,
        float gap, float tolerance, float alignment, bool trace)
    {
        if (trace) Log($"capture subject={subject} aim={aim:F5} worldPoint={worldPoint} " +
            $"gap={gap:R} tolerance={tolerance:R} terrainMask={Terrain}");
        if (!AvailableFor(subject))
        { if (trace) Log("capture unavailable"); return null; }
        var body = subject.GetComponent<Rigidbody>();
        if (body == null) { if (trace) Log("subject has no rigidbody"); return null; }
        RaycastHit best = default;
        FixedCapture capture = default;
        Vector3 bodyPoint = default;
        // Inactive children are not returned here, so only active colliders take part.
        foreach (Collider part in subject.GetComponentsInChildren<Collider>())
        {
            // Triggers, disabled colliders and colliders attached to a different rigidbody cannot
            // touch a surface for this body.
            if (!part.enabled || part.isTrigger || part.attachedRigidbody != body)
            {
                if (trace) Log($"skip part={part.name} enabled={part.enabled} trigger={part.isTrigger} " +
                    $"ownBody={part.attachedRigidbody == body}");
                continue;
            }
            // In point mode each part aims from its own bounds center, so parts of one body may
            // cast in slightly different directions.
            Vector3 direction = worldPoint ? (aim - part.bounds.center).normalized : aim;
            // Rejects directions shorter than about unit length, which covers a non-normalized
            // direction argument, a point at the part's center (zero after normalizing) and NaN.
            if (!(direction.sqrMagnitude >= .99f))
            { if (trace) Log($"skip part={part.name} direction={direction:F5}"); continue; }
            // Half the bounds diagonal reaches from the center past every corner, and gap extends
            // beyond it: extents (0.5, 1, 0.5) give about 1.22, so a gap of 0.1 casts 1.32.
            float length = part.bounds.extents.magnitude + gap;
            RaycastHit[] hits = BodyWorld.Raycast.Call(part.bounds.center, direction, length,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (trace)
            {
                Log(
                    $"part={part.name} ray origin={part.bounds.center:F5} " +
                    $"extents={part.bounds.extents:F5} direction={direction:F5} " +
                    $"length={length:R} mask={Physics.DefaultRaycastLayers} hits={hits.Length}");
                foreach (RaycastHit hit in hits.OrderBy(h => h.distance)) LogHit(hit, body);
            }
            // Each hit is reduced to its distance, whether it has a rigidbody and whether that
            // rigidbody is this body; FixedCapture.First returns an index into hits, or a negative
            // value when none qualifies.
            var ordered = new FixedCapture.Hit[hits.Length];
            for (int i = 0; i < hits.Length; i++) ordered[i] = new(
                hits[i].distance, hits[i].rigidbody != null, hits[i].rigidbody == body);
            int hitIndex = FixedCapture.First(ordered);
            if (hitIndex < 0)
            { if (trace) Log($"part={part.name} no hit without a rigidbody"); continue; }
            RaycastHit current = hits[hitIndex];
            // The gap is measured from the closest point on this part to the hit point, not along
            // the ray.
            Vector3 onBody = BodyWorld.Closest.Call(part, current.point);
            float error = Vector3.Distance(onBody, current.point);
            // Kept only so the trace can report the best gap before this candidate.
            float previous = capture.Gap;
            // A candidate is considered only when capture.Closer accepts its gap against the
            // allowed gap and, in point mode, the hit lies within tolerance of the aimed point.
            bool consider = !(worldPoint && Vector3.Distance(current.point, aim) > tolerance ||
                !capture.Closer(error, gap));
            if (trace) Log(
                $"nearest={current.collider.name}#{current.collider.GetInstanceID()} " +
                $"onBody={onBody:F5} gap={error:R}/{gap:R} " +
                $"previousBest={previous:R} aimError={Vector3.Distance(current.point, aim):R} " +
                $"consider={consider}");
            // The body point is stored in the body's local space so TryError can follow the body
            // as it moves.
            if (consider)
            { best = current; bodyPoint = body.transform.InverseTransformPoint(onBody); }
        }
        // When no part produced a candidate, best is still default with no collider and
        // FixedRejection refuses it as "no collider".
        string rejection = FixedRejection(best, out ZNetView view, out ZDOID id, out Component group);
        if (rejection != null) { if (trace) Log("capture rejected: " + rejection); return null; }
        var fixedSurface = new FixedSurface(body, best, view, id, group, bodyPoint,
            tolerance, alignment);
        // The new contact must at once survive the same trace and identity checks as every later
        // recheck, or it would fail on its next use.
        if (!fixedSurface.TryError(out _))
        { if (trace) Log("capture rejected: first recheck refused the contact"); return null; }
        // The body must be able to move from its body point onto the contact point; Clear sweeps
        // exactly that displacement.
        bool clear = fixedSurface.Clear(ToN(best.point - body.transform.TransformPoint(bodyPoint)), trace);
        if (trace && subject is Character diagnosticCharacter)
        { var floor = GroundCollider.Call(diagnosticCharacter); Log(
            $"grounded={CreatureBodies.Ground.Call(diagnosticCharacter)} " +
            $"lastGround={floor?.name}#{floor?.GetInstanceID()} " +
            $"matches={floor == best.collider}"); }
        if (trace) Log(
            $"selected={best.collider.name}#{best.collider.GetInstanceID()} " +
            $"normal={best.normal:F5} clearance={clear}");
        return clear ? fixedSurface : null;
    }

    /// <summary>
    /// Rebuilds a saved contact only when a fresh trace at the saved point finds an accepted
    /// surface with the same identity, the saved local point and normal still map to the saved
    /// world values, and the traced normal agrees with the saved one.
    /// </summary>
    public static FixedSurface Restore(Component subject, ZDOID id, Vector3 point, Vector3 normal,
        Vector3 localPoint, Vector3 localNormal, Vector3 bodyPoint, float tolerance, float alignment)
    {
        if (!AvailableFor(subject) || !Trace(point, normal, tolerance, out RaycastHit ray) ||
            FixedRejection(ray, out ZNetView view, out ZDOID current, out Component group) != null ||
            !Ids.Equals(current, id) || Vector3.Distance(
                ray.collider.transform.TransformPoint(localPoint), point) > tolerance ||
            Vector3.Dot(ray.collider.transform.TransformDirection(localNormal), normal) < alignment ||
            Vector3.Dot(ray.normal, normal) < alignment) return null;
        var body = subject.GetComponent<Rigidbody>();
        // The saved world and local coordinates replace those of the fresh hit, so small trace
        // differences do not shift a restored contact.
        return body == null ? null : new FixedSurface(body, ray, view, id, group, bodyPoint,
            tolerance, alignment) { Point = point, Normal = normal,
            LocalPoint = localPoint, LocalNormal = localNormal };
    }

    /// <summary>
    /// Casts back along the normal from tolerance above the point for twice the tolerance, so the
    /// window spans tolerance on both sides: tolerance 0.05 starts 0.05 above and reaches 0.05
    /// below.
    /// </summary>
    private static bool Trace(Vector3 p, Vector3 n, float tolerance, out RaycastHit hit)
    {
        hit = default;
        int count = LooseBindings.Ground.Call(
            p + n * tolerance, -n, TraceHits, tolerance * 2f,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // A full buffer means hits may be missing, so the nearest one cannot be known.
        if (count == TraceHits.Length) return false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit current = TraceHits[i];
            // Keeps the nearest hit that has no rigidbody; moving physics objects never count as
            // the surface.
            if (current.rigidbody == null && (hit.collider == null || current.distance < hit.distance))
                hit = current;
        }
        return hit.collider != null;
    }

    private static Vector3Number ToN(Vector3 v) { return new Vector3Number(v.x, v.y, v.z); }

    /// <summary>
    /// Refuses unless the current contact still holds, then captures again along the inverse normal
    /// and keeps the result only when it lands on the same collider with a normal within alignment.
    /// </summary>
    public FixedSurface Recapture(float gap)
    {
        if (!TryError(out _)) return null;
        var subject = (Component)_body.GetComponent<Character>() ??
            _body.GetComponent<ItemDrop>();
        var recaptured = Capture(subject, -Normal, gap, _tolerance, _alignment);
        return recaptured != null && recaptured._surface == _surface &&
            Vector3.Dot(recaptured.Normal, Normal) >= _alignment ? recaptured : null;
    }

    /// <summary>
    /// Fails when the body or surface is gone, disabled or inactive; when an identified object's
    /// view is invalid or its identity changed; when the surface moved or turned beyond tolerance
    /// or alignment; or when a trace no longer hits the same collider with an aligned normal.
    /// </summary>
    public bool TryError(out Vector3Number displacement)
    {
        displacement = default;
        // The identity clause applies only when the contact had a view or an identity; terrain
        // contacts, which have neither, skip it.
        if (_body == null || _surface == null || !_surface.enabled ||
        !_surface.gameObject.activeInHierarchy ||
        ((_view != null || !Ids.Equals(Id, default)) &&
        (_view == null || !CreatureBodies.Valid.Call(_view) ||
        !Ids.Equals(LooseBindings.Identity.Get(CreatureBodies.ViewData.Call(_view)), Id))) ||
        Vector3.Distance(_surface.transform.TransformPoint(LocalPoint), Point) > _tolerance ||
        Vector3.Dot(_surface.transform.TransformDirection(LocalNormal), Normal) < _alignment ||
        !Trace(Point, Normal, _tolerance, out RaycastHit ray) || ray.collider != _surface ||
        Vector3.Dot(ray.normal, Normal) < _alignment) return false;
        // The displacement points from the body point's world position to the contact point, which
        // is the move that brings the body back onto the contact.
        displacement = ToN(Point - _body.transform.TransformPoint(BodyPoint));
        return true;
    }

    public bool Clear(Vector3Number step) { return Clear(step, false); }

    /// <summary>
    /// Reused on every sweep so the collider list is not reallocated each call.
    /// </summary>
    private readonly List<Collider> _sweepParts = new();

    /// Sweeps each of the body's own colliders through the character layers.
    private bool CharacterPathClear(Vector3 dir, float distance, bool trace)
    {
        // Each active, solid collider of the body sweeps its axis-aligned bounds box along the
        // step; a hit on the body's own rigidbody is ignored, and any other character hit, or a
        // full buffer, blocks.
        _body.GetComponentsInChildren(false, _sweepParts);
        foreach (Collider part in _sweepParts)
        {
            if (!part.enabled || part.isTrigger || part.attachedRigidbody != _body) continue;
            var bounds = part.bounds;
            int layers = LocalCharacters | RemoteCharacters;
            int count = LooseBindings.BoxSweep.Call(bounds.center, bounds.extents, dir,
                TraceHits, Quaternion.identity, distance, layers, QueryTriggerInteraction.Ignore);
            if (trace) Log(
                $"character sweep part={part.name} origin={bounds.center:F5} extents={bounds.extents:F5} " +
                $"direction={dir:F5} length={distance:R} mask={layers} hits={count}/{TraceHits.Length}");
            if (count == TraceHits.Length) return false;
            for (int i = 0; i < count; i++)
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
    /// Returns false for a non-finite step and true for a zero step; otherwise checks the character
    /// layers first, then sweeps the rigidbody and lets FixedSweep classify every hit before
    /// reading its Blocked state.
    /// </summary>
    private bool Clear(Vector3Number step, bool trace)
    {
        float distance = step.Length();
        if (!float.IsFinite(distance)) return false;
        if (distance == 0) { if (trace) Log("clear: zero displacement"); return true; }
        var dir = new Vector3(step.X, step.Y, step.Z) / distance;
        if (!CharacterPathClear(dir, distance, trace)) return false;
        var hits = SweepAll.Call.Invoke(_body, dir, distance, QueryTriggerInteraction.Ignore);
        if (trace) Log(
            $"rigidbody sweep origin={_body.position:F5} direction={dir:F5} " +
            $"length={distance:R} mask=body-collision-layers hits={hits.Length}");
        if (hits.Length == 0) return true;
        var sweep = new FixedSweep();
        var character = _body.GetComponent<Character>();
        // Only a grounded character has a floor; item drops and airborne characters leave it null
        // and floorDot zero.
        Collider standingOn = character && CreatureBodies.Ground.Call(character) ?
            GroundCollider.Call(character) : null;
        // Dot of the step direction with the ground normal: negative when the step moves into the
        // floor.
        float floorDot = standingOn ?
            Vector3.Dot(dir, CreatureBodies.Normal.Get(character)) : 0f;
        // Classifies one hit: exact when it is this contact's collider; in the group when exact or
        // accepted and in the same support group; underfoot when accepted and it is the collider
        // being stood on.
        void Inspect(RaycastHit hit)
        {
            Collider c = hit.collider;
            bool exact = c == _surface;
            bool fixedHit = FixedRejection(hit, out _, out _, out Component group) == null;
            bool sameSupport = exact || fixedHit &&
                _supportGroup && group == _supportGroup;
            bool underfoot = fixedHit && standingOn != null && standingOn == c;
            // A hit at distance zero uses the floor dot alone; otherwise the smaller of the floor
            // dot and the step's dot with the hit normal is passed on.
            float normal = hit.distance > 0 ? Mathf.Min(floorDot, Vector3.Dot(dir, hit.normal)) : floorDot;
            var hitResult = sweep.Check(distance, hit.distance, exact, sameSupport,
                underfoot, normal);
            if (trace) { LogHit(hit, _body); Log($"clearance={hitResult}"); }
        }
        // Hits are sorted only for tracing, so the log lists them nearest first.
        if (trace) Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits) Inspect(hit);
        return !sweep.Blocked;
    }

    /// <summary>
    /// Aim overloads cast from the player's eye toward a point; Survey overloads first shift the
    /// eye to where it would be with the capsule at center.
    /// </summary>
    public static Footprint Aim(Player player, Vector3 point, float reach,
        float skin, float alignment) => Aim(player, point, reach, skin, alignment, out _);

    public static Footprint Aim(Player player, Vector3 point, float reach,
        float skin, float alignment, out SurfaceRefusal refusal) =>
        AimFrom(player, null, point, reach, skin, alignment, out refusal, false, out _);

    public static Footprint Aim(Player player, Vector3 point, float reach,
        float skin, float alignment, out SurfaceRefusal refusal, out string detail) =>
        AimFrom(player, null, point, reach, skin, alignment, out refusal, true, out detail);

    public static Footprint Survey(Player player, Vector3 center, Vector3 point,
        float reach, float skin, float alignment, out SurfaceRefusal refusal) =>
        AimFrom(player, center, point, reach, skin, alignment, out refusal, false, out _);

    public static Footprint Survey(Player player, Vector3 center, Vector3 point,
        float reach, float skin, float alignment, out SurfaceRefusal refusal,
        out string detail) =>
        AimFrom(player, center, point, reach, skin, alignment, out refusal, true, out detail);

    /// <summary>
    /// Every early return before the footprint is built reports the refusal set here, so permission
    /// failures surface as Unavailable.
    /// </summary>
    private static Footprint AimFrom(Player player, Vector3? center, Vector3 point,
        float reach, float skin, float alignment, out SurfaceRefusal refusal,
        bool describe, out string detail)
    {
        detail = null;
        refusal = SurfaceRefusal.Unavailable;
        // Only the local player, owning its own view, with surface footprints enabled, can be
        // measured.
        if (!player || player != TraversalFrame.Local.Get() ||
            !CreatureBodies.OwnsView(player) || !Api.IsUsable("surface-footprints")) return null;
        // A survey is refused while player motion control is active.
        if (center is { } && PlayerMotion.Controls(player)) return null;
        Vector3 eye = Eye.Call(player);
        if (center is { } swept) {
            if (!float.IsFinite(swept.sqrMagnitude)) { refusal = SurfaceRefusal.InvalidTick; return null; }
            // The eye moves by the offset from the real capsule center to the survey center: a
            // capsule at (0, 1, 0) surveyed at (2, 1, 0) shifts the eye 2 along x.
            eye += swept - BodyWorld.Capsule.Call(player).bounds.center;
        }
        Vector3 direction = point - eye;
        // Compares squared lengths: a reach of 3 allows a squared distance up to 9.
        if (direction.sqrMagnitude > reach * reach) {
            refusal = SurfaceRefusal.OutOfReach; return null; }
        // First ignores the player's own colliders; a full hit buffer makes the result ambiguous
        // rather than missing.
        if (!Footprint.First(player, eye, direction.normalized, reach, out RaycastHit hit,
            out bool full)) { refusal = full ? SurfaceRefusal.AmbiguousHit : SurfaceRefusal.NoGround; return null; }
        string rejection = FixedRejection(hit, out ZNetView view, out ZDOID id, out Component group);
        if (rejection != null) {
            refusal = SurfaceRefusal.IneligibleHit;
            // The detail string is built only when asked for, listing the hit collider, layer,
            // root and every parent component.
            if (describe)
            {
                Collider c = hit.collider;
                ZNetView rootView = c.GetComponentInParent<ZNetView>();
                var components = c.GetComponentsInParent<Component>(true);
                detail = $"eye hit {c.name} [{LayerMask.LayerToName(c.gameObject.layer)}] " +
                    $"at {hit.point:F3}, root={(rootView ? rootView.name : c.transform.root.name)}, " +
                    $"components=" + string.Join(",", Array.ConvertAll(
                        components, part => part ? part.GetType().Name : "missing")) +
                    "; refused: " + rejection; }
            return null;
        }
        refusal = SurfaceRefusal.None;
        var body = player.GetComponent<Rigidbody>();
        // The aimed patch has no body point and uses skin as its tolerance, so later rechecks
        // allow skin-sized drift.
        return new Footprint(player,
            new FixedSurface(body, hit, view, id, group, default, skin, alignment), center);
    }

    /// <summary>
    /// One footprint per aimed surface. aimedPatch stays as aimed, while _patch moves to each new
    /// accepted collider CheckHere adopts. The checked fields record the last pose proven by a
    /// turn; in survey mode a supplied center replaces the real capsule center.
    /// </summary>
    public sealed class Footprint : IFittedFootprint, IFittedRayDiagnostics,
        IFittedSurfaceDiagnostics, IFittedWalkOnFootprint, IFittedRestTrail,
        ICommandedRestTrail, ICheckedCapsuleCenter, ISurfaceFootprint, IWalkableFootprint,
        IStandingFootprint, ISurfaceDiagnostics, ISurfaceAngles
    {
        /// <summary>
        /// A validated but uncommitted landing; it snapshots the landing's transform so Measure can
        /// refuse once the landing moves.
        /// </summary>
        sealed class StandingRoute : IStandingRoute, ISurfaceDiagnostics
        {
            readonly Footprint footprint;
            readonly FixedSurface support;
            readonly Matrix4x4 landingTransform;
            readonly float skin;

            public SurfaceRefusal LastRefusal => footprint.LastRefusal;
            public Vector3Number Destination { get; }
            public float CrossingHeight { get; }

            internal StandingRoute(Footprint footprint, FixedSurface support, Vector3 destination,
                float height, float skin)
            {
                this.footprint = footprint;
                this.support = support;
                // Any change to this matrix makes StillFixed refuse the landing as stale.
                landingTransform = support._surface.transform.localToWorldMatrix;
                this.skin = skin;
                Destination = ToN(destination);
                CrossingHeight = height;
            }

            /// <summary>
            /// Resets the refusal and occupancy, requires both the footprint's patch and the
            /// landing to be unchanged and the landing dry, then reports the capsule center,
            /// whether the player stands on ground joined to the landing, and whether the capsule
            /// fits upright at Destination.
            /// </summary>
            public bool Measure(out Vector3Number center, out bool grounded)
            {
                center = default;
                grounded = false;
                footprint.LandingOccupied = false;
                footprint.LastRefusal = SurfaceRefusal.None;
                if (!footprint.CanMeasure) return Refuse(SurfaceRefusal.Unavailable);
                if (!StillFixed(footprint._patch, footprint.supportTransform) ||
                    !StillFixed(support, landingTransform)) return Refuse(SurfaceRefusal.Stale);
                if (!Dry(support.Point)) return Refuse(SurfaceRefusal.Liquid);
                Bounds bounds = footprint.CapsuleBounds();
                center = ToN(bounds.center);
                Player player = footprint._player;
                // A survey has no real ground, so floor stays null and grounded false.
                Collider floor = !footprint.surveyCenter.HasValue &&
                    CreatureBodies.Ground.Call(player) ?
                    GroundCollider.Call(player) : null;
                // Grounded needs ground touched within one fixed step, with a walkable normal,
                // that is the landing collider, in the landing's group, or a terrain tile
                // connected to the landing tile near the player's ground point.
                grounded = floor && GroundAge.Get(player) <= Time.fixedDeltaTime &&
                    CreatureBodies.Normal.Get(player).y >= footprint.WalkableNormalY &&
                    (floor == support._surface || FixedRejection(floor, out _, out _,
                        out Component group) == null && (group == support._supportGroup ||
                        group is Heightmap && support._supportGroup is Heightmap &&
                        GroundPoint.Entry.Resolved != null && footprint.Connected(
                            support._supportGroup, support._surface, support.Point, support.Normal,
                            group, floor, GroundPoint.Get(player), CreatureBodies.Normal.Get(player), skin)));
                // The upright test runs at the destination with no step, checking only that the
                // landing capsule fits.
                return footprint.UprightClear(bounds, V(Destination), default,
                    skin, SurfaceRefusal.NextCapsule);
            }

            bool Refuse(SurfaceRefusal reason)
            { footprint.LastRefusal = reason; return false; }

            /// <summary>
            /// Sweeps the capsule from its current center by one step of the route; a non-finite
            /// step is refused as an invalid tick.
            /// </summary>
            public bool ClearStep(Vector3Number displacement)
            {
                footprint.LandingOccupied = false;
                footprint.LastRefusal = SurfaceRefusal.None;
                if (!footprint.CanMeasure) return Refuse(SurfaceRefusal.Unavailable);
                if (!float.IsFinite(displacement.LengthSquared())) return Refuse(SurfaceRefusal.InvalidTick);
                Bounds bounds = footprint.CapsuleBounds();
                return footprint.UprightClear(bounds, bounds.center, V(displacement),
                    skin, SurfaceRefusal.RouteStep);
            }
        }

        readonly Player _player;
        /// <summary>
        /// rest is the last disc rest SampleFitted proved; trail keeps earlier rests for retracing
        /// and returning.
        /// </summary>
        DiscRest rest;
        DiscTrail trail;
        /// <summary>
        /// Capsule extents at the moment rest was saved; the trail methods receive them alongside
        /// rest.
        /// </summary>
        Vector3Number fitExtents;
        /// <summary>
        /// _patch is the current support and changes as contacts move to neighbouring colliders;
        /// aimedPatch stays as aimed.
        /// </summary>
        FixedSurface _patch;
        readonly FixedSurface aimedPatch;
        readonly Matrix4x4 aimedTransform;
        /// <summary>
        /// Snapshot of _patch's collider transform, taken with each adoption, that StillFixed
        /// compares exactly.
        /// </summary>
        Matrix4x4 supportTransform;
        /// <summary>
        /// When set, CapsuleBounds centers the capsule here instead of on the player's body.
        /// </summary>
        Vector3? surveyCenter;
        /// <summary>
        /// Number of valid entries in readings; Rays exposes only these.
        /// </summary>
        int raysCast;
        /// <summary>
        /// Set by TraceSurveyTurns; SweepTurn records turnHit only while this is true.
        /// </summary>
        bool traceSurveyTurns;
        SurveyTurnHit turnHit;

        public Vector3Number CheckedCenter { get { return ToN(checkedCenter); } }

        /// <summary>
        /// Returns the proposed travel unchanged until a checked pose and a trail exist.
        /// </summary>
        public Vector3Number Retrace(Vector3Number proposedTravel, in FittedFootprintSettings settings)
        {
            return checkedHere && trail != null ? trail.Retrace(rest, ToN(checkedCenter), fitExtents,
                proposedTravel, settings) : proposedTravel;
        }

        public RestWalkCommand LastWalk { get { return trail?.LastWalk ?? default; } }

        public void RecordWalk(RestWalkCommand command)
        {
            // A walk recorded before the first fitted turn creates a trail is dropped.
            if (trail != null) trail.Pending = command;
        }

        public void CancelReturn() { trail?.CancelReturn(); }

        public bool TryReturn(in FittedFootprintSettings settings, out Vector3Number travel)
        {
            travel = default;
            return checkedHere && trail != null && trail.TryReturn(rest, ToN(checkedCenter),
                fitExtents, settings, out travel);
        }

        public void ClearTrail() { trail?.Clear(); }

        /// <summary>
        /// Per-ray buffers with nine slots, indexed by ray number in SampleFitted and
        /// SameRestContacts.
        /// </summary>
        readonly RaycastHit[] discHits = new RaycastHit[9];
        readonly Witness[] restContacts = new Witness[9];
        readonly DiscRayReading[] readings = new DiscRayReading[9];
        /// <summary>
        /// History of three-ray proofs that Sample and AtFooting read and write.
        /// </summary>
        readonly FootingHistory<Contacts> footing = new FootingHistory<Contacts>();

        /// <summary>
        /// Walkable contact ahead of travel, set only by a moving fitted sample and cleared at the
        /// start of every sample.
        /// </summary>
        RaycastHit leadingGround;

        public bool WalkableAhead { get { return leadingGround.collider; } }
        public IStandingRoute FindWalkOnAhead(float skin)
        { return WalkOn(leadingGround, skin); }

        /// <summary>
        /// Normal used to show the pose, blended across samples by DiscFooting.Display rather than
        /// taken raw from each measurement.
        /// </summary>
        public Vector3Number DisplayNormal { get; private set; }

        public ReadOnlySpan<DiscRayReading> Rays { get { return new ReadOnlySpan<DiscRayReading>(readings, 0, raysCast); } }

        public bool HasMeasuredPlane { get; private set; }

        public SurfaceRefusal FitRefusal { get; private set; }

        public int RaysHit { get; private set; }

        public float LargestResidual { get; private set; }

        public float WorstRayDegrees { get; private set; }

        /// <summary>
        /// True only when every ray of the saved rest still hits the same unmoved collider at
        /// exactly the same point and normal.
        /// </summary>
        bool SameRestContacts(in FittedFootprintSettings s)
        {
            for (int index = 0; index < s.RayCount; index++)
            {
                Vector3 offset = V(DiscFooting.Offset(index, rest.Axis, s));
                // Each ray starts at the rest center plus its disc offset around the rest axis.
                if (!restContacts[index].StillThere(_player, V(rest.Center) +
                    offset, V(rest.Axis), s.Reach)) return false;
            }
            return true;
        }

        /// <summary>
        /// Fitted sampling with a disc of rays. Zero travel is a turn that proves and may save a
        /// new rest; non-zero travel needs a proven rest with the capsule still within skin of the
        /// checked center. It measures a plane, may fall back on the stored rest, limits sweep and
        /// turn, clears the capsule and shown pose, then records the result.
        /// </summary>
        public unsafe SurfaceResult SampleFitted(Vector3Number travel, in FittedFootprintSettings s, float seconds,
            out Vector3Number feet, out Vector3Number normal, out float separation)
        {
            feet = normal = default;
            separation = 0f;
            LastRefusal = SurfaceRefusal.None;
            raysCast = 0;
            HasMeasuredPlane = false;
            FitRefusal = SurfaceRefusal.None;
            // Diagnostics are cleared before any check so a refused sample never shows stale
            // values.
            FaceDegrees = WorstRayDegrees = LargestResidual = 0f;
            RaysHit = 0;
            // Zero travel marks a turn, which proves a new pose instead of moving from the old
            // one.
            bool turn = travel == default;
            leadingGround = default;
            // A turn clears the checked state first, so a turn that fails leaves nothing proven.
            if (turn) checkedHere = false;
            if (!CanMeasure) return RefuseSample(SurfaceRefusal.Unavailable);
            if (!DiscFooting.Valid(s) || !float.IsFinite(travel.LengthSquared()) ||
                !(seconds >= 0) || !float.IsFinite(seconds))
                return RefuseSample(SurfaceRefusal.InvalidTick, SurfaceResult.Blocked);
            if (!StillFixed(_patch, supportTransform)) return RefuseSample(SurfaceRefusal.Stale);
            Bounds bounds = CapsuleBounds();
            // Height is the half-height and radius the larger horizontal extent: extents (0.4,
            // 0.9, 0.4) give radius 0.4 and height 0.9.
            float height = bounds.extents.y, radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            // The capsule must be at least as tall as it is wide and wider than skin, or the
            // shrunken radius used below would not be positive.
            if (radius <= s.Skin || height < radius)
                return RefuseSample(SurfaceRefusal.InvalidTick, SurfaceResult.Blocked);
            if (!turn && (!checkedHere || !rest.Proven))
                return RefuseSample(SurfaceRefusal.NoFooting);
            // Travel is measured from the checked center; a capsule moved by more than skin since
            // then must turn again.
            if (!turn && Vector3.Distance(checkedCenter, bounds.center) > s.Skin)
                return RefuseSample(SurfaceRefusal.CapsuleMoved);
            // Head base height is 2h - r + skin: with h 0.9, r 0.4 and skin 0.02 it is 1.42.
            SweepLimitDegrees = SurfaceFit.SweepLimit(2f * height - radius + s.Skin, s.Skin);
            Vector3 steering = V(travel);
            trail ??= new DiscTrail();
            DiscPose pose = rest.At(ToN(bounds.center), ToN(bounds.extents), travel, ToN(Up), s, trail);
            Vector3 target = V(pose.Target), axis = V(pose.Axis);
            Span<DiscHit> contacts = stackalloc DiscHit[s.RayCount];
            for (int index = 0; index < contacts.Length; index++)
            {
                Vector3Number offset = DiscFooting.Offset(index, pose.Axis, s);
                // Each ray casts along the inverse pose axis from the pose target plus its offset;
                // SupportAt accepts only the patch collider or ground connected to it.
                SurfaceRefusal reason = SupportAt(target + V(offset), axis,
                    s.Reach, SurfaceRefusal.NoGround, out RaycastHit measured);
                discHits[index] = measured;
                contacts[index] = new DiscHit
                {
                    Offset = offset, Point = ToN(measured.point),
                    Normal = ToN(measured.normal), Reason = reason
                };
            }
            // With no proven rest, -1, the smallest possible dot product of two unit vectors, is
            // passed in place of the patch alignment.
            SurfaceRefusal probed = DiscFooting.Measure(contacts, pose.Axis, travel,
                pose.Reference, rest.Foot, rest.Proven ? _patch._alignment : -1f,
                WalkableNormalY, s, readings, out DiscMeasure fit);
            RaysHit = fit.Hits;
            raysCast = contacts.Length;
            FitRefusal = probed;
            // A zero normal from Measure means no plane was found.
            HasMeasuredPlane = fit.Normal != default;
            LargestResidual = fit.Residual;
            WorstRayDegrees = fit.Degrees;
            Vector3 estimated = V(fit.Normal), foot = V(fit.Foot);
            if (estimated != default)
            {
                FaceDegrees = Vector3.Angle(V(pose.Reference), estimated);
            }
            // When the new measurement is refused, the stored rest may stand in, but only if the
            // pose allows it and every rest ray still hits exactly as before.
            bool retained = false;
            var middleHit = discHits[0];
            if (probed != SurfaceRefusal.None)
            {
                if (!pose.MayRetain(probed) || !SameRestContacts(s)) return RefuseSample(probed);
                retained = true;
                foot = V(rest.Foot);
                estimated = V(rest.Normal);
                middleHit = restContacts[0].Hit;
            }
            // Sweep and continuity limits apply only while moving; a turn may settle on any face
            // that passes the other checks.
            if (!turn && FaceDegrees > SweepLimitDegrees)
                return RefuseSample(SurfaceRefusal.ExcessiveSweep, SurfaceResult.Blocked);
            if (!turn && !DiscPose.FeetContinuous(ToN(checkedFoot), ToN(checkedNormal), fit.Foot,
                fit.Normal, s)) return RefuseSample(SurfaceRefusal.DiscreteDisplay);
            // Offset from the capsule center to each hemisphere center: h - r, such as 0.9 - 0.4 =
            // 0.5.
            Vector3 half = Vector3.up * (height - radius);
            // The capsule, shrunk by skin, sweeps along the travel; the display normal is computed
            // before this result is read.
            SurfaceRefusal result = Clearance(bounds.center - half, bounds.center + half,
                radius - s.Skin, steering, SurfaceRefusal.BlockedCapsule);
            // While a rest is proven, the distance from the checked center to the target feeds the
            // blend; otherwise zero is passed.
            Vector3Number display = DiscFooting.Display(DisplayNormal, ToN(estimated), seconds,
                rest.Proven ? Vector3.Distance(checkedCenter, target) : 0f, s);
            if (result != SurfaceRefusal.None) return RefuseSample(result, SurfaceResult.Blocked);
            result = DisplayClearance(foot, V(display), height, radius, s.Skin);
            // When DiscFooting allows it, a blocked new display normal is replaced by the previous
            // one and checked again.
            if (DiscFooting.MayKeepDisplay(turn, result, DisplayNormal, display, ToN(estimated), s))
            {
                display = DisplayNormal;
                result = DisplayClearance(foot, V(display), height, radius, s.Skin);
            }
            if (result != SurfaceRefusal.None) return RefuseSample(result, SurfaceResult.Blocked);
            // Only a turn adopts the middle hit as the checked pose and updates the shown normal.
            if (turn)
            {
                if (!CheckHere(middleHit, bounds.center, axis, s.Skin))
                    return RefuseSample(SurfaceRefusal.IneligibleHit);
                checkedFoot = foot;
                checkedNormal = estimated;
                DisplayNormal = display;
                // A freshly measured rest replaces the old one, which trail.Save receives first; a
                // retained rest is already current.
                if (!retained)
                {
                    var reached = new DiscRest(pose.Target, ToN(bounds.extents),
                        pose.Axis, fit.Foot, fit.Normal, s);
                    fitExtents = ToN(bounds.extents);
                    trail.Save(rest, reached, fitExtents, s);
                    rest = reached;
                    for (int index = 0; index < contacts.Length; index++)
                        restContacts[index] = new Witness(discHits[index]);
                }
                // Runs for both new and retained rests, with the center that CheckHere just
                // recorded.
                trail.ConsumeReached(ToN(checkedCenter), ToN(bounds.extents), s);
            }
            else
            {
                // While moving, the first walkable contact ahead is kept for FindWalkOnAhead.
                int ahead = DiscFooting.WalkableContactAhead(contacts, readings, travel,
                    pose.Reference, fit.Normal, _patch._alignment, WalkableNormalY, s.Skin);
                if (ahead >= 0) leadingGround = discHits[ahead];
            }
            sampled = middleHit;
            normal = ToN(estimated);
            feet = ToN(foot);
            // Separation is the capsule half-height minus the target's height above the foot along
            // the normal: height 0.9 with the target 0.95 above gives -0.05; a retained rest
            // reports zero.
            separation = retained ? 0f : height - Vector3.Dot(target - foot, estimated);
            return SurfaceResult.Sampled;
        }

        /// <summary>
        /// With a proven rest, first sweeps the turn from the checked foot and shown normal to the
        /// new ones; then checks a capsule standing on the foot along the display normal, bottom
        /// center r + skin above and top 2(h - r) further: r 0.4, skin 0.02, h 0.9 give 0.42 and
        /// 1.42.
        /// </summary>
        SurfaceRefusal DisplayClearance(Vector3 foot, Vector3 display, float height, float radius, float skin)
        {
            if (rest.Proven)
            {
                var turnRefusal = SweepTurn(checkedFoot, V(DisplayNormal), foot, display,
                    height, radius, skin, true);
                if (turnRefusal != SurfaceRefusal.None) return turnRefusal;
            }
            Vector3 start = foot + display * (radius + skin);
            return Clearance(start, start + display * (2 * (height - radius)),
                radius - skin, default, SurfaceRefusal.DisplayedPose);
        }

        /// <summary>
        /// The collider must exist, its transform must equal the snapshot exactly, so any movement
        /// at all fails, and its contact must still pass TryError.
        /// </summary>
        static bool StillFixed(FixedSurface support, Matrix4x4 whenMeasured)
        { return support._surface &&
            whenMeasured.Equals(support._surface.transform.localToWorldMatrix) &&
            support.TryError(out _); }

        /// <summary>
        /// Fallback for Sample: re-proves the stored three-ray proof by clearing the capsule where
        /// it stands and a pose on the proof's middle hit, then adopts that hit and saves the proof
        /// again.
        /// </summary>
        SurfaceResult AtFooting(Bounds bounds, FootingHistory<Contacts>.Proof proof,
            out Vector3Number feet, out Vector3Number normal, out float separation)
        {
            var contacts = proof.Contacts;
            RaycastHit hit = contacts.Middle.Hit;
            float height = bounds.extents.y, radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            Vector3 half = Vector3.up * (height - radius);
            var refusal = Clearance(bounds.center - half, bounds.center + half, radius - proof.Skin,
                default, SurfaceRefusal.BlockedCapsule);
            // The shown pose starts r + skin above the middle hit along its normal, as in Measure.
            Vector3 above = hit.point + hit.normal * (radius + proof.Skin);
            if (refusal == SurfaceRefusal.None)
                refusal = Clearance(above, above + hit.normal * (2 * (height - radius)),
                    radius - proof.Skin, default, SurfaceRefusal.DisplayedPose);
            feet = normal = default; separation = 0;
            if (refusal != SurfaceRefusal.None) return RefuseSample(refusal, SurfaceResult.Blocked);
            if (!CheckHere(hit, bounds.center, contacts.Axis, proof.Skin))
                return RefuseSample(SurfaceRefusal.IneligibleHit);
            sampled = hit;
            feet = ToN(hit.point);
            normal = ToN(hit.normal);
            footing.Save(true, proof);
            LastRefusal = SurfaceRefusal.None;
            return SurfaceResult.Sampled;
        }

        /// <summary>
        /// A hit on a different collider replaces the patch only when FixedRejection accepts it;
        /// the new patch takes skin as its tolerance and a fresh transform snapshot. The checked
        /// pose is then recorded from the hit.
        /// </summary>
        private bool CheckHere(RaycastHit hit, Vector3 center, Vector3 axis, float skin)
        {
            if (hit.collider != _patch._surface)
            {
                if (FixedRejection(hit, out ZNetView view, out ZDOID id, out Component group) != null)
                    return false;
                _patch = new FixedSurface(_patch._body, hit, view, id, group, default,
                    skin, _patch._alignment);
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
        /// Both patches start as the aimed surface and both transform snapshots are taken at once.
        /// </summary>
        internal Footprint(Player player, FixedSurface patch) : this(player, patch, null) { }
        internal Footprint(Player player, FixedSurface patch, Vector3? center)
        {
            _player = player;
            aimedPatch = _patch = patch;
            aimedTransform = supportTransform = patch._surface.transform.localToWorldMatrix;
            surveyCenter = center;
        }

        /// <summary>
        /// Only survey footprints can move; a non-finite center or lost permission refuses the
        /// move.
        /// </summary>
        public bool MoveSurvey(Vector3 center)
        {
            if (!surveyCenter.HasValue || !CanMeasure || !float.IsFinite(center.sqrMagnitude)) return false;
            surveyCenter = center;
            // Continue from the computed capsule. This observes only the target;
            // it is not a teleport or a claim of actual body placement.
            checkedHere = false;
            return true;
        }

        /// <summary>
        /// The real capsule's bounds, re-centered on the survey center when one is set; the size
        /// always comes from the real capsule.
        /// </summary>
        Bounds CapsuleBounds()
        {
            Bounds bounds = BodyWorld.Capsule.Call(_player).bounds;
            if (surveyCenter.HasValue) bounds.center = surveyCenter.Value;
            return bounds;
        }

        public SurfaceRefusal LastRefusal { get; private set; }

        public float FaceDegrees { get; private set; }

        /// <summary>
        /// Largest face turn accepted, in degrees, derived from the patch alignment.
        /// </summary>
        public float LimitDegrees { get { return SurfaceFit.Degrees(_patch._alignment); } }

        public float LeftOffset { get; private set; }

        public float RightOffset { get; private set; }

        public float BootDegrees { get; private set; }

        public float SweepLimitDegrees { get; private set; }

        /// <summary>
        /// Refusals default to Unavailable; clearance failures pass Blocked instead.
        /// </summary>
        SurfaceResult RefuseSample(SurfaceRefusal reason, SurfaceResult result = SurfaceResult.Unavailable)
        { LastRefusal = reason; return result; }

        public Vector3 AimPoint { get { return aimedPatch.Point; } }

        /// Normal of the current support patch.
        public Vector3 Up { get { return _patch.Normal; } }

        private RaycastHit sampled;
        bool checkedHere;
        Vector3 checkedCenter, checkedFoot, checkedNormal, checkedAxis;

        /// <summary>
        /// Two surfaces are connected when they share one group component, or when both are terrain
        /// tiles whose facets meet at a seam and a short downward cast just inside each tile at
        /// that seam hits that tile, with EdgeClear accepting the height difference there.
        /// </summary>
        bool Connected(Component a, Collider ca, Vector3 pa, Vector3 na,
            Component b, Collider cb, Vector3 pb, Vector3 nb, float skin)
        {
            if (a == b) return true;
            if (a is not Heightmap || b is not Heightmap) return false;
            // A facet is the tile's horizontal bounds rectangle with a point and normal on it.
            TerrainFacet fa = Facet(ca, pa, na), fb = Facet(cb, pb, nb);
            if (!fa.Joins(fb, skin, out Vector3Number joint)) return false;
            Vector3 seam = V(joint);
            bool Reaches(Collider tile, out RaycastHit hit)
            {
                // The probe steps 0.002 horizontally from the seam toward the tile's center and
                // starts 2 skin above it, casting 4 skin down: skin 0.02 starts 0.04 above and
                // reaches 0.04 below.
                Vector3 inward = Vector3.ProjectOnPlane(tile.bounds.center - seam, Vector3.up).normalized;
                return First(_player, seam + inward * .002f + Vector3.up * (2f * skin), Vector3.down,
                    4f * skin, out hit, out _, Solids.Get()) && hit.collider == tile;
            }
            return Reaches(ca, out RaycastHit ga) &&
                Reaches(cb, out RaycastHit gb) &&
                TerrainFacet.EdgeClear(ga.point.y, gb.point.y, seam.y, skin);
        }
        static TerrainFacet Facet(Collider c, Vector3 point, Vector3 normal)
        {
            var bounds = c.bounds;
            return new TerrainFacet(new System.Numerics.Vector2(bounds.min.x, bounds.min.z),
                new System.Numerics.Vector2(bounds.max.x, bounds.max.z),
                ToN(point), ToN(normal));
        }
        /// <summary>
        /// Uses the checked foot and normal once a pose is checked, otherwise the patch's point and
        /// normal, with the patch tolerance as skin.
        /// </summary>
        bool ConnectedToPatch(Component group, RaycastHit hit)
        {
            return Connected(_patch._supportGroup, _patch._surface,
                checkedNormal == default ? _patch.Point : checkedFoot,
                checkedNormal == default ? _patch.Normal : checkedNormal,
                group, hit.collider, hit.point, hit.normal, _patch._tolerance);
        }
        public bool SameFace(Footprint other) { return CompareFace(other) == SurfaceRefusal.None; }
        /// <summary>
        /// Compares the two aimed patches rather than the current ones; the aimed surface must
        /// still be unchanged.
        /// </summary>
        public SurfaceRefusal CompareHeldAim(Footprint other)
        {
            if (!CanMeasure || (other is { } && !other.CanMeasure))
                return SurfaceRefusal.Unavailable;
            if (!StillFixed(aimedPatch, aimedTransform))
                return SurfaceRefusal.Stale;
            return CompareFace(aimedPatch, other?.aimedPatch);
        }

        /// <summary>
        /// Compares current patches; survey footprints must still be measurable.
        /// </summary>
        public SurfaceRefusal CompareFace(Footprint other)
        {
            if (other == null) return SurfaceRefusal.NoGround;
            if (surveyCenter is { } && !CanMeasure || other.surveyCenter is { } && !other.CanMeasure)
                return SurfaceRefusal.Unavailable;
            return CompareFace(_patch, other._patch);
        }

        /// <summary>
        /// Faces match when connected and their normals turn no more than alignment allows; the
        /// negated test also refuses a NaN dot. FaceDegrees is updated as a side effect.
        /// </summary>
        SurfaceRefusal CompareFace(FixedSurface first, FixedSurface other)
        {
            if (other == null) return SurfaceRefusal.NoGround;
            if (!Connected(first._supportGroup, first._surface, first.Point, first.Normal,
                other._supportGroup, other._surface, other.Point, other.Normal, first._tolerance))
                return SurfaceRefusal.SurfaceMismatch;
            float dot = Vector3.Dot(other.Normal, first.Normal);
            FaceDegrees = SurfaceFit.Degrees(dot);
            if (!(dot >= first._alignment)) return SurfaceRefusal.ExcessiveFaceTurn;
            return SurfaceRefusal.None;
        }

        /// <summary>
        /// Nearest hit not part of the player's own hierarchy; a full buffer sets full and returns
        /// false, as the nearest hit may be missing.
        /// </summary>
        internal static bool First(Player p, Vector3 from, Vector3 direction,
            float length, out RaycastHit hit, out bool full, int mask = Physics.DefaultRaycastLayers)
        {
            int count = LooseBindings.Ground.Call(from, direction, Hits, length, mask,
                QueryTriggerInteraction.Ignore);
            hit = default;
            full = count == Hits.Length;
            if (full) return false;
            for (int i = 0; i < count; i++) { RaycastHit current = Hits[i];
                if (!current.collider.transform.IsChildOf(p.transform) &&
                    (!hit.collider || current.distance < hit.distance)) hit = current; }
            return hit.collider;
        }

        /// <summary>
        /// A sphere of radius 0.1 at the head must touch only the player's own colliders; no solid
        /// mask, or a full buffer, counts as blocked.
        /// </summary>
        internal static bool PivotClear(Player p, Vector3 head)
        {
            if (Solids.Get() == 0) return false;
            int count = LooseBindings.Nearby.Call(head, head, .1f, Parts, Solids.Get(),
                QueryTriggerInteraction.Ignore);
            if (count == Parts.Length) return false;
            for (int index = 0; index < count; index++)
                if (!Parts[index].transform.IsChildOf(p.transform)) return false;
            return true;
        }

        /// <summary>
        /// Casts along the inverse axis; hits with a rigidbody are refused, the patch collider is
        /// accepted directly, and any other collider must be accepted and connected to the patch.
        /// </summary>
        SurfaceRefusal SupportAt(Vector3 from, Vector3 axis, float reach,
            SurfaceRefusal missing, out RaycastHit hit)
        {
            if (!First(_player, from, -axis, reach, out hit, out bool full, Solids.Get()))
                return full ? SurfaceRefusal.AmbiguousHit : missing;
            if (hit.rigidbody) return SurfaceRefusal.IneligibleHit;
            if (hit.collider == _patch._surface) return SurfaceRefusal.None;
            string rejection = FixedRejection(hit, out _, out _, out Component group);
            if (rejection != null) return SurfaceRefusal.IneligibleHit;
            return ConnectedToPatch(group, hit) ?
                SurfaceRefusal.None : SurfaceRefusal.SurfaceMismatch;
        }

        private SurfaceRefusal Clearance(Vector3 a, Vector3 b, float r, Vector3 travel,
            SurfaceRefusal blocked, int? layers = null)
        {
            return Clearance(a, b, r, travel, blocked, layers ?? Solids.Get(), out _);
        }

        /// <summary>
        /// Checks for overlap at the end position, then sweeps from the start along travel; the
        /// player's own colliders, and with skipSupport the turn's own support, are ignored, and
        /// the first other hit blocks.
        /// </summary>
        private SurfaceRefusal Clearance(Vector3 a, Vector3 b, float r, Vector3 travel,
            SurfaceRefusal blocked, int layers, out (Collider collider, float distance) hit,
            bool skipSupport = false)
        {
            SurfaceRefusal overlap = Overlap(a + travel, b + travel, r, layers, blocked,
                skipSupport, out hit);
            if (overlap != SurfaceRefusal.None) return overlap;
            // Zero travel needs only the overlap test.
            if (travel.sqrMagnitude == 0) return SurfaceRefusal.None;
            int count = Sweep.Call.Invoke(
                a, b, r, travel.normalized, Hits, travel.magnitude, layers, QueryTriggerInteraction.Ignore);
            // A full hit buffer is reported as ambiguous rather than clear.
            if (count == Hits.Length) return SurfaceRefusal.AmbiguousHit;
            for (int index = 0; index < count; index++)
            {
                if (Hits[index].collider.transform.IsChildOf(_player.transform)) continue;
                if (skipSupport && SameTurnSupport(Hits[index].collider)) continue;
                hit = (Hits[index].collider, Hits[index].distance);
                return blocked;
            }
            return SurfaceRefusal.None;
        }

        SurfaceRefusal Overlap(Vector3 a, Vector3 b, float radius, int layers,
            SurfaceRefusal blocked, bool skipSupport, out (Collider collider, float distance) hit)
        {
            hit = default;
            int count = LooseBindings.Nearby.Call(a, b, radius, Parts,
                layers, QueryTriggerInteraction.Ignore);
            if (count == Parts.Length) return SurfaceRefusal.AmbiguousHit;
            for (int index = 0; index < count; index++)
            {
                if (Parts[index].transform.IsChildOf(_player.transform)) continue;
                if (skipSupport && SameTurnSupport(Parts[index])) continue;
                // Overlaps carry NaN distance, since no sweep distance applies.
                hit = (Parts[index], float.NaN);
                return blocked;
            }
            return SurfaceRefusal.None;
        }

        /// <summary>
        /// Support for turn sweeps means the patch collider itself, or an accepted collider sharing
        /// both the patch's group and view.
        /// </summary>
        bool SameTurnSupport(Collider c)
        {
            return c == _patch._surface || FixedRejection(c, out ZNetView view,
                out _, out Component group) == null && group == _patch._supportGroup &&
                view == _patch._view;
        }

        /// <summary>
        /// Sweeps from the last checked pose to the new foot and normal in unfitted mode.
        /// </summary>
        SurfaceRefusal CheckTurn(Vector3 foot, Vector3 normal, float height,
            float radius, float skin)
        {
            return SweepTurn(checkedFoot, checkedNormal, foot, normal, height, radius, skin);
        }

        /// Shared arc-clearance pass. A fitted pass blocked by its own support
        /// is retried through SupportTurn.
        SurfaceRefusal SweepTurn(Vector3 fromFoot, Vector3 fromNormal,
            Vector3 foot, Vector3 normal, float height, float radius, float skin,
            bool fitted = false)
        {
            // The turn is split into segments; SurfaceFit returns zero segments when the turn is
            // too large for the head height and skin.
            float turnRadians = Vector3.Angle(fromNormal, normal) * Mathf.Deg2Rad;
            float headBaseHeight = 2 * height - radius + skin;
            int segments = SurfaceFit.TurnSegments(turnRadians, headBaseHeight, skin);
            if (segments == 0) return SurfaceRefusal.ExcessiveSweep;
            Vector3 previousNormal = fromNormal, previousFoot = fromFoot;
            for (int index = 1; index <= segments; index++)
            {
                // Each segment moves the foot linearly and the normal by slerp; the capsule starts
                // at the previous foot along the previous normal.
                float t = (float)index / segments;
                Vector3 nextFoot = Vector3.Lerp(fromFoot, foot, t);
                Vector3 sole = previousFoot + previousNormal * (radius + skin);
                Vector3 head = previousFoot + previousNormal * headBaseHeight;
                // The radius grows by the arc the head covers per segment: base 1.42 and a 30°
                // turn (0.524 rad) in two segments add 0.371, so 0.38 becomes 0.751.
                float turnRadius = radius - skin + headBaseHeight * turnRadians / segments;
                int mask = Solids.Get();
                Vector3 travel = nextFoot - previousFoot;
                Vector3 normalStep = Vector3.Slerp(fromNormal, normal, t);
                var pass = TurnPass.Original;
                var result = Clearance(sole, head, turnRadius, travel,
                    SurfaceRefusal.TurnSweep, mask, out var clearanceHit);
                // Only a fitted pass whose widened capsule was blocked by its own support is
                // retried through SupportTurn.
                if (fitted && result == SurfaceRefusal.TurnSweep && turnRadius > radius - skin &&
                    SameTurnSupport(clearanceHit.collider))
                {
                    var probe = new TurnProbe { Face = this, Mask = mask };
                    result = SupportTurn.Check(ref probe,
                        ToN(previousFoot), ToN(nextFoot), ToN(previousNormal),
                        ToN(normalStep), radius + skin, headBaseHeight,
                        radius - skin, turnRadius, turnRadians / segments);
                    // The probe's last geometry replaces this segment's, so any recorded hit
                    // describes what SupportTurn actually tested.
                    sole = probe.Sole; head = probe.Head; travel = probe.Travel;
                    turnRadius = probe.Radius; clearanceHit = probe.Hit;
                    pass = probe.Pass;
                }
                if (result != SurfaceRefusal.None)
                {
                    // Diagnostics are recorded only while tracing survey turns and only for a
                    // turn-sweep block.
                    if (traceSurveyTurns && result == SurfaceRefusal.TurnSweep)
                        turnHit = new SurveyTurnHit(clearanceHit.collider,
                            _patch._surface, index, segments, mask, sole,
                            head, travel, normalStep, radius - skin, turnRadius,
                            clearanceHit.distance, pass);
                    return result;
                }
                // The next segment starts from where this one ended.
                previousNormal = normalStep; previousFoot = nextFoot;
            }
            return SurfaceRefusal.None;
        }

        /// <summary>
        /// Callback that SupportTurn calls with each candidate pass; it records the geometry and
        /// hit of the last probe for SweepTurn to read back.
        /// </summary>
        struct TurnProbe : ITurnProbe
        {
            internal Footprint Face; internal int Mask;
            internal Vector3 Sole, Head, Travel;
            internal float Radius;
            internal TurnPass Pass;
            internal (Collider collider, float distance) Hit;
            public SurfaceRefusal Probe(Vector3Number sole, Vector3Number head,
                Vector3Number travel, float radius, TurnPass pass)
            {
                Sole = V(sole); Head = V(head); Travel = V(travel);
                Radius = radius; Pass = pass;
                // The other-roots pass ignores the turn's own support in both the overlap and the
                // sweep.
                var otherRootsOnly = pass == TurnPass.OtherRoots;
                // A moving probe first checks the start position, because Clearance tests overlap
                // only at the end; a start overlap also zeroes the recorded travel.
                if (travel != default)
                {
                    var overlap = Face.Overlap(Sole, Head, radius, Mask,
                        SurfaceRefusal.TurnSweep, otherRootsOnly, out Hit);
                    if (overlap != SurfaceRefusal.None)
                    { Travel = default; return overlap; }
                }
                return Face.Clearance(Sole, Head, radius, Travel,
                    SurfaceRefusal.TurnSweep, Mask, out Hit, otherRootsOnly);
            }
        }

        /// <summary>
        /// Snapshot of a ray hit and its collider's transform, used to prove later that a contact
        /// is exactly unchanged.
        /// </summary>
        private readonly struct Witness
        {
            internal readonly RaycastHit Hit;
            private readonly Collider collider;
            private readonly Matrix4x4 transform;

            internal Witness(RaycastHit hit)
            {
                Hit = hit;
                collider = hit.collider;
                transform = collider.transform.localToWorldMatrix;
            }

            internal bool StillThere(Player player, Vector3 from, Vector3 axis, float reach)
            {
                // Requires the collider to be alive, enabled, active, without a rigidbody and
                // unmoved, and a new cast to return the same collider, point and normal with exact
                // equality.
                return collider && collider.enabled && collider.gameObject.activeInHierarchy &&
                    !collider.attachedRigidbody &&
                    transform.Equals(collider.transform.localToWorldMatrix) &&
                    First(player, from, -axis, reach, out RaycastHit now, out _, Solids.Get()) &&
                    now.collider == collider && now.point == Hit.point && now.normal == Hit.normal;
            }
        }

        /// <summary>
        /// Middle, left and right witnesses of a three-ray proof; left was cast at +Across from
        /// center and right at -Across.
        /// </summary>
        private struct Contacts
        {
            internal Witness Middle, Left, Right;
            internal Vector3 Axis, Across;

            internal bool Unchanged(Player player, Vector3 center, float reach)
            {
                return Middle.StillThere(player, center, Axis, reach) &&
                    Left.StillThere(player, center + Across, Axis, reach) &&
                    Right.StillThere(player, center - Across, Axis, reach);
            }
        }

        static Vector3 V(Vector3Number v) { return new Vector3(v.X, v.Y, v.Z); }

        /// <summary>
        /// Three-ray sampling. A turn looks up a stored proof for the current capsule; travel
        /// discards any pending proposal. After the staleness checks it measures, and when a proven
        /// turn is refused for a borderline reason it falls back to AtFooting.
        /// </summary>
        public SurfaceResult Sample(Vector3Number travel, Vector3Number heading, float reach,
            float width, float skin, out Vector3Number feet, out Vector3Number normal, out float separation)
        {
            LastRefusal = SurfaceRefusal.None;
            sampled = default;
            leadingGround = default;
            feet = normal = default;
            separation = 0f;
            if (!CanMeasure)
            { checkedHere = false; return RefuseSample(SurfaceRefusal.Unavailable); }
            // A turn clears the checked state; travel without a checked pose is refused.
            if (travel == default) checkedHere = false;
            else if (!checkedHere) return RefuseSample(SurfaceRefusal.NoFooting);
            Bounds bounds = CapsuleBounds();
            var proof = default(FootingHistory<Contacts>.Proof);
            // Proofs are looked up only on turns.
            bool proven = travel == default && footing.TryAt(ToN(bounds.center), heading,
                ToN(bounds.extents), reach, width, skin, out proof);
            if (travel != default) footing.ForgetProposal();
            if (!StillFixed(_patch, supportTransform)) return RefuseSample(SurfaceRefusal.Stale);
            // A stored proof is usable only while its three contacts are exactly unchanged.
            if (proven && !proof.Contacts.Unchanged(_player, V(proof.Center), reach))
                return RefuseSample(SurfaceRefusal.Stale);
            SurfaceResult result = Measure(bounds, travel, heading, reach, width, skin,
                out feet, out normal, out separation);
            if (proven && result == SurfaceResult.Unavailable && SurfaceFit.Borderline(LastRefusal))
                return AtFooting(bounds, proof, out feet, out normal, out separation);
            return result;
        }

        /// <summary>
        /// Casts middle, left and right rays, checks alignment, foot evenness, capsule sweep, turn
        /// and shown pose, and on a turn adopts the middle hit; every pass saves a proof.
        /// </summary>
        SurfaceResult Measure(Bounds bounds, Vector3Number travel, Vector3Number heading,
            float reach, float width, float skin, out Vector3Number feet, out Vector3Number normal,
            out float separation)
        {
            feet = normal = default;
            separation = 0f;
            // Travel measured from the checked center; drifting beyond skin clears the checked
            // state.
            if (travel != default && (checkedCenter - bounds.center).sqrMagnitude > skin * skin)
            { checkedHere = false; return RefuseSample(SurfaceRefusal.CapsuleMoved); }
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z), height = bounds.extents.y;
            if (skin <= 0 || radius <= skin || height < radius || width <= 0)
                return RefuseSample(SurfaceRefusal.InvalidTick, SurfaceResult.Blocked);
            SweepLimitDegrees = SurfaceFit.SweepLimit(2f * height - radius + skin, skin);
            Vector3 step = V(travel), center = bounds.center + step;
            // Travel keeps the checked axis; a turn uses the checked normal, or the patch normal
            // before any check.
            Vector3 axis = travel != default ? checkedAxis :
                checkedNormal == default ? Up : checkedNormal;
            // Half the width, perpendicular to both axis and heading: width 0.6 places side rays
            // 0.3 each way.
            Vector3 across = Vector3.Cross(axis, V(heading)).normalized * (width * .5f);
            SurfaceRefusal refusal = SupportAt(center, axis, reach, SurfaceRefusal.NoGround,
                out RaycastHit middle);
            if (refusal != SurfaceRefusal.None) return RefuseSample(refusal);
            // The middle normal must stay within alignment of the cast axis, and while moving also
            // of the checked normal, with a turn small enough to sweep.
            float dot = Vector3.Dot(middle.normal, axis);
            FaceDegrees = SurfaceFit.Degrees(dot);
            if (dot < _patch._alignment) return RefuseSample(SurfaceRefusal.ExcessiveFaceTurn);
            if (travel != default)
            {
                dot = Vector3.Dot(middle.normal, checkedNormal);
                FaceDegrees = SurfaceFit.Degrees(dot);
                if (dot < _patch._alignment) return RefuseSample(SurfaceRefusal.ExcessiveFaceTurn);
                if (SurfaceFit.TurnSegments(FaceDegrees * Mathf.Deg2Rad,
                    2f * height - radius + skin, skin) == 0)
                    return RefuseSample(SurfaceRefusal.ExcessiveSweep, SurfaceResult.Blocked);
            }
            refusal = SupportAt(center + across, axis, reach, SurfaceRefusal.NoLeftGround,
                out RaycastHit left);
            if (refusal != SurfaceRefusal.None) return RefuseSample(refusal);
            refusal = SupportAt(center - across, axis, reach, SurfaceRefusal.NoRightGround,
                out RaycastHit right);
            if (refusal != SurfaceRefusal.None) return RefuseSample(refusal);
            Vector3 foot = middle.point, up = middle.normal;
            // Side offsets are heights of each side hit above the middle foot along its normal.
            LeftOffset = Vector3.Dot(left.point - foot, up);
            RightOffset = Vector3.Dot(right.point - foot, up);
            float boots = Vector3.Dot(left.normal, right.normal);
            BootDegrees = SurfaceFit.Degrees(boots);
            // SurfaceFit judges both offsets and normals against half the width, alignment and
            // skin.
            if (!SurfaceFit.BothFeet(LeftOffset, Vector3.Dot(left.normal, up), RightOffset,
                Vector3.Dot(right.normal, up), boots, width * .5f, _patch._alignment, skin))
                return RefuseSample(SurfaceRefusal.UnevenFeet);
            float inner = radius - skin;
            Vector3 half = Vector3.up * (height - radius);
            // The real capsule, shrunk by skin, sweeps along the step.
            refusal = Clearance(bounds.center - half, bounds.center + half, inner, step,
                SurfaceRefusal.BlockedCapsule);
            if (refusal != SurfaceRefusal.None) return RefuseSample(refusal, SurfaceResult.Blocked);
            // The shown pose stands on the middle foot: bottom center r + skin along the normal,
            // top 2(h - r) beyond.
            Vector3 sole = foot + up * (radius + skin), head = sole + up * (2f * (height - radius));
            if (step.sqrMagnitude > 0)
            {
                // While moving, the foot may not jump more than skin along the checked normal, and
                // the turn between poses must sweep clear.
                if (Mathf.Abs(Vector3.Dot(foot - checkedFoot, checkedNormal)) > skin)
                    return RefuseSample(SurfaceRefusal.DiscreteDisplay);
                refusal = CheckTurn(foot, up, height, radius, skin);
                if (refusal != SurfaceRefusal.None) return RefuseSample(refusal, SurfaceResult.Blocked);
            }
            refusal = Clearance(sole, head, inner, default, SurfaceRefusal.DisplayedPose);
            if (refusal != SurfaceRefusal.None) return RefuseSample(refusal, SurfaceResult.Blocked);
            // Only a turn adopts the middle hit as the checked pose.
            if (travel == default && !CheckHere(middle, bounds.center, axis, skin))
                return RefuseSample(SurfaceRefusal.IneligibleHit);
            // The first argument marks a turn's proof, which is kept, against a moving sample's
            // proposal.
            footing.Save(travel == default, new FootingHistory<Contacts>.Proof
            {
                Center = ToN(center), Extents = ToN(bounds.extents), Heading = heading,
                Reach = reach, Width = width, Skin = skin,
                Contacts = new Contacts
                {
                    Middle = new Witness(middle), Left = new Witness(left),
                    Right = new Witness(right), Axis = axis, Across = across
                }
            });
            sampled = middle;
            feet = ToN(foot);
            normal = ToN(up);
            // Middle distance runs from the cast start at center plus step to the foot: height 0.9
            // and distance 0.92 give -0.02.
            separation = height - middle.distance;
            return SurfaceResult.Sampled;
        }

        /// <summary>
        /// Measuring needs no pending shutdown, surface footprints enabled, the local player owning
        /// its view, and, in survey mode, no active motion control.
        /// </summary>
        bool CanMeasure
        {
            get
            {
                return !Volund.Control.Callbacks.Guard.ShutdownPending &&
                    Api.IsUsable("surface-footprints") && _player &&
                    _player == TraversalFrame.Local.Get() && CreatureBodies.OwnsView(_player) &&
                    (!surveyCenter.HasValue || !PlayerMotion.Controls(_player));
            }
        }

        /// Shared by the live footprint and a standing route's landing.
        private bool UprightClear(Bounds bounds, Vector3 center, Vector3 step,
            float skin, SurfaceRefusal obstruction)
        {
            // First sweeps solids with the radius shrunk by skin, then sweeps character layers
            // with the full radius; only the character pass sets LandingOccupied.
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            Vector3 half = Vector3.up * (bounds.extents.y - radius);
            LastRefusal = Clearance(center - half, center + half, radius - skin,
                step, obstruction);
            if (LastRefusal != SurfaceRefusal.None) return false;
            LastRefusal = Clearance(center - half, center + half, radius, step,
                SurfaceRefusal.OccupiedByCharacter, CharacterLayers);
            LandingOccupied = LastRefusal != SurfaceRefusal.None;
            return !LandingOccupied;
        }

        public bool LandingOccupied { get; private set; }

        private IStandingRoute RefuseRoute(SurfaceRefusal reason)
        { LastRefusal = reason; return null; }

        /// <summary>
        /// Shared route preconditions: measurable, a checked pose, positive skin and an unchanged
        /// patch.
        /// </summary>
        private SurfaceRefusal RouteStart(float skin)
        {
            LastRefusal = SurfaceRefusal.None;
            LandingOccupied = false;
            if (!CanMeasure) return SurfaceRefusal.Unavailable;
            if (!checkedHere) return SurfaceRefusal.NoFooting;
            if (!(skin > 0)) return SurfaceRefusal.InvalidTick;
            if (!StillFixed(_patch, supportTransform)) return SurfaceRefusal.Stale;
            return SurfaceRefusal.None;
        }

        /// An immediate terrain hit may be unconventional. Search ahead for real
        /// ordinary ground and clearance before asking the game to commit.
        public IStandingRoute FindWalkOnRoute(float skin)
        {
            // Uses the middle hit of the last successful sample as the immediate contact.
            return WalkOn(sampled, skin);
        }

        /// <summary>
        /// The contact must be walkable, dry, accepted and connected to the patch; a downward cast
        /// from above it must find dry, accepted ground connected to the contact, and the capsule
        /// must sweep upright from its center to above the contact.
        /// </summary>
        private IStandingRoute WalkOn(RaycastHit contact, float skin)
        {
            var start = RouteStart(skin);
            if (start != SurfaceRefusal.None) return RefuseRoute(start);
            if (!contact.collider) return RefuseRoute(SurfaceRefusal.NoGround);
            // Walkable means the normal's vertical part reaches the player's slide limit.
            if (contact.normal.y < WalkableNormalY)
                return RefuseRoute(SurfaceRefusal.NonWalkableAhead);
            if (!Dry(contact.point)) return RefuseRoute(SurfaceRefusal.Liquid);
            string immediateRejection = FixedRejection(contact, out ZNetView immediateView,
                out ZDOID immediateId, out Component immediateGroup);
            if (immediateRejection != null) return RefuseRoute(SurfaceRefusal.IneligibleHit);
            if (!ConnectedToPatch(immediateGroup, contact)) return RefuseRoute(SurfaceRefusal.SurfaceMismatch);
            Bounds bounds = CapsuleBounds();
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            if (radius <= skin) return RefuseRoute(SurfaceRefusal.InvalidTick);
            if ((bounds.center - checkedCenter).sqrMagnitude > skin * skin)
                return RefuseRoute(SurfaceRefusal.CapsuleMoved);
            // The capsule center over the contact: radius along the normal lifts the bottom sphere
            // center, then h - r upward; r 0.4 and h 0.9 give 0.4 along the normal plus 0.5 up.
            Vector3 above = contact.point + contact.normal * radius + Vector3.up * (bounds.extents.y - radius);
            if (!First(_player, above, Vector3.down, bounds.extents.y + radius, out RaycastHit landing,
                out bool full, Solids.Get()))
                return RefuseRoute(full ? SurfaceRefusal.AmbiguousHit : SurfaceRefusal.NoWalkableGround);
            string rejection = FixedRejection(landing, out _, out _, out Component group);
            if (rejection != null) return RefuseRoute(SurfaceRefusal.IneligibleHit);
            if (!Connected(immediateGroup, contact.collider, contact.point, contact.normal,
                group, landing.collider, landing.point, landing.normal, skin))
                return RefuseRoute(SurfaceRefusal.SurfaceMismatch);
            if (!Dry(landing.point)) return RefuseRoute(SurfaceRefusal.Liquid);
            // UprightClear has already set LastRefusal, so the refusal is not overwritten.
            if (!UprightClear(bounds, bounds.center, above - bounds.center,
                skin, SurfaceRefusal.WalkOnPath)) return null;
            var route = new FixedSurface(_patch._body, contact, immediateView, immediateId,
                immediateGroup, default, skin, _patch._alignment);
            // The route crosses at the current center height.
            return new StandingRoute(this, route, above, bounds.center.y, skin);
        }

        /// Validate an ordinary slab ahead without committing it.
        public IStandingRoute FindStandingRoute(float reach, float skin)
        {
            // Looks for walkable ground outward from the checked wall: one center cast and four
            // side casts must find accepted, connected, dry, evenly fitted ground within reach,
            // and a three-leg path up, across and down must be clear.
            var start = RouteStart(skin);
            if (start != SurfaceRefusal.None) return RefuseRoute(start);
            if (!(reach > skin) || !float.IsFinite(reach)) return RefuseRoute(SurfaceRefusal.InvalidTick);
            Bounds bounds = CapsuleBounds();
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            if (skin >= radius) return RefuseRoute(SurfaceRefusal.InvalidTick);
            if ((bounds.center - checkedCenter).sqrMagnitude > skin * skin)
                return RefuseRoute(SurfaceRefusal.CapsuleMoved);
            // Outward is the horizontal opposite of the checked normal; a vertical normal leaves
            // it zero and is refused.
            var away = Vector3.ProjectOnPlane(checkedNormal, Vector3.up);
            var outward = -away.normalized;
            if (outward == default) return RefuseRoute(SurfaceRefusal.NoOutwardDirection);
            // The probe starts radius + 2 skin outward from the checked foot and reach above it.
            Vector3 reference = checkedFoot + outward * (radius + 2 * skin) + Vector3.up * reach;
            if (!First(_player, reference, Vector3.down, reach + skin,
                out RaycastHit contact, out bool full, Solids.Get()))
                return RefuseRoute(full ? SurfaceRefusal.AmbiguousHit : SurfaceRefusal.NoLandingGround);
            if (Vector3.Distance(checkedFoot, contact.point) > reach)
                return RefuseRoute(SurfaceRefusal.LandingOutOfReach);
            if (FixedRejection(contact, out ZNetView view, out ZDOID id, out Component group) != null)
                return RefuseRoute(SurfaceRefusal.IneligibleHit);
            float walkable = WalkableNormalY; // One sticky player value per scan.
            // A horizontal or downward-facing normal is refused even when the slide limit would
            // allow it.
            if (contact.normal.y <= 0 || contact.normal.y < walkable)
                return RefuseRoute(SurfaceRefusal.NonWalkableAhead);
            if (!Dry(contact.point)) return RefuseRoute(SurfaceRefusal.Liquid);
            Vector3 across = Vector3.Cross(Vector3.up, outward);
            Span<Vector3Number> neighbours = stackalloc Vector3Number[4];
            for (int index = 0; index < 4; index++)
            {
                // Index 0 and 1 step along +outward and -outward, 2 and 3 along +across and
                // -across, each r - skin from the reference.
                Vector3 beside = (index < 2 ? outward : across) * ((index % 2 == 0 ? 1 : -1) * (radius - skin));
                if (!First(_player, reference + beside, Vector3.down, reach + radius,
                    out RaycastHit side, out full, Solids.Get()))
                    return RefuseRoute(full ? SurfaceRefusal.AmbiguousHit : SurfaceRefusal.NoSideGround);
                if (side.normal.y < walkable)
                    return RefuseRoute(SurfaceRefusal.NonWalkableSide);
                Component sideGroup;
                if (FixedRejection(side, out _, out _, out sideGroup) != null)
                    return RefuseRoute(SurfaceRefusal.IneligibleHit);
                if (!Connected(group, contact.collider, contact.point, contact.normal,
                    sideGroup, side.collider, side.point, side.normal, skin))
                    return RefuseRoute(SurfaceRefusal.SurfaceMismatch);
                // Each side must fit the contact plane and agree only with the side normals
                // already gathered.
                if (!SurfaceFit.Fits(Vector3.Dot(side.point - contact.point, contact.normal),
                    Vector3.Dot(side.normal, contact.normal), radius - skin, _patch._alignment, skin) ||
                    !SurfaceFit.Neighbours(ToN(side.normal), neighbours[..index], _patch._alignment))
                    return RefuseRoute(SurfaceRefusal.PoorlyFittedFootprint);
                neighbours[index] = ToN(side.normal);
            }
            // Capsule center height over the landing: h + r(1/ny - 1) above the contact; flat
            // ground (ny 1) gives h, and ny 0.8 with r 0.4 adds 0.1.
            Vector3 foot = contact.point + Vector3.up *
                (bounds.extents.y + radius * (1f / contact.normal.y - 1));
            // The crossing clears the higher of the two centers by r + skin.
            float crossing = Mathf.Max(bounds.center.y, foot.y) + radius + skin;
            Vector3 onBottom = new(bounds.center.x, crossing, bounds.center.z);
            Vector3 overFoot = new(foot.x, crossing, foot.z);
            // Three legs: straight up, across at crossing height, then down onto the landing; each
            // leg's refusal names which one failed.
            if (!UprightClear(bounds, bounds.center, onBottom - bounds.center,
                skin, SurfaceRefusal.FirstLadderRung) ||
                !UprightClear(bounds, onBottom, overFoot - onBottom,
                    skin, SurfaceRefusal.HighLadderRung) ||
                !UprightClear(bounds, overFoot, foot - overFoot,
                    skin, SurfaceRefusal.LandingRung)) return null;
            var landing = new FixedSurface(_patch._body, contact, view, id, group, default,
                skin, _patch._alignment);
            return new StandingRoute(this, landing, foot, crossing, skin);
        }

        /// <summary>
        /// A point counts as dry when the reported liquid level lies below its height.
        /// </summary>
        static bool Dry(Vector3 point)
        {
            return LooseBindings.Liquid.Call(point, 1f, LiquidType.All) < point.y;
        }

        /// <summary>
        /// Tracing is enabled only for survey footprints.
        /// </summary>
        public void TraceSurveyTurns() { traceSurveyTurns = surveyCenter.HasValue; }

        /// <summary>
        /// The recorded hit is returned only while the last refusal is a turn-sweep block.
        /// </summary>
        public SurveyTurnHit LastSurveyTurn
        { get { return LastRefusal == SurfaceRefusal.TurnSweep ? turnHit : null; } }

        /// <summary>
        /// Cosine of the slide angle: a 50° slide angle gives about 0.643 as the least walkable
        /// normal height.
        /// </summary>
        public float WalkableNormalY
        { get { return Mathf.Cos(SlideAngle.Call(_player) * Mathf.Deg2Rad); } }

        /// <summary>
        /// Solid-layer mask from the game; PivotClear treats zero as blocked.
        /// </summary>
        private static readonly GameStaticField<int> Solids =
            Bind.StaticField<int>(SurfaceDependencies.Solid);
        /// <summary>
        /// Shared 64-slot buffers for casts, sweeps and overlaps; a full buffer is reported as
        /// ambiguous.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly Collider[] Parts = new Collider[64];
        private static readonly GameMethod<
            Func<Vector3, Vector3, float, Vector3, RaycastHit[], float, int, QueryTriggerInteraction, int>>
            Sweep = Bind.Method<Func<Vector3, Vector3, float, Vector3,
                RaycastHit[], float, int, QueryTriggerInteraction, int>>(SurfaceDependencies.Sweep);
        private static readonly GameMethod<Func<Character, float>> SlideAngle =
            Bind.Method<Func<Character, float>>(SurfaceDependencies.SlideAngle);
        private static readonly GameField<Character, float> GroundAge =
            Bind.Field<Character, float>(MotionDependencies.LastGroundTouch);
        private static readonly GameField<Character, Vector3> GroundPoint =
            Bind.Field<Character, Vector3>(BodyDependencies.GroundPoint);
        /// <summary>
        /// All character layers, including the no-environment and ghost layers, for the occupancy
        /// pass of UprightClear.
        /// </summary>
        static readonly int CharacterLayers = LocalCharacters | RemoteCharacters |
            LayerMask.GetMask("character_noenv", "character_ghost");
    }

    static readonly GameMethod<Func<Character, Vector3>> Eye =
        Bind.Method<Func<Character, Vector3>>(BodyDependencies.Eye);

    /// <summary>
    /// Diagnostic snapshot of the turn segment that blocked a survey: blocker, support, segment,
    /// mask, capsule geometry, radii and distance.
    /// </summary>
    public sealed class SurveyTurnHit
    {
        public readonly Collider Blocker, Support;
        public readonly Vector3 Sole, Head, Travel, EndAxis;
        public readonly int Segment, Segments, LayerMask;
        public readonly float BaseRadius, SweptRadius, Distance;
        public readonly string Pass;
        internal SurveyTurnHit(Collider blocker, Collider support, int segment,
            int segments, int mask, Vector3 sole, Vector3 head, Vector3 travel,
            Vector3 endAxis, float baseRadius, float sweptRadius,
            float distance)
            : this(blocker, support, segment, segments, mask, sole, head, travel,
                endAxis, baseRadius, sweptRadius, distance, TurnPass.Original) { }
        internal SurveyTurnHit(Collider blocker, Collider support, int segment,
            int segments, int mask, Vector3 sole, Vector3 head, Vector3 travel,
            Vector3 endAxis, float baseRadius, float sweptRadius,
            float distance, TurnPass pass)
        {
            Blocker = blocker; Support = support; Segment = segment;
            Segments = segments; LayerMask = mask; Sole = sole; Head = head;
            Travel = travel; EndAxis = endAxis; BaseRadius = baseRadius;
            // The pass is stored by name.
            SweptRadius = sweptRadius; Distance = distance; Pass = pass.ToString();
        }
    }
}
