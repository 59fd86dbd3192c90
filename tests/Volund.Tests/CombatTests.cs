/*
 * Tests the plug-in's health services on one client host and between two peers. The single-host
 * tests cover damage rules that change or floor a hit, submission results with their refusal
 * reasons, healing, death records carried onto a tomb, and credit read back as a kill. Each of
 * them spawns a boar whose health the assertions trace from 100. CombatPeerTests runs the same
 * services across a listen host and a client. Its static helpers are called by name inside each
 * peer, so s_seen and s_boar belong to that peer, and Ready must run in a peer before Hit or
 * BoarHealth there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Volund.Game;
using Volund.Registry;
using Xunit;

namespace Volund.Tests;

/// <summary>Combat: damage rules and floors, hits, healing, death records and damage credit.</summary>
[Collection("plug-in")]
public class CombatTests : IDisposable
{
    private static readonly Source Mod = new("tests.combat", "rules");
    private readonly VolundPlugin _plugin;

    /// <summary>The plug-in started as a client host, in a world with its network.</summary>
    public CombatTests()
    {
        _plugin = PluginHost.Start();
        ZNet.SetServer(server: true, dedicated: false, new World("Combat", "seed", 1));
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(EnvMan), typeof(ZoneSystem));
    }

    public void Dispose()
    {
        Send("OnDestroy");
    }

    private void Send(string message) => PluginHost.Send(_plugin, message);

    /// <summary>A networked character owned here, at full health.</summary>
    private static Character Spawn()
    {
        var go = new GameObject("Boar", typeof(ZNetView), typeof(Character));
        go.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, "Boar".GetStableHashCode()));
        return go.GetComponent<Character>();
    }

    [Fact]
    public void ARuleChangesAHitAndAFloorStopsIt()
    {
        Character boar = Spawn();
        // The rule halves the hit before resistances: 40 becomes 20, so the boar drops from 100 to
        // 80. Disposing the scope removes the rule.
        using (Health.Intercept(Mod, DamageStage.BeforeResistance, (cause, amount) => DamageChange.Replace(amount / 2)))
            Assert.True(Health.TryHit(boar, new HitData(40f)));
        Assert.Equal(80f, boar.GetHealth());

        // With a floor of 30 for this boar only, a 500-point hit leaves exactly 30 instead of
        // killing it.
        using (Health.Floor(Mod, c => c == boar, 30f))
            Health.TryHit(boar, new HitData(500f));
        Assert.Equal(30f, boar.GetHealth());
    }

    [Fact]
    public void FireIsPaidByItsTicksAloneAsTheStatusStageLeavesIt()
    {
        Character boar = Spawn();
        if (global::Game.instance == null) new GameObject("_Game", typeof(global::Game));
        var hit = new HitData(5f);
        // The hit carries 5 direct damage and 10 fire.
        hit.m_damage.m_fire = 10f;
        // The rule at the status stage halves what reaches it. Only the direct 5 is paid at the
        // hit (100 to 95), and the fire, halved from 10 to 5, is paid by the burn's ticks alone:
        // 95 to 90 over twelve one-second status updates.
        using (Health.Intercept(Mod, DamageStage.BeforeStatusDamage, (cause, amount) => DamageChange.Replace(amount / 2)))
            Health.TryHit(boar, hit);
        Assert.Equal(95f, boar.GetHealth());
        for (int tick = 0; tick < 12; tick++) boar.m_seman.Update(1f);
        Assert.Equal(90f, boar.GetHealth());
    }

    [Fact]
    public void HitsAreSubmittedOrRefusedWithTheirReason()
    {
        Character boar = Spawn();
        var credit = new CreditTag(7, Mod, "spear");
        // Two 10-point hits, one routed with credit and one direct with a marker, are both
        // Submitted, taking the boar from 100 to 80.
        Assert.True(Health.TryHit(boar, new HitData(10f), credit, out HealthSubmission routed));
        Assert.True(Health.TryDamage(boar, new HitData(10f), "trap", out HealthSubmission direct));
        Assert.Equal((HealthSubmission.Submitted, HealthSubmission.Submitted, 80f), (routed, direct, boar.GetHealth()));

        // An 80-character marker makes the credit too large, so the hit is refused.
        Health.TryHit(boar, new HitData(10f), new CreditTag(7, Mod, new string('x', 80)), out HealthSubmission large);
        Assert.Equal(HealthSubmission.CreditTooLarge, large);
        // Outages are started with their argument before Inject can simulate the health service
        // being down.
        TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
        HealthSubmission down;
        // Under the outage the submission reports Unavailable, and health stays at 80, as it did
        // after the refused oversized credit.
        using (TestOutages.Inject(Mod, "health", "simulated"))
            Health.TryDamage(boar, new HitData(10f), null, out down);
        Assert.Equal((HealthSubmission.Unavailable, 80f), (down, boar.GetHealth()));
    }

    [Fact]
    public void HealingReturnsTheHealthGained()
    {
        Character boar = Spawn();
        // 30 damage leaves 70, so a heal of 50 returns only the 30 that fits under 100.
        Health.TryDamage(boar, new HitData(30f));
        Assert.Equal(30f, Health.TryHeal(boar, 50f, Mod));
        // A NaN amount is refused and returns 0 gained, so health stays at 100.
        Assert.Equal(0f, Health.TryHeal(boar, float.NaN, Mod, out HealthSubmission refused));
        Assert.Equal((HealthSubmission.Refused, 100f), (refused, boar.GetHealth()));
    }

    [Fact]
    public void ALethalHitLeavesItsDeathRecordAlsoOnTheTomb()
    {
        var go = new GameObject("Player", typeof(ZNetView), typeof(Player));
        go.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode()));
        var player = go.GetComponent<Player>();
        // Before any hit the player has no death record.
        Assert.False(Health.TryReadDeath(player, out _));
        // The test expects 150 damage to kill the player, leaving a death record with marker
        // "trap".
        Health.TryDamage(player, new HitData(150f), "trap");
        // The tomb is made after the death, and the test expects the same record on it: same hit
        // id, same marker.
        player.CreateTombStone();
        Assert.True(Health.TryReadDeath(player, out LethalHit death));
        Assert.True(Health.TryReadDeath(GameObject.Find("TombStone")!.GetComponent<ZNetView>(), out LethalHit onTomb));
        Assert.Equal(("trap", death.HitId), (onTomb.Marker, onTomb.HitId));
    }

    [Fact]
    public void CreditIsRecordedAndReadAsAKill()
    {
        Character boar = Spawn();
        // Player 5 is recorded as a contributor without dealing any damage.
        Assert.True(Health.RecordContribution(boar, new CreditTag(5, Mod)));
        // Hits of 60 by player 7 and by player 8 total 120 against 100 health, so the second is
        // lethal and a kill report can be read from the boar's view.
        Health.TryHit(boar, new HitData(60f), new CreditTag(7, Mod, "spear"), out _);
        Health.TryHit(boar, new HitData(60f), new CreditTag(8, Mod), out _);
        var into = new List<Contribution>();
        Health.ReadContributions(boar, into);
        Assert.True(Health.TryReadKill(boar.GetComponent<ZNetView>(), out KillReport kill));
        // The ids are sorted before they are compared, so the test does not rely on the order of
        // contributions.
        Assert.Equal(new long[] { 5, 7, 8 }, into.Select(c => c.PlayerId).OrderBy(p => p));
        Assert.Equal(3, kill.Contributions.Count);
    }
}

/// <summary>Combat between peers of the multi-peer harness: a listen host and a client, each with its own plug-in.</summary>
[Collection("plug-in")]
public class CombatPeerTests
{
    private static readonly Source Mod = new("tests.combat", "peers");
    private static readonly List<string> s_seen = new();
    private static Character s_boar;

    /// <summary>In a peer: its player's id on its character, kill and credit listeners, a credit gate and a boar it owns.</summary>
    private static long[] Ready(long player)
    {
        // Writes the given id as this peer's player id on its local player's ZDO.
        Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().Set("playerID", player);
        // Reported lists every contributor id. Credited uses Single, so it expects exactly one
        // contribution, and records its damage.
        Kills.Reported += kill => s_seen.Add("reported " + string.Join(",", kill.Contributions.Select(c => c.PlayerId)));
        Kills.Credited += kill => s_seen.Add("credited " + kill.Contributions.Single().Damage);
        // The gate refuses a credit marked "banned" with that reason and admits any other by
        // returning null.
        Health.AcceptCredit(Mod, request => request.Credit.Marker == "banned" ? "banned" : null);
        var go = new GameObject("Boar", typeof(ZNetView), typeof(Character));
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Boar".GetStableHashCode());
        go.GetComponent<ZNetView>().SetZDO(zdo);
        s_boar = go.GetComponent<Character>();
        // The boar's key, its user id and ZDO id, is returned so another peer can find the same
        // object.
        return new[] { zdo.m_uid.UserID, zdo.m_uid.ID };
    }

    private static string Hit(long player, float damage)
    {
        Health.TryHit(s_boar, new HitData(damage), new CreditTag(player, Mod), out HealthSubmission status);
        return status.ToString();
    }

    /// <summary>In the server: the credit on a record, read by its key.</summary>
    private static string Credit(long user, long id)
    {
        var into = new List<Contribution>();
        // The key is rebuilt from the two numbers Ready returned.
        Health.ReadContributions(new Volund.Contracts.ObjectKey(user, (uint)id), into);
        return string.Join(", ", into.Select(c => $"{c.PlayerId} {c.Damage}"));
    }

    /// <summary>In a peer: hits asked of the owner of another peer's boar, seen here through its synced record.</summary>
    private static void Request(long user, long id)
    {
        var go = new GameObject("Boar", typeof(ZNetView), typeof(Character));
        // A local view is bound to the synced ZDO of another peer's boar, so the requests name
        // that object.
        go.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id)));
        // Three 25-point requests: a plain marker, one the gate refuses and one 80 characters
        // long. Trim turns an answer with an empty reason into its kind alone, such as "Admitted".
        foreach (string marker in new[] { "spear", "banned", new string('x', 80) })
            Health.RequestHit(go.GetComponent<Character>(), new HitData(25f), new CreditTag(7, Mod, marker),
                answer => s_seen.Add((answer.Kind + " " + answer.Reason).Trim()));
    }

    private static float BoarHealth() => s_boar.GetHealth();

    private static string[] Seen() => s_seen.ToArray();

    private static (Peer Host, Peer Client) Started()
    {
        PeerHost.Root = Directory.CreateTempSubdirectory("volund-peers").FullName;
        Peer host = PeerHost.Start(server: true, player: true), client = PeerHost.Start(server: false);
        // Three harness ticks run before any helper is called.
        PeerHost.Tick(3);
        return (host, client);
    }

    [Fact]
    public void AClientsCreditIsReadOnTheServerItsKillReportedThereAndCreditedBack()
    {
        var (host, client) = Started();
        try
        {
            // Both peers set their player id, listeners and gate; the client's boar key is kept
            // for the server's read.
            host.Run("CombatPeerTests.Ready", 41L);
            long[] boar = client.Run<long[]>("CombatPeerTests.Ready", 42L);
            PeerHost.Tick(3);
            // The client hits the boar it owns for 30 as player 42, and after the ticks the server
            // reads "42 30" for it.
            client.Run("CombatPeerTests.Hit", 42L, 30f);
            PeerHost.Tick(3);
            Assert.Equal("42 30", host.Run("CombatPeerTests.Credit", boar[0], boar[1]));
            // 150 damage against the 70 left kills the boar. The credited 100 is 30 plus those 70,
            // not 30 plus 150.
            Assert.Equal("Submitted", client.Run("CombatPeerTests.Hit", 42L, 150f));
            PeerHost.Tick(10);
            // The kill is reported only to the host's listener, and the client hears only the
            // credit.
            Assert.Equal(new[] { "reported 42" }, host.Run<string[]>("CombatPeerTests.Seen"));
            Assert.Equal(new[] { "credited 100" }, client.Run<string[]>("CombatPeerTests.Seen"));
        }
        finally { PeerHost.StopAll(); }
    }

    [Fact]
    public void AHitRequestedOfTheVictimsOwnerIsAppliedWhenItsGatePasses()
    {
        var (host, client) = Started();
        try
        {
            long[] boar = host.Run<long[]>("CombatPeerTests.Ready", 41L);
            PeerHost.Tick(3);
            // The client asks hits of the host's boar, which the host owns.
            client.Run("CombatPeerTests.Request", boar[0], boar[1]);
            PeerHost.Tick(10);
            // The oversized credit is answered first, then the spear hit is admitted and the
            // banned one refused by the gate.
            Assert.Equal(new[] { "Refused CreditTooLarge", "Admitted", "Refused banned" }, client.Run<string[]>("CombatPeerTests.Seen"));
            // Only the admitted 25 applies: 100 to 75.
            Assert.Equal(75f, host.Run<float>("CombatPeerTests.BoarHealth"));
        }
        finally { PeerHost.StopAll(); }
    }
}
