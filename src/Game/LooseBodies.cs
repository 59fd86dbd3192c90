/*
 * Moves dropped items by velocity for callers that claim them. A caller passes a step function and
 * an end callback, and each fixed step then steps every held item's BodySubject, adding timing and
 * query counts to lifetime totals. The private Loose adapter wraps one item: it caches its
 * components and identity and answers the subject's queries for measurement, sweeps, support rays,
 * heightmap sampling, wards, zone readiness, liquid and clearance. Resolve decides whether an item
 * may be claimed or measured, and Held keeps an adapter only after a claim returns a lease.
 * Prepare fills a per-adapter candidate cache that later queries in the same step reuse, and the
 * next Measure invalidates it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Volund.Bodies;
using Volund.Registry.Dependencies;
using static Volund.Control.Callbacks;
using Vector3_ = System.Numerics.Vector3;

namespace Volund.Game;

/// <summary>Motion service for loose dropped items.</summary>
public static class LooseBodies
{
    /// <summary>
    /// Adapters whose motion is claimed, keyed by item. Claim adds an entry only after a lease is
    /// granted, and Loose.End or Stop removes it.
    /// </summary>
    private static readonly Dictionary<ItemDrop, Loose> Held = new();
    /// <summary>
    /// Data and Count are chained by Stack, which reads an item's data and then that data's stack
    /// count.
    /// </summary>
    private static readonly GameField<ItemDrop, ItemDrop.ItemData> Data = Bind.Field<ItemDrop, ItemDrop.ItemData>(ItemDependencies.Drop);
    private static readonly GameField<ItemDrop.ItemData, int> Count = Bind.Field<ItemDrop.ItemData, int>(ItemDependencies.Stack);
    /// <summary>
    /// Reused snapshot of Held for FixedStep, so a step whose subject ends and removes itself from
    /// Held does not change the collection being enumerated.
    /// </summary>
    private static readonly List<Loose> Steps = new();
    /// <summary>
    /// Start sets this flag and Stop clears it, and Available also needs Guard and Api to agree.
    /// </summary>
    private static bool _running;
    /// <summary>
    /// Raw query counters that every Loose query increments, including queries made outside
    /// FixedStep. Only the change seen during a counted step reaches the public totals.
    /// </summary>
    private static long _rays;
    private static long _overlaps;
    private static long _sweeps;

    /// <summary>Whether loose-body motion is currently served.</summary>
    public static bool Available => _running && !Guard.ShutdownPending && Api.IsUsable("loose-bodies");
    /// <summary>Lifetime count of stepped actors.</summary>
    public static long StepCount { get; private set; }
    /// <summary>Lifetime stopwatch ticks in stepping.</summary>
    public static long StepTicks { get; private set; }
    /// <summary>Lifetime shape-sweep count.</summary>
    public static long ShapeSweeps { get; private set; }
    /// <summary>Lifetime stopped-motion count.</summary>
    public static long ShapeStops { get; private set; }
    /// <summary>Lifetime support-ray count.</summary>
    public static long SupportRays { get; private set; }
    /// <summary>Lifetime overlap-query count.</summary>
    public static long Overlaps { get; private set; }

    internal static void Start() => _running = true;
    internal static void Stop()
    {
        _running = false;
        // Closes every held subject from a copied array, then clears Held so that no entry
        // survives the stop even if closing did not remove it.
        foreach (var held in Held.Values.ToArray()) held.Subject.Close();
        Held.Clear();
    }

    /// <summary>
    /// Steps each held subject once per physics step. Time and query deltas are added only when the
    /// subject's FixedStep returns true. A throwing step reports the failure for the "loose-bodies"
    /// service and closes that one subject, and the remaining items still step.
    /// </summary>
    internal static void FixedStep(float dt)
    {
        if (Held.Count == 0) return;
        Steps.Clear();
        Steps.AddRange(Held.Values);
        foreach (var held in Steps)
            try
            {
                long started = Stopwatch.GetTimestamp();
                // Snapshots the raw counters so the deltas added below cover only the queries made
                // during this item's step.
                long rays = _rays, overlaps = _overlaps, sweeps = _sweeps;
                if (held.Subject.FixedStep(dt))
                {
                    // Stopwatch ticks, not milliseconds, so divide by Stopwatch.Frequency to get
                    // seconds.
                    StepTicks += Stopwatch.GetTimestamp() - started;
                    SupportRays += _rays - rays;
                    Overlaps += _overlaps - overlaps;
                    ShapeSweeps += _sweeps - sweeps;
                    StepCount++;
                }
            }
            catch (Exception failure)
            {
                ServiceStates.Fault("loose-bodies", "applying loose-body movement", failure);
                held.Subject.Close();
            }
        Steps.Clear();
    }

    /// <summary>Stack count of a loose item, or zero.</summary>
    public static int Stack(ItemDrop item) => item == null || Data.Get(item) is not { } data ? 0 : Count.Get(data);

    /// <summary>Whether motion may still be claimed for this item.</summary>
    public static bool IsLoose(ItemDrop item) =>
        Available && item != null && !LooseBindings.Placed.Call(item) &&
        item.GetComponent<Rigidbody>() != null && item.GetComponent<ZSyncTransform>() != null &&
        item.GetComponentInChildren<ImpactEffect>() == null && !Id(item).Equals(default(ZDOID));

    /// <summary>Stable identity, or the default id.</summary>
    public static ZDOID Id(ItemDrop item)
    {
        // Falls back to the default ZDOID when the item is null, has no ZNetView, or its view
        // fails the Valid check.
        var view = item == null ? null : item.GetComponent<ZNetView>();
        return view != null && CreatureBodies.Valid.Call(view)
            ? LooseBindings.Identity.Get(CreatureBodies.ViewData.Call(view)) : default;
    }

    /// <summary>Nearby items, or none while unavailable.</summary>
    public static IEnumerable<ItemDrop> Nearby(Vector3 center, float radius) =>
        Available
            ? LooseBindings.Drops.Get().Where(i =>
                i != null && (i.transform.position - center).sqrMagnitude <= radius * radius)
            : Enumerable.Empty<ItemDrop>();

    /// <summary>Steerable and safe to hand off.</summary>
    public static bool HandoffReady(ItemDrop item, out bool velocity)
    {
        // The velocity output reports the synced-velocity flag even when the method returns false.
        // The return value needs a ZSyncTransform, the synced-owner flag and Owns.
        var transform = item == null ? null : item.GetComponent<ZSyncTransform>();
        velocity = transform != null && CreatureBodies.SyncVelocity.Get(transform);
        return transform != null && CreatureBodies.SyncedOwner.Get(transform) && Owns(item);
    }

    /// <summary>Whether this machine owns the item.</summary>
    internal static bool Owns(ItemDrop item)
    {
        // Needs the service to be available, the ZNetView to be valid and the ownership call to
        // succeed. A null item or view gives false.
        var view = item == null ? null : item.GetComponent<ZNetView>();
        return Available && view != null && CreatureBodies.Valid.Call(view) && CreatureBodies.Owner.Call(view);
    }

    /// <summary>
    /// Gate shared by CanClaim, Claim and TryMeasure. The item must be owned, not inside a callback
    /// and loose. Resolve reuses the held adapter or builds a fresh one that is not registered. Any
    /// Authority end reason, such as a changed stack or lost shape, makes it return null.
    /// </summary>
    private static Loose Resolve(ItemDrop item)
    {
        if (!Owns(item) || Guard.InCallback || !IsLoose(item)) return null;
        if (!Held.TryGetValue(item, out var loose)) loose = new Loose(item);
        if (loose.Authority.HasValue) return null;
        return loose;
    }

    /// <summary>Measure a loose item without claiming it.</summary>
    public static bool TryInspect(ItemDrop item, out BodyFrame frame)
    {
        // Unlike TryMeasure, this skips the ownership, callback and Authority checks. HasShape is
        // still required because Measure reads the first collider part.
        frame = default;
        if (!IsLoose(item)) return false;
        var loose = Held.TryGetValue(item, out var held) ? held : new Loose(item);
        if (!loose.HasShape) return false;
        frame = loose.Measure();
        return true;
    }

    /// <summary>Whether claimed motion is currently held.</summary>
    public static bool IsClaimedBy(ItemDrop item, Source source) =>
        item != null && Held.TryGetValue(item, out var loose) && loose.Subject.IsClaimedBy(source);

    /// <summary>Whether the source may claim motion for this item.</summary>
    public static bool CanClaim(ItemDrop item, Source source) => Resolve(item)?.Subject.CanClaim(source) == true;

    /// <summary>Claim motion.</summary>
    public static BodyLease Claim(ItemDrop item, Source source, Func<BodyFrame, float, Vector3_> step, Action<MotionEnd> ended) =>
        Claim(item, source, step, ended, false);

    /// <summary>Claim motion, optionally observing character overlaps.</summary>
    public static BodyLease Claim(ItemDrop item, Source source, Func<BodyFrame, float, Vector3_> step, Action<MotionEnd> ended, bool observeCharacterOverlaps)
    {
        // A fresh adapter built by Resolve is registered and gets its contact listener only when
        // the subject returns a lease. Otherwise the adapter is dropped and null is returned.
        var loose = Resolve(item);
        var lease = loose?.Subject.Claim(source, step, ended);
        if (lease != null)
        {
            loose.Listen(observeCharacterOverlaps);
            Held[item] = loose;
        }
        return lease;
    }

    /// <summary>Measure an eligible item.</summary>
    public static bool TryMeasure(ItemDrop item, out BodyFrame frame)
    {
        // Measuring through Resolve means a passing result also implies HasShape, because a
        // shapeless body makes Authority report Blocked.
        var loose = Resolve(item);
        frame = loose?.Measure() ?? default;
        return loose != null;
    }

    /// <summary>Take one newly generated character overlap.</summary>
    public static bool TakeContact(ItemDrop item, BodyLease lease, out Character contact)
    {
        // Hands out a contact only to the caller whose active lease belongs to the held subject
        // for this item, and only while this machine still owns the item.
        contact = null;
        return Owns(item) && lease?.IsActive == true &&
            Held.TryGetValue(item, out var loose) && lease.Subject == loose.Subject &&
            loose.TakeContact(out contact);
    }

    /// <summary>Begin service-owned trace observations.</summary>
    public static void BeginPathTrace(IBodyPath path)
    {
        // Paths that are not Loose adapters are ignored and keep no trace.
        if (path is Loose loose) loose.BeginTrace();
    }

    /// <summary>Describe a traced public obstacle.</summary>
    public static string DescribePath(IBodyPath path, BodyObstacle obstacle) =>
        path is Loose loose ? loose.Describe(obstacle) : "path unavailable";

    /// <summary>
    /// One dropped item seen as a body. Its readonly snapshot fields let Authority detect
    /// replacement or change. Its caches (readiness, classification, candidates, wards, terrain)
    /// live for as long as the adapter does.
    /// </summary>
    private sealed class Loose :
        IBodyAdapter, IBodySpin, IBodyPath, IBodyCorridor, IBodyFallPath, IBodyContactClearance
    {
        /// <summary>
        /// Layer sets for the queries: Characters is excluded from sweeps and used for contact
        /// checks, Static plus Terrain seed the support layers, and Water marks liquid candidates.
        /// </summary>
        private static readonly int Characters = LayerMask.GetMask(
            "character", "character_net", "character_ghost", "character_noenv", "hitbox");
        private static readonly int Terrain = LayerMask.GetMask("terrain");
        private static readonly int Static = LayerMask.GetMask("static_solid", "Default", "Default_small", "piece", "blocker");
        private static readonly int Water = LayerMask.GetMask("WaterVolume");
        /// <summary>
        /// Broad-phase layers for Prepare. Prepare also adds the current support layers except
        /// terrain.
        /// </summary>
        private static readonly int CorridorMask = Static | Water | Characters | LayerMask.GetMask("vehicle", "piece_nonsolid");

        private readonly ItemDrop _item;
        private readonly ItemDrop.ItemData _data;
        private readonly int _stack;
        private readonly ZNetView _view;
        private readonly ZDO _zdo;
        private readonly ZDOID _id;
        private readonly Rigidbody _body;
        private readonly Collider[] _parts;
        /// <summary>
        /// Added to the item lazily on the first Listen and destroyed in End when no successor
        /// follows.
        /// </summary>
        private LooseContactListener _listener;
        private Collider[] _contactCandidates;
        internal readonly BodySubject Subject;
        /// <summary>
        /// Readiness per zone key, filled by ZoneReady and cleared by Measure once 0.5 seconds of
        /// fixed time have passed.
        /// </summary>
        private readonly Dictionary<Vector2s, bool> _ready = new();

        /// <summary>
        /// Resets contact state for a new claim. The 32-slot candidate buffer exists only when
        /// overlaps are observed and the exact-intersection binding resolved, and a null buffer
        /// turns ObserveSolvedContacts off.
        /// </summary>
        internal void Listen(bool observeCharacterOverlaps)
        {
            if (_listener == null) _listener = _item.gameObject.AddComponent<LooseContactListener>();
            // Tracking stays false until the first Write, so contacts are not sampled before any
            // velocity has been applied under this claim.
            _listener.Tracking = false;
            _listener.Contacts.Clear();
            _contactCandidates = observeCharacterOverlaps && LooseBindings.Intersects.Entry.Resolved != null ? new Collider[32] : null;
        }

        /// <summary>
        /// Runs at the start of each Write, after the physics step that followed the previous
        /// Write. It first gathers characters near the last measured bounds within their extents'
        /// magnitude. It then keeps those whose bounds overlap, and confirms each with an exact
        /// test against any one part. A character already queued is not recorded again.
        /// </summary>
        private void ObserveSolvedContacts()
        {
            if (_contactCandidates == null || !_listener.Tracking) return;
            _overlaps++;
            var center = _bounds.center;
            int count = LooseBindings.Nearby.Call(center, center, _bounds.extents.magnitude, _contactCandidates,
                Characters, QueryTriggerInteraction.Ignore);
            for (int candidate = 0; candidate < count; candidate++)
            {
                var collider = _contactCandidates[candidate];
                var character = collider.GetComponentInParent<Character>();
                if (character == null || !_bounds.Intersects(collider.bounds) || _listener.Contacts.Contains(character)) continue;
                foreach (var part in _parts)
                {
                    if (LooseBindings.Intersects.Call(part, part.transform.position, part.transform.rotation,
                            collider, collider.transform.position, collider.transform.rotation,
                            out _, out _)) { _listener.Record(character); break; }
                }
            }
        }

        /// <summary>
        /// Dequeues until it finds a non-null entry or the queue empties, so null entries are
        /// discarded without being returned.
        /// </summary>
        internal bool TakeContact(out Character c)
        {
            c = null;
            while (_listener != null && _listener.Contacts.Count > 0 && c == null) c = _listener.Contacts.Dequeue();
            return c != null;
        }
        /// <summary>
        /// Shared by ShapeSweep's box sweep and Surface's ray. In both places a completely filled
        /// buffer is treated as possibly truncated.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[32];
        /// <summary>
        /// Starts as static plus terrain, and Measure may widen it once with the layer of a swept
        /// support.
        /// </summary>
        private int _supportLayers = Static | Terrain;
        /// <summary>
        /// Per-collider classification kept across Prepare calls. Bounds, and the departure data
        /// Clearance computes, live only in _details, so they restart on each Prepare.
        /// </summary>
        private readonly Dictionary<Collider, Candidate> _classification = new();
        /// <summary>
        /// Both 128-slot buffers are filled by Prepare. A count equal to 128 means the query may
        /// have missed colliders, so the queries that read them fall back or answer conservatively.
        /// </summary>
        private readonly Candidate[] _details = new Candidate[128];
        private readonly Collider[] _candidates = new Collider[128];
        private Bounds _bounds;
        private Vector3 _supportPoint;
        private Vector3 _supportNormal;
        private bool _hasStatic;
        /// <summary>
        /// Snapshot of the whole ward list, with positions and radii, used to detect any change.
        /// _wards holds only the wards that reach the cached center.
        /// </summary>
        private readonly List<(PrivateArea Ward, Vector3 Position, float Radius)> _knownWards = new();
        private Vector3 _wardCenter;
        private float _wardReach;
        /// <summary>
        /// Terrain collider and heightmap cached by DrySupport's ray fallback. A null _map disables
        /// the heightmap paths.
        /// </summary>
        private MeshCollider _terrain;
        private Heightmap _map;
        private int _mapWidth;
        private float _mapScale;
        private readonly List<PrivateArea> _wards = new();
        private int _count;
        /// <summary>
        /// Cleared by every Measure, so region-based shortcuts are used only after a Prepare within
        /// the same step.
        /// </summary>
        private bool _prepared;
        /// <summary>
        /// Support capture runs on this adapter's first Measure only, and later frames keep or drop
        /// that one support.
        /// </summary>
        private bool _capturedSupport;
        private Bounds _region;
        private Collider _support;
        private float _readyUntil;
        private bool _singleZone;
        private bool _singleReady;
        /// <summary>
        /// Null unless BeginTrace ran, and then the first observation for each obstacle kind is
        /// kept.
        /// </summary>
        private Dictionary<BodyObstacle, Observation> _trace;

        /// <summary>
        /// Captures data, stack, view, ZDO, id and body so Authority can detect a change later.
        /// Parts are only enabled, non-trigger colliders attached to this same rigidbody.
        /// </summary>
        internal Loose(ItemDrop item)
        {
            _item = item;
            _data = Data.Get(item);
            _stack = Stack(item);
            _body = item.GetComponent<Rigidbody>();
            _view = item.GetComponent<ZNetView>();
            _zdo = CreatureBodies.ViewData.Call(_view);
            _id = LooseBindings.Identity.Get(_zdo);
            _parts = item.GetComponentsInChildren<Collider>()
                .Where(p => p.enabled && !p.isTrigger && p.attachedRigidbody == _body).ToArray();
            Subject = new BodySubject(this, Guard, VolundPlugin.Warn);
        }

        /// <summary>
        /// False when the part list is empty, or when any part was destroyed, disabled, became a
        /// trigger, moved to another body, or is a non-convex mesh.
        /// </summary>
        internal bool HasShape
        {
            get
            {
                foreach (var part in _parts)
                    if (part == null || !part.enabled || part.isTrigger || part.attachedRigidbody != _body ||
                        part is MeshCollider mesh && !mesh.convex) return false;
                return _parts.Length != 0;
            }
        }

        /// <summary>
        /// Ownership checks come first. An unready handoff, a replaced view, ZDO, identity or body,
        /// or a missing body gives OwnershipLost. After that, changed data or stack, a lost shape,
        /// a kinematic body or placement gives Blocked. Null means the claim may continue.
        /// </summary>
        public MotionEnd? Authority =>
            !LooseBodies.HandoffReady(_item, out _) ||
            _view != _item.GetComponent<ZNetView>() || _zdo != CreatureBodies.ViewData.Call(_view) ||
            !_id.Equals(LooseBindings.Identity.Get(_zdo)) ||
            _body == null || _body != _item.GetComponent<Rigidbody>()
                ? MotionEnd.OwnershipLost
                : _data != Data.Get(_item) || _stack != Stack(_item) || !HasShape || CreatureBodies.Kinematic.Get(_body) ||
                  LooseBindings.Placed.Call(_item) ? MotionEnd.Blocked : null;

        /// <summary>
        /// Conversions between Unity and System.Numerics vectors, component by component.
        /// </summary>
        private static System.Numerics.Vector3 Value(Vector3 p) => new(p.x, p.y, p.z);
        private static Vector3 Unity(System.Numerics.Vector3 p) => new(p.X, p.Y, p.Z);

        /// <summary>
        /// Builds the frame from the union of all part bounds, and resets _prepared so this step's
        /// queries re-prepare. The support ray reaches half the height plus 0.06 below the center,
        /// so extents.y 0.25 probes 0.31 down. The returned frame uses UnitY as up and the extents'
        /// magnitude as its radius.
        /// </summary>
        public BodyFrame Measure()
        {
            // Clears the readiness cache every half second of fixed time, so zones that load later
            // can be seen.
            if (Time.fixedTime >= _readyUntil) { _ready.Clear(); _readyUntil = Time.fixedTime + 0.5f; }
            _prepared = false;
            var bounds = _parts[0].bounds;
            foreach (var part in _parts) bounds.Encapsulate(part.bounds);
            _bounds = bounds;
            var position = Value(bounds.center);
            float height = bounds.extents.y;
            bool grounded = Surface(position, height + 0.06f, out var hit);
            // Only preexisting contact is support.
            if (!_capturedSupport)
            {
                _capturedSupport = true;
                // When the ray misses, a 0.06 rigidbody sweep downward can still count as support.
                // The hit must have no rigidbody, have a normal with y above 0.05 and not be part
                // of a ship. Its layer then joins _supportLayers for later rays and Prepare.
                if (!grounded && LooseBindings.Sweep.Call(_body, Vector3.down, out hit, 0.06f, QueryTriggerInteraction.Ignore) &&
                    hit.rigidbody == null && hit.normal.y > 0.05f && hit.collider.GetComponentInParent<Ship>() == null)
                {
                    _supportLayers |= 1 << hit.collider.gameObject.layer;
                    grounded = true;
                }
                if (grounded)
                {
                    // Remembers the support collider and its contact plane. ShapeSweep and
                    // Clearance use them to ignore that collider while motion stays on its open
                    // side.
                    _support = hit.collider;
                    _supportPoint = hit.point;
                    _supportNormal = hit.normal;
                }
            }
            return new BodyFrame(position, Value(CreatureBodies.Velocity.Get(_body)),
                Value(CreatureBodies.Gravity.Get()), Vector3_.UnitY, CreatureBodies.Mass.Get(_body),
                grounded, 0, default, default, default, this, bounds.extents.magnitude, height);
        }

        public void StopSpin()
        {
            // Does nothing when the angular-velocity dependency is unresolved.
            if (MotionDependencies.AngularVelocity.Resolved != null) LooseBindings.AngularVelocity.Set(_body, Vector3.zero);
        }

        /// <summary>
        /// Samples contacts from the previous step first. It then cancels gravity with an equal
        /// opposite acceleration, so the written velocity alone drives the body. Last, it arms
        /// contact tracking for the next Write.
        /// </summary>
        public void Write(Vector3_ velocity)
        {
            ObserveSolvedContacts();
            if (CreatureBodies.UsesGravity.Get(_body)) CreatureBodies.AddForce.Call(_body, -CreatureBodies.Gravity.Get(), ForceMode.Acceleration);
            CreatureBodies.Velocity.Set(_body, Unity(velocity));
            _listener.Tracking = true;
        }

        /// <summary>
        /// With a successor, the registration and listener stay for the next claim. Otherwise the
        /// item leaves Held and its listener component is destroyed.
        /// </summary>
        public void End(bool successor)
        {
            if (successor) return;
            Held.Remove(_item);
            if (_listener != null) UnityEngine.Object.Destroy(_listener);
        }

        /// <summary>
        /// Returns how far the body can move. A rigidbody sweep with no hit allows the full
        /// distance. A non-character hit that faces the motion stops 0.015 short of it. Other hits
        /// fall through to a box sweep of the measured bounds that leaves out character layers.
        /// </summary>
        public float ShapeSweep(Vector3_ direction, float distance)
        {
            _sweeps++;
            var d = Unity(direction);
            if (!LooseBindings.Sweep.Call(_body, d, out var hit, distance, QueryTriggerInteraction.Ignore)) return distance;
            if (hit.collider.GetComponentInParent<Character>() == null && Vector3.Dot(hit.normal, d) < -0.001f)
            {
                Trace(BodyObstacle.StaticSolid, "rigidbody sweep", hit.collider, hit.distance);
                ShapeStops++;
                return Mathf.Max(0f, hit.distance - 0.015f);
            }
            int count = LooseBindings.BoxSweep.Call(_bounds.center, _bounds.extents, d, _hits, Quaternion.identity, distance,
                Physics.DefaultRaycastLayers & ~Characters, QueryTriggerInteraction.Ignore);
            // A full hit buffer could hide a closer hit, so the sweep allows no movement at all.
            if (count == _hits.Length) { Trace(BodyObstacle.StaticSolid, "box sweep buffer full", null, 0f); return 0f; }
            float traveled = distance;
            RaycastHit stopped = default;
            for (int candidate = 0; candidate < count; candidate++)
            {
                var boxHit = _hits[candidate];
                // Skips the body's own colliders and characters. It also skips the support
                // collider when motion does not point into the support's normal.
                if (boxHit.collider.attachedRigidbody == _body || boxHit.collider.GetComponentInParent<Character>() != null) continue;
                if (boxHit.collider == _support && Vector3.Dot(_supportNormal, d) >= -0.001f) continue;
                // Keeps the nearest clipped distance. For distance 1 with hits at 0.7 and 0.4,
                // travel becomes 0.685 and then 0.385, and the 0.4 hit is the one traced.
                float clipped = Mathf.Min(traveled, Mathf.Max(0f, boxHit.distance - 0.015f));
                if (clipped < traveled) stopped = boxHit;
                traveled = clipped;
            }
            if (traveled < distance)
            {
                Trace(BodyObstacle.StaticSolid, "box sweep", stopped.collider, stopped.distance);
                ShapeStops++;
            }
            return traveled;
        }

        /// <summary>
        /// Clamps the point's height into each enabled player capsule's bounds, so the distance
        /// tested is horizontal to that box. It returns true when the box's bottom is at or below
        /// the point and within radius.
        /// </summary>
        public bool PlayerBelow(Vector3_ p, float radius)
        {
            var pos = Unity(p);
            foreach (var player in LooseBindings.Players.Call())
            {
                if (player == null) continue;
                var capsule = BodyWorld.Capsule.Call(player);
                if (capsule == null || !capsule.enabled) continue;
                var b = capsule.bounds;
                var clamped = new Vector3(pos.x, Mathf.Clamp(pos.y, b.min.y, b.max.y), pos.z);
                if (b.min.y <= pos.y && (b.ClosestPoint(clamped) - clamped).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Caches one broad query for a move from start to end. The region covers both points and
        /// both points lowered by depth, grown by margin on every side, since Expand takes total
        /// size. The overlap runs along the segment with both ends lowered by half the depth, and
        /// its radius is margin plus half the depth. Triggers are included so water volumes are
        /// found.
        /// </summary>
        public void Prepare(Vector3_ start, Vector3_ end, float margin, float depth)
        {
            var a = Unity(start); var b = Unity(end);
            _region = new Bounds(a, Vector3.zero); _region.Encapsulate(b);
            _region.Encapsulate(a + Vector3.down * depth); _region.Encapsulate(b + Vector3.down * depth);
            _region.Expand(2f * margin);
            _overlaps++;
            _count = LooseBindings.Nearby.Call(a - Vector3.up * (depth / 2f), b - Vector3.up * (depth / 2f),
                margin + depth / 2f, _candidates, CorridorMask | (_supportLayers & ~Terrain), QueryTriggerInteraction.Collide);
            _hasStatic = false;
            for (int i = 0; i < _count; i++)
            {
                var c = _candidates[i];
                // First sighting of a collider: its player, water components, static flag and kind
                // are worked out once and reused by later Prepare calls.
                if (!_classification.TryGetValue(c, out var detail))
                {
                    detail.Player = c.GetComponentInParent<Player>();
                    detail.Water = (1 << c.gameObject.layer & Water) != 0;
                    if (detail.Water)
                    {
                        detail.WaterVolume = c.GetComponent<WaterVolume>();
                        detail.LiquidSurface = c.GetComponent<LiquidSurface>();
                    }
                    // Static means a non-trigger collider without a rigidbody on a support layer,
                    // leaving out water, character and terrain layers.
                    detail.Static = !c.isTrigger && c.attachedRigidbody == null &&
                        (1 << c.gameObject.layer & _supportLayers & ~(Water | Characters | Terrain)) != 0;
                    // Kinds in priority order: a player's non-trigger collider, then a ship, then
                    // a piece, then a static solid. Trigger colliders on players and unmatched
                    // colliders get None.
                    detail.Kind = detail.Player != null ? c.isTrigger ? BodyObstacle.None : BodyObstacle.Player :
                        c.GetComponentInParent<Ship>() != null ? BodyObstacle.Vehicle : c.GetComponentInParent<Piece>() != null ? BodyObstacle.Structure : detail.Static ? BodyObstacle.StaticSolid : BodyObstacle.None;
                    _classification[c] = detail;
                }
                // A player's id is looked up lazily and written back to the cache once it is
                // non-zero.
                if (detail.Kind == BodyObstacle.Player && detail.PlayerId == 0)
                {
                    detail.PlayerId = BodyWorld.CharacterIdentity(BodyWorld.Id(detail.Player));
                    _classification[c] = detail;
                }
                // Bounds are refreshed on every Prepare because cached colliders may have moved.
                detail.Bounds = c.bounds;
                _details[i] = detail;
                _hasStatic |= detail.Static;
            }
            // Reuses the ward subset while the new move stays inside the cached reach. For
            // example, start and end 4 apart with margin 1 give a movement of 3 and a rebuilt
            // reach of 11. A later move whose midpoint is 5 away with movement 3 then needs 8,
            // which is at most 11, so the cache is kept.
            var wardCenter = (a + b) * 0.5f;
            float wardMovement = margin + Vector3.Distance(a, b) * 0.5f;
            var wards = LooseBindings.Wards.Get();
            bool rebuildWards = wards.Count != _knownWards.Count ||
                Vector3.Distance(wardCenter, _wardCenter) + wardMovement > _wardReach;
            // A changed count, a destroyed, replaced or moved ward, or a changed radius also
            // forces a rebuild.
            for (int i = 0; !rebuildWards && i < wards.Count; i++)
                rebuildWards = wards[i] == null || _knownWards[i].Ward != wards[i] ||
                    _knownWards[i].Position != wards[i].transform.position ||
                    _knownWards[i].Radius != LooseBindings.WardRadius.Get(wards[i]);
            if (rebuildWards)
            {
                // Always retain the complete membership snapshot.
                _knownWards.Clear(); _wards.Clear();
                _wardCenter = wardCenter;
                _wardReach = wardMovement + 8f;
                foreach (var ward in wards)
                {
                    _knownWards.Add((ward, ward == null ? Vector3.zero : ward.transform.position, ward == null ? 0 : LooseBindings.WardRadius.Get(ward)));
                    if (ward != null && LooseBindings.Inside.Call(ward, wardCenter, _wardReach)) _wards.Add(ward);
                }
            }
            // When the region's two corners share one zone, that zone's readiness is computed once
            // here, so Loaded can answer from it.
            var c0 = _region.min;
            _singleZone = LooseBindings.Zone.Call(c0).Equals(LooseBindings.Zone.Call(_region.max));
            _singleReady = _singleZone && ZoneReady(c0);
            _prepared = true;
        }

        /// <summary>
        /// Uses the cached ward subset only after Prepare and when the point plus margin lies
        /// horizontally within reach, and otherwise scans every ward. Only enabled wards containing
        /// the point within margin count.
        /// </summary>
        public bool Warded(Vector3_ p, float margin)
        {
            var v = Unity(p) - _wardCenter; v.y = 0f;
            var wards = _prepared && v.magnitude + margin <= _wardReach ? _wards : LooseBindings.Wards.Get();
            foreach (var w in wards)
                if (w != null && LooseBindings.Enabled.Call(w) && LooseBindings.Inside.Call(w, Unity(p), margin))
                {
                        if (_trace != null) Trace(BodyObstacle.Ward, "ward radius", w, TraceDistance(p));
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Fast path: when the square footprint of ±margin lies inside a single-zone region, the
        /// precomputed readiness answers. Otherwise all four footprint corners must be in ready
        /// zones.
        /// </summary>
        public bool Loaded(Vector3_ p, float margin)
        {
            var v = Unity(p);
            if (_singleZone && _prepared && _region.Contains(v + new Vector3(margin, 0, margin)) &&
                _region.Contains(v - new Vector3(margin, 0, margin)))
            {
                if (!_singleReady && _trace != null) Trace(BodyObstacle.Readiness, "zone readiness", null, TraceDistance(p));
                return _singleReady;
            }
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
                if (!ZoneReady(v + new Vector3(x * margin, 0, z * margin)))
                {
                    if (_trace != null) Trace(BodyObstacle.Readiness, "zone footprint", null, TraceDistance(p));
                    return false;
                }
            return true;
        }

        /// <summary>
        /// False while the zone system is absent or has not loaded the point. Otherwise readiness
        /// is cached per zone key until Measure clears _ready.
        /// </summary>
        private bool ZoneReady(Vector3 at)
        {
            var zones = LooseBindings.Zones.Get();
            if (zones == null || !LooseBindings.Loaded.Call(zones, at)) return false;
            var key = LooseBindings.Zone.Call(at);
            if (!_ready.TryGetValue(key, out var ready))
                _ready[key] = ready = LooseBindings.Ready.Call(BodyWorld.Scene.Get(), at);
            return ready;
        }

        /// <summary>
        /// Casts from 0.04 above the point for depth plus 0.04 against support layers, leaving out
        /// water and characters. It picks the nearest hit that has no rigidbody, has a normal with
        /// y above 0.05 and is not on a ship. A full hit buffer counts as no support.
        /// </summary>
        private bool Surface(System.Numerics.Vector3 p, float depth, out RaycastHit hit)
        {
            _rays++;
            int count = LooseBindings.Ground.Call(Unity(p) + Vector3.up * 0.04f, Vector3.down, _hits,
                depth + 0.04f, _supportLayers & ~(Water | Characters), QueryTriggerInteraction.Ignore);
            hit = default;
            if (count == _hits.Length) return false;
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                var candidate = _hits[i];
                if (candidate.rigidbody != null || candidate.normal.y <= 0.05f || candidate.distance >= nearest ||
                    candidate.collider.GetComponentInParent<Ship>() != null) continue;
                nearest = candidate.distance; hit = candidate;
            }
            return count > 0 && hit.collider != null;
        }

        /// <summary>
        /// Tests whether any cached static collider's box covers the point horizontally and
        /// overlaps the vertical span from 0.04 above the point down to depth below it.
        /// </summary>
        private bool HasStaticAt(System.Numerics.Vector3 point, float depth)
        {
            if (!_hasStatic) return false;
            for (int i = 0; i < _count; i++)
            {
                var detail = _details[i];
                if (!detail.Static) continue;
                var min = detail.Bounds.min; var max = detail.Bounds.max;
                if (point.X >= min.x && point.X <= max.x && point.Z >= min.z && point.Z <= max.z &&
                    point.Y + 0.04f >= min.y && point.Y - depth <= max.y) return true;
            }
            return false;
        }

        /// <summary>
        /// Fast path when prepared, the candidate buffer is complete, no static collider is in the
        /// column, and the cached terrain is active. The height is interpolated across the
        /// heightmap triangle under the point and accepted within [p.Y - depth, p.Y + 0.04].
        /// Outside the map, or without the cache, it falls back to a support ray.
        /// </summary>
        public bool DrySupport(Vector3_ p, float depth, out float height)
        {
            if (_prepared && _count < _candidates.Length && !HasStaticAt(p, depth) && _map != null &&
                _terrain != null && _terrain.enabled && _terrain.gameObject.activeInHierarchy && _terrain.sharedMesh != null)
            {
                // Interpolate the heightmap triangle under the point.
                var local = Unity(p) - _terrain.transform.position;
                // The grid is centered on the terrain transform. With width 64 and scale 1, a
                // local x of -32 maps to u = 0.
                float u = local.x / _mapScale + _mapWidth * 0.5f;
                float v = local.z / _mapScale + _mapWidth * 0.5f;
                int x = Mathf.FloorToInt(u), z = Mathf.FloorToInt(v);
                if (x >= 0 && z >= 0 && x < _mapWidth && z < _mapWidth)
                {
                    u -= x; v -= z;
                    float hx = LooseBindings.Vertex.Call(_map, x + 1, z), hz = LooseBindings.Vertex.Call(_map, x, z + 1);
                    // Each cell splits along its diagonal. When u + v <= 1, the corners (x,z),
                    // (x+1,z) and (x,z+1) are blended. For u = v = 0.25 this gives 0.5·h00 +
                    // 0.25·h10 + 0.25·h01. Otherwise the blend uses corner (x+1,z+1).
                    float terrain = u + v <= 1 ? (1 - u - v) * LooseBindings.Vertex.Call(_map, x, z) + u * hx + v * hz
                        : (u + v - 1) * LooseBindings.Vertex.Call(_map, x + 1, z + 1) + (1 - v) * hx + (1 - u) * hz;
                    height = terrain + _terrain.transform.position.y;
                    bool supported = height <= p.Y + 0.04f && height >= p.Y - depth;
                    if (!supported && _trace != null) Trace(BodyObstacle.Surface, "terrain height", _terrain, TraceDistance(p));
                    return supported;
                }
            }
            // The ray is limited to depth, so any hit it accepts already lies in range and the
            // result is true without a further height check.
            if (!Surface(p, depth, out var hit)) { if (_trace != null) Trace(BodyObstacle.Surface, "support ray missed", null, TraceDistance(p)); height = 0; return false; }
            height = hit.point.y;
            // A newly hit terrain mesh replaces the cache. Its heightmap is kept only when
            // unrotated and unscaled, because the grid arithmetic above assumes world axes and
            // unit scale.
            if (hit.collider is MeshCollider terrainHit && (Terrain & 1 << terrainHit.gameObject.layer) != 0 &&
                terrainHit != _terrain)
            {
                _terrain = terrainHit; _map = terrainHit.GetComponent<Heightmap>();
                if (_map != null && terrainHit.transform.rotation == Quaternion.identity && terrainHit.transform.lossyScale == Vector3.one)
                { _mapWidth = LooseBindings.Width.Get(_map); _mapScale = LooseBindings.Scale.Get(_map); }
                else _map = null;
            }
            return true;
        }

        /// <summary>
        /// Heightmap-only landing test over the start–end box, widened by radius horizontally. It
        /// fails outside the map or above 128 vertices, for example x 10..13 and z 5..9 give 20.
        /// Every vertex must lie between box.max.y - depth and box.min.y + 0.04, and the spread
        /// must be within half a cell. No static or water candidate may touch the box once it is
        /// lowered to the floor.
        /// </summary>
        public bool TryLandingFloor(Vector3_ start, Vector3_ end, float radius, float depth, out float floor)
        {
            floor = 0f;
            if (!_prepared || _count == _candidates.Length || _map == null || _terrain == null ||
                !_terrain.enabled || !_terrain.gameObject.activeInHierarchy || _terrain.sharedMesh == null || _mapScale <= 0f)
                return false;

            var box = new Bounds(Unity(start), Vector3.zero);
            box.Encapsulate(Unity(end));
            box.Expand(new Vector3(2f * radius, 0f, 2f * radius));
            var terrain = _terrain.transform.position;
            var min = (box.min - terrain) / _mapScale;
            var max = (box.max - terrain) / _mapScale;
            float half = _mapWidth * 0.5f;
            int minX = Mathf.FloorToInt(min.x + half), maxX = Mathf.CeilToInt(max.x + half);
            int minZ = Mathf.FloorToInt(min.z + half), maxZ = Mathf.CeilToInt(max.z + half);
            if (minX < 0 || minZ < 0 || maxX > _mapWidth || maxZ > _mapWidth ||
                (maxX - minX + 1) * (maxZ - minZ + 1) > 128) return false;

            float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                {
                    float height = LooseBindings.Vertex.Call(_map, x, z) + terrain.y;
                    if (height < lowest) lowest = height;
                    if (height > highest) highest = height;
                }
            if (!(lowest >= box.max.y - depth && highest <= box.min.y + 0.04f && highest - lowest <= 0.5f * _mapScale))
                return false;

            box.Encapsulate(new Vector3(box.center.x, lowest, box.center.z));
            for (int i = 0; i < _count; i++)
            {
                var detail = _details[i];
                if (!detail.Static && !detail.Water) continue;
                if (detail.Bounds.Intersects(box)) return false;
            }
            floor = lowest;
            return true;
        }

        /// <summary>
        /// Inside a complete prepared region, it returns the highest surface among water candidates
        /// that contain the point, or -10000 when there are none. Otherwise it makes one global
        /// liquid query.
        /// </summary>
        public float LiquidLevel(Vector3_ p)
        {
            var world = Unity(p);
            if (_prepared && _count < _candidates.Length && _region.Contains(world))
            {
                var level = -10000f;
                for (int i = 0; i < _count; i++)
                {
                    var detail = _details[i];
                    if (!detail.Water || !detail.Bounds.Contains(world)) continue;
                    float before = level;
                    if (detail.WaterVolume != null)
                        level = Mathf.Max(level, LooseBindings.WaterSurface.Call(detail.WaterVolume, world, 1f));
                    else if (detail.LiquidSurface != null)
                        level = Mathf.Max(level, LooseBindings.LiquidSurface.Call(detail.LiquidSurface, world));
                    if (level > before && _trace != null) Trace(BodyObstacle.Liquid, "liquid volume", _candidates[i], TraceDistance(p));
                }
                return level;
            }
            float global = LooseBindings.Liquid.Call(world, 1f, LiquidType.All);
            if (_trace != null) Trace(BodyObstacle.Liquid, "liquid level", null, TraceDistance(p));
            return global;
        }

        /// <summary>
        /// Counts only players, vehicles and structures, because static solids are not included and
        /// no departure exemption is applied.
        /// </summary>
        public bool ClearOfPlayersBoatsAndStructures(Vector3_ p, Vector3_ landing, float footprint, float clearance) =>
            Clearance(p, landing, footprint, clearance, default, false) == BodyObstacle.None;

        public BodyObstacle Clearance(Vector3_ p, Vector3_ landing, float footprint, float clearance, BodyDeparture departure) =>
            Clearance(p, landing, footprint, clearance, departure, true);

        /// <summary>
        /// Re-prepares around p and landing with reach as margin and zero depth whenever either
        /// point leaves the region. Players and vehicles return at once. A structure wins over a
        /// static solid, and a static solid counts only against the narrower footprint-only
        /// corridor.
        /// </summary>
        private BodyObstacle Clearance(Vector3_ p, Vector3_ landing, float footprint, float clearance, BodyDeparture departure, bool includeSolids)
        {
            float reach = footprint + clearance;
            if (!_prepared || !_region.Contains(Unity(p)) || !_region.Contains(Unity(landing))) Prepare(p, landing, reach, 0f);
            if (_count == _candidates.Length)
            {
                if (_trace != null) Trace(BodyObstacle.StaticSolid, "clearance buffer full", null, TraceDistance(p));
                return BodyObstacle.StaticSolid; // conservative when the broad query cannot finish
            }
            // The body rests inside its support collider. Ignore a supporter
            // only while the body remains on that side of the contact plane.
            if (_support != null && p == Value(_bounds.center))
            {
                // Once the support's bounds are farther than reach from the measured center, the
                // support is forgotten for good.
                if (_support.bounds.SqrDistance(_bounds.center) > reach * reach) _support = null;
            }
            var corridor = new Bounds(Unity(p), Vector3.zero);
            corridor.Encapsulate(Unity(landing));
            var regular = corridor; regular.Expand(2f * footprint);
            corridor.Expand(2f * reach);
            var nearest = BodyObstacle.None;
            for (int i = 0; i < _count; i++)
            {
                var collider = _candidates[i];
                var detail = _details[i];
                if (detail.Kind == BodyObstacle.None || !detail.Bounds.Intersects(corridor)) continue;
                // Skips the support collider while p stays on or above its contact plane, within
                // 0.005.
                if (collider == _support && Vector3.Dot(Unity(p) - _supportPoint, _supportNormal) >= -0.005f) continue;
                var player = detail.Player;
                if (detail.Kind == BodyObstacle.Player)
                {
                    // Departure exemptions apply only when a casting player is given. The closest
                    // points are computed once per Prepare and stored in _details.
                    if (departure.Player != 0L)
                    {
                        if (!detail.HasDeparture)
                        {
                            detail.ClosestNow = Value(BodyWorld.Closest.Call(collider, Unity(departure.Current)));
                            detail.ClosestOnColumn = Value(detail.Bounds.ClosestPoint(Unity(departure.Current)));
                            // The column point keeps the collider box's closest horizontal point
                            // but takes the departure's current height.
                            detail.ClosestOnColumn.Y = departure.Current.Y;
                            if (departure.Player == detail.PlayerId)
                            {
                                detail.PlayerPosition = Value(player.transform.position);
                                // Launch position is the departure origin moved by however far
                                // this player has moved since departure.
                                var launchPosition = departure.Origin + detail.PlayerPosition - departure.PlayerPosition;
                                detail.ClosestAtLaunch = Value(BodyWorld.Closest.Call(collider, Unity(launchPosition)));
                            }
                            detail.HasDeparture = true;
                            _details[i] = detail;
                        }
                        if (departure.ClearsPlayer(detail.ClosestNow, p, landing) ||
                            departure.ClearsPlayer(detail.ClosestOnColumn, p, landing) ||
                            departure.Allows(detail.PlayerId, detail.PlayerPosition,
                                detail.ClosestAtLaunch, detail.ClosestNow, landing, reach, detail.ClosestOnColumn, footprint)) continue;
                    }
                    // Records only the first player clearance, so the trace keeps the earliest
                    // offending player.
                    if (_trace != null && !_trace.ContainsKey(BodyObstacle.Player)) Trace(BodyObstacle.Player, $"player clearance (caster={departure.Player}, player={detail.PlayerId}, " +
                        $"current={departure.Current}, closest={detail.ClosestNow}, landing={landing}, direction={departure.Direction})", collider, TraceDistance(p));
                    return BodyObstacle.Player;
                }
                if (detail.Kind == BodyObstacle.Vehicle)
                {
                    if (_trace != null) Trace(BodyObstacle.Vehicle, "boat clearance", collider, TraceDistance(p));
                    return BodyObstacle.Vehicle;
                }
                if (detail.Kind == BodyObstacle.Structure) { if (_trace != null) Trace(BodyObstacle.Structure, "structure clearance", collider, TraceDistance(p));
                    nearest = BodyObstacle.Structure; }
                else if (includeSolids && detail.Kind == BodyObstacle.StaticSolid && detail.Bounds.Intersects(regular)
                    && nearest == BodyObstacle.None)
                {
                    if (_trace != null) Trace(BodyObstacle.StaticSolid, "solid bounds", collider, TraceDistance(p));
                    nearest = BodyObstacle.StaticSolid;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Creates the trace map or empties it, so each trace starts with no observations.
        /// </summary>
        internal void BeginTrace() { _trace ??= new(); _trace.Clear(); }
        private void Trace(BodyObstacle kind, string query, Component obj, float distance)
        {
            if (_trace != null && !_trace.ContainsKey(kind)) _trace.Add(kind, new()
            { Query = query, Object = obj, Distance = distance });
        }
        /// <summary>
        /// Distance from the center captured by the last Measure, not from the current body
        /// position.
        /// </summary>
        private float TraceDistance(System.Numerics.Vector3 p) => Vector3.Distance(Unity(p), _bounds.center);
        /// <summary>
        /// Names the prefab root from the nearest parent ZNetView, falling back to the transform
        /// root, and appends the support name.
        /// </summary>
        internal string Describe(BodyObstacle obstacle)
        {
            if (_trace == null || !_trace.TryGetValue(obstacle, out var observation))
                return "no collider recorded; support=" + (_support ? _support.name : "none");
            var comp = observation.Object;
            if (comp == null) return $"query={observation.Query} collider=none layer=none prefabRoot=none distance={observation.Distance:F3}m";
            var net = comp.GetComponentInParent<ZNetView>();
            var root = net == null ? comp.transform.root : net.transform;
            return $"query={observation.Query} collider={(comp is Collider collider ? collider.name : "none")} " +
                $"layer={LayerMask.LayerToName(comp.gameObject.layer)} " +
                $"prefabRoot={root.name} distance={observation.Distance:F3}m support={(_support ? _support.name : "none")}";
        }

        /// <summary>
        /// Classification fields persist in _classification across Prepare calls, while Bounds and
        /// the departure points are per-Prepare copies in _details.
        /// </summary>
        private struct Candidate
        {
            public Bounds Bounds;
            public Player Player;
            public long PlayerId;
            public bool HasDeparture;
            public Vector3_ PlayerPosition, ClosestAtLaunch, ClosestNow, ClosestOnColumn;
            public BodyObstacle Kind;
            public bool Water;
            public bool Static;
            public WaterVolume WaterVolume;
            public LiquidSurface LiquidSurface;
        }

        /// <summary>
        /// First query, object and distance recorded for one obstacle kind while tracing.
        /// </summary>
        private struct Observation
        {
            internal string Query;
            internal Component Object;
            internal float Distance;
        }
    }
}
