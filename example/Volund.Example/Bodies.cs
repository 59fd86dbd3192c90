// Body jobs of the host example: a mod claims a creature and a dropped item and steers them by
// step commands. The example plays the engine: each physics step it runs the objects' FixedUpdate,
// then the plug-in's, then moves every body by its velocity.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Volund;
using Volund.Game;
using Vec = System.Numerics.Vector3;

static class Bodies
{
    public static void Run(Action<string> send)
    {
        var mod = new Source("example.mod", "bodies");
        var wolf = Spawn("Wolf", new Vector3(0f, 0f, 5f), typeof(CapsuleCollider), typeof(MonsterAI), typeof(Character)).GetComponent<Character>();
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
