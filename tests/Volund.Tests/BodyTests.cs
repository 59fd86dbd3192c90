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

    [Fact]
    public void AClaimedCreatureMovesAsItsStepCommandsAndItsAiStops()
    {
        var wolf = Spawn<Character>(typeof(CapsuleCollider), typeof(MonsterAI));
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
        var wolf = Spawn<Character>(typeof(CapsuleCollider), typeof(MonsterAI));
        Step(wolf);
        Assert.True(BodyWorld.WriteRecord(wolf, "tag", new byte[] { 1, 2 }));
        Assert.False(BodyWorld.WriteRecord(wolf, "tag", new byte[4097]));
        Assert.Equal(new byte[] { 1, 2 }, BodyWorld.ReadRecord(BodyWorld.Id(wolf), "tag"));
        Assert.Equal(new byte[] { 1, 2 }, wolf.GetComponent<ZNetView>().GetZDO().GetByteArray("volund.body.tag"));
    }
}
