// Host example: plays the mod loader's and the engine's part for the plug-in, and no more. It
// creates the plug-in's GameObject with VolundPlugin (the engine runs Awake as the component is
// added), enters a world, ticks FixedUpdate and Update for a few frames, prints where the report
// was written, then sends OnDestroy.
// `--server` starts it as a dedicated server (batch mode); without it, it starts as a client.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Volund.Game;

Application.isBatchMode = args.Contains("--server");
if (Application.isBatchMode)
    Application.platform = RuntimePlatform.LinuxServer; // a dedicated server build
Paths.BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
Directory.CreateDirectory(Paths.BepInExRootPath);

// In the game every assembly of the host is loaded before the loader starts a plug-in.
foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
    Assembly.LoadFrom(file);

var host = new GameObject("Volund");
VolundPlugin plugin = host.AddComponent<VolundPlugin>();

// The host game then enters a world: its network in the chosen role and, on a client, the local player.
ZNet.SetServer(server: true, dedicated: Application.isBatchMode, new World("Example", "seed", 1));
new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(EnvMan), typeof(ZoneSystem));
if (!Application.isBatchMode)
{
    var player = new GameObject("Player", typeof(Rigidbody), typeof(CapsuleCollider), typeof(Animator), typeof(ZNetView), typeof(Player));
    // The player's animator controller carries its pose parameters; the plug-in's probe compares them with its registry.
    var animator = player.GetComponent<Animator>();
    foreach (string name in new[] { "forward_speed", "sideway_speed" })
        animator.AddParameter(name, AnimatorControllerParameterType.Float);
    foreach (string name in new[] { "inWater", "falling", "onGround", "encumbered", "slipping", "crouching" })
        animator.AddParameter(name, AnimatorControllerParameterType.Bool);
    player.GetComponent<Player>().SetLocalPlayer();
}
for (int frame = 1; frame <= 5; frame++)
{
    Time.frameCount = frame;
    Time.fixedTimeAsDouble += Time.fixedDeltaTime;
    Send("FixedUpdate");
    Time.time += Time.deltaTime;
    Send("Update");
}
Console.WriteLine("Report: " + Path.Combine(Paths.BepInExRootPath, VolundPlugin.ReportFileName));
Send("OnDestroy");

// The engine's message call: a private method of the component, found by name.
void Send(string message) =>
    typeof(VolundPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);
