/*
 * Keeps records in hidden networked objects (ZDOs) that share one prefab hash and are written at a
 * fixed position, and hooks the game's replication, destroy, key and routed-call paths so those
 * objects stay on the host. Install resolves bindings, computes name hashes and installs every
 * hook, then WorldLoaded resets scopes and opens a RecordBook. The book calls back through Scan,
 * Create, Write, Stamp and Sweep. Every filter consults the shared private-id set and its (user,
 * id) wire pairs. Tick tears that state down when the network instance changes, and Stop detaches
 * saving and replaces Current with a fresh instance.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

using Volund.Control;
using Volund.Contracts;
using Volund.Net;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game;

/// <summary>Stores records in hidden world objects and keeps them from being replicated to clients.</summary>
internal sealed class RecordService : IRecordEndpoint, IRecordVehicles
{
    /// <summary>
    /// Read by Stamp and Write. When it is set, Write moves the object one unit along x before
    /// moving it to Position.
    /// </summary>
    private static readonly GameAccessor<ZDO, bool> Outside =
        Bind.Accessor<ZDO, bool>(RecordDependencies.Outside);
    /// <summary>
    /// Per-peer sets passed, with Forced, to the visibility filter in FilterSync.
    /// </summary>
    private static readonly GameField<ZDOMan.ZDOPeer, HashSet<ZDOID>> Invalid =
        Bind.Field<ZDOMan.ZDOPeer, HashSet<ZDOID>>(RecordDependencies.Invalid);
    private static readonly GameField<ZDOMan.ZDOPeer, HashSet<ZDOID>> Forced =
        Bind.Field<ZDOMan.ZDOPeer, HashSet<ZDOID>>(RecordDependencies.Forced);
    /// <summary>
    /// Pending destroy list that FilterDestroyed inspects before the game sends it.
    /// </summary>
    private static readonly GameField<ZDOMan, List<ZDOID>> DestroyQueue =
        Bind.Field<ZDOMan, List<ZDOID>>(RecordDependencies.DestroyQueue);
    /// <summary>
    /// Target, Method and Args are the routed-call parts that FilterLocalRoute inspects or
    /// rewrites.
    /// </summary>
    private static readonly GameField<ZRoutedRpc.RoutedRPCData, ZDOID> Target =
        Bind.Field<ZRoutedRpc.RoutedRPCData, ZDOID>(RecordDependencies.Target);
    private static readonly GameField<ZRoutedRpc.RoutedRPCData, int> Method =
        Bind.Field<ZRoutedRpc.RoutedRPCData, int>(RecordDependencies.Hash);
    private static readonly GameField<ZRoutedRpc.RoutedRPCData, ZPackage> Args =
        Bind.Field<ZRoutedRpc.RoutedRPCData, ZPackage>(RecordDependencies.Args);
    private static readonly GameMethod<Func<ZPackage, byte[]>> PacketBytes =
        Bind.Method<Func<ZPackage, byte[]>>(NetDependencies.Bytes);
    /// <summary>
    /// UserKey and ObjectId split a ZDOID into the (user, object) pair that Remember stores. This
    /// pair matches the 12-byte form PrivateWireId reads from packets.
    /// </summary>
    private static readonly GameProperty<long> UserKey =
        Bind.Property<long>(NetDependencies.KeyUser);
    private static readonly GameProperty<uint> ObjectId =
        Bind.Property<uint>(NetDependencies.KeyId);
    private static readonly GameField<ZDOConnection, ZDOID> LinkedId =
        Bind.Field<ZDOConnection, ZDOID>(RecordDependencies.LinkedId);
    /// <summary>
    /// Held in a static field so FilterRoute hands the same delegate instance to Keys on every
    /// call.
    /// </summary>
    private static readonly Func<ZRoutedRpc.RoutedRPCData, bool> checkLocalRoute = FilterLocalRoute;
    /// <summary>
    /// Wire-form twin of privateIds. It is filled only by Remember and cleared wherever privateIds
    /// is cleared.
    /// </summary>
    private readonly HashSet<(long User, uint Object)> privateWireIds = [];

    /// <summary>Client/server filter over accepted route keys.</summary>
    internal readonly ProtectedKeys Keys = new();
    /// <summary>
    /// Only the first filter fault is reported. Later faults still suppress their send, but they
    /// are not reported again.
    /// </summary>
    private bool filterFaulted;
    /// <summary>
    /// Builds a ZPackage from raw bytes. It is set in ResolveFilters and used to replace destroy
    /// arguments after private entries are zeroed.
    /// </summary>
    private static System.Func<byte[], ZPackage>? package;
    private RecordBook? book;
    private ZDOMan? manager;
    /// <summary>
    /// The ZNet seen at world load. It is compared by reference with the live instance to detect a
    /// world change.
    /// </summary>
    private ZNet? loaded;
    private GameObject? prefab;
    private bool installed;
    private int vehicleHash;
    private int destroyHash;
    private int requestHash;

    /// <summary>
    /// Must run for every record object before it can be synced, so filters match it both as a
    /// ZDOID and as raw packet bytes.
    /// </summary>
    private void Remember(ZDOID id)
    {
        privateIds.Add(id);
        privateWireIds.Add((UserKey.Get(id), ObjectId.Get(id)));
    }

    /// <summary>
    /// Replaced by Stop, so static hooks always act on the instance that was live when they fire.
    /// </summary>
    internal static RecordService Current { get; private set; } = new();
    private readonly List<RecordScope> scopes = [];
    /// <summary>
    /// Snapshot of scopes for Tick, so a scope can register or close during its own tick without
    /// changing the list being walked.
    /// </summary>
    private readonly List<RecordScope> ticking = [];
    private static readonly Vector3 Position =
        new(16320f, 0f, 16320f);
    private static readonly GameStaticGetter<ZNet> Net = Bind.StaticGetter<ZNet>(PresentationDependencies.Net);
    private static readonly GameStaticGetter<ZDOMan> Manager = Bind.StaticGetter<ZDOMan>(BodyDependencies.Data);
    private static readonly GameMethod<Func<ZNet, long>> Uid =
        Bind.Method<Func<ZNet, long>>(RecordDependencies.WorldUid);
    private static readonly GameStaticField<Player> PlayerInstance =
        Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
    private static readonly GameMethod<Func<Player, long>> PlayerId =
        Bind.Method<Func<Player, long>>(RecordDependencies.LocalPlayerId);
    private static readonly GameMethod<Func<UserInfo>> User =
        Bind.Method<Func<UserInfo>>(RecordDependencies.LocalUser);
    /// <summary>
    /// Declared because the formatter takes its argument by ref, which Func cannot express.
    /// </summary>
    private delegate string FormatUser(ref Splatform.PlatformUserID account);
    private static readonly GameMethod<FormatUser> Format =
        Bind.Method<FormatUser>(RecordDependencies.FormatUser);
    private static readonly GameField<UserInfo, Splatform.PlatformUserID> Account =
        Bind.Field<UserInfo, Splatform.PlatformUserID>(RecordDependencies.UserId);

    /// <summary>Identify a routed peer, or the local character while a record book is open.</summary>
    public bool Identify(long peer, out PeerIdentity who)
    {
        who = default;
        if (peer != Peers.Local)
            return PeerNetwork.Instance.HasRoute(peer) && Volund.Peers.TryIdentify(peer, out who);
        var me = PlayerInstance.Get();
        if (Book is null || me == null)
            return false;
        var account = Account.Get(User.Call());
        var key = Format.Call(ref account);
        if (key.StartsWith("Steam_", StringComparison.Ordinal))
            key = key.Substring(6);
        who = new(peer, key, key, PeerBackend.Other, PlayerId.Call(me), default);
        return true;
    }
    /// <summary>
    /// The scope is ticked by Tick until it reports Closed, and it is reset on each world load.
    /// </summary>
    internal RecordScope Register(Source source, RecordOptions options)
    {
        var scope = new RecordScope(this, source, options);
        scopes.Add(scope);
        return scope;
    }
    /// <summary>
    /// Finds the private static hook methods below by name. A renamed hook would give null here.
    /// </summary>
    private static MethodInfo Patch(string name) =>
        typeof(RecordService).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!;

    /// <summary>
    /// Filters are resolved before any hook is installed, so a missing binding throws before
    /// anything is patched. The hook chain short-circuits: the first null result stops the
    /// remaining installs and throws. ReceiveRoute and LocalRoute each pair a prefix with a
    /// finalizer, so Keys is restored even when the original throws. installed is set last, and the
    /// prefab and world-load hooks return early until then.
    /// </summary>
    internal static void Install()
    {
        var rules = ServiceCatalog.ServerRecords;
        if (!Api.IsUsable("peer-channel"))
            throw new InvalidOperationException("Records require peer-channel.");
        var s = Current;
        ResolveFilters();
        sectorIndex = Bind.Constructor<uint, ZoneSystem.SectorIndex>(RecordDependencies.SectorIndex);
        s.vehicleHash = Hash.Call(VehicleName);
        s.destroyHash = Hash.Call("DestroyZDO");
        s.requestHash = Hash.Call("RequestZDO");
        if (Hooks.Postfix(rules, RecordDependencies.NetworkFields, Patch(nameof(FilterConnection)), 400, null) == null ||
            Hooks.Prefix(rules, RecordDependencies.Invalidate, Patch(nameof(AllowDeserialize)), 400) == null ||
            Hooks.Finalizer(rules, RecordDependencies.Send, Patch(nameof(EndSend)), 400, null) == null ||
            Hooks.Postfix(rules, RecordDependencies.Sync, Patch(nameof(FilterSync)), 0, null) == null ||
            Hooks.Prefix(rules, RecordDependencies.SendDestroyed, Patch(nameof(FilterDestroyed)), 400) == null ||
            Hooks.Prefix(rules, RecordDependencies.Route, Patch(nameof(FilterRoute)), 400) == null ||
            Hooks.Prefix(rules, RecordDependencies.Deserialize, Patch(nameof(AllowDeserialize)), 400) == null ||
            Hooks.Prefix(rules, RecordDependencies.ReceiveRoute, Patch(nameof(EnterRoute)), 400) == null ||
            Hooks.Finalizer(rules, RecordDependencies.ReceiveRoute, Patch(nameof(ExitRoute)), 400, null) == null ||
            Hooks.Prefix(rules, RecordDependencies.LocalRoute, Patch(nameof(EnterLocalRoute)), 400) == null ||
            Hooks.Finalizer(rules, RecordDependencies.LocalRoute, Patch(nameof(ExitRoute)), 400, null) == null ||
            Hooks.Prefix(rules, RecordDependencies.SetKey, Patch(nameof(AllowKey)), 400) == null ||
            Hooks.Prefix(rules, RecordDependencies.RemoveKey, Patch(nameof(AllowKey)), 400) == null ||
            Hooks.Postfix(rules, RecordDependencies.SceneAwake, Patch(nameof(RegisterPrefab)), 400, null) == null ||
            Hooks.Postfix(rules, RecordDependencies.Loaded, Patch(nameof(WorldLoaded)), 400, null) == null)
            throw new InvalidOperationException("Record protection could not be installed.");
        // Combines Save into the game's static save-start delegate. Stop removes it again.
        Saving.Set(Saving.Get() + Save);
        s.installed = true;
    }

    /// <summary>Register the inactive record vehicle prefab with each ZNetScene under its ordinary hash.</summary>
    private static void RegisterPrefab(ZNetScene __instance)
    {
        if (!Current.installed)
            return;
        try
        {
            var boot = new GameObject("Volund record prefabs");
            boot.SetActive(false);
            boot.transform.SetParent(__instance.transform, false);
            var prefab = new GameObject(VehicleName);
            prefab.transform.SetParent(boot.transform, false);
            prefab.AddComponent<ZNetView>();
            Prefabs.Get(__instance).Add(Current.vehicleHash, prefab);
            Current.prefab = prefab;
        }
        catch (Exception e)
        {
            ServiceStates.Fault("server-records", "registering the record prefab", e);
        }
    }

    /// <summary>Reset record state for the loaded world. When server records are usable the world's record
    /// book is opened; otherwise existing record vehicles are only remembered as private.</summary>
    private static void WorldLoaded(ZNet __instance)
    {
        var s = Current;
        if (!s.installed)
            return;
        try
        {
            foreach (var scope in s.scopes.ToArray())
                scope.Reset();
            s.book?.Dispose();
            s.book = null;
            s.saveFaulted = false;
            s.privateIds.Clear();
            s.privateWireIds.Clear();
            s.loaded = __instance;
            s.manager = Manager.Get();
            if (Api.IsUsable("server-records"))
            {
                if (s.prefab == null)
                    throw new InvalidOperationException("The record vehicle is unavailable.");
                s.book = RecordBook.Open(s.installed, s, Uid.Call(__instance), BodyPeers.Local,
                    s.Warn);
            }
            else foreach (var _ in s.Scan()) { }
        }
        catch (Exception e)
        {
            ServiceStates.Fault("server-records", "loading world records", e);
        }
    }
    /// <summary>
    /// Raises SaveStarted only when the network and manager are still the objects captured at world
    /// load. After one failure, saves are skipped until WorldLoaded clears saveFaulted.
    /// </summary>
    private static void Save()
    {
        var s = Current;
        if (s.book == null || s.saveFaulted)
            return;
        try
        {
            if (ReferenceEquals(s.loaded, Net.Get()) && ReferenceEquals(s.manager, Manager.Get()))
                s.SaveStarted?.Invoke();
        }
        catch (Exception e)
        {
            s.saveFaulted = true;
            ServiceStates.Fault("server-records", "saving world records", e);
        }
    }

    public PeerProtocol Peers => PeerNetwork.Instance.Protocol;
    public CallbackGuard Guard => Callbacks.Guard;
    public event System.Action? SaveStarted;
    public void Warn(string message) => VolundPlugin.Warn(message);
    public double Now => PeerNetwork.Instance.Now;
    /// <summary>
    /// Gives 0 when there is no server, network or world data.
    /// </summary>
    public long World =>
        this.Peers.Server != 0L && Net.Get() != null && WorldData.Get() != null ? Uid.Call(Net.Get()) : 0L;
    public IEnumerable<RecordScope> Scopes => scopes;
    /// <summary>
    /// Gives null as soon as the network instance changes, so a stale book is never exposed in the
    /// window before Tick disposes it.
    /// </summary>
    public RecordBook? Book => installed && Api.IsUsable("server-records") && loaded != null &&
        ReferenceEquals(loaded, Net.Get()) ? book : null;
    /// <summary>
    /// The local character is appended only when Identify succeeds for the local peer, that is,
    /// while a book is open.
    /// </summary>
    public IEnumerable<PeerIdentity> ConnectedCharacters
    {
        get
        {
            var characters = PeerNetwork.Instance.ConnectedCharacters();
            return characters != null && Identify(this.Peers.Local, out var me) ? characters.Append(me) : characters!;
        }
    }
    /// <summary>
    /// Marks as doomed every object that is in record storage, carries the vehicle hash, or is
    /// quarantined, unless it is owned. Doomed objects are first pulled out of sector lists,
    /// marking each touched chunk dirty by its array index. They are then pulled out of portal
    /// lists, dropping emptied entries; that dictionary is walked as an array copy because it is
    /// modified. Finally each doomed object is removed by id.
    /// </summary>
    public void Sweep(HashSet<object> owned, HashSet<object> quarantine)
    {
        var doomed = new HashSet<ZDO>();
        foreach (var o in Objects.Get(manager))
        {
            var z = o.Value; var p = GetPosition.Call(z);
            if ((RecordBook.InStorage(p.x, p.z) || PrefabHash.Call(z) == vehicleHash ||
                (quarantine.Count != 0 && quarantine.Contains(o.Key))) && !owned.Contains(o.Key)) doomed.Add(z);
        }
        if (doomed.Count == 0) return;
        var sectors = Sectors.Get(manager);
        Predicate<ZDO> match = doomed.Contains;
        for (var i = 0; i < sectors.Length; i++)
            if (sectors[i] != null && sectors[i].RemoveAll(match) != 0) DirtyChunk.Call(manager, sectorIndex((uint)i));
        var portals = Portals.Call(manager);
        foreach (var entry in portals.ToArray())
            if (entry.Value.RemoveAll(match) != 0)
            {
                if (entry.Value.Count == 0) portals.Remove(entry.Key);
                DirtyPortals.Call(manager);
            }
        foreach (var z in doomed) Remove.Call(manager, Id.Get(z));
    }
    /// <summary>
    /// Reads only the list at Sector. Each vehicle object is remembered as private even when its
    /// scope comes back null. The scope is null unless the object sits exactly at Position and is
    /// persistent. The payload defaults to an empty array.
    /// </summary>
    public IEnumerable<(object Handle, string Scope, long Player, string Latch, byte[] Data)> Scan()
    {
        foreach (var z in Sectors.Get(manager)[Sector] ?? Enumerable.Empty<ZDO>())
        {
            if (PrefabHash.Call(z) != vehicleHash) continue;
            var id = Id.Get(z);
            Remember(id);
            yield return (id, GetPosition.Call(z).Equals(Position) && Persistent.Get(z) ?
                Text.Call(z, ScopeKey, "") : null, Number.Call(z, PlayerKey, 0L),
                Text.Call(z, LatchKey, ""), Bytes.Call(z, PayloadKey, []));
        }
    }
    public bool Exists(object handle) => Lookup.Call(manager, (ZDOID)handle) is not null;
    /// <summary>
    /// Creates the object at Position with the vehicle hash and remembers it before returning, so
    /// filters hide it from the first sync.
    /// </summary>
    public object Create()
    {
        var z = NewObject.Call(manager, Position, vehicleHash);
        var id = Id.Get(z);
        Remember(id);
        return id;
    }
    public void ClearFields(object handle) => ReleaseFields.Call(Lookup.Call(manager, (ZDOID)handle), (ZDOID)handle);
    public void Reown(object handle) => Owner.Call(Lookup.Call(manager, (ZDOID)handle), BodyPeers.Local);
    /// <summary>
    /// Returns a boxed tuple of revisions, prefab, position, persistence, the outside flag and the
    /// payload. Unlike Scan, the payload default here is null, so a missing payload and an empty
    /// one compare differently.
    /// </summary>
    public object Stamp(object handle)
    {
        var z = Lookup.Call(manager, (ZDOID)handle);
        return (DataRevision.Get(z), OwnerRevision.Get(z), PrefabHash.Call(z), GetPosition.Call(z),
            Persistent.Get(z), Outside.Get(z), Bytes.Call(z, PayloadKey, default(byte[])!));
    }
    /// <summary>
    /// Restores every field a record depends on, not just the payload, then marks the object dirty
    /// in the manager.
    /// </summary>
    public void Write(object handle, string scope, long player, string latch, byte[] data)
    {
        var z = Lookup.Call(manager, (ZDOID)handle);
        SetPrefab.Call(z, vehicleHash); Persistent.Set(z, true); Category.Call(z, ZDO.ObjectType.Default);
        Distant.Call(z, false); Rotation.Call(z, Quaternion.identity);
        if (Outside.Get(z)) Move.Call(z, Position + Vector3.right);
        Move.Call(z, Position);
        PutText.Call(z, ScopeKey, scope); PutNumber.Call(z, PlayerKey, player);
        PutText.Call(z, LatchKey, latch); PutBytes.Call(z, PayloadKey, data);
        Dirty.Call(manager, z);
    }
    /// <summary>
    /// When the network instance no longer matches the one seen at load, the book, manager, private
    /// sets and scopes are all dropped. Closed scopes are removed before the ticking snapshot is
    /// taken.
    /// </summary>
    internal static void Tick()
    {
        var s = Current;
        if (s.book != null && (s.loaded == null || !ReferenceEquals(s.loaded, Net.Get())))
        {
            s.book.Dispose(); s.book = null;
            s.manager = null; s.loaded = null; s.privateIds.Clear(); s.privateWireIds.Clear();
            foreach (var scope in s.scopes.ToArray()) scope.Reset();
        }
        Current.scopes.RemoveAll(scope => scope.Closed);
        s.ticking.Clear();
        s.ticking.AddRange(s.scopes);
        foreach (var scope in s.ticking) scope.Tick();
        s.ticking.Clear();
    }
    /// <summary>
    /// Disposes a snapshot, because disposal may touch the list, then clears it.
    /// </summary>
    internal static void CancelRegistrations()
    {
        var s = Current;
        if (s.scopes.Count == 0)
            return;
        foreach (var scope in s.scopes.ToArray())
            scope.Dispose();
        s.scopes.Clear();
    }
    /// <summary>
    /// Save is removed only if Install completed, since only then was it added. A fresh Current
    /// means a later Install starts from empty state.
    /// </summary>
    internal static void Stop()
    {
        var s = Current;
        s.book?.Dispose();
        if (s.installed) Saving.Set(Saving.Get() - Save);
        CancelRegistrations();
        Current = new();
    }
    private static readonly GameStaticField<System.Action> Saving =
        Bind.StaticField<System.Action>(RecordDependencies.SaveStart);
    private static readonly GameMethod<Func<string, int>> Hash =
        Bind.Method<Func<string, int>>(RecordDependencies.StableHash);
    private static readonly GameField<ZNetScene, Dictionary<int, GameObject>> Prefabs =
        Bind.Field<ZNetScene, Dictionary<int, GameObject>>(RecordDependencies.Prefabs);
    private bool saveFaulted;
    // Runs after Valheim decodes a ZDOCONNECTIONS tail and drops connections that link to a private record.
    private static void FilterConnection(ref ZDOConnection? __8)
    {
        try
        {
            if (__8 != null && Current.Live && Current.privateIds.Contains(LinkedId.Get(__8)))
                __8 = null;
        }
        catch (Exception e)
        {
            __8 = null;
            Current.FilterFault(e);
        }
    }

    /// <summary>Compatibility gates for client routes and dedicated-server package shapes.</summary>
    private static void ResolveFilters()
    {
        Invalid.Resolve();
        Forced.Resolve();
        DestroyQueue.Resolve();
        Id.Resolve();
        Target.Resolve();
        Method.Resolve();
        Args.Resolve();
        LinkedId.Resolve();
        _ = PacketBytes.Call;
        _ = Remove.Call;
        // A complete shape is required; Volund never repairs another writer's byte count.
        package = Bind.Constructor<byte[], ZPackage>(NetDependencies.Package);
    }

    /// <summary>
    /// Enter returns the previous state, and ExitRoute restores it from the finalizer.
    /// </summary>
    private static void EnterRoute(out bool __state) => __state = Current.Keys.Enter(true);
    private static void EnterLocalRoute(out bool __state) => __state = Current.Keys.Enter(false);
    private static void ExitRoute(bool __state) => Current.Keys.Restore(__state);
    /// <summary>
    /// A prefix returning false skips setting or removing the key, and a fault does the same.
    /// </summary>
    private static bool AllowKey(string __1)
    {
        try { return Current.Keys.Allows(__1, Current.Keys.Incoming); }
        catch (Exception e) { Current.FilterFault(e); return false; }
    }
    private void FilterFault(Exception e)
    {
        if (filterFaulted)
            return;
        filterFaulted = true;
        ServiceStates.Fault("server-records", "filtering replication", e);
        Warn("server-records: replication filter fault. The affected send was suppressed. " + e.Message);
    }
    /// <summary>
    /// True only while private ids exist and the game's manager is still the one captured at load.
    /// </summary>
    private bool Live => privateIds.Count != 0 && Manager.Get() == manager;
    /// <summary>
    /// Shared by the Invalidate and Deserialize prefixes. Returning false skips the original for a
    /// private object, and a fault skips it too.
    /// </summary>
    private static bool AllowDeserialize(ZDO __instance)
    {
        try { return !Current.Live || !Current.privateIds.Contains(Id.Get(__instance)); }
        catch (Exception e) { Current.FilterFault(e); return false; }
    }
    /// <summary>
    /// Thrown only by FilterSync and swallowed by EndSend, so just that one send is abandoned.
    /// </summary>
    private sealed class AbortRecordSend : Exception { }
    private readonly VehicleVisibility<ZDOID, ZDO> visibility = new(z => Id.Get(z));
    /// <summary>Fail closed only for the affected send.</summary>
    private static void FilterSync(ZDOMan __instance, ZDOMan.ZDOPeer __0, List<ZDO> __1)
    {
        var s = Current; if (!ReferenceEquals(__instance, s.manager) || s.privateIds.Count == 0) return;
        try { s.visibility.Filter(__1, Invalid.Get(__0), Forced.Get(__0)); }
        catch (Exception e) { s.FilterFault(e); throw new AbortRecordSend(); }
    }

    /// <summary>
    /// Other exceptions pass through unchanged. AbortRecordSend is cleared, and the send reports
    /// false.
    /// </summary>
    private static Exception? EndSend(Exception? __exception, ref bool __result)
    {
        if (__exception is not AbortRecordSend)
            return __exception;
        __result = false;
        return null;
    }

    /// <summary>
    /// Private entries in the destroy queue are handed to DestroyLocally by the visibility filter.
    /// A fault skips the whole send.
    /// </summary>
    private static bool FilterDestroyed(ZDOMan __instance)
    {
        var s = Current;
        if (!ReferenceEquals(__instance, s.manager) || s.privateIds.Count == 0)
            return true;
        try
        {
            var destroyed = DestroyQueue.Get(__instance);
            if (destroyed.Count != 0)
                s.visibility.ConsumePrivateDestroys(destroyed, s.DestroyLocally);
            return true;
        }
        catch (Exception e) { s.FilterFault(e); return false; }
    }

    /// <summary>Remove a destroyed private ZDO locally; broadcasting would disclose its identifier.</summary>
    private void DestroyLocally(ZDOID id) => Remove.Call(manager, id);

    private static bool FilterRoute(ZRoutedRpc.RoutedRPCData __0)
    {
        try { return Current.Keys.AllowRoute(__0, checkLocalRoute); }
        catch (Exception e) { Current.FilterFault(e); return false; }
    }
    /// <summary>
    /// Calls aimed at a private object are dropped. A RequestZDO argument must be exactly 12 bytes
    /// (8-byte user, 4-byte id) and not private. A DestroyZDO argument is a 4-byte length equal to
    /// the rest, a 4-byte count, then count 12-byte ids. For example, count 2 needs a length of 28
    /// and 32 bytes in total. Any other shape is dropped, and private ids are zeroed in place.
    /// </summary>
    private static bool FilterLocalRoute(ZRoutedRpc.RoutedRPCData rpc)
    {
        var s = Current;
        if (!s.Live)
            return true;
        if (s.privateIds.Contains(Target.Get(rpc)))
            return false;

        var hash = Method.Get(rpc);
        if (hash == s.requestHash)
        {
            var packet = PacketBytes.Call(Args.Get(rpc));
            return packet.Length == 12 && !s.PrivateWireId(packet);
        }
        if (hash != s.destroyHash) return true;
        var bytes = PacketBytes.Call(Args.Get(rpc));
        if (bytes.Length < 8) return false;
        var outer = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        if (outer != bytes.Length - 4) return false;
        var count = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
        // The long arithmetic keeps a huge count from overflowing int before the comparison.
        if (count < 0 || 4L + 12L * count != outer) return false;
        var changed = false;
        for (var i = 0; i < count; i++)
            if (s.PrivateWireId(bytes.AsSpan(8 + i * 12, 12))) { Array.Clear(bytes, 8 + i * 12, 12); changed = true; }
        if (changed) Args.Set(rpc, package!(bytes));
        return true;
    }
    /// <summary>
    /// Reads the first 8 bytes as the little-endian user and the next 4 as the object id.
    /// </summary>
    private bool PrivateWireId(ReadOnlySpan<byte> bytes) => privateWireIds.Contains(
        (BinaryPrimitives.ReadInt64LittleEndian(bytes), BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..])));
    private const string VehicleName = "volund_record_vehicle";
    private const string ScopeKey = "volund.records.scope";
    private const string PlayerKey = "volund.records.player";
    private const string LatchKey = "volund.records.latch";
    private const string PayloadKey = "volund.records.data";
    /// <summary>
    /// Index of the only sector list Scan reads.
    /// </summary>
    private const int Sector = 262143;
    /// <summary>
    /// Set in Install and used by Sweep to turn an array index into a chunk key.
    /// </summary>
    private static Func<uint, ZoneSystem.SectorIndex> sectorIndex = null!;
    /// <summary>
    /// An alias of the visibility filter's set, so the filter and every lookup here share one
    /// collection.
    /// </summary>
    private HashSet<ZDOID> privateIds => visibility.Ids;
    private static readonly GameField<ZDOMan, List<ZDO>[]> Sectors =
        Bind.Field<ZDOMan, List<ZDO>[]>(RecordDependencies.Sectors);
    private static readonly GameField<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
        Bind.Field<ZDOMan, Dictionary<ZDOID, ZDO>>(RecordDependencies.Objects);
    private static readonly GameMethod<Func<ZDO, Vector3>> GetPosition =
        Bind.Method<Func<ZDO, Vector3>>(RecordDependencies.GetPosition);
    private static readonly GameMethod<Func<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>> Portals =
        Bind.Method<Func<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>>(RecordDependencies.Portals);
    private static readonly GameMethod<Action<ZDOMan>> DirtyPortals =
        Bind.Method<Action<ZDOMan>>(RecordDependencies.DirtyPortals);
    private static readonly GameMethod<Action<ZDOMan, ZoneSystem.SectorIndex>> DirtyChunk =
        Bind.Method<Action<ZDOMan, ZoneSystem.SectorIndex>>(RecordDependencies.DirtyChunk);
    private static readonly GameField<ZDO, ZDOID> Id =
        Bind.Field<ZDO, ZDOID>(LooseDependencies.Identity);
    private static readonly GameMethod<Func<ZDOMan, Vector3, int, ZDO>> NewObject =
        Bind.Method<Func<ZDOMan, Vector3, int, ZDO>>(RecordDependencies.Create);
    private static readonly GameMethod<Func<ZDOMan, ZDOID, ZDO>> Lookup =
        Bind.Method<Func<ZDOMan, ZDOID, ZDO>>(BodyDependencies.Lookup);
    private static readonly GameMethod<Func<ZDO, int>> PrefabHash =
        Bind.Method<Func<ZDO, int>>(RecordDependencies.Prefab);
    private static readonly GameMethod<Action<ZDO, ZDOID>> ReleaseFields =
        Bind.Method<Action<ZDO, ZDOID>>(RecordDependencies.ClearFields);
    private static readonly GameMethod<Action<ZDO, Quaternion>> Rotation =
        Bind.Method<Action<ZDO, Quaternion>>(RecordDependencies.Rotation);
    private static readonly GameMethod<Action<ZDO, ZDO.ObjectType>> Category =
        Bind.Method<Action<ZDO, ZDO.ObjectType>>(RecordDependencies.ObjectType);
    private static readonly GameMethod<Action<ZDO, bool>> Distant =
        Bind.Method<Action<ZDO, bool>>(RecordDependencies.Distant);
    private static readonly GameMethod<Action<ZDO, int>> SetPrefab =
        Bind.Method<Action<ZDO, int>>(RecordDependencies.SetPrefab);
    private static readonly GameMethod<Action<ZDO, long>> Owner =
        Bind.Method<Action<ZDO, long>>(RecordDependencies.Reown);
    private static readonly GameMethod<Action<ZDO, Vector3>> Move =
        Bind.Method<Action<ZDO, Vector3>>(RecordDependencies.Position);
    private static readonly GameAccessor<ZDO, bool> Persistent =
        Bind.Accessor<ZDO, bool>(RecordDependencies.Persistent);
    private static readonly GameAccessor<ZDO, uint> DataRevision =
        Bind.Accessor<ZDO, uint>(RecordDependencies.DataRevision);
    private static readonly GameAccessor<ZDO, ushort> OwnerRevision =
        Bind.Accessor<ZDO, ushort>(RecordDependencies.OwnerRevision);
    private static readonly GameMethod<Action<ZDOMan, ZDO>> Dirty =
        Bind.Method<Action<ZDOMan, ZDO>>(RecordDependencies.Dirty);
    private static readonly GameMethod<Action<ZDOMan, ZDOID>> Remove =
        Bind.Method<Action<ZDOMan, ZDOID>>(RecordDependencies.Remove);
    private static readonly GameMethod<Func<ZDO, string, string, string>> Text =
        Bind.Method<Func<ZDO, string, string, string>>(RecordDependencies.GetText);
    private static readonly GameMethod<Func<ZDO, string, long, long>> Number =
        Bind.Method<Func<ZDO, string, long, long>>(BodyDependencies.PlayerId);
    private static readonly GameMethod<Func<ZDO, string, byte[], byte[]>> Bytes =
        Bind.Method<Func<ZDO, string, byte[], byte[]>>(BodyDependencies.Record);
    private static readonly GameMethod<Action<ZDO, string, string>> PutText =
        Bind.Method<Action<ZDO, string, string>>(RecordDependencies.SetText);
    private static readonly GameMethod<Action<ZDO, string, long>> PutNumber =
        Bind.Method<Action<ZDO, string, long>>(RecordDependencies.SetLong);
    private static readonly GameMethod<Action<ZDO, string, byte[]>> PutBytes =
        Bind.Method<Action<ZDO, string, byte[]>>(BodyDependencies.Publish);
    private static readonly GameStaticGetter<World> WorldData =
        Bind.StaticGetter<World>(RecordDependencies.World);
}
