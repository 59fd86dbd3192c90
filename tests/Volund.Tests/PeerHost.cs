// Multi-peer harness of the tests: a server and clients in one
// process, each peer in its own AssemblyLoadContext with its own copy of the plug-in, the stand-ins
// and this assembly, so each has its own statics (plug-in, ZNet, Time, Paths). Peers are joined by
// stand-in sockets whose bytes travel through BCL queues shared by the contexts; the code that runs
// inside a peer is this assembly's copy loaded there, entered by reflection (Peer.Run).
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Volund.Game;

namespace Volund.Tests;

/// <summary>One peer: its load context and the names it is known by.</summary>
public sealed class Peer
{
    private readonly PeerContext context;
    private readonly Assembly harness;

    internal Peer(string name, bool server, string hostName)
    {
        Name = name;
        IsServer = server;
        HostName = hostName;
        context = new PeerContext(name);
        harness = context.LoadFromAssemblyName(typeof(PeerHost).Assembly.GetName());
    }

    public string Name { get; }
    public bool IsServer { get; }

    /// <summary>The host name of this peer's socket as the other end sees it.</summary>
    public string HostName { get; }

    /// <summary>The peer's network id (ZNet.GetUID inside the peer).</summary>
    public long Uid => Run<long>("Volund.Tests.PeerSide.Uid");

