#nullable enable
// The host example's networking jobs (peer channel, identity, admin checks, admin-list guard,
// owner requests), shown between a server and two clients started by the multi-peer harness.
using System;
using System.Collections.Generic;
using System.Text;

namespace Volund.Example;

internal static class Networking
{
    internal static void Run()
    {
        Peer server = PeerHost.Start(server: true);
        Peer client1 = PeerHost.Start(server: false);
        Peer client2 = PeerHost.Start(server: false);
        PeerHost.Tick(3);
        foreach (Peer peer in PeerHost.Peers)
            peer.Run("Networking.Open");
        PeerHost.Tick(1);
        Console.WriteLine("Peer channel: client1 to server " + client1.Run("Networking.Send", "server", 0L, "hello server"));
        Console.WriteLine("Peer channel: client1 to client2 " + client1.Run("Networking.Send", "peer", client2.Uid, "hello client2"));
        Console.WriteLine("Peer channel: server to all " + server.Run("Networking.Send", "all", 0L, "hello all"));
        PeerHost.Tick(3);
        foreach (Peer peer in PeerHost.Peers)
            Console.WriteLine($"Peer channel: {peer.Name} received " + peer.Run("Networking.Received"));
        PeerHost.StopAll();
    }

    private static readonly List<string> s_received = new();
    private static Channel? s_channel;

    internal static void Open() =>
        s_channel = Channels.Open(new Source("volund.example", "chat"), 256,
            m => s_received.Add($"\"{Encoding.UTF8.GetString(m.Payload)}\" from {(m.FromServer ? "server" : m.Sender.ToString())}"));

    internal static string Send(string to, long peer, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        return (to == "server" ? s_channel!.ToServer(bytes) : to == "peer" ? s_channel!.ToPeer(peer, bytes) : s_channel!.ToAll(bytes)).ToString();
    }

    internal static string Received() => string.Join(", ", s_received);
}
