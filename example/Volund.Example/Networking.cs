#nullable enable
// The host example's networking jobs (peer channel, identity, admin checks, admin-list guard,
// owner requests), shown between a dedicated server and two clients of the multi-peer harness.
using System;
using System.Collections.Generic;
using System.Text;
using Volund.Contracts;

namespace Volund.Example;

internal static class Networking
{
    internal static void Run()
    {
        Peer server = PeerHost.Start(server: true);
        Peer client1 = PeerHost.Start(server: false);
        Peer client2 = PeerHost.Start(server: false);
        foreach (Peer peer in PeerHost.Peers)
            peer.Run("Networking.Open");
        PeerHost.Tick(3);
        Console.WriteLine($"Peers: server sees ready {server.Run("Networking.Ready")}, joined {server.Run("Networking.Joined")}; client1 local {client1.Run("Networking.Local")} ready {client1.Run("Networking.Ready")} joined {client1.Run("Networking.Joined")}");
        Console.WriteLine("Peers: server identifies client1 as " + server.Run("Networking.Identify", client1.Uid) + "; client1 player " + string.Join(":", client1.Run<long[]>("Networking.PlayerKey")));

        Console.WriteLine("Peer channel: client1 to server " + client1.Run("Networking.Send", "server", 0L, "hello server") +
            ", client1 to client2 " + client1.Run("Networking.Send", "peer", client2.Uid, "hello client2") +
            ", server to all " + server.Run("Networking.Send", "all", 0L, "hello all") +
            ", client1 to an unknown peer " + client1.Run("Networking.Send", "peer", 12345L, "lost"));
        PeerHost.Tick(3);
        foreach (Peer peer in PeerHost.Peers)
            Console.WriteLine($"Peer channel: {peer.Name} received " + peer.Run("Networking.Received"));
        Console.WriteLine("Peer channel: server's kept sends of 3000 bytes to client1, faster than its socket drains: " + server.Run("Networking.SendBulk", client1.Uid, 3));
        PeerHost.Tick(3);
        Console.WriteLine($"Peer channel: client1 got {client1.Run("Networking.BulkReceived")} of them; server counters " + server.Run("Networking.Counters"));

        server.Run("Networking.Admins", client1.HostName);
        client1.Run("Networking.AskAdmin");
        client2.Run("Networking.AskAdmin");
        PeerHost.Tick(3);
        Console.WriteLine($"Admin: server IsAdmin client1 {server.Run("Networking.IsAdmin", client1.Uid)}, client2 {server.Run("Networking.IsAdmin", client2.Uid)}; AskAdmin answers client1 {client1.Run("Networking.Answer")}, client2 {client2.Run("Networking.Answer")}");

        client2.Run("Networking.SendAdminList", client2.HostName);
        server.Run("Networking.SendAdminList", client2.HostName);
        PeerHost.Tick(3);
        Console.WriteLine($"Admin-list guard: client2's list sent to the server dropped: server IsAdmin client2 {server.Run("Networking.IsAdmin", client2.Uid)}; the server's list on client2 applied: {client2.Run("Networking.Listed", client2.HostName)}");

        client1.Run("Networking.HandleRequests");
        long[] key = client1.Run<long[]>("Networking.PlayerKey");
        client2.Run("Networking.Request", key[0], key[1], false);
        client2.Run("Networking.Request", key[0], key[1] + 1000, false);
        PeerHost.Tick(10);
        client2.Run("Networking.Request", key[0], key[1], true);
        PeerHost.Tick(2);
        Console.WriteLine("Owner requests: client1 handled " + client1.Run("Networking.Handled"));
        Console.WriteLine("Owner requests: client2 answers " + client2.Run("Networking.Answers"));

        PeerHost.Disconnect(client2);
        PeerHost.Tick(2);
        Console.WriteLine($"Peers: client2 disconnected: server saw left {server.Run("Networking.Left")}, ready now {server.Run("Networking.Ready")}");
        PeerHost.StopAll();
    }

    // Inside a peer.
    private static readonly List<string> s_received = new(), s_joined = new(), s_left = new(), s_handled = new(), s_answers = new();
    private static Channel? s_channel;
    private static bool? s_admin;