    /// <summary>
    /// Runs a static method of this assembly's copy inside the peer ("Namespace.Class.Method" or
    /// "Class.Method"). Arguments and result must be BCL types (shared by every context).
    /// </summary>
    public object? Run(string method, params object?[] args)
    {
        int dot = method.LastIndexOf('.');
        string typeName = method.Substring(0, dot);
        Type type = harness.GetType(typeName)
            ?? harness.GetTypes().Single(t => t.FullName!.EndsWith("." + typeName) || t.Name == typeName);
        MethodInfo target = type.GetMethod(method.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(type.FullName, method.Substring(dot + 1));
        using (context.EnterContextualReflection())
        {
            PeerHost.ClearNameCaches();
            try { return target.Invoke(null, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally { PeerHost.ClearNameCaches(); }
        }
    }

    public T Run<T>(string method, params object?[] args) => (T)Run(method, args)!;
}

/// <summary>Starts peers, connects each client to the server and ticks them frame by frame in turn.</summary>
public static class PeerHost
{
    private static readonly List<Peer> s_peers = new();

    static PeerHost()
    {
        // Each peer's self-check looks at "the assemblies the process loaded": show it its own copies.
        var harmony = new Harmony("volund.tests.peer-host");
        harmony.Patch(AccessTools.Method(typeof(AppDomain), nameof(AppDomain.GetAssemblies)),
            postfix: new HarmonyMethod(typeof(PeerHost), nameof(OwnAssemblies)));
        // ... and its Harmony (shared by the peers) its own patched methods, so unpatching stays in the peer.
        harmony.Patch(AccessTools.Method(typeof(Harmony).Assembly.GetType("HarmonyLib.HarmonySharedState"), "GetPatchedMethods"),
            postfix: new HarmonyMethod(typeof(PeerHost), nameof(OwnMethods)));
    }

    public static IReadOnlyList<Peer> Peers => s_peers;

    public static Peer? Server => s_peers.FirstOrDefault(p => p.IsServer);

    /// <summary>Where each peer's BepInEx folder goes (one subfolder per peer).</summary>
    public static string Root { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "peers");

    /// <summary>
    /// Starts a peer as the host example starts the plug-in: a dedicated server (server), a host
    /// with a local player (server and player) or a client with a local player, which is then
    /// connected to the running server. The connection is ready after a tick.
    /// </summary>
    public static Peer Start(bool server, bool? player = null)
    {
        string name = server ? "server" : "client" + (s_peers.Count(p => !p.IsServer) + 1);
        var peer = new Peer(name, server, "7656119800000" + (1000 + s_peers.Count));
        s_peers.Add(peer);
        peer.Run("Volund.Tests.PeerSide.Start", Path.Combine(Root, name), server, player ?? !server);
        if (!server && Server is { } host)
        {
            Queue<byte[]> toServer = new(), toClient = new();
            host.Run("Volund.Tests.PeerSide.Connect", peer.HostName, toServer, toClient, false);
            peer.Run("Volund.Tests.PeerSide.Connect", host.HostName, toClient, toServer, true);
        }
        return peer;
    }

    /// <summary>Runs frames: in each, every peer in turn runs FixedUpdate, its network and Update.</summary>
    public static void Tick(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
            foreach (Peer peer in s_peers)
                peer.Run("Volund.Tests.PeerSide.Frame");
    }

    /// <summary>Closes a client's connection to the server (both ends drop it on their next tick); the peer keeps running.</summary>
    public static void Disconnect(Peer client) => client.Run("Volund.Tests.PeerSide.Disconnect");

    /// <summary>Ends every peer (OnDestroy), clients first, and forgets them.</summary>
    public static void StopAll()
    {
        foreach (Peer peer in Enumerable.Reverse(s_peers).ToList())
            peer.Run("Volund.Tests.PeerSide.Stop");
        s_peers.Clear();
    }

    /// <summary>
    /// The peers share one Harmony, whose patch builder caches types found by assembly name: the
    /// caches are emptied on entering and leaving a peer, so names resolve to the running side's copies.
    /// </summary>
    internal static void ClearNameCaches()
    {
        foreach (string cache in new[] { "AssemblyCache", "AssembliesCache", "ResolveReflectionCache" })
        {
            var entries = (System.Collections.IDictionary)AccessTools.Field(typeof(Harmony).Assembly.GetType("MonoMod.Utils.ReflectionHelper"), cache).GetValue(null)!;
            lock (entries) entries.Clear();
        }
    }

    private static void OwnAssemblies(ref Assembly[] __result) => __result = __result.Where(Own).ToArray();

    private static void OwnMethods(ref IEnumerable<MethodBase> __result) =>
        __result = __result.Where(m => m.DeclaringType == null || Own(m.DeclaringType.Assembly)).ToList();

    /// <summary>Inside a peer: its own copies, and what it has no copy of; outside: no peer's copies.</summary>
    private static bool Own(Assembly a)
    {
        var context = AssemblyLoadContext.GetLoadContext(a);
        if (AssemblyLoadContext.CurrentContextualReflectionContext is not PeerContext own)
            return context is not PeerContext;
        return context == own || (context is not PeerContext && !own.Owns(a.GetName().Name));
    }
}

/// <summary>A peer's context: loads the plug-in, the stand-ins and this assembly from the base directory.</summary>
internal sealed class PeerContext : AssemblyLoadContext
{
    private static readonly string s_dir = Path.GetDirectoryName(typeof(PeerHost).Assembly.Location)!;
    private static readonly string[] s_shared = { "0Harmony", "MonoMod", "Mono.", "xunit", "Microsoft.", "System.", "testhost", "Newtonsoft", "NuGet" };

    internal PeerContext(string name) : base("peer " + name)
    {
        // As in the game, every assembly of the host is loaded before the plug-in starts.
        foreach (string file in Directory.GetFiles(s_dir, "*.dll"))
            if (Owned(Path.GetFileNameWithoutExtension(file)))
                LoadFromAssemblyPath(file);
    }

    private static bool Owned(string name) => !s_shared.Any(name.StartsWith);

    internal bool Owns(string? name) => Assemblies.Any(a => a.GetName().Name == name);

    protected override Assembly? Load(AssemblyName name)
    {
        string file = Path.Combine(s_dir, name.Name + ".dll");
        return Owned(name.Name!) && File.Exists(file) ? LoadFromAssemblyPath(file) : null;
    }
}

/// <summary>Runs inside a peer: the host example's start sequence, connections and frames.</summary>
internal static class PeerSide
{
    private static VolundPlugin? s_plugin;

    internal static long Uid() => ZNet.GetUID();

    internal static void Start(string root, bool server, bool player)
    {
        Application.isBatchMode = server && !player;
        if (Application.isBatchMode)
            Application.platform = RuntimePlatform.LinuxServer; // a dedicated server build
        Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
        Directory.CreateDirectory(Paths.BepInExRootPath);
        s_plugin = new GameObject("Volund").AddComponent<VolundPlugin>();
        ZNet.SetServer(server, dedicated: Application.isBatchMode, new World("Example", "seed", 1));
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(EnvMan), typeof(ZoneSystem));
        if (!player)
            return;
        var body = new GameObject("Player", typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZNetView), typeof(Player));
        body.GetComponent<Player>().SetLocalPlayer();
        // The player's object in the world, owned by this peer.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
        body.GetComponent<ZNetView>().SetZDO(zdo);
        ZNet.instance.LocalPlayerCharacterID = zdo.m_uid;
        // The player's profile id, kept on the player and its object.
        body.GetComponent<Player>().SetPlayerID(ZNet.GetUID() + 1);
        zdo.Set("playerID", ZNet.GetUID() + 1);
    }

    internal static void Connect(string hostName, Queue<byte[]> inbox, Queue<byte[]> outbox, bool toServer) =>
        ZNet.instance.Connect(new ZSteamSocket(hostName, inbox, outbox), toServer);

    internal static void Disconnect() => ZNet.instance.GetServerPeer().m_socket.Close();

    internal static void Frame()
    {
        Time.frameCount++;
        Time.fixedTimeAsDouble += Time.fixedDeltaTime;
        Send(s_plugin!, "FixedUpdate");
        Time.time += Time.deltaTime;
        Send(ZNet.instance, "Update");
        // The engine runs Update on every enabled component: here the plug-in's own ones.
        var objects = (List<GameObject>)typeof(GameObject).GetField("s_all", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        foreach (MonoBehaviour component in objects.ToArray().SelectMany(o => o.GetComponents<MonoBehaviour>()))
            if (component && component.enabled && component.GetType().Assembly == typeof(VolundPlugin).Assembly)
                Send(component, "Update");
    }

    internal static void Stop() => Send(s_plugin!, "OnDestroy");

    // The engine's message call: a private method of the component, found by name.
    private static void Send(object component, string message) =>
        component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
}
