// Host example, combat jobs: hits on stand-in boars through the public Api, one line per job. Run
// shows jobs 16-20 on the single peer; Peers shows jobs 21 and 22 between a listen host and a
// client of the multi-peer harness.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Volund;
using Volund.Example;

internal static class Combat
{
    private static readonly Source Mod = new("example.combat", "rules");

    /// <summary>A networked boar owned here, at full health.</summary>
    private static Character Boar()
    {
        var go = new GameObject("Boar", typeof(ZNetView), typeof(Character));
        go.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, "Boar".GetStableHashCode()));
        return go.GetComponent<Character>();
    }

    private static HitData Hit(float damage, HitData.HitType type = HitData.HitType.Undefined, float fire = 0f)
    {
        var hit = new HitData(damage) { m_hitType = type };
        hit.m_damage.m_fire = fire;
        return hit;
    }

    internal static void Run()
    {
        if (Game.instance == null) new GameObject("_Game", typeof(Game));
        Character boar = Boar();
        var stages = new List<string>();
        using (Health.Intercept(Mod, DamageStage.BeforeResistance, (c, a) => DamageChange.Replace(a / 2)))
            Health.TryHit(boar, Hit(40f));
        stages.Add("40 halved before resistance -> " + boar.GetHealth());
        using (Health.Intercept(Mod, DamageStage.Final, (c, a) => DamageChange.Replace(a - 5)))
            Health.TryDamage(boar, Hit(15f));
        stages.Add("final 15 less 5 -> " + boar.GetHealth());
        using (Health.Intercept(Mod, DamageStage.FallBeforeShields, (c, a) => DamageChange.Replace(c.IsFall ? 1 : a)))
            Health.TryDamage(boar, Hit(30f, HitData.HitType.Fall));
        stages.Add("fall 30 cut to 1 -> " + boar.GetHealth());
        using (Health.Intercept(Mod, DamageStage.BeforeStatusDamage, (c, a) => DamageChange.Replace(c.Split.Fire / 2)))
            Health.TryHit(boar, Hit(0f, fire: 8f));
        for (int second = 0; second < 8; second++) boar.m_seman.Update(1f);
        stages.Add("fire 8 halved before status damage, ticks -> " + boar.GetHealth());
        Console.WriteLine("job 16 damage rules: " + string.Join("; ", stages));

        IDisposable floor = Health.Floor(Mod, c => c == boar, 30f);
        Health.TryHit(boar, Hit(500f));
        float floored = boar.GetHealth();
        floor.Dispose();
        string refused;
        try { Health.Floor(Mod, _ => true, -5f); refused = "accepted"; }
        catch (ArgumentOutOfRangeException e) { refused = e.GetType().Name; }
        Console.WriteLine($"job 16 health floor: a 500 hit stops at the floor -> {floored}; a floor of -5: {refused}");

        boar = Boar();
        var spear = new CreditTag(7, Mod, "spear");
        Health.TryHit(boar, Hit(10f), spear, out HealthSubmission routed);
        Health.TryDamage(boar, Hit(10f), "trap", out HealthSubmission direct);
        Health.TryHit(boar, Hit(10f), new CreditTag(7, Mod, new string('x', 80)), out HealthSubmission large);
        Console.WriteLine($"job 17 hits: TryHit {routed}, TryDamage {direct} -> {boar.GetHealth()}; an 80-character marker: {large}");

        float gained = Health.TryHeal(boar, 50f, Mod);
        Health.TryHeal(boar, float.NaN, Mod, out HealthSubmission nan);
        Console.WriteLine($"job 18 healing: 50 on 80/100 gains {gained} -> {boar.GetHealth()}; a NaN heal: {nan}");

        bool before = Health.TryReadDeath(boar, out _);
        Health.RecordContribution(boar, new CreditTag(5, Mod));
        bool hitKind = Health.RecordContribution(boar, new CreditTag(5, Mod), default, ContributionKind.Hit);
        Health.TryHit(boar, Hit(60f), spear, out _);
        Health.TryDamage(boar, Hit(60f), "trap", new CreditTag(8, Mod), out _);
        Health.TryHit(boar, Hit(10f), spear, out HealthSubmission dead);
        Health.TryReadDeath(boar, out LethalHit death);
        Console.WriteLine($"job 19 death record: while alive {(before ? "one" : "none")}; lethal hit {death.HitId:N} marked '{death.Marker}'; a hit on the dead: {dead}");

        var contributions = new List<Contribution>();
        Health.ReadContributions(boar, contributions);
        Health.TryReadKill(boar.GetComponent<ZNetView>(), out KillReport kill);
        Console.WriteLine("job 20 credit: " + string.Join(", ", contributions.Select(c => $"player {c.PlayerId} {c.Kind} {c.Damage}"))
            + $"; kill {kill?.KillId:N} with {kill?.Contributions.Count} contributions; a Hit-kind record: {hitKind}");
    }

    /// <summary>Jobs 21 and 22 between a listen host and a client of the multi-peer harness.</summary>
    internal static void Peers()
    {
        Peer host = PeerHost.Start(server: true, player: true), client = PeerHost.Start(server: false);
        PeerHost.Tick(3);
        long[] boar = host.Run<long[]>("Combat.Ready", 41L);
        client.Run("Combat.Ready", 42L);
        PeerHost.Tick(3);
        client.Run("Combat.Kill", 42L);
        client.Run("Combat.Kill", 99L);
        PeerHost.Tick(10);
        Console.WriteLine($"job 21 credit notices on the client (player 42): {string.Join(", ", client.Run<string[]>("Combat.Answers"))}; none for the kill credited to player 99");
        client.Run("Combat.Clear");
        client.Run("Combat.Request", boar[0], boar[1]);
        PeerHost.Tick(10);
        Console.WriteLine($"job 22 requested hits: {string.Join(", ", client.Run<string[]>("Combat.Answers"))} -> the host's boar {host.Run<float>("Combat.BoarHealth")}");
        PeerHost.StopAll();
    }

    private static Character s_boar;
    private static readonly List<string> s_answers = new();

    /// <summary>In a peer: its player's id on its character, kill listeners, a credit gate and a boar it owns. Reports
    /// come only to the server; credit notices are kept with the answers.</summary>
    private static long[] Ready(long player)
    {
        Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().Set("playerID", player);
        Kills.Reported += kill => Console.WriteLine($"job 21 kill report on the server: kill {kill.KillId:N}, credit to player "
            + string.Join(", ", kill.Contributions.Select(c => $"{c.PlayerId} ({c.Damage})")));
        Kills.Credited += kill => s_answers.Add($"{kill.KillId:N}");
        Health.AcceptCredit(Mod, request => request.Credit.Marker == "banned" ? "banned marker" : null);
        s_boar = Boar();
        ZDOID id = s_boar.GetComponent<ZNetView>().GetZDO().m_uid;
        return new[] { id.UserID, (long)id.ID };
    }

    private static void Kill(long player) => Health.TryHit(Boar(), Hit(150f), new CreditTag(player, Mod), out _);

    /// <summary>In a peer: hits asked of the owner of another peer's boar, seen here through its synced record.</summary>
    private static void Request(long user, long id)
    {
        var go = new GameObject("Boar", typeof(ZNetView), typeof(Character));
        go.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id)));
        foreach (string marker in new[] { "spear", "banned", new string('x', 80) })
            Health.RequestHit(go.GetComponent<Character>(), Hit(25f), new CreditTag(42, Mod, marker),
                answer => s_answers.Add((answer.Kind + " " + answer.Reason).Trim()));
    }

    private static string[] Answers() => s_answers.ToArray();

    private static void Clear() => s_answers.Clear();

    private static float BoarHealth() => s_boar.GetHealth();
}
