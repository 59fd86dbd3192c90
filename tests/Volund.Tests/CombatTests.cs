using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            Assembly.LoadFrom(file);
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("volund").FullName;
        Volund.Control.Callbacks.Guard.Reopen();
        ServiceStates.Reset(ServiceCatalog.All.Select(s => s.Id));
        _plugin = new GameObject("Volund").AddComponent<VolundPlugin>();
        ZNet.SetServer(server: true, dedicated: false, new World("Combat", "seed", 1));
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(EnvMan), typeof(ZoneSystem));
    }

    public void Dispose()
    {
        Send("OnDestroy");
    }

    private void Send(string message) =>
        typeof(VolundPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_plugin, null);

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
        using (Health.Intercept(Mod, DamageStage.BeforeResistance, (cause, amount) => DamageChange.Replace(amount / 2)))
            Assert.True(Health.TryHit(boar, new HitData(40f)));
        Assert.Equal(80f, boar.GetHealth());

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
        hit.m_damage.m_fire = 10f;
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
        Assert.True(Health.TryHit(boar, new HitData(10f), credit, out HealthSubmission routed));
        Assert.True(Health.TryDamage(boar, new HitData(10f), "trap", out HealthSubmission direct));
        Assert.Equal((HealthSubmission.Submitted, HealthSubmission.Submitted, 80f), (routed, direct, boar.GetHealth()));

        Health.TryHit(boar, new HitData(10f), new CreditTag(7, Mod, new string('x', 80)), out HealthSubmission large);
        Assert.Equal(HealthSubmission.CreditTooLarge, large);
        TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
        using (TestOutages.Inject(Mod, "health", "simulated"))
            Assert.False(Health.TryDamage(boar, new HitData(10f), null, out HealthSubmission down) || down != HealthSubmission.Unavailable);
        Assert.Equal(80f, boar.GetHealth());
    }

    [Fact]
    public void HealingReturnsTheHealthGained()
    {
        Character boar = Spawn();
        Health.TryDamage(boar, new HitData(30f));
        Assert.Equal(30f, Health.TryHeal(boar, 50f, Mod));
        Assert.Equal(0f, Health.TryHeal(boar, float.NaN, Mod, out HealthSubmission refused));
        Assert.Equal((HealthSubmission.Refused, 100f), (refused, boar.GetHealth()));
    }

    [Fact]
    public void ALethalHitLeavesItsDeathRecord()
    {
        Character boar = Spawn();
        Assert.False(Health.TryReadDeath(boar, out _));
        Health.TryDamage(boar, new HitData(150f), "trap");
        Assert.True(Health.TryReadDeath(boar, out LethalHit death));
        Assert.Equal("trap", death.Marker);
    }

    [Fact]
    public void CreditIsRecordedAndReadAsAKill()
    {
        Character boar = Spawn();
        Assert.True(Health.RecordContribution(boar, new CreditTag(5, Mod)));
        Health.TryHit(boar, new HitData(60f), new CreditTag(7, Mod, "spear"), out _);
        Health.TryHit(boar, new HitData(60f), new CreditTag(8, Mod), out _);
        var into = new List<Contribution>();
        Health.ReadContributions(boar, into);
        Assert.True(Health.TryReadKill(boar.GetComponent<ZNetView>(), out KillReport kill));
        Assert.Equal(new long[] { 5, 7, 8 }, into.Select(c => c.PlayerId).OrderBy(p => p));
        Assert.Equal(3, kill.Contributions.Count);
    }

    [Fact]
    public void ARequestedHitIsAppliedByTheOwnerWhenItsGatePasses()
    {
        Character boar = Spawn();
        var answers = new List<OwnerAnswer>();
        using var gate = Health.AcceptCredit(Mod, request => request.Credit.Marker == "banned" ? "not this one" : null);
        Send("Update");
        Health.RequestHit(boar, new HitData(25f), new CreditTag(7, Mod, "spear"), answers.Add);
        Health.RequestHit(boar, new HitData(25f), new CreditTag(7, Mod, "banned"), answers.Add);
        Health.RequestHit(boar, new HitData(25f), new CreditTag(7, Mod, new string('x', 80)), answers.Add);
        for (int frame = 0; frame < 5; frame++) Send("Update");
        Assert.Equal(new[] { "Admitted", "Refused not this one", "Refused CreditTooLarge" },
            answers.Select(a => (a.Kind + " " + a.Reason).Trim()));
        Assert.Equal(75f, boar.GetHealth());
    }

    [Fact]
    public void AKillIsReportedOnTheServer()
    {
        Character boar = Spawn();
        var reported = new List<KillReport>();
        Kills.Reported += reported.Add;
        Send("Update"); // the peer channel learns its peers
        Health.TryHit(boar, new HitData(150f), new CreditTag(7, Mod, "spear"), out _);
        Send("Update");
        Send("Update");
        Kills.Reported -= reported.Add;
        Assert.Equal(7, Assert.Single(Assert.Single(reported).Contributions).PlayerId);
    }
}