    internal static void Open()
    {
        Peers.Joined += c => s_joined.Add(c.Peer.ToString());
        Peers.Left += c => s_left.Add(c.Peer.ToString());
        s_channel = Channels.Open(new Source("volund.example", "chat"), 256,
            m => s_received.Add($"\"{Encoding.UTF8.GetString(m.Payload)}\" from {(m.FromServer ? "server" : m.Sender.ToString())}"));
        s_bulkChannel = Channels.Open(new Source("volund.example", "bulk"), 4000, m => s_bulk++,
            new ChannelOptions { KeepSeconds = 5, OnSent = sent => s_keptSent++ });
    }

    internal static string Ready() => string.Join(" ", Peers.Ready);
    internal static string Joined() => string.Join(" ", s_joined);
    internal static string Left() => string.Join(" ", s_left);
    internal static string Local() => $"{Peers.Local} (server {Peers.IsServer})";

    internal static string Identify(long peer) => Peers.TryIdentify(peer, out PeerIdentity who)
        ? $"{who.Backend} user {who.PlatformUser}, player id {who.ReportedPlayerId}, character {who.ReportedCharacter.User}:{who.ReportedCharacter.Id}"
        : "unknown";

    internal static long[] PlayerKey()
    {
        ObjectKey key = Peers.KeyOf(Player.m_localPlayer.GetComponent<ZNetView>());
        return new[] { key.User, key.Id };
    }

    internal static string Send(string to, long peer, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        return (to == "server" ? s_channel!.ToServer(bytes) : to == "peer" ? s_channel!.ToPeer(peer, bytes) : s_channel!.ToAll(bytes)).ToString();
    }

    private static int s_bulk, s_keptSent;
    private static Channel? s_bulkChannel;

    internal static string SendBulk(long peer, int count)
    {
        Peers.TryConnection(peer, out PeerConnection connection);
        var results = new List<string>();
        for (int i = 0; i < count; i++)
            results.Add(s_bulkChannel!.ToPeer(connection, new byte[3000], 5).ToString());
        return string.Join(", ", results);
    }

    internal static int BulkReceived() => s_bulk;

    internal static string Counters() => $"kept sent {Peers.Counters.KeptSent} (channel OnSent {s_keptSent}), kept drops {Peers.Counters.KeptDrops}";

    internal static string Received() => string.Join(", ", s_received);

    internal static void Admins(string hostName) => ZNet.SetAdmins(hostName);
    internal static bool IsAdmin(long peer) => Peers.IsAdmin(peer);
    internal static void AskAdmin() => Peers.AskAdmin(answer => s_admin = answer);
    internal static string Answer() => s_admin?.ToString() ?? "none";
    internal static bool Listed(string hostName) => ZNet.instance.IsAdmin(hostName);

    /// <summary>The host's admin list message, sent to the other end of every connection.</summary>
    internal static void SendAdminList(string hostName)
    {
        var list = new ZPackage();
        list.Write(1);
        list.Write(hostName);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            peer.m_rpc.Invoke("AdminList", list);
    }

    private static readonly Source Poke = new("volund.example", "poke");

    internal static void HandleRequests() => OwnerRequests.Handle(Poke, request =>
    {
        s_handled.Add($"\"{Encoding.UTF8.GetString(request.Payload)}\" from {request.From.Peer}");
        return OwnerVerdict.Admit(Encoding.UTF8.GetBytes("done"));
    });

    internal static void Request(long user, long id, bool serviceDown)
    {
        IDisposable? outage = null;
        if (serviceDown)
        {
            TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
            outage = TestOutages.Inject(new Source("volund.example", "outage"), "owner-requests", "simulated");
        }
        string what = serviceDown ? "service down" : id > 1000 ? "unknown object" : "player of client1";
        OwnerRequests.Send(Poke, new ObjectKey(user, (uint)id), Encoding.UTF8.GetBytes("poke"), 5f,
            a => s_answers.Add($"{what}: {a.Kind}{(a.Reply is not { Length: > 0 } ? "" : " \"" + Encoding.UTF8.GetString(a.Reply) + "\"")}{(string.IsNullOrEmpty(a.Reason) ? "" : " (" + a.Reason + ")")}"));
        outage?.Dispose();
    }

    internal static string Handled() => string.Join(", ", s_handled);
    internal static string Answers() => string.Join("; ", s_answers);
}
