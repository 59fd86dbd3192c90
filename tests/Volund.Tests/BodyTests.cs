using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Volund.Game;
using Volund.Registry;
using Xunit;
using Vec = System.Numerics.Vector3;

namespace Volund.Tests;

/// <summary>Bodies: creatures and dropped items claimed by a mod, and the body helpers.</summary>
[Collection("plug-in")]
public class BodyTests : IDisposable
{
    private static readonly Source Mod = new("tests", "bodies");
    private readonly VolundPlugin _plugin;

    /// <summary>The plug-in started as the loader does, and a world entered as a client.</summary>
    public BodyTests()
    {
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            Assembly.LoadFrom(file);
        Application.isBatchMode = false; // a host: server and player in one
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("volund").FullName;
        Volund.Control.Callbacks.Guard.Reopen();
        ServiceStates.Reset(ServiceCatalog.All.Select(s => s.Id));
        _plugin = new GameObject("Volund").AddComponent<VolundPlugin>();
        ZNet.SetServer(server: true, dedicated: false, new World("Tests", "seed", 1));
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene));
    }

    public void Dispose() => Send("OnDestroy");

    private void Send(string message) =>
        typeof(VolundPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_plugin, null);

    private static T Spawn<T>(params Type[] parts) where T : Component
    {
        var go = new GameObject(typeof(T).Name, typeof(Rigidbody));
        go.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, 1));
        foreach (Type part in parts.Append(typeof(T))) go.AddComponent(part);
        return go.GetComponent<T>();
    }

    /// <summary>One physics step: the body's own FixedUpdate messages, then the plug-in's.</summary>
    private void Step(Component body)
    {
        foreach (var part in body.GetComponents<MonoBehaviour>())
            for (Type t = part.GetType(); t != typeof(MonoBehaviour); t = t.BaseType!)
                if (t.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } m)
                { m.Invoke(part, null); break; }
        Send("FixedUpdate");
    }

    /// <summary>Frames of 20 ms (physics step, then the frame update; the world clock follows), until done or 3 s.</summary>
    private void Frames(Component body, Func<bool> done, double worldSeconds = 0.02)
    {
        for (int i = 0; i < 150 && !done(); i++)
        {
            System.Threading.Thread.Sleep(20);
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + worldSeconds);
            Step(body);
            Send("Update");
        }
    }

    private static Character Creature() => Spawn<Character>(typeof(CapsuleCollider), typeof(ZSyncTransform), typeof(MonsterAI));

    /// <summary>A mod's hold rules: admits payload 1, and the held body moves along +x.</summary>
    private sealed class Pull : BodyHoldRules
    {
        public override string ServerAdmit(HoldRequest request) => request.Payload[0] == 1 ? null : "Unknown payload";
        public override HoldPrepare OwnerPrepare(HoldRequest request, object body) => HoldPrepare.Ready();
        public override bool OwnerRestore(HoldSnapshot snapshot, object body) => true;
        public override Vec Step(Bodies.BodyFrame frame, float dt, System.Collections.Generic.IReadOnlyList<HoldSnapshot> holds) => new(2f, 0f, 0f);
    }

    [Fact]
    public void AHoldIsAdmittedPaidOnceNotedOnTheBodyAndEndedAtItsDeadline()
    {
        var wolf = Creature();
        Frames(wolf, () => Peers.Local != 0);
        using var scope = BodyHolds.Register(Mod, new Pull());
        var target = Peers.KeyOf(wolf);
        int charged = 0;
        var outcomes = new System.Collections.Generic.List<HoldOutcomeKind>();
        scope.Request(target, new byte[] { 1 }, 1.0, () => ++charged > 0, _ => charged--, o => outcomes.Add(o.Kind));
        Frames(wolf, () => outcomes.Count > 0);

        Assert.Equal(new[] { HoldOutcomeKind.Committed }, outcomes);
        Assert.Equal(new Vector3(2f, 0f, 0f), wolf.GetVelocity());
        var notes = new System.Collections.Generic.List<HoldObservation>();
        Assert.Equal(1, scope.Read(target, notes));

        Frames(wolf, () => outcomes.Count > 1, worldSeconds: 0.5);
        Assert.Equal(new[] { HoldOutcomeKind.Committed, HoldOutcomeKind.Ended }, outcomes);
        Assert.Equal(1, charged);
        Assert.Equal(0, scope.Read(target, notes));
    }

    [Fact]
    public void AnUnpaidHoldAndAHoldOnAHeldBodyAbortUnpaid()
    {
        var wolf = Creature();
        Frames(wolf, () => Peers.Local != 0);
        using var scope = BodyHolds.Register(Mod, new Pull());
        var target = Peers.KeyOf(wolf);
        var reasons = new System.Collections.Generic.List<string>();
        scope.Request(target, new byte[] { 1 }, 1.0, () => false, _ => reasons.Add("refund"), o => reasons.Add(o.Kind + ": " + o.Reason));
        Frames(wolf, () => reasons.Count > 0);
        bool held = false;
        scope.Request(target, new byte[] { 1 }, 5.0, () => true, _ => { }, o => held = o.Kind == HoldOutcomeKind.Committed);
        Frames(wolf, () => held);
        scope.Request(target, new byte[] { 1 }, 1.0, () => true, _ => reasons.Add("refund"), o => reasons.Add(o.Kind + ": " + o.Reason));
        Frames(wolf, () => reasons.Count > 1);

        Assert.Equal(new[] { "Aborted: Payment declined or reservation expired", "Aborted: Invalid request, occupied body or capacity reached" }, reasons);
    }

    [Fact]
    public void AClaimedCreatureMovesAsItsStepCommandsAndItsAiStops()
    {
        var wolf = Creature();
        var prey = Spawn<Character>(typeof(CapsuleCollider));
        prey.transform.position = new Vector3(10f, 0f, 0f);
        Step(wolf); // a creature lives a step before a mod claims it
        ((MonsterAI)wolf.GetBaseAI()).m_targetCreature = prey;

        var lease = Game.CreatureBodies.Claim(wolf, Mod, (frame, dt) => new Vec(0f, 0f, 3f), _ => { });
        Assert.True(lease.PauseLocomotion() && lease.Activate());
        Step(wolf);
        Step(wolf);

        Assert.Equal(2, lease.CommandsApplied);
        Assert.Equal(new Vector3(0f, 0f, 3f), wolf.GetVelocity());
        Assert.Equal(Vector3.zero, wolf.m_moveDir); // the AI does not steer towards its target
    }

    [Fact]
    public void AClaimedItemDropMovesAsItsStepCommandsUntilReleased()
    {
        var stone = Spawn<ItemDrop>(typeof(CapsuleCollider), typeof(ZSyncTransform));
        Step(stone); // the synced transform notes this machine's ownership
        var lease = LooseBodies.Claim(stone, Mod, (frame, dt) => new Vec(-1f, 0f, 0f), _ => { });
        Assert.True(lease.Activate());
        Step(stone);
        Assert.Equal(new Vector3(-1f, 0f, 0f), stone.GetComponent<Rigidbody>().linearVelocity);

        lease.Dispose();
        stone.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        Step(stone);
        Assert.Equal(1, lease.CommandsApplied);
        Assert.Equal(Vector3.zero, stone.GetComponent<Rigidbody>().linearVelocity);
    }

    [Fact]
    public void BodyRecordsAreKeptOnTheBodysObjectDataUpTo4096Bytes()
    {
        var wolf = Creature();
        Step(wolf);
        Assert.True(BodyWorld.WriteRecord(wolf, "tag", new byte[] { 1, 2 }));
        Assert.False(BodyWorld.WriteRecord(wolf, "tag", new byte[4097]));
        Assert.Equal(new byte[] { 1, 2 }, BodyWorld.ReadRecord(BodyWorld.Id(wolf), "tag"));
        Assert.Equal(new byte[] { 1, 2 }, wolf.GetComponent<ZNetView>().GetZDO().GetByteArray("volund.body.tag"));
    }
}
