/*
 * Holds one static readonly entry for each game and Unity physics member the motion and wind code
 * touches, built with the factories imported from Declare. Each entry carries a dotted id, a
 * reason, the owning assembly, the declaring type and member name, the scope and signature, and
 * the features that need it. Game types are written bare ("Player", "ZNetView"), while Unity types
 * are fully qualified. The entries fall into hook points, release hooks, admission queries, game
 * state, animator parameter names, Unity physics members, and assumptions that point back at
 * earlier entries. C# runs static field initialisers in textual order, so anything an entry refers
 * to must be declared above it.
 */
using System;
using static Volund.Registry.Declare;

namespace Volund.Registry.Dependencies
{
  /// <summary>
  ///   Every engine member the motion layer and its wind interlock
  ///   depend on, declared with why and what breaks. The motion layer patches
  ///   Valheim's Character and Player.
  /// </summary>
  internal static class MotionDependencies
  {
    /// <summary>
    /// Owner name for every member declared by the game itself, such as Character, Player, ZNetView
    /// and ZSyncAnimation.
    /// </summary>
    const string Game = "assembly_valheim";
    /// <summary>
    /// Owner name for the Unity physics members: Rigidbody, Collider, Collision, ContactPoint,
    /// PhysicsMaterial and Physics.
    /// </summary>
    const string Physics = "UnityEngine.PhysicsModule";

    /// <summary>
    /// Shared need lists for the most common feature sets, declared first so the entries below
    /// never read them before they are assigned. An entry that needs a different set builds its own
    /// array inline, as UpdateWalking does.
    /// </summary>
    static readonly Need[] MotionOnly = { Need.Required(ServiceCatalog.Motion) };
    /// <summary>
    /// Used by the drift point ApplyGroundForce and by the assumption that it runs once per walking
    /// tick, the two places where motion and wind share one member.
    /// </summary>
    static readonly Need[] MotionAndWind = { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind) };
    /// <summary>
    /// Motion marked Optional rather than Required; used by the ground-contact fields, the
    /// landing-damage assumption, WaterContact, LastAttachBody and every animator parameter name.
    /// </summary>
    static readonly Need[] MotionOptional = { Need.Optional(ServiceCatalog.Motion) };

