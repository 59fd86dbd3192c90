#nullable enable
// The host example's world jobs: server records (12), protected world keys (13), the world clock
// (14) and sleep-skip limits (15). Run: on the example's own host; Peers: a dedicated server and
// a client of the multi-peer harness (a client's own record, hidden record objects, remote keys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Volund.Example;

internal static class WorldJobs
{
    private static readonly Source Bank = new("volund.example", "bank");

    internal static void Run(Action<string> send)
    {
        var readiness = new List<bool>();
        var jumps = new List<string>();
        WorldClock.ReadyChanged += readiness.Add;
        WorldClock.Jumped += j => jumps.Add($"{j.Item1}->{j.Item2}");
        bool before = WorldClock.Ready;
        ZNet.instance.ServerLoadWorld(); // the host loads its world
        ZNet.instance.SetNetTime(1000);
        send("Update");
        string ready = $"Ready {before} -> {WorldClock.Ready} (ReadyChanged {string.Join(",", readiness)}), Now {WorldClock.Now}, seed {WorldClock.Seed}";
        ZNet.instance.SetNetTime(5000);
        ZNet.instance.SetNetTime(4998);
        send("Update");
        Console.WriteLine($"job 14 world clock: {ready}; set 5000 then 4998: Jumped {string.Join(", ", jumps)}, Now stays {WorldClock.Now}");

        IDisposable limit = SleepSkip.Limit(new Source("volund.example", "dawn"), now => now + 300);
        send("Update");
        Console.WriteLine($"job 15 sleep skip: a limit of now + 300: " + Skip(send) + "; a limit past the target (now + 99999): " + Swap(ref limit, send));
        limit.Dispose();

        RecordScope scope = ServerRecords.Register(Bank, new RecordOptions { MaxBytes = 1024 });
        send("Update");
        RecordWrite written = scope.TryApply(RecordSubject.World, Guid.NewGuid(), _ => Encoding.UTF8.GetBytes("gold=5"));
        RecordWrite oversize = scope.TryApply(RecordSubject.World, Guid.NewGuid(), _ => new byte[2000]);
        scope.TryRead(RecordSubject.World, out RecordView view);
        ZNet.instance.SaveWorld();
        Console.WriteLine($"job 12 records: world record {written}, read back \"{Encoding.UTF8.GetString(view.Bytes)}\" rev {view.Revision}; 2000 bytes over MaxBytes 1024: {oversize}; record objects saved with the world: {string.Join(",", Records().Select(z => z.Persistent))}");
        LatchAnswer first = scope.TryLatch("boss.first-kill", 42), second = scope.TryLatch("boss.first-kill", 43);
        Console.WriteLine($"job 12 latches: player 42 {first.State}, then player 43 {second.State} (holder {second.Holder})");
        scope.Dispose();
    }

    private static string Skip(Action<string> send)
    {
        double now = ZNet.instance.GetTimeSeconds();
        EnvMan.instance.SkipToMorning();
        send("Update");
        EnvMan.instance.FinishSkip();
        return $"skip from {now} ends at {ZNet.instance.GetTimeSeconds()}";
    }

    private static string Swap(ref IDisposable limit, Action<string> send)
    {
        limit.Dispose();
        limit = SleepSkip.Limit(new Source("volund.example", "dawn"), now => now + 99999);
        send("Update");
        return Skip(send) + " (the game's morning)";
    }

    // The hidden record objects in this peer's object manager (the host's own list, read by reflection).
    private static IEnumerable<ZDO> Records()
    {
        var all = (IDictionary)typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ZDOMan.instance)!;
        int prefab = "volund_record_vehicle".GetStableHashCode();
        return all.Values.Cast<ZDO>().Where(z => z.GetPrefab() == prefab).ToArray();
    }

    internal static void Peers()
    {
        Peer server = PeerHost.Start(server: true);
        Peer client = PeerHost.Start(server: false);
        server.Run("WorldJobs.Open");
        client.Run("WorldJobs.Open");
        PeerHost.Tick(3);
        server.Run("WorldJobs.WriteOwn", client.Uid);
        client.Run("WorldJobs.RequestOwn");
        PeerHost.Tick(6);
        server.Run("WorldJobs.Save");
        PeerHost.Tick(2);
        Console.WriteLine($"job 12 own record: server wrote 14000 bytes for client; client got {client.Run("WorldJobs.Answer")}; record objects on server {server.Run("WorldJobs.RecordCount")}, on client {client.Run("WorldJobs.RecordCount")}");

        server.Run("WorldJobs.Protect");
        client.Run("WorldJobs.SetKey", "bank.boss-down");
        client.Run("WorldJobs.SetKey", "other.boss-down");
        PeerHost.Tick(3);
        Console.WriteLine($"job 13 protected keys: client sets bank.boss-down (protected) and other.boss-down: server keys [{server.Run("WorldJobs.Keys")}]");
        PeerHost.StopAll();
    }

    // Inside a peer.
    private static RecordScope? s_scope;
    private static string s_answer = "none";

    internal static void Open()
    {
        if (ZNet.instance.IsServer())
            ZNet.instance.ServerLoadWorld();
        s_scope = ServerRecords.Register(Bank);
    }

    internal static string WriteOwn(long peer)
    {
        Volund.Peers.TryConnection(peer, out PeerConnection connection);
        return s_scope!.TryApply(connection, Guid.NewGuid(), _ => new byte[14000]).ToString();
    }

    internal static void RequestOwn() => s_scope!.RequestOwn(v => s_answer = v is { } r ? $"{r.Bytes.Length} bytes rev {r.Revision}" : "no record");
    internal static string Answer() => s_answer;
    internal static void Save() => ZNet.instance.SaveWorld();
    internal static int RecordCount() => Records().Count();
    internal static void Protect() => WorldKeys.Protect(Bank, "bank.");
    internal static void SetKey(string key) => ZoneSystem.instance.SetGlobalKey(key);
    internal static string Keys() => string.Join(", ", ZoneSystem.instance.GetGlobalKeys());
}
