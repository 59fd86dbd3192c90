/*
 * Integration tests that start a dedicated server peer and a client peer, run named static methods
 * of this class inside each peer, advance both peers with ticks, and compare the returned strings
 * or numbers. The static fields hold per-peer state between those calls, so Open must run on a
 * peer before any other method that uses the record scope, clock log or sleep limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Volund.Contracts;
using Xunit;

namespace Volund.Tests;

/// <summary>World jobs (records, protected keys, clock, sleep-skip limits) on a dedicated server and a client.</summary>
[Collection("plug-in")]
public class WorldTests
{
    /// <summary>
    /// Each test gets a new temporary root, runs Open on server then client, and waits three ticks
    /// before the body; StopAll in finally stops the peers even when an assertion throws.
    /// </summary>
    private static void WithPeers(Action<Peer, Peer> act)
    {
        PeerHost.Root = Directory.CreateTempSubdirectory("volund-world").FullName;
        Peer server = PeerHost.Start(server: true), client = PeerHost.Start(server: false);
        try
        {
            server.Run("WorldTests.Open");
            client.Run("WorldTests.Open");
            PeerHost.Tick(3);
            act(server, client);
        }
        finally { PeerHost.StopAll(); }
    }

    [Fact]
    public void RecordsStayOnTheServerAndAClientsOwnComesInChunks() => WithPeers((server, client) =>
    {
        // The result lists the client write first: its 14000 bytes fit MaxBytes and apply, while
        // the 14001-byte world write is one byte over and is refused.
        Assert.Equal("Applied Refused", server.Run<string>("WorldTests.WriteRecords", client.Uid));
        client.Run("WorldTests.RequestOwn");
        PeerHost.Tick(6);
        server.Run("WorldTests.Save");
        PeerHost.Tick(2);
        // The client receives its own record back as 14000 bytes at revision 1.
        Assert.Equal("14000 1", client.Run<string>("WorldTests.Answer"));
        // The server holds two record objects, both persistent; the client holds none.
        Assert.Equal("True,True", server.Run<string>("WorldTests.SavedRecords"));
        Assert.Equal("", client.Run<string>("WorldTests.SavedRecords"));
    });

    [Fact]
    public void ARemoteSetOfAProtectedKeyIsRefused() => WithPeers((server, client) =>
    {
        server.Run("WorldTests.Protect");
        client.Run("WorldTests.SetKey", "bank.boss");
        client.Run("WorldTests.SetKey", "other.boss");
        PeerHost.Tick(3);
        // Only the key outside the protected "bank." prefix reaches the server's global keys.
        Assert.Equal("other.boss", server.Run<string>("WorldTests.Keys"));
    });

    [Fact]
    public void TheClockTurnsReadyAndReportsAJump() => WithPeers((server, _) =>
    {
        server.Run("WorldTests.SetTime", 1000.0);
        PeerHost.Tick(1);
        server.Run("WorldTests.SetTime", 5000.0);
        PeerHost.Tick(2);
        // Moving the time from 1000 to 5000 logs a ready change and a jump; jumps starting at 0
        // are dropped by Clock.
        Assert.Equal("ready True, jump 1000->5000, now 5000", server.Run<string>("WorldTests.Clock"));
    });

    [Fact]
    public void ASleepLimitLowersTheSkipTargetButNotPastIt() => WithPeers((server, _) =>
    {
        server.Run("WorldTests.SetTime", 1000.0);
        // The limit maps now to now + latest, so 1000 + 300 gives a target of 1300.
        Assert.Equal(1300.0, Skip(server, 300.0));
        Assert.Equal(1400.0, Skip(server, 99999.0)); // the game's morning: 1200 + 200
    });

    /// <summary>
    /// Installs a limit, starts and finishes a skip, and returns the time reached; EndSkip disposes
    /// the limit and resets the time to 1000, so each call starts from the same point.
    /// </summary>
    private static double Skip(Peer server, double latest)
    {
        server.Run("WorldTests.Limit", latest);
        PeerHost.Tick(1);
        server.Run("WorldTests.StartSkip");
        PeerHost.Tick(1);
        return server.Run<double>("WorldTests.EndSkip");
    }

    // Inside a peer.
    private static readonly Source Bank = new("tests", "bank");
    private static RecordScope s_scope;
    private static string s_answer = "none";
    private static readonly List<string> s_clock = new();

    private static void Open()
    {
        if (ZNet.instance.IsServer())
            ZNet.instance.ServerLoadWorld();
        s_scope = ServerRecords.Register(Bank, new RecordOptions { MaxBytes = 14000 });
        WorldClock.ReadyChanged += r => s_clock.Add("ready " + r);
        WorldClock.Jumped += j => s_clock.Add($"jump {j.Item1}->{j.Item2}");
    }

    private static string WriteRecords(long peer)
    {
        // A 14001-byte record for the world, one byte over the scope's MaxBytes.
        RecordWrite world = s_scope.TryApply(RecordSubject.World, Guid.NewGuid(), _ => new byte[14001]);
        Peers.TryConnection(peer, out PeerConnection connection);
        return s_scope.TryApply(connection, Guid.NewGuid(), _ => new byte[14000]) + " " + world;
    }

    /// <summary>
    /// Stores "length revision" from the returned record, or "none" when it is null.
    /// </summary>
    private static void RequestOwn() => s_scope.RequestOwn(v => s_answer = v is { } r ? $"{r.Bytes.Length} {r.Revision}" : "none");
    private static string Answer() => s_answer;
    private static void Save() => ZNet.instance.SaveWorld();

    private static string SavedRecords()
    {
        // Reads ZDOMan's private object dictionary by reflection; if the field name does not
        // match, GetField yields null and the GetValue call throws.
        var all = (IDictionary)typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ZDOMan.instance)!;
        return string.Join(",", all.Values.Cast<ZDO>().Where(z => z.GetPrefab() == "volund_record_vehicle".GetStableHashCode()).Select(z => z.Persistent));
    }

    private static void Protect() => WorldKeys.Protect(Bank, "bank.");
    private static void SetKey(string key) => ZoneSystem.instance.SetGlobalKey(key);
    private static string Keys() => string.Join(",", ZoneSystem.instance.GetGlobalKeys());

    private static void SetTime(double time) => ZNet.instance.SetNetTime(time);
    private static string Clock() => string.Join(", ", s_clock.Where(s => !s.StartsWith("jump 0"))) + ", now " + WorldClock.Now;

    private static IDisposable s_limit;
    /// <summary>
    /// The limit function receives the current time and adds the given offset to it.
    /// </summary>
    private static void Limit(double latest) => s_limit = SleepSkip.Limit(Bank, now => now + latest);
    private static void StartSkip() => EnvMan.instance.SkipToMorning();

    private static double EndSkip()
    {
        EnvMan.instance.FinishSkip();
        s_limit.Dispose();
        double ended = ZNet.instance.GetTimeSeconds();
        // Resets the clock after reading the end time, so the next skip again begins at 1000.
        ZNet.instance.SetNetTime(1000);
        return ended;
    }
}
