/*
 * Tests the player-facing Api against a local player standing on a 40 by 40 box at a far-off
 * origin, with each test moving the game forward by hand through Frames. The constructor starts
 * the plug-in with the test-outage flag and makes this process a non-dedicated server with a net
 * scene. It then spawns the player with a network object of its own and runs five idle frames
 * before any test begins. Down wraps a call in an injected outage of one service and lets one
 * frame pass first, so each refusal path is checked with the outage already in force. Dispose
 * sends OnDestroy and destroys every object the test made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Volund.Contracts;
using Volund.Game;
using Volund.Registry;
using Xunit;
using Vec = System.Numerics.Vector3;

namespace Volund.Tests;

/// <summary>Player jobs: the local player on a floor, driven through the public Api frame by frame.</summary>
[Collection("plug-in")]
public class PlayerTests : IDisposable
{
    /// <summary>
    /// Mod and Rival are the two callers, and Rival is built with a third argument of -1; the
    /// motion test shows that Rival's start is refused as outranked while Mod holds the player.
    /// </summary>
    private static readonly Source Mod = new("tests", "player"), Rival = new("tests.rival", "player", -1);
    private static readonly Vector3 Origin = new(1000f, 0f, 1000f); // clear of other tests' objects
    private readonly VolundPlugin _plugin;
    /// <summary>
    /// Every object made through Body or Box is kept here so that Dispose can destroy it; the
    /// camera in the frame test is added by hand for the same reason.
    /// </summary>
    private readonly List<GameObject> _scene = new();
    private readonly Player _p;

    /// <summary>The plug-in started as the loader does (with the test-outage flag), a client world and its local player.</summary>
    public PlayerTests()
    {
        _plugin = PluginHost.Start();
        TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
        ZNet.SetServer(server: true, dedicated: false, new World("Tests", "seed", 1));
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene));
        _p = Body<Player>(Origin);
        // The player gets a network object of its own at the origin, and later tests read values
        // the plug-in writes into it.
        _p.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Origin, 1));
        _p.SetLocalPlayer();
        // The floor's top face is at the origin's height: it is 1 unit thick, centred half a unit
        // below, and reaches 20 units each way.
        Box(Origin + Vector3.down * 0.5f, new Vector3(40f, 1f, 40f));
        // Five idle frames run before any test, so the player and the plug-in have already run
        // their first updates.
        Frames(Vector3.zero, 5);
    }

    public void Dispose()
    {
        // OnDestroy goes to the plug-in first, and the scene objects are destroyed after it.
        Send("OnDestroy");
        foreach (GameObject go in _scene) UnityEngine.Object.Destroy(go);
    }

    private void Send(string message) => PluginHost.Send(_plugin, message);

    private T Body<T>(Vector3 at) where T : Component
    {
        // The Rigidbody and collider are listed before T, so they exist when T is added. The
        // collider is lifted one unit so that a default capsule of height 2 spans from the given
        // point up to 2 above it.
        var go = new GameObject(typeof(T).Name, typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZNetView), typeof(T));
        go.GetComponent<CapsuleCollider>().center = Vector3.up;
        go.transform.position = at;
        _scene.Add(go);
        return go.GetComponent<T>();
    }

    private void Box(Vector3 at, Vector3 size)
    {
        // The box is put on the terrain layer, and its mesh is given only bounds of the given size
        // around the box's centre.
        var go = new GameObject("Box") { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = at;
        go.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        _scene.Add(go);
    }

    /// <summary>Game frames with the player's input held: its scripts, the plug-in, physics, then Update.</summary>
    private void Frames(Vector3 move, int count, bool jump = false, bool crouch = false, bool attack = false)
    {
        for (int i = 0; i < count; i++)
        {
            // The same held input is set before every frame: move and attack come first, jump and
            // crouch sit in the eighth and ninth places, and every other flag is off.
            _p.SetControls(move, attack, false, false, false, false, false, jump, crouch, false, false, false);
            // In each frame, fixed time advances and the player and then the plug-in run
            // FixedUpdate. Physics then steps once by the fixed delta, game time advances, and the
            // player and plug-in run Update.
            Time.fixedTimeAsDouble += Time.fixedDeltaTime;
            PluginHost.Message(_p, "FixedUpdate");
            Send("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Time.time += Time.deltaTime;
            PluginHost.Message(_p, "Update");
            Send("Update");
        }
    }

    /// <summary>A call made while a test outage holds the service down, from the frame after it began.</summary>
    private T Down<T>(string service, Func<T> call)
    {
        // The outage lasts until the using block ends, so the call runs while it holds and the
        // service comes back afterwards.
        using (TestOutages.Inject(new Source("tests", "outage"), service, "test"))
        {
            // One frame passes under the outage first, so the call sees the state from the frame
            // after the outage began.
            Frames(Vector3.zero, 1);
            return call();
        }
    }

    /// <summary>
    /// Every drive in these tests uses the same body, fall and pose modes, so only the velocity
    /// differs.
    /// </summary>
    private static MotionCommand Drive(Vector3 v) => MotionCommand.Drive(v, BodyMode.ControllerGravity, 0f, FallMode.Vanilla, MotionPose.Coasting);

    [Fact]
    public void AMotionLeaseDrivesThePlayerAndALowerRankedLeaseIsRefused()
    {
        MotionEnd? ended = null;
        int steps = 0;
        // For its first ten calls the step function returns a drive of 3 along x, and after that
        // it returns Finish; the end callback records how the lease ended.
        Assert.True(PlayerMotion.TryStart(_p, Mod, (in MotionFrame f) => ++steps <= 10 ? Drive(new Vector3(3f, 0f, 0f)) : MotionCommand.Finish(), e => ended = e, out MotionLease lease));
        Frames(Vector3.zero, 10);
        // The player moves 0.6, which is 3 units a second times ten frames of 0.02 seconds each,
        // checked to two decimals.
        Assert.Equal(0.6f, _p.transform.position.x - Origin.x, 2);
        // Rival asks while Mod's lease is still active, and its start is rejected with the reason
        // OutrankedNow.
        var second = PlayerMotion.Start(_p, Rival, (ref Frame f) => Command.Walk(Vec.Zero), e => { });
        Assert.Equal((StartState.Reject, Refusal.OutrankedNow), (second.State, second.Reason));
        // In the next two frames the step function returns Finish, after which the lease has ended
        // as Released and is no longer active.
        Frames(Vector3.zero, 2);
        Assert.Equal(MotionEnd.Released, ended);
        Assert.False(lease.IsActive);
    }

    [Fact]
    public void AGateIsDroppedOnTheUpdateAfterItsPlayerIsDestroyed()
    {
        Player other = Body<Player>(Origin + Vector3.right * 5f);
        // The gate is put on a second player, not the local one, and its callback returns null.
        MotionGate gate = PlayerMotion.AddGate(Rival, other, p => null);
        Frames(Vector3.zero, 1);
        Assert.False(gate.Gate.Removed);
        UnityEngine.Object.Destroy(other.gameObject);
        // The gate is only reported removed after one more frame has run, not at the Destroy call.
        Frames(Vector3.zero, 1);
        Assert.True(gate.Gate.Removed);
    }

    [Fact]
    public void AWalkAfterAPointModeDriveGivesTheBodyItsGravityBack()
    {
        int steps = 0;
        // The first step drives at zero velocity and every later step walks, so the body's gravity
        // is checked after each of the first two frames.
        PlayerMotion.TryStart(_p, Mod, (in MotionFrame f) => ++steps == 1 ? Drive(Vector3.zero) : MotionCommand.Walk(Vector3.zero), e => { }, out MotionLease lease);
        Frames(Vector3.zero, 1);
        // While the drive runs the body's own gravity is off, and after the walk it is back on.
        Assert.False(_p.m_body.useGravity);
        Frames(Vector3.zero, 1);
        Assert.True(_p.m_body.useGravity);
        lease.Dispose();
    }

    [Fact]
    public void AFootprintAimedAtACliffFitsItsFaceAndIsRefusedInOpenAirOrWhileItsServiceIsDown()
    {
        // The wall is 1 wide, 3 tall and 4 deep, centred 2.5 along x, so its near face is at x = 2
        // from the origin, and it stands on the floor.
        Box(Origin + new Vector3(2.5f, 1.5f, 0f), new Vector3(1f, 3f, 4f));
        _scene[^1].AddComponent<Heightmap>();
        // Each aim targets a point 2 units from the eye along the given direction, and the three
        // numbers are the same for every aim.
        FixedSurface.Footprint Aim(Vector3 direction, out SurfaceRefusal refusal) =>
            FixedSurface.Aim(_p, _p.GetEyePoint() + direction * 2f, 3f, 0.05f, 0.9f, out refusal);

        FixedSurface.Footprint print = Aim(Vector3.right, out SurfaceRefusal onWall);
        Assert.Equal(SurfaceRefusal.None, onWall);
        // Aimed right at the wall, the footprint's up is -1 along x, which is the face's outward
        // normal, and its aim point lies on the face at x = 2.
        Assert.Equal(-1f, print.Up.x, 3);
        Assert.Equal(2f, print.AimPoint.x - Origin.x, 2);
        // Aimed backward, into open air, no footprint comes back and the refusal is NoGround.
        Assert.Null(Aim(Vector3.back, out SurfaceRefusal offWall));
        Assert.Equal(SurfaceRefusal.NoGround, offWall);
        SurfaceRefusal down = SurfaceRefusal.None;
        // The same aim as the first, made under a surface-footprints outage, gives null with the
        // refusal Unavailable. The down variable is assigned inside the lambda.
        Assert.Null(Down("surface-footprints", () => Aim(Vector3.right, out down)));
        Assert.Equal(SurfaceRefusal.Unavailable, down);
    }

    [Fact]
    public void WindDriftsTheIdlePlayerAsScaledAndStaysOffWhileItsServiceIsDown()
    {
        // The wind pushes 4 along x on every player at every point.
        WindSource wind = Wind.Register(Mod, (pl, at) => new Vector3(4f, 0f, 0f), new WindResponse(0.2f, 1f, 0.2f, 0.5f));
        Frames(Vector3.zero, 20);
        float drift = wind.CurrentDrift.x;
        // After 20 idle frames the drift is above 0.5 and the player has moved more than 0.1 along
        // x.
        Assert.True(drift > 0.5f && _p.transform.position.x - Origin.x > 0.1f);
        // Rival scales Mod's wind on this player to a quarter for the next 20 frames, and the
        // drift must then be at most half its earlier value.
        using (Wind.ScaleFor(Rival, _p, Mod, 0.25f))
            Frames(Vector3.zero, 20);
        Assert.InRange(wind.CurrentDrift.x, 0f, drift * 0.5f);
        wind.Dispose();
        // A registration made under a wind outage comes back inactive.
        Assert.False(Down("wind", () => Wind.Register(Rival, (pl, at) => Vector3.one, default).IsActive));
    }

    [Fact]
    public void ASpeedHoldScalesTheJogAndAHoldOnAnotherPlayerIsRefused()
    {
        using SpeedHandle speed = PlayerSpeed.Hold(_p, Mod, 1.5f);
        // The player gets 60 frames of forward input before its speed is checked. At a 1.5 hold
        // the speed is 6, which puts the unscaled jog at 4.
        Frames(Vector3.forward, 60);
        Assert.Equal(6f, _p.GetVelocity().z, 2);
        // A hold on a player other than the local one returns null.
        Assert.Null(PlayerSpeed.Hold(Body<Player>(Origin + new Vector3(10f, 0f, 10f)), Mod, 2f));
    }

    [Fact]
    public void AKnockbackHoldScalesAPushbackAndIsRefusedWhileItsServiceIsDown()
    {
        // With a 0.5 hold, a pushback of 10 gives a push force of magnitude 5, and the hold ends
        // with the using block.
        using (PlayerKnockback.Hold(_p, Mod, 0.5f))
            _p.ApplyPushback(Vector3.back, 10f);
        Assert.Equal(5f, _p.m_pushForce.magnitude, 3);
        Assert.Null(Down("player-knockback", () => PlayerKnockback.Hold(_p, Mod, 0.5f)));
    }

    [Fact]
    public void PoseClaimsTakeTheCrouchPressHideSneakingAndMakeTheClaimedJump()
    {
        // After a crouch frame, the claim hands back the press with grounded set, and the player
        // is not crouching. A second claim by the same source is refused while the first is held.
        CrouchClaim crouch = PlayerPose.ClaimCrouch(_p, Mod);
        Frames(Vector3.zero, 1, crouch: true);
        Assert.True(crouch.TryTakePress(out bool grounded) && grounded && !_p.IsCrouching());
        Assert.Null(PlayerPose.ClaimCrouch(_p, Mod));
        crouch.Dispose();
        // While sneaking is suppressed, the crouch input still sets m_crouching but IsCrouching
        // stays false. The plug-in also writes 1 under the no-sneak key on the player's network
        // object.
        using (PlayerPose.SuppressSneak(_p, Mod))
        {
            Frames(Vector3.zero, 1, crouch: true);
            Assert.True(_p.m_crouching && !_p.IsCrouching());
            Assert.Equal(1, _p.GetComponent<ZNetView>().GetZDO().GetInt(PlayerHoldsDriver.StableHash("volund.pose.no-sneak")));
        }
        // After the suppression ends, one more crouch frame runs before the jump claim. With the
        // claim held, a jump frame leaves an upward velocity above 7.
        Frames(Vector3.zero, 1, crouch: true);
        using (PlayerPose.ClaimJump(_p, Mod))
            Frames(Vector3.zero, 1, jump: true);
        Assert.True(_p.GetVelocity().y > 7f);
    }

    [Fact]
    public void AReachHoldLengthensTheSwingAndIsRefusedWhileItsServiceIsDown()
    {
        // The right-hand item is made with only its shared name set.
        _p.m_rightItem = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "Sword" } };
        using (MeleeReach.Hold(_p, _p.m_rightItem, Mod, 1.5f))
            _p.StartAttack(null, false);
        // A 1.5 hold gives a range of 2.25, so this attack's unheld range is 1.5.
        Assert.Equal(2.25f, _p.m_currentAttack.m_attackRange, 3);
        Assert.Null(Down("melee-reach", () => MeleeReach.Hold(_p, _p.m_rightItem, Mod, 1.5f)));
    }

    [Fact]
    public void WalkingIntoACreatureIsReportedButNotWhileTheServiceIsDown()
    {
        var speeds = new List<float>();
        using IDisposable watch = PlayerContacts.Watch(Mod, c => speeds.Add(c.RelativeSpeed));
        // A creature body stands 1.5 ahead along z, in the player's path when walking forward.
        Body<Character>(Origin + new Vector3(0f, 0f, 1.5f));
        Frames(Vector3.forward, 20);
        // Twenty frames of walking forward report exactly one contact, at a relative speed of 4.
        Assert.Equal(4f, Assert.Single(speeds), 2);
        // The player backs off before the outage, so the next approach would be a fresh contact.
        Frames(Vector3.back, 20);
        // Thirty forward frames run inside the outage, and no new contact is reported; the lambda
        // returns 0 only to fit Down's signature.
        Down("player-contacts", () => { Frames(Vector3.forward, 30); return 0; });
        Assert.Single(speeds);
    }

    [Fact]
    public void ATraversalFrameBlocksTheAttackAndTakesTheJumpAndASecondFrameIsRefused()
    {
        // A traversal frame is opened on a motion lease, and this one walks in place.
        PlayerMotion.TryStart(_p, Mod, (in MotionFrame f) => MotionCommand.Walk(Vector3.zero), e => { }, out MotionLease lease);
        using TraversalFrame frame = TraversalFrame.Open(_p, lease);
        // With attack blocked, a frame with attack and jump held starts no attack. The frame
        // records a refusal and keeps the jump for the caller to take.
        frame.Blocked = TraversalActions.Attack;
        Frames(Vector3.forward, 1, jump: true, attack: true);
        Assert.True(!_p.InAttack() && frame.TakeRefusal() && frame.TakeJump());
        // While the first frame is open on this lease, opening a second returns null.
        Assert.Null(TraversalFrame.Open(_p, lease));
    }

    [Fact]
    public void APlacedFrameTiltsTheVisualAndPivotsTheCameraUnlessSomethingIsAtTheHead()
    {
        PlayerMotion.TryStart(_p, Mod, (in MotionFrame f) => MotionCommand.Walk(Vector3.zero), e => { }, out MotionLease lease);
        // The player gets a visual child and the scene a game camera, so the tilt and the camera
        // pivot have objects to act on.
        _p.m_visual = new GameObject("Visual");
        _p.m_visual.transform.SetParent(_p.transform, false);
        var camera = new GameObject("Camera", typeof(GameCamera)).GetComponent<GameCamera>();
        _scene.Add(camera.gameObject);
        using TraversalFrame frame = TraversalFrame.Open(_p, lease, input: false);
        // The frame is placed at the origin's ground for 5 seconds of network time. After one
        // frame, the second argument shows up as both the visual's up and the up written to the
        // network object.
        frame.Place(new Vec(Origin.x, 0f, Origin.z), Vec.UnitX, -Vec.UnitY, ZNet.instance.GetTimeSeconds() + 5);
        Frames(Vector3.zero, 1);
        Assert.Equal(Vector3.right, _p.m_visual.transform.up);
        Assert.Equal(Vector3.right, _p.GetComponent<ZNetView>().GetZDO().GetVec3("volund.frame.up", Vector3.zero));
        Assert.True(TraversalFrame.TryCameraPivot(camera, _p, out Vector3 pivot) && frame.CameraClear);
        Assert.Equal(_p.GetHeadPoint(), pivot);
        // A thin box at the head point stands in the way, and the next pivot call reports the
        // camera as not clear.
        Box(_p.GetHeadPoint(), new Vector3(2f, 0.2f, 0.2f));
        TraversalFrame.TryCameraPivot(camera, _p, out _);
        Assert.False(frame.CameraClear);
        // Under an oriented-presentation outage, no pivot is given.
        Assert.False(Down("oriented-presentation", () => TraversalFrame.TryCameraPivot(camera, _p, out _)));
    }

    [Fact]
    public void TestInputWalksTheIdlePlayerAndIsNotAppliedWhileItsServiceIsDown()
    {
        // The set move direction must walk the idle player more than 0.3 along z in 10 frames.
        Assert.True(TestInput.SetMoveDirection(Mod, Vector3.forward));
        Frames(Vector3.zero, 10);
        Assert.True(_p.transform.position.z - Origin.z > 0.3f);
        // Under a test-input outage the setter returns false, and afterwards the direction is
        // cleared with null.
        Assert.False(Down("test-input", () => TestInput.SetMoveDirection(Mod, Vector3.right)));
        TestInput.SetMoveDirection(Mod, null);
    }
}
