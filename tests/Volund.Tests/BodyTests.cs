/*
 * Tests the plug-in's body services on a single host and on a server and client pair: holds
 * granted under a mod's rules, creatures and item drops moved by their claim's step commands, and
 * byte records kept on a body. Each test builds its bodies with Spawn or Creature and drives time
 * by hand. Step sends one physics message to the body and then to the plug-in, and Frames repeats
 * that with the network clock moved forward until a condition holds. The multi-peer test calls the
 * static helpers by name inside each peer, so their static fields hold that peer's state.
 */
using System;
using System.IO;
using System.Linq;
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
        Application.isBatchMode = false; // a host: server and player in one
        _plugin = PluginHost.Start();
        ZNet.SetServer(server: true, dedicated: false, new World("Tests", "seed", 1));
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene));
    }

    /// <summary>
    /// Each test ends by sending the plug-in its OnDestroy message, so the next test starts its own
    /// plug-in.
    /// </summary>
    public void Dispose() => Send("OnDestroy");

    private void Send(string message) => PluginHost.Send(_plugin, message);

    /// <summary>
    /// Builds a networked body: a GameObject with a Rigidbody and a ZNetView given a new ZDO at the
    /// origin, then each listed part and T itself. Append puts T last, so its parts already exist
    /// when T is added, and the T found on the object is returned.
    /// </summary>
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
        PluginHost.Message(body, "FixedUpdate");
        Send("FixedUpdate");
    }

    /// <summary>Frames of 20 ms (physics step, then the frame update; the world clock follows), until done or 3 s.</summary>
    private void Frames(Component body, Func<bool> done, double worldSeconds = 0.02)
    {
        // The condition is checked before each frame, so one that is already true runs no frame;
        // 150 frames of 20 ms cap the wait near 3 s.
        for (int i = 0; i < 150 && !done(); i++)
        {
            System.Threading.Thread.Sleep(20);
            // The network clock moves forward by worldSeconds before each frame's step.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + worldSeconds);
            Step(body);
            Send("Update");
        }
    }

    /// <summary>
    /// A creature is a Character with a capsule collider, a synced transform and a MonsterAI, on
    /// top of Spawn's Rigidbody and view.
    /// </summary>
    private static Character Creature() => Spawn<Character>(typeof(CapsuleCollider), typeof(ZSyncTransform), typeof(MonsterAI));

    /// <summary>A mod's hold rules: admits payload 1, and the held body moves along +x.</summary>
    private sealed class Pull : BodyHoldRules
    {
        /// <summary>
        /// A null reason admits the request; any request whose first payload byte is not 1 gets the
        /// refusal text back.
        /// </summary>
        public override string ServerAdmit(HoldRequest request) => request.Payload[0] == 1 ? null : "Unknown payload";
        public override HoldPrepare OwnerPrepare(HoldRequest request, object body) => HoldPrepare.Ready();
        public override bool OwnerRestore(HoldSnapshot snapshot, object body) => true;
        /// <summary>
        /// Every step returns the same velocity, (2, 0, 0), whatever the frame or the holds; the
        /// peer test expects it as the creature's velocity.
        /// </summary>
        public override Vec Step(Bodies.BodyFrame frame, float dt, System.Collections.Generic.IReadOnlyList<HoldSnapshot> holds) => new(2f, 0f, 0f);
    }

    [Fact]
    public void AnUnpaidHoldAndAHoldOnAHeldBodyAbortUnpaid()
    {
        var wolf = Creature();
        // Frames run until Peers.Local is set, before any hold is asked.
        Frames(wolf, () => Peers.Local != 0);
        using var scope = BodyHolds.Register(Mod, new Pull());
        var target = Peers.KeyOf(wolf);
        var reasons = new System.Collections.Generic.List<string>();
        // The payment callback returns false, so the hold aborts with the payment reason. The
        // expected list has no "refund" entry, so neither abort in this test calls its refund
        // callback.
        scope.Request(target, new byte[] { 1 }, 1.0, () => false, _ => reasons.Add("refund"), o => reasons.Add(o.Kind + ": " + o.Reason));
        Frames(wolf, () => reasons.Count > 0);
        bool held = false;
        // This request pays and commits, which leaves the wolf held when the next request arrives.
        scope.Request(target, new byte[] { 1 }, 5.0, () => true, _ => { }, o => held = o.Kind == HoldOutcomeKind.Committed);
        Frames(wolf, () => held);
        // A request on the body that is already held is expected to abort with the occupied-body
        // reason.
        scope.Request(target, new byte[] { 1 }, 1.0, () => true, _ => reasons.Add("refund"), o => reasons.Add(o.Kind + ": " + o.Reason));
        Frames(wolf, () => reasons.Count > 1);

        Assert.Equal(new[] { "Aborted: Payment declined or reservation expired", "Aborted: Invalid request, occupied body or capacity reached" }, reasons);
    }

    // Inside a peer of the multi-peer harness: a client's creature, its hold scope and what it heard.
    private static Character s_wolf;
    private static BodyHoldScope s_scope;
    private static int s_charged;
    private static readonly System.Collections.Generic.List<string> s_outcomes = new();

    private static void Register() => s_scope = BodyHolds.Register(Mod, new Pull());
    private static void Hatch() => s_wolf = Creature();
    /// <summary>
    /// Ask steps the creature once before asking. The pay callback counts a charge in s_charged and
    /// returns true, and the refund callback takes one back, so "paid" in Heard is the net charge.
    /// </summary>
    private static void Ask()
    {
        Drive();
        s_scope.Request(Peers.KeyOf(s_wolf), new byte[] { 1 }, 1.0, () => ++s_charged > 0, _ => s_charged--, o => s_outcomes.Add(o.Kind == HoldOutcomeKind.Aborted ? "Aborted " + o.Reason : o.Kind.ToString()));
    }
    private static void Drive() => PluginHost.Message(s_wolf, "FixedUpdate");
    private static void Clock(double seconds) => ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
    /// <summary>
    /// Packs the outcomes, the net charge, the value Read gives for the wolf's key and its velocity
    /// into one string, so the test reads a client's whole state with one call.
    /// </summary>
    private static string Heard() => $"{string.Join(",", s_outcomes)} paid {s_charged} notes {s_scope.Read(Peers.KeyOf(s_wolf), new())} velocity {s_wolf.GetVelocity()}";

    [Fact]
    public void AClientsHoldIsAdmittedByTheServerPaidOnceNotedAndEnded()
    {
        // Each run gets its own temporary root for the peers.
        PeerHost.Root = Directory.CreateTempSubdirectory("volund-peers").FullName;
        var server = PeerHost.Start(server: true);
        var client = PeerHost.Start(server: false);
        try
        {
            PeerHost.Tick(3);
            server.Run("BodyTests.Register");
            client.Run("BodyTests.Register");
            client.Run("BodyTests.Hatch");
            PeerHost.Tick(3); // the server learns of the client's creature
            client.Run("BodyTests.Ask");
            // This local function shadows the class's Frames. Each pass moves the server's clock
            // by seconds, steps the client's wolf and ticks the harness once, until Heard starts
            // with until or 150 passes have run.
            string Frames(double seconds, string until)
            {
                for (int i = 0; i < 150 && !client.Run<string>("BodyTests.Heard").StartsWith(until); i++)
                {
                    System.Threading.Thread.Sleep(20);
                    server.Run("BodyTests.Clock", seconds);
                    client.Run("BodyTests.Drive");
                    PeerHost.Tick(1);
                }
                return client.Run<string>("BodyTests.Heard");
            }
            // At 0.02 s per pass the hold commits with one charge, a note value of 1 and the Pull
            // velocity.
            Assert.Equal("Committed paid 1 notes 1 velocity (2.00, 0.00, 0.00)", Frames(0.02, "Committed"));
            // At 0.5 s per pass the hold ends. The charge stays at 1, so ending refunds nothing,
            // and the note value drops to 0.
            Assert.StartsWith("Committed,Ended paid 1 notes 0 ", Frames(0.5, "Committed,Ended"));
        }
        finally { PeerHost.StopAll(); }
    }

    [Fact]
    public void AClaimedCreatureMovesAsItsStepCommandsAndItsAiStops()
    {
        var wolf = Creature();
        var prey = Spawn<Character>(typeof(CapsuleCollider));
        prey.transform.position = new Vector3(10f, 0f, 0f);
        Step(wolf); // a creature lives a step before a mod claims it
        ((MonsterAI)wolf.GetBaseAI()).m_targetCreature = prey;

        // The claim's step command asks for (0, 0, 3) at each physics step.
        var lease = Game.CreatureBodies.Claim(wolf, Mod, (frame, dt) => new Vec(0f, 0f, 3f), _ => { });
        // && stops at a false PauseLocomotion, so Activate runs only when pausing succeeds.
        Assert.True(lease.PauseLocomotion() && lease.Activate());
        Step(wolf);
        Step(wolf);

        // Two steps after activation give two applied commands.
        Assert.Equal(2, lease.CommandsApplied);
        Assert.Equal(new Vector3(0f, 0f, 3f), wolf.GetVelocity());
        Assert.Equal(Vector3.zero, wolf.m_moveDir); // the AI does not steer towards its target
    }

    [Fact]
    public void AClaimedItemDropMovesAsItsStepCommandsUntilReleased()
    {
        var stone = Spawn<ItemDrop>(typeof(CapsuleCollider), typeof(ZSyncTransform));
        Step(stone); // the synced transform notes this machine's ownership
        // The claim's step command pushes the stone along -x at 1 unit per second.
        var lease = LooseBodies.Claim(stone, Mod, (frame, dt) => new Vec(-1f, 0f, 0f), _ => { });
        Assert.True(lease.Activate());
        Step(stone);
        Assert.Equal(new Vector3(-1f, 0f, 0f), stone.GetComponent<Rigidbody>().linearVelocity);

        // After Dispose the velocity is zeroed by hand, so any command the next step applied would
        // show as a non-zero velocity. The count staying at 1 and the velocity at zero show that
        // the released lease no longer moves the body.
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
        // 4097 bytes is one over the 4096 limit, so the write is refused and the first record
        // stays.
        Assert.False(BodyWorld.WriteRecord(wolf, "tag", new byte[4097]));
        Assert.Equal(new byte[] { 1, 2 }, BodyWorld.ReadRecord(BodyWorld.Id(wolf), "tag"));
        // The record sits on the body's ZDO under "volund.body." followed by its tag.
        Assert.Equal(new byte[] { 1, 2 }, wolf.GetComponent<ZNetView>().GetZDO().GetByteArray("volund.body.tag"));
    }
}
