// Player jobs of the host example (client only): mods lease the local player's motion, push it with
// wind, hold speed, knockback and reach factors, claim its crouch and jump keys, watch its body
// contacts, gate its input with a traversal frame and steer it by test input. The example plays
// the engine and the player's input: each frame it sets the player's controls, runs the scripts'
// FixedUpdate, the plug-in's, the physics step, then the Update messages.
using System;
using System.Reflection;
using UnityEngine;
using Volund;
using Volund.Game;
using Vec = System.Numerics.Vector3;

static class PlayerJobs
{
    private static Action<string> s_send = null!;

    public static void Run(Action<string> send)
    {
        s_send = send;
        Player p = Player.m_localPlayer;
        p.GetComponent<CapsuleCollider>().center = Vector3.up; // the player prefab: feet at the origin, 2 m tall, with its network object
        ZNetView view = p.GetComponent<ZNetView>();
        if (!view.IsValid()) view.SetZDO(ZDOMan.instance.CreateNewZDO(p.transform.position, "Player".GetStableHashCode()));
        Place("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        TestOutages.Start(new[] { TestOutages.Argument }, headless: false); // the loader was given the test flag
        var mod = new Source("example.mod", "player");
        var rival = new Source("example.rival", "player", priority: -1);
        Frames(p, Vector3.zero, 10);

        // 23. Motion leases: a mod drives the player (Drive, then Walk with a drift, Hold, Finish); a lower-ranked lease is refused meanwhile.
        int steps = 0, touching = 0;
        string holder = "";
        MotionEnd? ended = null;
        bool started = PlayerMotion.TryStart(p, mod, (in MotionFrame f) =>
        {
            touching = Math.Max(touching, f.ContactCount);
            holder = PlayerMotion.Holder(f.Player).Name;
            return ++steps <= 10 ? MotionCommand.Drive(new Vector3(3f, 0f, 0f), BodyMode.ControllerGravity, 0f, FallMode.Vanilla, MotionPose.Coasting)
                : steps <= 20 ? MotionCommand.Walk(new Vector3(0f, 0f, 2f)) : steps <= 30 ? MotionCommand.Hold() : MotionCommand.Finish();
        }, e => ended = e, out MotionLease lease);
        var moved = new Vector3[3];
        for (int phase = 0; phase < 3; phase++)
        {
            Vector3 start = p.transform.position;
            Frames(p, Vector3.zero, 10);
            moved[phase] = p.transform.position - start;
        }
        var second = PlayerMotion.Start(p, rival, (ref Volund.Contracts.Frame f) => Volund.Contracts.Command.Walk(Vec.Zero), e => { });
        bool measured = lease.TryMeasure(out MotionFrame measure);
        Frames(p, Vector3.zero, 2);
        MotionGate gate = PlayerMotion.AddGate(rival, p, pl => "the rival mod is busy with this player");
        bool gated = PlayerMotion.TryStart(p, mod, (in MotionFrame f) => MotionCommand.Finish(), e => { }, out _);
        string vetoed = PlayerMotion.LastRefusal;
        gate.Dispose();
        Console.WriteLine($"Player: motion lease {(started ? "held" : "refused")} by {holder}: Drive moved the player {moved[0]}, Walk with drift {moved[1]}, Hold {moved[2]}; {touching} ground contact(s) in its frames; Finish ended it: {ended}");
        Console.WriteLine($"Player: while held, measured {measured} (on ground {measure.OnGround}, ground velocity {(PlayerMotion.TryGroundVelocity(p, out Vector3 ground) ? ground.ToString() : "unknown")}); a lower-ranked second lease -> {second.State} {second.Reason}; a start behind a gate -> {(gated ? "held" : "refused")} ({vetoed})");
        lease.Dispose();
        Frames(p, Vector3.zero, 20);

        // A footprint for a wall move: aimed from the eye at a cliff face it fits the face; aimed at open air it is refused.
        GameObject wall = Place("Cliff", p.transform.position + new Vector3(2.5f, 1.5f, 0f), new Vector3(1f, 3f, 4f));
        wall.AddComponent<Heightmap>();
        FixedSurface.Footprint print = FixedSurface.Aim(p, p.GetEyePoint() + Vector3.right * 2f, 3f, 0.05f, 0.9f, out Volund.Contracts.SurfaceRefusal onWall);
        FixedSurface.Footprint none = FixedSurface.Aim(p, p.GetEyePoint() + Vector3.back * 2f, 3f, 0.05f, 0.9f, out Volund.Contracts.SurfaceRefusal offWall);
        Console.WriteLine($"Player: footprint aimed at a cliff -> {onWall}, face normal {print?.Up} at {print?.AimPoint}; aimed at open air -> {(none == null ? "refused" : "found")} {offWall}");
        UnityEngine.Object.Destroy(wall);

        // 24. Wind: a steady wind along x drifts the idle player; registered during an outage it stays off.
        WindSource wind = Wind.Register(mod, (pl, at) => new Vector3(4f, 0f, 0f), new WindResponse(0.2f, 1f, 0.2f, 0.5f));
        Vector3 from = p.transform.position;
        Frames(p, Vector3.zero, 20);
        Vector3 drift = wind.CurrentDrift, blown = p.transform.position - from;
        WindScale calm = Wind.ScaleFor(rival, p, mod, 0.25f);
        Frames(p, Vector3.zero, 20);
        Console.WriteLine($"Player: wind source active {wind.IsActive}, drift {drift}, moved the idle player {blown}; scaled by 0.25 the drift eased to {wind.CurrentDrift}");
        calm.Dispose();
        wind.Dispose();
        Console.WriteLine($"Player: wind registered while the service is down -> active {Down(p, "wind", () => Wind.Register(rival, (pl, at) => Vector3.one, default).IsActive)}");
        Frames(p, Vector3.zero, 20);

        // 25. Speed: a 1.5 hold makes the jog 1.5 times as fast; a hold on another player is refused.
        float jog = Walk(p, Vector3.forward);
        SpeedHandle speed = PlayerSpeed.Hold(p, mod, 1.5f);
        float held = Walk(p, Vector3.forward);
        var stranger = new GameObject("Stranger", typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player)).GetComponent<Player>();
        stranger.transform.position = new Vector3(20f, 0f, 20f);
        Console.WriteLine($"Player: speed hold {PlayerSpeed.Factor(p)}: jog {jog:0.00} -> {held:0.00} m/s; a hold on a player who is not local -> {(PlayerSpeed.Hold(stranger, mod, 2f) == null ? "refused" : "held")}");
        speed.Dispose();

        // 26. Knockback: a 0.5 hold halves a hit's pushback; during an outage a hold is refused.
        KnockbackHandle knock = PlayerKnockback.Hold(p, mod, 0.5f);
        p.ApplyPushback(Vector3.back, 10f);
        float pushed = p.m_pushForce.magnitude;
        knock.Dispose();
        Frames(p, Vector3.zero, 20);
        Console.WriteLine($"Player: knockback hold 0.5 turned a pushback of 10 into {pushed:0.0}; held while the service is down -> {Down(p, "player-knockback", () => PlayerKnockback.Hold(p, mod, 0.5f) == null ? "refused" : "held")}");

        // 27. Pose: a crouch claim takes the crouch key, a sneak hold hides crouching, a jump claim makes the jump.
        CrouchClaim crouch = PlayerPose.ClaimCrouch(p, mod);
        Frames(p, Vector3.zero, 1, crouch: true);
        bool took = crouch.TryTakePress(out bool grounded);
        Console.WriteLine($"Player: crouch claim took the press {took} (grounded {grounded}), player crouching {p.IsCrouching()}; a second claim by the same mod -> {(PlayerPose.ClaimCrouch(p, mod) == null ? "refused" : "held")}");
        crouch.Dispose();
        Frames(p, Vector3.zero, 1, crouch: true);
        PoseHold sneak = PlayerPose.SuppressSneak(p, mod);
        Frames(p, Vector3.zero, 1);
        Console.WriteLine($"Player: crouch toggled on ({p.m_crouching}); with sneak suppressed IsCrouching {p.IsCrouching()}, no-sneak flag {p.GetComponent<ZNetView>().GetZDO().GetInt(PlayerHoldsDriver.StableHash("volund.pose.no-sneak"))}");
        sneak.Dispose();
        Frames(p, Vector3.zero, 1, crouch: true);
        PoseHold jumpClaim = PlayerPose.ClaimJump(p, mod);
        Frames(p, Vector3.zero, 1, jump: true, dodge: true);
        Console.WriteLine($"Player: jump claim turned jump+dodge into a jump: up speed {p.GetVelocity().y:0.0}, dodging {p.InDodge()}");
        jumpClaim.Dispose();
        Frames(p, Vector3.zero, 100);

        // 28. Melee reach: a 1.5 hold on the sword lengthens its swing; during an outage a hold is refused.
        p.m_rightItem = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "Sword", m_itemType = ItemDrop.ItemData.SharedData.ItemType.OneHandedWeapon } };
        ReachHandle reach = MeleeReach.Hold(p, p.m_rightItem, mod, 1.5f);
        p.StartAttack(null, false);
        float range = p.m_currentAttack.m_attackRange;
        p.StopAttack();
        reach.Dispose();
        Console.WriteLine($"Player: reach hold 1.5 made the swing's range {range:0.00} (base {p.m_unarmedAttack.m_attackRange:0.00}); held while the service is down -> {Down(p, "melee-reach", () => MeleeReach.Hold(p, p.m_rightItem, mod, 1.5f) == null ? "refused" : "held")}");

        // 29. Body contacts: the player walks into a boar; during an outage the same bump is not reported.
        int contacts = 0;
        float bump = 0f;
        IDisposable watch = PlayerContacts.Watch(mod, c => { contacts++; bump = c.RelativeSpeed; });
        var boar = new GameObject("Boar", typeof(Rigidbody), typeof(CapsuleCollider), typeof(Character)).GetComponent<Character>();
        boar.GetComponent<CapsuleCollider>().center = Vector3.up;
        boar.transform.position = p.transform.position + new Vector3(0f, 0f, 1.5f);
        Frames(p, Vector3.forward, 20);
        int seen = contacts;
        Frames(p, Vector3.back, 20);
        Down(p, "player-contacts", () => { Frames(p, Vector3.forward, 30); return 0; });
        Console.WriteLine($"Player: contacts reported {seen} (last at {bump:0.0} m/s) walking into a boar; while the service is down {contacts - seen}");
        watch.Dispose();
        Frames(p, Vector3.back, 20);
        Frames(p, Vector3.zero, 20);

        // 30. Traversal input: with a frame open on a lease, attack is blocked and jump captured; a second frame is refused.
        PlayerMotion.TryStart(p, mod, (in MotionFrame f) => MotionCommand.Walk(Vector3.zero), e => { }, out lease);
        TraversalFrame frame = TraversalFrame.Open(p, lease);
        frame.Blocked = Volund.Contracts.TraversalActions.Attack;
        Frames(p, Vector3.forward, 1, jump: true, attack: true);
        Console.WriteLine($"Player: traversal frame open: attack pressed -> in attack {p.InAttack()}, refused {frame.TakeRefusal()}, jump taken by the frame {frame.TakeJump()}, move {frame.Move}; a second frame -> {(TraversalFrame.Open(p, lease) == null ? "refused" : "opened")}");

        // 31. Oriented presentation: a placed frame tilts the visual and publishes it; the camera pivots at the head.
        var visual = new GameObject("Visual");
        visual.transform.SetParent(p.transform, false);
        p.m_visual = visual;
        var camera = new GameObject("Camera", typeof(GameCamera)).GetComponent<GameCamera>();
        Vector3 feet = p.transform.position;
        frame.Place(new Vec(feet.x, feet.y, feet.z), Vec.UnitX, -Vec.UnitY, ZNet.instance.GetTimeSeconds() + 5);
        Frames(p, Vector3.zero, 1);
        bool pivot = TraversalFrame.TryCameraPivot(camera, p, out Vector3 at);
        bool clear = frame.CameraClear;
        GameObject beam = Place("Beam", p.GetHeadPoint(), new Vector3(2f, 0.2f, 0.2f));
        TraversalFrame.TryCameraPivot(camera, p, out _);
        Console.WriteLine($"Player: placed on a wall: visual up {visual.transform.up}, published up {p.GetComponent<ZNetView>().GetZDO().GetVec3("volund.frame.up", Vector3.zero)}, camera pivot {(pivot ? at.ToString() : "none")} at the head, clear {clear}; with a beam through the head clear {frame.CameraClear}");
        UnityEngine.Object.Destroy(beam);
        frame.Dispose();
        lease.Dispose();
        Console.WriteLine($"Player: after the frame closed, visual up {visual.transform.up}; a frame on an ended lease -> {(TraversalFrame.Open(p, lease) == null ? "refused" : "opened")}");

        // 32. Test input: a scripted direction walks the idle player forward; during an outage it is not applied.
        from = p.transform.position;
        bool set = TestInput.SetMoveDirection(mod, Vector3.forward);
        Frames(p, Vector3.zero, 10);
        Console.WriteLine($"Player: test input set {set}, the idle player walked {p.transform.position - from}");
        Console.WriteLine($"Player: test input set while the service is down -> {Down(p, "test-input", () => TestInput.SetMoveDirection(mod, Vector3.right))}");
        TestInput.SetMoveDirection(mod, null);
        Frames(p, Vector3.zero, 10);
    }

    /// <summary>What a call answers while a test outage holds the service down (seen from the next frame on).</summary>
    private static T Down<T>(Player p, string service, Func<T> call)
    {
        using (TestOutages.Inject(new Source("example.loader", "outage"), service, "example outage"))
        {
            Frames(p, Vector3.zero, 1);
            return call();
        }
    }

    /// <summary>The player's ground speed after a second of walking this way.</summary>
    private static float Walk(Player p, Vector3 move)
    {
        Frames(p, move, 80);
        Vector3 v = p.GetVelocity();
        Frames(p, Vector3.zero, 30);
        return new Vector3(v.x, 0f, v.z).magnitude;
    }

    /// <summary>A solid box in the scene, as terrain.</summary>
    private static GameObject Place(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = at;
        go.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        return go;
    }

    /// <summary>Frames of the game with the player's input held: scripts, physics, then Update.</summary>
    private static void Frames(Player p, Vector3 move, int count, bool jump = false, bool crouch = false, bool attack = false, bool dodge = false)
    {
        for (int i = 0; i < count; i++)
        {
            p.SetControls(move, attack, false, false, false, false, false, jump, crouch, false, false, dodge);
            Time.fixedTimeAsDouble += Time.fixedDeltaTime;
            Message(p, "FixedUpdate");
            s_send("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Time.time += Time.deltaTime;
            Message(p, "Update");
            s_send("Update");
        }
    }

    /// <summary>The engine's message call on each script of the player.</summary>
    private static void Message(Player p, string name)
    {
        foreach (MonoBehaviour part in p.GetComponents<MonoBehaviour>())
            for (Type t = part.GetType(); t != typeof(MonoBehaviour); t = t.BaseType!)
                if (t.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } m)
                { m.Invoke(part, null); break; }
    }
}
