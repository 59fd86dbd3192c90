// Body jobs of the host example: a mod claims a creature and a dropped item and steers them by
// step commands. The example plays the engine: each physics step it runs the objects' FixedUpdate,
// then the plug-in's, then moves every body by its velocity.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Volund;
using Volund.Contracts;
using Volund.Game;
using Vec = System.Numerics.Vector3;

static class Bodies
{
    public static void Run(Action<string> send)
    {
        var mod = new Source("example.mod", "bodies");
        var wolf = Spawn("Wolf", new Vector3(0f, 0f, 5f), typeof(CapsuleCollider), typeof(ZSyncTransform), typeof(MonsterAI), typeof(Character)).GetComponent<Character>();
        var stone = Spawn("Stone", new Vector3(2f, 0.5f, 0f), typeof(CapsuleCollider), typeof(ZSyncTransform), typeof(ItemDrop)).GetComponent<ItemDrop>();
        Step(send, wolf, stone);

        var creature = CreatureBodies.Claim(wolf, mod, (frame, dt) => new Vec(1.5f, 0f, 0f), end => { });
        var item = LooseBodies.Claim(stone, mod, (frame, dt) => new Vec(0f, 0f, -2f), end => { });
        bool activated = creature != null && creature.PauseLocomotion() && creature.Activate() && item != null && item.Activate();
        Vector3 wolfFrom = wolf.transform.position, stoneFrom = stone.transform.position;
        for (int i = 0; i < 10; i++) Step(send, wolf, stone);
        Console.WriteLine($"Bodies: claimed creature stepped {creature?.CommandsApplied} times (activated {activated}), velocity {wolf.GetVelocity()}, moved {wolf.transform.position - wolfFrom}");
        Console.WriteLine($"Bodies: claimed item drop stepped {item?.CommandsApplied} times, velocity {stone.GetComponent<Rigidbody>().linearVelocity}, moved {stone.transform.position - stoneFrom}");
        var rival = new Source("example.other", "bodies");
        Console.WriteLine($"Bodies: a second mod's claim on the creature -> {(CreatureBodies.Claim(wolf, rival, (f, dt) => Vec.Zero, e => { }) == null ? "refused" : "granted")}; on the player -> {(CreatureBodies.Claim(Player.m_localPlayer, mod, (f, dt) => Vec.Zero, e => { }) == null ? "refused" : "granted")}");
        bool wrote = BodyWorld.WriteRecord(wolf, "tag", new byte[] { 7, 7, 7 });
        Console.WriteLine($"Bodies: record written {wrote}, read back {BodyWorld.ReadRecord(BodyWorld.Id(wolf), "tag")?.Length} bytes; a 5000-byte record -> {(BodyWorld.WriteRecord(wolf, "tag", new byte[5000]) ? "written" : "refused")}");
        Vector3 eye = wolf.GetEyePoint();
        Console.WriteLine($"Bodies: the creature aims at {BodyWorld.SelectBody(wolf, eye, (stone.transform.position - eye).normalized, 10f)?.name ?? "nothing"}, and away at {BodyWorld.SelectBody(wolf, eye, Vector3.up, 10f)?.name ?? "nothing"}; peers: local {BodyPeers.Local == ZNet.GetUID()}, server is local {BodyPeers.Server(ZNet.instance, ZNet.instance.IsServer()) == BodyPeers.Local}, {BodyPeers.Count(ZNet.instance)} connected");
        creature?.Dispose();
        item?.Dispose();
        Step(send, wolf, stone);
        if (Application.isBatchMode) Console.WriteLine("Holds: a dedicated server loads no bodies; holds run where a client or host owns the body");
        else Holds(send, wolf, stone);
    }

    /// <summary>Paid holds on the creature, asked by the host's own player: one paid and ended, one on a held body, one unpaid.</summary>
    private static void Holds(Action<string> send, Character wolf, ItemDrop stone)
    {
        var scope = BodyHolds.Register(new Source("example.mod", "holds"), new Pull { PauseLocomotion = true });
        ObjectKey target = Peers.KeyOf(wolf);
        int charged = 0, heard = 0;
        void Ask(string name, Func<bool> pay) => scope.Request(target, new byte[] { 1 }, 1.0, pay, o => Console.WriteLine($"Holds: {name} refunded"),
            o => heard += Say($"Holds: {name} hold {o.Kind}{(o.Reason is { Length: > 0 } r ? " (" + r + ")" : "")}"));
        Frames(send, () => Peers.Local != 0, wolf, stone); // the peer network takes its role
        Ask("paid", () => ++charged > 0);
        Frames(send, () => heard == 1, wolf, stone);
        var notes = new System.Collections.Generic.List<HoldObservation>();
        Console.WriteLine($"Holds: paid {charged} time(s); notes on the body: {scope.Read(target, notes)}; creature velocity {wolf.GetVelocity()}");
        Ask("second", () => ++charged > 0);
        Frames(send, () => heard == 3, wolf, stone);
        Ask("unpaid", () => false);
        Frames(send, () => heard == 4, wolf, stone);
        notes.Clear();
        Console.WriteLine($"Holds: paid {charged} time(s) in all; notes on the body after the end: {scope.Read(target, notes)}");
        scope.Dispose();
    }

    private static int Say(string line) { Console.WriteLine(line); return 1; }

    /// <summary>Frames of 20 ms with their physics steps, until done or 3 s; the world clock follows.</summary>
    private static void Frames(Action<string> send, Func<bool> done, params Component[] bodies)
    {
        for (int i = 0; i < 150 && !done(); i++)
        {
            System.Threading.Thread.Sleep(20);
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 0.02);
            Step(send, bodies);
            send("Update");
        }
    }

    /// <summary>A mod's hold rules: admits payload 1, pulls the held body along +z.</summary>
    private sealed class Pull : BodyHoldRules
    {
        public override string ServerAdmit(HoldRequest request) => request.Payload[0] == 1 ? null : "Unknown payload";
        public override HoldPrepare OwnerPrepare(HoldRequest request, object body) => HoldPrepare.Ready();
        public override bool OwnerRestore(HoldSnapshot snapshot, object body) => true;
        public override Vec Step(Volund.Bodies.BodyFrame frame, float dt, System.Collections.Generic.IReadOnlyList<HoldSnapshot> holds) => new(0f, 0f, 2f);
    }

    /// <summary>A networked object this machine owns, with a rigid body.</summary>
    private static GameObject Spawn(string name, Vector3 at, params Type[] parts)
    {
        var go = new GameObject(name, typeof(Rigidbody));
        go.transform.position = at;
        go.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(at, name.GetStableHashCode()));
        foreach (Type part in parts) go.AddComponent(part);
        return go;
    }

    /// <summary>One physics step as the engine runs it.</summary>
    private static void Step(Action<string> send, params Component[] bodies)
    {
        foreach (var part in bodies.SelectMany(b => b.GetComponents<MonoBehaviour>()))
            for (Type t = part.GetType(); t != typeof(MonoBehaviour); t = t.BaseType!)
                if (t.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } m)
                { m.Invoke(part, null); break; }
        send("FixedUpdate");
        foreach (var body in bodies.Select(b => b.GetComponent<Rigidbody>()))
            body.position += body.linearVelocity * Time.fixedDeltaTime;
    }
}