    /// <summary>
    /// Declared as watched, not hooked. Together with UpdateMotion it backs the owner-only
    /// assumption, which lets the hooks reject remote players cheaply.
    /// </summary>
    internal static readonly MethodDependency CustomFixedUpdate = Method(
        "character.custom-fixed-update", "Per-tick entry for every character; watched because it decides who reaches UpdateMotion (owner only).",
        Game, "Character", "CustomFixedUpdate", Scope.Instance, "void", new[] { "float" },
        needs: MotionOnly);
    /// <summary>
    /// Named by three assumptions: owner-only dispatch, per-tick friction reset and the swim-exit
    /// grace. A game change to this method's branching can break any of them.
    /// </summary>
    internal static readonly MethodDependency UpdateMotion = Method(
        "character.update-motion", "Prefix point once per physics tick, before the game picks walking, swimming or flying: expiry and ownership checks.",
        Game, "Character", "UpdateMotion", Scope.Instance, "void", new[] { "float" },
        needs: MotionOnly);
    /// <summary>
    /// The wind decision made in this prefix is cached and later applied in the ApplyGroundForce
    /// postfix of the same tick. This prefix must therefore run first, which holds as long as
    /// UpdateWalking itself calls ApplyGroundForce.
    /// </summary>
    internal static readonly MethodDependency UpdateWalking = Method(
        "character.update-walking", "Prefix point where a controller replaces the walking branch for one player, and where walking wind is sampled and decided before the game's walking starts.",
        Game, "Character", "UpdateWalking", Scope.Instance, "void", new[] { "float" },
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Hooked as well as walking, because the game keeps choosing this branch for a short grace
    /// period after the player leaves swim depth. A controller that replaced walking alone would
    /// lose the player during that time.
    /// </summary>
    internal static readonly MethodDependency UpdateSwimming = Method(
        "character.update-swimming", "Prefix point where a controller replaces the swimming branch, including the grace period after leaving water.",
        Game, "Character", "UpdateSwimming", Scope.Instance, "void", new[] { "float" },
        needs: MotionOnly);
    /// <summary>
    /// When a tick is refused, this later step is skipped along with the walking or swimming
    /// branch. Otherwise the game would still move the local player in a tick the controller gave
    /// up.
    /// </summary>
    internal static readonly MethodDependency UpdateSinkingPlatform = Method(
        "character.update-sinking-platform", "Prefix point: skipped with the game's branch when a tick is refused after a consumer callback (it is the one later part of UpdateMotion that moves the local player).",
        Game, "Character", "UpdateSinkingPlatform", Scope.Instance, "void", new[] { "float" },
        needs: MotionOnly);
    /// <summary>
    /// The first parameter is declared by reference, so its type string carries "ref". The postfix
    /// adds drift to the target velocity there, and the GroundForceInsideWalking assumption
    /// guarantees the addition happens once per tick.
    /// </summary>
    internal static readonly MethodDependency ApplyGroundForce = Method(
        "character.apply-ground-force", "Postfix point where drift is added to the walking target velocity, once per tick (shared by motion and wind; wind applies only what its UpdateWalking prefix cached).",
        Game, "Character", "ApplyGroundForce", Scope.Instance, "void", new[] { "ref UnityEngine.Vector3", "UnityEngine.Vector3" },
        needs: MotionAndWind);
    /// <summary>
    /// Hooked with only optional Motion need. Its prefix reads the contact flag, contact normal and
    /// current ground collider declared below, and it must act before the game's landing or damage
    /// callbacks release a hold.
    /// </summary>
    internal static readonly MethodDependency UpdateGroundContact = Method(
        "character.update-ground-contact", "Prefix: remove incoming held momentum into ground when the game judges the fall, before any landing or damage callback can release the hold.",
        Game, "Character", "UpdateGroundContact", Scope.Instance, "void", new[] { "float" },
        needs: MotionOptional);

    // ---------------------------------------------------------------- release
    internal static readonly MethodDependency PlayerOnDeath = Method(
        "player.on-death", "Prefix point that ends an active controller before the game runs its death handling.",
        Game, "Player", "OnDeath", Scope.Instance, "void", Array.Empty<string>(),
        needs: MotionOnly);
    /// <summary>
    /// Declared with its bool return and its three parameters: position, rotation and a bool. The
    /// release runs in a postfix, so it can act only after the game reports the teleport as done.
    /// </summary>
    internal static readonly MethodDependency PlayerTeleportTo = Method(
        "player.teleport-to", "Postfix point that ends an active controller after a successful teleport.",
        Game, "Player", "TeleportTo", Scope.Instance, "bool", new[] { "UnityEngine.Vector3", "UnityEngine.Quaternion", "bool" },
        needs: MotionOnly);
    /// <summary>
    /// The signature lists all eight parameters in order. Any parameter the game adds or reorders
    /// changes this declaration.
    /// </summary>
    internal static readonly MethodDependency PlayerAttachStart = Method(
        "player.attach-start", "Prefix point that ends an active controller when the player attaches to a chair, bed, ship or similar.",
        Game, "Player", "AttachStart", Scope.Instance, "void",
        new[] { "UnityEngine.Transform", "UnityEngine.GameObject", "bool", "bool", "bool", "string", "UnityEngine.Vector3", "UnityEngine.Transform" },
        needs: MotionOnly);
    /// <summary>
    /// Takes a single bool. The release happens in a prefix, before the game changes the sleep
    /// state.
    /// </summary>
    internal static readonly MethodDependency PlayerSetSleeping = Method(
        "player.set-sleeping", "Prefix point that ends an active controller when the player falls asleep.",
        Game, "Player", "SetSleeping", Scope.Instance, "void", new[] { "bool" },
        needs: MotionOnly);
    /// <summary>
    /// Also needed by OrientedPresentation, so destroying a player's object forgets it there as
    /// well as in the motion layer.
    /// </summary>
    internal static readonly MethodDependency PlayerOnDestroy = Method(
        "player.on-destroy", "Prefix point that forgets a controlled player whose object is destroyed (logout, unload).",
        Game, "Player", "OnDestroy", Scope.Instance, "void", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.OrientedPresentation) });

    // ------------------------------------------------------------ decisions
    internal static readonly MethodDependency IsOnGround = Method(
        "character.is-on-ground", "Ground contact: chooses between walking with drift and driving the body, and between ground and air wind.",
        Game, "Character", "IsOnGround", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.SurfaceFootprints), Need.Required(ServiceCatalog.TraversalInput) });
    /// <summary>
    /// Character.InWater is declared here as WaterContact. The field named InWater further down is
    /// the animator's "inWater" parameter, not this method.
    /// </summary>
    internal static readonly MethodDependency WaterContact = Method(
        "character.in-water", "Water contact at any positive depth, including wading.",
        Game, "Character", "InWater", Scope.Instance, "bool", Array.Empty<string>(),
        needs: MotionOptional);
    /// <summary>
    /// Stricter than WaterContact: wading counts as water contact but not as swim depth. Only swim
    /// depth ends coasting.
    /// </summary>
    internal static readonly MethodDependency InLiquidSwimDepth = Method(
        "character.in-liquid-swim-depth", "Swim depth test: a controller treats deep water differently and ends coasting on entering it.",
        Game, "Character", "InLiquidSwimDepth", Scope.Instance, "bool", Array.Empty<string>(),
        needs: MotionOnly);
    /// <summary>
    /// Read only for reporting in frames and traces; no decision in these entries rests on it.
    /// </summary>
    internal static readonly MethodDependency IsSwimming = Method(
        "character.is-swimming", "Swimming state, reported in controller frames and traces.",
        Game, "Character", "IsSwimming", Scope.Instance, "bool", Array.Empty<string>(),
        needs: MotionOnly);
    /// <summary>
    /// One point serves both uses, so force origin and wind sampling move together if the game
    /// changes how the centre is computed.
    /// </summary>
    internal static readonly MethodDependency GetCenterPoint = Method(
        "character.get-center-point", "Body centre: the point forces are measured from and wind is sampled at.",
        Game, "Character", "GetCenterPoint", Scope.Instance, "UnityEngine.Vector3", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// This query and the following ones through PlayerGetDoodadController are admission checks:
    /// when any reports true, a controller refuses the player. IsTeleporting and IsAttached also
    /// list Wind, so they stop wind pushes too.
    /// </summary>
    internal static readonly MethodDependency IsDead = Method(
        "character.is-dead", "A dead player cannot be controlled.",
        Game, "Character", "IsDead", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Health), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Needed by Motion, Wind and Health, so a teleporting player is left alone by all three.
    /// </summary>
    internal static readonly MethodDependency IsTeleporting = Method(
        "character.is-teleporting", "A teleporting player is neither controlled nor pushed by wind.",
        Game, "Character", "IsTeleporting", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Health) });
    /// <summary>
    /// Debug flight already moves the body, and a controller writing velocity at the same time
    /// would fight it.
    /// </summary>
    internal static readonly MethodDependency IsDebugFlying = Method(
        "character.is-debug-flying", "Debug flight owns the body; a controller stays out of its way.",
        Game, "Character", "IsDebugFlying", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Health) });
    /// <summary>
    /// Shares its needs with GetCenterPoint and Body: Motion, Wind and Bodies.
    /// </summary>
    internal static readonly MethodDependency IsAttached = Method(
        "character.is-attached", "An attached player (chair, ship, bed) is neither controlled nor pushed by wind.",
        Game, "Character", "IsAttached", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Declared on Character, unlike the sleeping and doodad checks, which are declared on Player.
    /// </summary>
    internal static readonly MethodDependency IsRiding = Method(
        "character.is-riding", "A riding player is not controlled.",
        Game, "Character", "IsRiding", Scope.Instance, "bool", Array.Empty<string>(),
        needs: MotionOnly);
    internal static readonly MethodDependency IsSitting = Method(
        "character.is-sitting", "A sitting player is not controlled.",
        Game, "Character", "IsSitting", Scope.Instance, "bool", Array.Empty<string>(),
        needs: MotionOnly);
    /// <summary>
    /// When this reports true the player is refused. While driven, the "encumbered" animator flag
    /// below is cleared for the same player.
    /// </summary>
    internal static readonly MethodDependency IsEncumbered = Method(
        "character.is-encumbered", "An encumbered player is not controlled.",
        Game, "Character", "IsEncumbered", Scope.Instance, "bool", Array.Empty<string>(),
        needs: MotionOnly);
    /// <summary>
    /// The CutsceneTag assumption below explains why admission also looks at the animator state
    /// directly.
    /// </summary>
    internal static readonly MethodDependency InCutscene = Method(
        "character.in-cutscene", "A player in a cutscene is not controlled.",
        Game, "Character", "InCutscene", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Health) });
    internal static readonly MethodDependency InBed = Method(
        "character.in-bed", "A player in bed is not controlled.",
        Game, "Character", "InBed", Scope.Instance, "bool", Array.Empty<string>(),
        needs: MotionOnly);
    /// <summary>
    /// Declared on Player, and additionally optional for WorldClock.
    /// </summary>
    internal static readonly MethodDependency PlayerIsSleeping = Method(
        "player.is-sleeping", "A sleeping player is not controlled.",
        Game, "Player", "IsSleeping", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Optional(ServiceCatalog.WorldClock) });
    /// <summary>
    /// The return type is the game's own interface, written without a namespace like the other game
    /// types.
    /// </summary>
    internal static readonly MethodDependency PlayerGetDoodadController = Method(
        "player.get-doodad-controller", "A player steering something (ship, cart) is not controlled.",
        Game, "Player", "GetDoodadController", Scope.Instance, "IDoodadController", Array.Empty<string>(),
        needs: MotionOnly);
    /// <summary>
    /// Together with UpdateRotation, decides whether a driven player with no movement input still
    /// turns toward the camera.
    /// </summary>
    internal static readonly MethodDependency AlwaysRotateCamera = Method(
        "character.always-rotate-camera", "Whether a driven player turns to face the camera even without movement input.",
        Game, "Character", "AlwaysRotateCamera", Scope.Instance, "bool", Array.Empty<string>(),
        needs: MotionOnly);
    /// <summary>
    /// Returns float and takes two floats and a bool. It works with TurnSpeed and the two
    /// turn-velocity fields, which keep the turn animation continuous while driven.
    /// </summary>
    internal static readonly MethodDependency UpdateRotation = Method(
        "character.update-rotation", "Turns a driven player toward the movement or camera direction, as vanilla walking would.",
        Game, "Character", "UpdateRotation", Scope.Instance, "float", new[] { "float", "float", "bool" },
        needs: MotionOnly);
    /// <summary>
    /// Needed because the replaced movement branch is what normally calls it; without this call the
    /// look direction would freeze while driven.
    /// </summary>
    internal static readonly MethodDependency UpdateEyeRotation = Method(
        "character.update-eye-rotation", "Keeps the look direction current while a controller replaces the movement branch that normally updates it.",
        Game, "Character", "UpdateEyeRotation", Scope.Instance, "void", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.OrientedPresentation) });
    /// <summary>
    /// Needed by eleven features. Paired with IsOwner, it gates every write to another player's
    /// state.
    /// </summary>
    internal static readonly MethodDependency ZNetViewIsValid = Method(
        "znetview.is-valid", "Ownership check: never write to a player whose network view is gone.",
        Game, "ZNetView", "IsValid", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Health), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies), Need.Required(ServiceCatalog.PlayerContacts), Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.SurfaceFootprints), Need.Required(ServiceCatalog.OrientedPresentation), Need.Required(ServiceCatalog.TraversalInput), Need.Required(ServiceCatalog.BodyHolds), Need.Required(ServiceCatalog.TestInput) });
    /// <summary>
    /// Same feature list as IsValid, plus Growth.
    /// </summary>
    internal static readonly MethodDependency ZNetViewIsOwner = Method(
        "znetview.is-owner", "Ownership check: only the owning machine may move a player.",
        Game, "ZNetView", "IsOwner", Scope.Instance, "bool", Array.Empty<string>(),
        needs: new[] { Need.Required(ServiceCatalog.Growth), Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Health), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies), Need.Required(ServiceCatalog.PlayerContacts), Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.SurfaceFootprints), Need.Required(ServiceCatalog.OrientedPresentation), Need.Required(ServiceCatalog.TraversalInput), Need.Required(ServiceCatalog.BodyHolds), Need.Required(ServiceCatalog.TestInput) });

    // ------------------------------------------------------------- reads
    internal static readonly FieldDependency LocalPlayer = Field(
        "player.local-player", "The local player: the only character this machine may control, push or feed test input to.",
        Game, "Player", "m_localPlayer", Scope.Static, "Player",
        needs: new[] { Need.Optional(ServiceCatalog.PeerChannel), Need.Required(ServiceCatalog.ServerRecords), Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.TestInput), Need.Optional(ServiceCatalog.Diagnostics), Need.Required(ServiceCatalog.Items), Need.Required(ServiceCatalog.PlayerContacts), Need.Required(ServiceCatalog.PlayerSpeed), Need.Required(ServiceCatalog.PlayerKnockback), Need.Required(ServiceCatalog.MeleeReach), Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.SurfaceFootprints), Need.Required(ServiceCatalog.OrientedPresentation), Need.Required(ServiceCatalog.TraversalInput), Need.Optional(ServiceCatalog.WorldClock), Need.Required(ServiceCatalog.DamageCredit) });
    /// <summary>
    /// Every driven-tick write, whether velocity, angular velocity, gravity switch or collision
    /// mode, goes through this reference and the Rigidbody properties declared under Unity.
    /// </summary>
    internal static readonly FieldDependency Body = Field(
        "character.body", "The player's rigidbody: velocity, gravity and collision mode are written through it.",
        Game, "Character", "m_body", Scope.Instance, "UnityEngine.Rigidbody",
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Its material, reached through ColliderMaterial, has its friction zeroed.
    /// FrictionResetEachTick says the game restores that material every tick, so the zero must be
    /// rewritten on each driven tick.
    /// </summary>
    internal static readonly FieldDependency Collider = Field(
        "character.collider", "The player's capsule: its friction material is zeroed while a controller drives the body.",
        Game, "Character", "m_collider", Scope.Instance, "UnityEngine.CapsuleCollider",
        needs: MotionOnly);
    /// <summary>
    /// Source of the ZNetView that IsValid and IsOwner are called on.
    /// </summary>
    internal static readonly FieldDependency NView = Field(
        "character.nview", "The player's network view, for the ownership check.",
        Game, "Character", "m_nview", Scope.Instance, "ZNetView",
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Health), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies), Need.Required(ServiceCatalog.PlayerContacts), Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.SurfaceFootprints), Need.Required(ServiceCatalog.OrientedPresentation), Need.Required(ServiceCatalog.TraversalInput), Need.Required(ServiceCatalog.PeerChannel), Need.Required(ServiceCatalog.TestInput) });
    /// <summary>
    /// Pose data flows here: a parameter name goes through AnimatorGetHash to an int id, and that
    /// id goes to SetFloat or SetBool on this animator, so other players see the pose.
    /// </summary>
    internal static readonly FieldDependency ZAnim = Field(
        "character.zanim", "The synchronised animator: a driven player's pose is written here so other players see it.",
        Game, "Character", "m_zanim", Scope.Instance, "ZSyncAnimation",
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.PlayerPose) });
    /// <summary>
    /// Read as the controller's steering and written by test input. Test input therefore changes
    /// what a controller steers by.
    /// </summary>
    internal static readonly FieldDependency MoveDir = Field(
        "character.move-dir", "World-space movement input: read as steering by a controller, overwritten by test input.",
        Game, "Character", "m_moveDir", Scope.Instance, "UnityEngine.Vector3",
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.TestInput), Need.Required(ServiceCatalog.Bodies), Need.Optional(ServiceCatalog.BodyHolds) });
    /// <summary>
    /// Forces are projected onto the plane with this normal. On a flat floor with normal (0, 1, 0),
    /// a force (3, -2, 0) projects to (3, 0, 0).
    /// </summary>
    internal static readonly FieldDependency LastGroundNormal = Field(
        "character.last-ground-normal", "Surface normal under the player, for projecting forces onto the ground.",
        Game, "Character", "m_lastGroundNormal", Scope.Instance, "UnityEngine.Vector3",
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.SurfaceFootprints) });
    /// <summary>
    /// The first of three contact fields read around UpdateGroundContact; all three are optional
    /// for Motion.
    /// </summary>
    internal static readonly FieldDependency HasGroundContact = Field(
        "character.has-ground-contact", "The contact flag UpdateGroundContact tests before judging and consuming a fall.",
        Game, "Character", "m_groundContact", Scope.Instance, "bool",
        needs: MotionOptional);
    /// <summary>
    /// The normal the game itself will land on, which lets a held momentum be cut along the same
    /// direction the game judges.
    /// </summary>
    internal static readonly FieldDependency GroundContactNormal = Field(
        "character.ground-contact-normal", "The normal selected by the native solver for the upcoming landing.",
        Game, "Character", "m_groundContactNormal", Scope.Instance, "UnityEngine.Vector3",
        needs: MotionOptional);
    /// <summary>
    /// The entry id says current ground collider, but the member is m_lowestContactCollider.
    /// Because the game clears it once the contact is consumed, a non-null value means contact in
    /// the latest solve, not contact still inside the ground grace time.
    /// </summary>
    internal static readonly FieldDependency CurrentGroundCollider = Field(
        "character.current-ground-collider", "Ground collider in the latest solve. Cleared after consumption, so a current-contact query excludes ground grace.", Game, "Character", "m_lowestContactCollider", Scope.Instance,
        "UnityEngine.Collider", needs: MotionOptional);
    /// <summary>
    /// Its velocity at the feet comes from GetPointVelocity and is reported as the support
    /// velocity. On a moving ship this is the deck's own motion.
    /// </summary>
    internal static readonly FieldDependency LastGroundBody = Field(
        "character.last-ground-body", "The moving body the player last stood on (a ship, a cart), whose velocity a controller's frame reports as the support velocity.",
        Game, "Character", "m_lastGroundBody", Scope.Instance, "UnityEngine.Rigidbody",
        needs: new[] { Need.Optional(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Frames report the raw time. With the game's 0.2 s grace, a value of 0.15 still counts as
    /// grounded in the game's own test, while 0.25 does not.
    /// </summary>
    internal static readonly FieldDependency LastGroundTouch = Field(
        "character.last-ground-touch", "Seconds since the last ground contact (the game's own ground test adds a 0.2 s grace on top); reported in frames.",
        Game, "Character", "m_lastGroundTouch", Scope.Instance, "float",
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.SurfaceFootprints) });
    /// <summary>
    /// Cleared while driven because ApplyGroundForce, which keeps the ship-local anchor, does not
    /// run during a Drive. Left set, the game would pull the player back to a stale anchor on
    /// release.
    /// </summary>
    internal static readonly FieldDependency LastAttachBody = Field(
        "character.last-attach-body", "The ship the game anchors a standing player to (ship-local position kept in ApplyGroundForce, which a Drive skips); cleared while driven so the game takes a fresh anchor at release.",
        Game, "Character", "m_lastAttachBody", Scope.Instance, "UnityEngine.Rigidbody",
        needs: MotionOptional);
    /// <summary>
    /// Landing damage is taken from this value (see LandingDamageFromMaxAltitude). For example,
    /// reset to 40 at release and landing at 32, the fall counts as 8 m, instead of 28 m from a
    /// peak of 60 reached while driven.
    /// </summary>
    internal static readonly FieldDependency MaxAirAltitude = Field(
        "character.max-air-altitude", "Highest point since leaving the ground: reset while driven so landing damage counts only from release.",
        Game, "Character", "m_maxAirAltitude", Scope.Instance, "float",
        needs: MotionOnly);
    /// <summary>
    /// UpdateMotion picks swimming while the timer is below 0.5. Held at exactly 0.5, the test
    /// fails, so with a timer of 0.3 the game swims, and with 0.5 it walks.
    /// </summary>
    internal static readonly FieldDependency SwimTimer = Field(
        "character.swim-timer", "Seconds since leaving swim depth: held at the exit threshold so a driven player is not stuck in swim state.",
        Game, "Character", "m_swimTimer", Scope.Instance, "float",
        needs: MotionOnly);
    /// <summary>
    /// Seeded from the body's real velocity on release, so vanilla's smoothing starts from the
    /// actual speed instead of zero, with no sudden stop or lurch.
    /// </summary>
    internal static readonly FieldDependency CurrentVel = Field(
        "character.current-vel", "Vanilla's smoothed walking velocity: zeroed while driven, seeded from the real velocity on release.",
        Game, "Character", "m_currentVel", Scope.Instance, "UnityEngine.Vector3",
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies), Need.Optional(ServiceCatalog.BodyHolds) });
    /// <summary>
    /// Written alongside its smoothing partner below; writing only one of the two would leave the
    /// smoothing inconsistent.
    /// </summary>
    internal static readonly FieldDependency CurrentTurnVel = Field(
        "character.current-turn-vel", "Smoothed turning speed, written while driven so the turn animation stays continuous.",
        Game, "Character", "m_currentTurnVel", Scope.Instance, "float",
        needs: MotionOnly);
    internal static readonly FieldDependency CurrentTurnVelChange = Field(
        "character.current-turn-vel-change", "Smoothing state that goes with m_currentTurnVel.",
        Game, "Character", "m_currentTurnVelChange", Scope.Instance, "float",
        needs: MotionOnly);
    /// <summary>
    /// Kept up to date so the game's own position-delta logic sees a normal step on the first tick
    /// after release.
    /// </summary>
    internal static readonly FieldDependency LastPos = Field(
        "character.last-pos", "Last position, updated while driven as the replaced branch would.",
        Game, "Character", "m_lastPos", Scope.Instance, "UnityEngine.Vector3",
        needs: MotionOnly);
    /// <summary>
    /// The release threshold. With a run speed of 7, a player released at 5 is handed back to
    /// vanilla walking, while one at 9 is not yet.
    /// </summary>
    internal static readonly FieldDependency RunSpeed = Field(
        "character.run-speed", "Native run speed: the speed below which a released player is handed back to vanilla walking.",
        Game, "Character", "m_runSpeed", Scope.Instance, "float",
        needs: MotionOnly);
    /// <summary>
    /// The game's own turn speed, distinct from TurnSpeedParam below, which is the "turn_speed"
    /// animator parameter.
    /// </summary>
    internal static readonly FieldDependency TurnSpeed = Field(
        "character.turn-speed", "Native turn speed, used when turning a driven player.",
        Game, "Character", "m_turnSpeed", Scope.Instance, "float",
        needs: MotionOnly);
    /// <summary>
    /// Static and string-keyed. Its result is the int id SetFloat and SetBool take, so each
    /// parameter name below is hashed before it is written.
    /// </summary>
    internal static readonly MethodDependency AnimatorGetHash = Method(
        "zsyncanimation.get-hash", "Turns an animator parameter name into the id the synchronised animator takes.",
        Game, "ZSyncAnimation", "GetHash", Scope.Static, "int", new[] { "string" },
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.PlayerPose) });
    /// <summary>
    /// Needs only Motion, while SetBool also lists PlayerPose.
    /// </summary>
    internal static readonly MethodDependency AnimatorSetFloat = Method(
        "zsyncanimation.set-float", "Writes a float pose parameter for a driven player.",
        Game, "ZSyncAnimation", "SetFloat", Scope.Instance, "void", new[] { "int", "float" },
        needs: MotionOnly);
    internal static readonly MethodDependency AnimatorSetBool = Method(
        "zsyncanimation.set-bool", "Writes a bool pose parameter for a driven player.",
        Game, "ZSyncAnimation", "SetBool", Scope.Instance, "void", new[] { "int", "bool" },
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.PlayerPose) });

    // Animator parameter names written while driven (so legs, swim and falling
    // poses keep playing).
    internal static readonly NamedKeyDependency ForwardSpeed = AnimatorParameter(
        "animator.forward-speed", "Zeroed while driven so the legs do not run in mid-air.",
        "forward_speed", AnimatorParameterType.Float, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Zeroed together with forward_speed so the legs show no sideways stepping either.
    /// </summary>
    internal static readonly NamedKeyDependency SidewaySpeed = AnimatorParameter(
        "animator.sideway-speed", "Zeroed while driven.",
        "sideway_speed", AnimatorParameterType.Float, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Written with the driven player's turning speed instead of being zeroed, unlike the two speed
    /// parameters above.
    /// </summary>
    internal static readonly NamedKeyDependency TurnSpeedParam = CreatureAnimatorParameter(
        "animator.turn-speed", "Carries the driven player's turning speed.",
        "turn_speed", AnimatorParameterType.Float, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Set for a driven player in deep water; the InLiquidSwimDepth query is what marks deep water.
    /// </summary>
    internal static readonly NamedKeyDependency InWater = AnimatorParameter(
        "animator.in-water", "Swim pose for a driven player in deep water.",
        "inWater", AnimatorParameterType.Bool, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Cleared only while a controller supports the feet; otherwise a supported player would show
    /// the falling animation.
    /// </summary>
    internal static readonly NamedKeyDependency Falling = AnimatorParameter(
        "animator.falling", "Clear the falling animation while a controller supports the feet.",
        "falling", AnimatorParameterType.Bool, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Chooses between the ground and airborne poses for a driven player.
    /// </summary>
    internal static readonly NamedKeyDependency OnGround = AnimatorParameter(
        "animator.on-ground", "Ground or airborne pose for a driven player.",
        "onGround", AnimatorParameterType.Bool, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Cleared while driven, even though IsEncumbered already refuses an encumbered player at
    /// admission.
    /// </summary>
    internal static readonly NamedKeyDependency Encumbered = AnimatorParameter(
        "animator.encumbered", "Cleared while driven.",
        "encumbered", AnimatorParameterType.Bool, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Cleared while driven, like "encumbered" and "skategliding".
    /// </summary>
    internal static readonly NamedKeyDependency Flying = CreatureAnimatorParameter(
        "animator.flying", "Cleared while driven.",
        "flying", AnimatorParameterType.Bool, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Unlike the plain cleared flags, this one and "skating" may be turned back on by a sliding
    /// pose.
    /// </summary>
    internal static readonly NamedKeyDependency Slipping = AnimatorParameter(
        "animator.slipping", "Cleared while driven; a sliding pose may set it.",
        "slipping", AnimatorParameterType.Bool, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    internal static readonly NamedKeyDependency Skating = CreatureAnimatorParameter(
        "animator.skating", "Cleared while driven; a sliding pose may set it.",
        "skating", AnimatorParameterType.Bool, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);
    /// <summary>
    /// Last of the names written while driven; cleared so no gliding pose lingers.
    /// </summary>
    internal static readonly NamedKeyDependency SkateGliding = CreatureAnimatorParameter(
        "animator.skate-gliding", "Cleared while driven.",
        "skategliding", AnimatorParameterType.Bool, landmarkAssembly: Game, landmarkType: "Character", needs: MotionOptional);

    // ---------------------------------------------------------------- Unity
    internal static readonly PropertyDependency LinearVelocity = Property(
        "rigidbody.linear-velocity", "Read and written every driven tick (renamed from 'velocity' in Unity 6, the kind of change this guards).",
        Physics, "UnityEngine.Rigidbody", "linearVelocity", Scope.Instance, "UnityEngine.Vector3", get: true, set: true,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies), Need.Optional(ServiceCatalog.BodyHolds) });
    /// <summary>
    /// Zeroed every driven tick; otherwise contact torque could set the capsule rotating.
    /// </summary>
    internal static readonly PropertyDependency AngularVelocity = Property(
        "rigidbody.angular-velocity", "Zeroed while driven so the capsule does not tumble.",
        Physics, "UnityEngine.Rigidbody", "angularVelocity", Scope.Instance, "UnityEngine.Vector3", get: true, set: true,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Optional(ServiceCatalog.LooseBodies) });
    /// <summary>
    /// Both get and set are declared, because the value is switched off while driven and put back
    /// afterwards. The gravity a controller integrates instead comes from the Gravity entry below.
    /// </summary>
    internal static readonly PropertyDependency UseGravity = Property(
        "rigidbody.use-gravity", "Engine gravity is switched off while a controller integrates gravity itself, and restored after.",
        Physics, "UnityEngine.Rigidbody", "useGravity", Scope.Instance, "bool", get: true, set: true,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies) });
    /// <summary>
    /// Get and set, so the mode in force before driving can be restored on release.
    /// </summary>
    internal static readonly PropertyDependency CollisionDetectionMode = Property(
        "rigidbody.collision-detection-mode", "Continuous collision detection while driven at speed, restored on release.",
        Physics, "UnityEngine.Rigidbody", "collisionDetectionMode", Scope.Instance,
        "UnityEngine.CollisionDetectionMode", get: true, set: true,
        needs: MotionOnly);
    /// <summary>
    /// Read only. A kinematic body ignores velocity writes, so it is refused rather than driven.
    /// </summary>
    internal static readonly PropertyDependency IsKinematic = Property(
        "rigidbody.is-kinematic", "A kinematic body is never driven.",
        Physics, "UnityEngine.Rigidbody", "isKinematic", Scope.Instance, "bool", get: true, set: false,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies) });
    /// <summary>
    /// Read only: the material object is fetched and its friction properties, declared below, are
    /// written.
    /// </summary>
    internal static readonly PropertyDependency ColliderMaterial = Property(
        "collider.material", "The capsule's friction material, zeroed while driven.",
        Physics, "UnityEngine.Collider", "material", Scope.Instance, "UnityEngine.PhysicsMaterial", get: true, set: false,
        needs: MotionOnly);
    /// <summary>
    /// This friction and the one below both go to zero while driven.
    /// </summary>
    internal static readonly PropertyDependency StaticFriction = Property(
        "physics-material.static-friction", "Zeroed while driven.",
        Physics, "UnityEngine.PhysicsMaterial", "staticFriction", Scope.Instance, "float", get: true, set: true,
        needs: MotionOnly);
    internal static readonly PropertyDependency DynamicFriction = Property(
        "physics-material.dynamic-friction", "Zeroed while driven.",
        Physics, "UnityEngine.PhysicsMaterial", "dynamicFriction", Scope.Instance, "float", get: true, set: true,
        needs: MotionOnly);
    /// <summary>
    /// With Minimum as the combine mode, the lower of the two frictions is used, so the capsule's
    /// zero applies against ground of any friction.
    /// </summary>
    internal static readonly PropertyDependency FrictionCombine = Property(
        "physics-material.friction-combine", "Set to minimum while driven so the ground cannot grip a driven player.",
        Physics, "UnityEngine.PhysicsMaterial", "frictionCombine", Scope.Instance, "UnityEngine.PhysicsMaterialCombine",
        get: true, set: true,
        needs: MotionOnly);
    /// <summary>
    /// Static and read only: the world gravity vector controllers add themselves while UseGravity
    /// is off.
    /// </summary>
    internal static readonly PropertyDependency Gravity = Property(
        "physics.gravity", "World gravity vector handed to controllers that integrate gravity themselves.",
        Physics, "UnityEngine.Physics", "gravity", Scope.Static, "UnityEngine.Vector3", get: true, set: false,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies) });
    /// <summary>
    /// Watched, not hooked. The contact probe copies its ground test, stated in GroundContactRule
    /// below, so a change here means the copy no longer matches.
    /// </summary>
    internal static readonly MethodDependency OnCollisionStay = Method(
        "character.on-collision-stay", "Watched: the game's own ground-contact rule, which the contact probe copies to mark ground contacts.",
        Game, "Character", "OnCollisionStay", Scope.Instance, "void", new[] { "UnityEngine.Collision" },
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Returns how many contacts were written. Reading past that count in the reused buffer gives
    /// stale entries from an earlier collision.
    /// </summary>
    internal static readonly MethodDependency CollisionGetContacts = Method(
        "collision.get-contacts", "Reads a collision's contact points into a reused buffer (no allocation).",
        Physics, "UnityEngine.Collision", "GetContacts", Scope.Instance, "int", new[] { "UnityEngine.ContactPoint[]" },
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Declared above the three contact entries that use it, so they never read it before it is
    /// assigned.
    /// </summary>
    static readonly Need[] ContactNeeds = { Need.Required(ServiceCatalog.PlayerContacts) };
    /// <summary>
    /// GetIgnoreLayerCollision reports true when the physics matrix ignores a pair of layers.
    /// Character layers in such pairs raise no collisions, so their entry is detected by overlap
    /// instead.
    /// </summary>
    internal static readonly MethodDependency ContactMatrix = Method(
        "contacts.layer-matrix", "Identify character layers which require overlap entry detection.", Physics, "UnityEngine.Physics", "GetIgnoreLayerCollision", Scope.Static, "bool", new[] { "int", "int" }, needs: ContactNeeds);
    /// <summary>
    /// The game's own velocity query, which covers both simulated and replicated bodies, unlike
    /// reading a Rigidbody directly.
    /// </summary>
    internal static readonly MethodDependency ContactSpeed = Method("contacts.character-velocity", "Read simulated or replicated body velocity at overlap entry.", Game, "Character", "GetVelocity", Scope.Instance, "UnityEngine.Vector3", Array.Empty<string>(), needs: ContactNeeds);
    /// <summary>
    /// Unity's relative velocity between the two colliders, read on entry so impact speed is
    /// measured before sustained contact settles it.
    /// </summary>
    internal static readonly PropertyDependency RelativeVelocity = Property("collision.relative-velocity", "Measure impact speed on entry before sustained contact.", Physics, "UnityEngine.Collision", "relativeVelocity", Scope.Instance, "UnityEngine.Vector3", true, false, needs: new[] { Need.Required(ServiceCatalog.PlayerContacts) });

    /// <summary>
    /// Unity gives null here when the other collider has no rigidbody, as with static world
    /// geometry. Only then is there no velocity or mass to read.
    /// </summary>
    internal static readonly PropertyDependency CollisionRigidbody = Property(
        "collision.rigidbody", "The other body in a contact, for its velocity and mass.",
        Physics, "UnityEngine.Collision", "rigidbody", Scope.Instance, "UnityEngine.Rigidbody", get: true, set: false,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.PlayerContacts) });
    /// <summary>
    /// Its y component feeds the ground test: |normal.y| must exceed 0.1.
    /// </summary>
    internal static readonly PropertyDependency ContactNormal = Property(
        "contact-point.normal", "A contact's normal.",
        Physics, "UnityEngine.ContactPoint", "normal", Scope.Instance, "UnityEngine.Vector3", get: true, set: false,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Compared against the feet and the capsule centre in the copied ground-contact rule.
    /// </summary>
    internal static readonly PropertyDependency ContactPointPosition = Property(
        "contact-point.point", "A contact's position.",
        Physics, "UnityEngine.ContactPoint", "point", Scope.Instance, "UnityEngine.Vector3", get: true, set: false,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Includes the body's spin, so on a turning ship a point farther from the pivot reports a
    /// higher support velocity.
    /// </summary>
    internal static readonly MethodDependency GetPointVelocity = Method(
        "rigidbody.get-point-velocity", "A surface's own velocity at a contact, and the support velocity under the player's feet.",
        Physics, "UnityEngine.Rigidbody", "GetPointVelocity", Scope.Instance, "UnityEngine.Vector3", new[] { "UnityEngine.Vector3" },
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies) });
    /// <summary>
    /// Read on both sides of a hit. For example, a 90 kg player against a 30 kg crate gives a ratio
    /// of 3.
    /// </summary>
    internal static readonly PropertyDependency Mass = Property(
        "rigidbody.mass", "Mass ratio of the player to a dynamic surface it hits.",
        Physics, "UnityEngine.Rigidbody", "mass", Scope.Instance, "float", get: true, set: false,
        needs: new[] { Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies) });
    /// <summary>
    /// The height band above the feet in the ground rule: with a radius of 0.4, a contact 0.3 above
    /// the feet can count as ground, while one at 0.5 cannot.
    /// </summary>
    internal static readonly PropertyDependency CapsuleRadius = Property(
        "capsule-collider.radius", "The player's capsule radius, in the copied ground-contact rule.",
        Physics, "UnityEngine.CapsuleCollider", "radius", Scope.Instance, "float", get: true, set: false,
        needs: MotionOnly);
    /// <summary>
    /// Bounds the ground rule from above: contacts at or above this centre are never ground.
    /// </summary>
    internal static readonly PropertyDependency CapsuleCenter = Property(
        "capsule-collider.center", "The player's capsule centre, in the copied ground-contact rule.",
        Physics, "UnityEngine.CapsuleCollider", "center", Scope.Instance, "UnityEngine.Vector3", get: true, set: false,
        needs: MotionOnly);

    // ----------------------------------------------------------- assumptions
    internal static readonly AssumptionDependency OwnerOnlyReachesMotion = Assumption(
        "motion.assume.owner-only",
        "Lets the motion hooks skip remote players with a cheap check instead of re-deriving ownership.",
        "CustomFixedUpdate calls UpdateMotion only for characters this machine owns; remote players never enter the walking or swimming branches here.",
        "volund.motion.remote-player-untouched",
        new Dependency[] { CustomFixedUpdate, UpdateMotion },
        MotionOnly);

    /// <summary>
    /// References UpdateMotion, declared above. Static initialisers run in order, so moving an
    /// assumption above an entry it names would hand it null.
    /// </summary>
    internal static readonly AssumptionDependency FrictionResetEachTick = Assumption(
        "motion.assume.friction-reset",
        "A controller zeroes friction each tick and relies on the game to restore it after release.",
        "UpdateMotion resets the collider's friction material every tick before dispatching to walking or swimming, so a zero-friction write lasts one tick.",
        "volund.motion.friction-restored-on-release",
        new Dependency[] { UpdateMotion },
        MotionOnly);

    /// <summary>
    /// Shows why m_swimTimer is held at 0.5 and why UpdateSwimming has to be hooked along with
    /// UpdateWalking.
    /// </summary>
    internal static readonly AssumptionDependency SwimExitGrace = Assumption(
        "motion.assume.swim-exit-grace",
        "Why the swimming branch must be hooked too, and why m_swimTimer is held at 0.5 while driven.",
        "UpdateMotion keeps choosing UpdateSwimming while m_swimTimer is below 0.5 seconds after leaving swim depth.",
        "volund.motion.swim-exit",
        new Dependency[] { UpdateMotion, UpdateSwimming },
        MotionOnly);

    /// <summary>
    /// If anything else called ApplyGroundForce, or UpdateWalking called it twice, drift and the
    /// cached wind would be added twice in one tick.
    /// </summary>
    internal static readonly AssumptionDependency GroundForceInsideWalking = Assumption(
        "motion.assume.ground-force-once",
        "Drift added at ApplyGroundForce applies exactly once, and replacing walking also removes it.",
        "UpdateWalking calls ApplyGroundForce exactly once per tick, and nothing else calls it for a walking player.",
        "volund.motion.walk-drift-once",
        new Dependency[] { UpdateWalking, ApplyGroundForce },
        MotionAndWind);

    /// <summary>
    /// The animator's tag is seen immediately, while the game's own InCutscene answer lags a tick
    /// behind its per-frame cache. Admission checks the tag so it never claims a player in that
    /// gap.
    /// </summary>
    internal static readonly AssumptionDependency CutsceneTag = Assumption(
        "motion.assume.cutscene-tag",
        "Admission refuses a player whose animator is in, or transitioning into, a state tagged \"cutscene\", which the game treats as a cutscene a tick later.",
        "Player.InCutscene is true while the animator's current state is tagged \"cutscene\" (read through a per-frame cache).",
        "volund.motion.no-claim-in-cutscene",
        new Dependency[] { InCutscene },
        MotionOnly);

    /// <summary>
    /// Example: a contact with normal.y 0.7, 0.2 above the feet, a capsule radius of 0.4 and below
    /// the centre counts as ground. A wall contact with normal.y 0.05 does not.
    /// </summary>
    internal static readonly AssumptionDependency GroundContactRule = Assumption(
        "motion.assume.ground-contact-rule",
        "Contacts are marked as ground with the game's own test, so a controller judges the same contacts the game's landing damage covers.",
        "Character.OnCollisionStay counts a contact as ground when |normal.y| > 0.1, it is less than the capsule radius above the feet and below the capsule centre.",
        "volund.motion.landing-damage-credit",
        new Dependency[] { OnCollisionStay },
        MotionOnly);

    /// <summary>
    /// Shares its check id with GroundContactRule, so the controller's landing credit and the
    /// game's damage are checked together.
    /// </summary>
    internal static readonly AssumptionDependency LandingDamageFromMaxAltitude = Assumption(
        "motion.assume.landing-damage",
        "Writing m_maxAirAltitude is how a controller sets the landing damage after release.",
        "Landing damage is computed in UpdateGroundContact from m_maxAirAltitude minus the landing height.",
        "volund.motion.landing-damage-credit",
        new Dependency[] { UpdateGroundContact },
        MotionOptional);
  }
}
