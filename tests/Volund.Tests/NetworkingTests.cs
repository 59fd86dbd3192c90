using System.Collections.Generic;
using System.IO;
using Volund.Example;
using Xunit;

namespace Volund.Tests;

/// <summary>Networking jobs between peers of the multi-peer harness (a server and clients, each with its own plug-in).</summary>
[Collection("plug-in")]
public class NetworkingTests
{
    /// <summary>A dedicated server and clients, connected and ticked until ready, each with a channel open.</summary>
    private static Peer[] Started(int clients)
    {
        PeerHost.Root = Directory.CreateTempSubdirectory("volund-peers").FullName;
        var peers = new List<Peer> { PeerHost.Start(server: true) };
        for (int i = 0; i < clients; i++)
            peers.Add(PeerHost.Start(server: false));
        PeerHost.Tick(3);
        foreach (Peer peer in peers)
            peer.Run("NetworkingTests.Open");
        return peers.ToArray();
    }

    private static readonly List<string> s_received = new();
    private static Channel s_channel;

    private static void Open() =>
        s_channel = Channels.Open(new Source("tests", "channel"), 64, m => s_received.Add(System.Text.Encoding.UTF8.GetString(m.Payload) + (m.FromServer ? " from server" : "")));

    private static string ToPeer(long peer, string text) => s_channel.ToPeer(peer, System.Text.Encoding.UTF8.GetBytes(text)).ToString();

    private static string ToAll(string text) => s_channel.ToAll(System.Text.Encoding.UTF8.GetBytes(text)).ToString();

    private static string[] Received() => s_received.ToArray();

    [Fact]
    public void AChannelMessageReachesAnotherClientThroughTheServerAndABroadcastReachesEveryClient()
    {
        Peer[] p = Started(clients: 2);
        try
        {
            Assert.Equal("Sent", p[1].Run("NetworkingTests.ToPeer", p[2].Uid, "relayed"));
            Assert.Equal("Sent", p[0].Run("NetworkingTests.ToAll", "to all"));
            PeerHost.Tick(3);
            Assert.Equal(new[] { "to all from server", "relayed" }, p[2].Run<string[]>("NetworkingTests.Received"));
            Assert.Equal(new[] { "to all from server" }, p[1].Run<string[]>("NetworkingTests.Received"));
        }
        finally { PeerHost.StopAll(); }
    }
}
