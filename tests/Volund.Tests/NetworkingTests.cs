/*
 * Tests the plug-in's networking between a dedicated server and two clients run by the multi-peer
 * harness. WithPeers starts the three peers, opens the channel and join listeners in each, ticks
 * three times, runs the test body, and always stops the peers. The private static helpers are
 * called by name inside a peer and keep that peer's messages in s_seen and s_joined; the tests
 * read them back after ticking the harness. The tests cover channel relay and broadcast, join and
 * leave with peer identity, the admin list, and requests routed to an object's owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Volund.Contracts;
using Xunit;

namespace Volund.Tests;

/// <summary>Networking jobs between peers of the multi-peer harness (a server and clients, each with its own plug-in).</summary>
[Collection("plug-in")]
public class NetworkingTests
{
    /// <summary>Runs a dedicated server and two clients, each with a channel open and connected.</summary>
    private static void WithPeers(Action<Peer, Peer, Peer> act)
    {
        PeerHost.Root = Directory.CreateTempSubdirectory("volund-peers").FullName;
        Peer server = PeerHost.Start(server: true), c1 = PeerHost.Start(server: false), c2 = PeerHost.Start(server: false);
        try
        {
            // Every peer, server included, opens the channel and listeners before the first tick.
            foreach (Peer peer in PeerHost.Peers)
                peer.Run("NetworkingTests.Open");
            PeerHost.Tick(3);
            act(server, c1, c2);
        }
        finally { PeerHost.StopAll(); }
    }

    // Inside a peer.
    private static readonly List<string> s_seen = new(), s_joined = new();
    private static Channel s_channel;
    private static readonly Source Poke = new("tests", "poke");

    private static void Open()
    {
        Peers.Joined += c => s_joined.Add("joined " + c.Peer);
        Peers.Left += c => s_joined.Add("left " + c.Peer);
        // Each message received is kept as its UTF-8 text, with " from server" appended when the
        // server sent it.
        s_channel = Channels.Open(new Source("tests", "channel"), 64, m => s_seen.Add(Encoding.UTF8.GetString(m.Payload) + (m.FromServer ? " from server" : "")));
    }

    private static string ToPeer(long peer, string text) => s_channel.ToPeer(peer, Encoding.UTF8.GetBytes(text)).ToString();
    private static string ToAll(string text) => s_channel.ToAll(Encoding.UTF8.GetBytes(text)).ToString();
    private static string[] Seen() => s_seen.ToArray();
    private static string[] Joined() => s_joined.ToArray();
    private static long[] Ready() => new SortedSet<long>(Peers.Ready).ToArray();
    /// <summary>
    /// Returns the local player's key as a user and id pair, so another peer can send requests for
    /// that object.
    /// </summary>
    private static long[] PlayerKey() => Peers.KeyOf(Player.m_localPlayer.GetComponent<ZNetView>()) is var k ? new[] { k.User, k.Id } : null;

    /// <summary>
    /// Identity reads as backend, platform user, reported player id and character key, or "unknown"
    /// when the peer cannot be identified.
    /// </summary>
    private static string Identify(long peer) => Peers.TryIdentify(peer, out var who)
        ? $"{who.Backend} {who.PlatformUser} {who.ReportedPlayerId} {who.ReportedCharacter.User}:{who.ReportedCharacter.Id}" : "unknown";

    private static void Admins(string hostName) => ZNet.SetAdmins(hostName);
    private static bool IsAdmin(long peer) => Peers.IsAdmin(peer);
    private static void AskAdmin() => Peers.AskAdmin(answer => s_seen.Add("admin " + answer));
    private static bool Listed(string hostName) => ZNet.instance.IsAdmin(hostName);

    /// <summary>
    /// Builds an admin list of one host name, a count of 1 and then the name, and sends it as the
    /// "AdminList" RPC over every connection this peer has.
    /// </summary>
    private static void SendAdminList(string hostName)
    {
        var list = new ZPackage();
        list.Write(1);
        list.Write(hostName);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            peer.m_rpc.Invoke("AdminList", list);
    }

    /// <summary>
    /// Every request is admitted, with the reply "done " followed by the request's payload.
    /// </summary>
    private static void HandleRequests() => OwnerRequests.Handle(Poke, r => OwnerVerdict.Admit(Encoding.UTF8.GetBytes("done " + Encoding.UTF8.GetString(r.Payload))));

    private static void Request(long user, long id, bool serviceDown)
    {
        // The outage is started and injected only when serviceDown is set; a null resource in
        // using is skipped at the end of scope.
        if (serviceDown)
            TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
        using IDisposable outage = serviceDown ? TestOutages.Inject(Poke, "owner-requests", "simulated") : null;
        // Each answer is recorded as its kind, followed by the reply text when there is any.
        OwnerRequests.Send(Poke, new ObjectKey(user, (uint)id), Encoding.UTF8.GetBytes("poke"), 5f,
            a => s_seen.Add($"{a.Kind}{(a.Reply is { Length: > 0 } ? " " + Encoding.UTF8.GetString(a.Reply) : "")}"));
    }

    [Fact]
    public void AChannelMessageReachesAnotherClientThroughTheServerAndABroadcastReachesEveryClient() => WithPeers((server, c1, c2) =>
    {
        // c1 sends to c2 through the server, and the server broadcasts to all.
        Assert.Equal("Sent", c1.Run("NetworkingTests.ToPeer", c2.Uid, "relayed"));
        Assert.Equal("Sent", server.Run("NetworkingTests.ToAll", "to all"));
        PeerHost.Tick(3);
        // c2 sees the broadcast marked as from the server and the relayed message unmarked; c1
        // sees only the broadcast, not its own message.
        Assert.Equal(new[] { "to all from server", "relayed" }, c2.Run<string[]>("NetworkingTests.Seen"));
        Assert.Equal(new[] { "to all from server" }, c1.Run<string[]>("NetworkingTests.Seen"));
    });

    [Fact]
    public void ClientsJoinAndLeaveTheServerAndItIdentifiesEachBySocketPlayerAndCharacter() => WithPeers((server, c1, c2) =>
    {
        Assert.Equal(new SortedSet<long> { c1.Uid, c2.Uid }, server.Run<long[]>("NetworkingTests.Ready"));
        Assert.Equal(new[] { "joined " + c1.Uid, "joined " + c2.Uid }, server.Run<string[]>("NetworkingTests.Joined"));
        // A client's ready list holds only the server.
        Assert.Equal(new[] { server.Uid }, c1.Run<long[]>("NetworkingTests.Ready"));
        long[] player = c1.Run<long[]>("NetworkingTests.PlayerKey");
        // The expected identity is Steam, the client's host name, a reported player id of its uid
        // plus one, and the character key that PlayerKey returns.
        Assert.Equal($"Steam {c1.HostName} {c1.Uid + 1} {player[0]}:{player[1]}", server.Run("NetworkingTests.Identify", c1.Uid));

        PeerHost.Disconnect(c2);
        PeerHost.Tick(2);
        // After c2 disconnects, the server's last entry is its leave and only c1 remains ready.
        Assert.Equal("left " + c2.Uid, server.Run<string[]>("NetworkingTests.Joined")[^1]);
        Assert.Equal(new[] { c1.Uid }, server.Run<long[]>("NetworkingTests.Ready"));
    });

    [Fact]
    public void OnlyClientsOnTheServersAdminListAreAdminsAndAskAdminAnswersSo() => WithPeers((server, c1, c2) =>
    {
        // Only c1's host name is on the server's list; both clients ask, and the answers match the
        // server's IsAdmin.
        server.Run("NetworkingTests.Admins", c1.HostName);
        c1.Run("NetworkingTests.AskAdmin");
        c2.Run("NetworkingTests.AskAdmin");
        PeerHost.Tick(3);
        Assert.True(server.Run<bool>("NetworkingTests.IsAdmin", c1.Uid));
        Assert.False(server.Run<bool>("NetworkingTests.IsAdmin", c2.Uid));
        Assert.Contains("admin True", c1.Run<string[]>("NetworkingTests.Seen"));
        Assert.Contains("admin False", c2.Run<string[]>("NetworkingTests.Seen"));
    });

    [Fact]
    public void AnAdminListSentToTheServerIsDroppedWhileAClientStillTakesTheServersList() => WithPeers((server, c1, c2) =>
    {
        // c1 sends its own name to the server, which drops it, while the server sends c2's name to
        // the clients, and c2 takes it.
        c1.Run("NetworkingTests.SendAdminList", c1.HostName);
        server.Run("NetworkingTests.SendAdminList", c2.HostName);
        PeerHost.Tick(3);
        Assert.False(server.Run<bool>("NetworkingTests.IsAdmin", c1.Uid));
        Assert.True(c2.Run<bool>("NetworkingTests.Listed", c2.HostName));
    });

    [Fact]
    public void AnOwnerRequestReachesTheOwningClientAndItsAnswerComesBack() => WithPeers((server, c1, c2) =>
    {
        c1.Run("NetworkingTests.HandleRequests");
        long[] player = c1.Run<long[]>("NetworkingTests.PlayerKey");
        // c2 asks for the object of c1's player, which c1 owns and handles.
        c2.Run("NetworkingTests.Request", player[0], player[1], false);
        PeerHost.Tick(10);
        Assert.Equal(new[] { "Admitted done poke" }, c2.Run<string[]>("NetworkingTests.Seen"));
    });

    [Fact]
    public void AnOwnerRequestForAnUnownedObjectOrWhileTheServiceIsDownEndsRefused() => WithPeers((server, c1, c2) =>
    {
        long[] player = c1.Run<long[]>("NetworkingTests.PlayerKey");
        // For an id 1000 above the player's the test expects OwnerChanged; under the outage it
        // expects Unavailable, both with no reply text.
        c2.Run("NetworkingTests.Request", player[0], player[1] + 1000, false);
        PeerHost.Tick(10);
        c2.Run("NetworkingTests.Request", player[0], player[1], true);
        PeerHost.Tick(2);
        Assert.Equal(new[] { "OwnerChanged", "Unavailable" }, c2.Run<string[]>("NetworkingTests.Seen"));
    });
}
