/*
 * Declares, as static dependency objects, every game and engine member that the motion layer and
 * several neighbouring services read, write or hook. Each declaration is built by a Declare
 * factory from a stable id, a stated reason, the owning assembly and type, the member name, and
 * its exact return and parameter types. It also carries a list of Need entries that ties the point
 * to services in ServiceCatalog as required or optional. Methods, fields, animator parameter names
 * and engine properties come first, and assumption clauses at the end name the method dependencies
 * whose behaviour they rely on. All members are static readonly fields, so C# initialises them in
 * textual order and anything referenced must be declared above its user.
 */
using Volund.Introspection;

namespace Volund.Registry.Dependencies;

/// <summary>
/// What the motion layer needs to find in the game. Every method, field and property the hooks and the
/// controller frames (<c>../../Motion/DEVELOPING.md</c> §Consume the frame) read or write is declared first, so
/// a game update that renames or moves one is a named report rather than a NullReferenceException in a frame.
/// </summary>
/// <remarks>
/// Everything here is on <c>Character</c> or <c>Player</c> and private in source; <c>assembly_valheim</c> is the
/// unstripped build. The patcher is non-public, so these points are inspected on demand.
/// </remarks>
internal static class MotionDependencies
{
    /// <summary>
    /// Assembly name for every member that lives in the game's own code. It is passed as the
    /// assembly argument wherever the owning type is Character, Player, ZNetView or ZSyncAnimation.
    /// </summary>
    private const string Game = "assembly_valheim";
    /// <summary>
    /// Assembly name for the engine physics members: Rigidbody, Collider, PhysicsMaterial,
    /// CapsuleCollider, Collision, ContactPoint and the static Physics class. A wrong name here
    /// misplaces every declaration that uses it at once.
    /// </summary>
    private const string Physics = "UnityEngine.PhysicsModule";

    /// <summary>
    /// Shared needs list for points that only the motion service depends on. It must stay above its
    /// first user: static initialisers run top to bottom, so a declaration placed before it would
    /// receive null instead of the array.
    /// </summary>
    private static readonly Need[] MotionOnly = [Need.Required(ServiceCatalog.Motion)];

    /// <summary>
    /// Shared needs list for points that motion and wind both require. ApplyGroundForce and the
    /// ground-force assumption use it because wind adds its drift through the same postfix.
    /// </summary>
    private static readonly Need[] MotionAndWind =
    [
        Need.Required(ServiceCatalog.Motion),
        Need.Required(ServiceCatalog.Wind),
    ];

    /// <summary>
    /// Shared needs list marking motion as an optional consumer. It is used where a missing member
    /// leaves a narrower feature unavailable rather than blocking the service, such as the
    /// fall-judging fields and most animator parameter names.
    /// </summary>
    private static readonly Need[] MotionOptional = [Need.Optional(ServiceCatalog.Motion)];

    // --- Methods ---------------------------------------------------------------------------------------------

    internal static readonly MethodDependency CustomFixedUpdate = Declare.Method(
        "character.custom-fixed-update",
        "Per-tick entry for every character; watched because it decides who reaches UpdateMotion (owner only).",
        Game,
        "Character",
        "CustomFixedUpdate",
        returnType: "void",
        parameters: ["float"],
        needs: MotionOnly);

    /// <summary>
    /// This method sits downstream of CustomFixedUpdate declared just above. The owner-only
    /// assumption at the end lists both, so the cheap remote-player skip depends on these two
    /// declarations matching the game.
    /// </summary>
    internal static readonly MethodDependency UpdateMotion = Declare.Method(
        "character.update-motion",
        "Prefix point once per physics tick, before the game picks walking, swimming or flying: expiry and ownership checks.",
        Game,
        "Character",
        "UpdateMotion",
        returnType: "void",
        parameters: ["float"],
        needs: MotionOnly);

    /// <summary>
    /// Unlike the other branch prefixes, this one lists Bodies as a third required service. The
    /// body comment explains why: wind's seeded direction must be written before the rigidbody
    /// buffer is read in the same tick.
    /// </summary>
    internal static readonly MethodDependency UpdateWalking = Declare.Method(
        "character.update-walking",
        "Prefix point where a controller replaces the walking branch for one player, and where walking wind is sampled and decided before the game's walking starts.",
        Game,
        "Character",
        "UpdateWalking",
        returnType: "void",
        parameters: ["float"],
        // Body: wind seeds a slopeless down direction before the walking branch starts, so the buffer the
        // rigidbody reads (linearVelocity, the declaration below) is always written first.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Wind),
            Need.Required(ServiceCatalog.Bodies),
        ]);

    /// <summary>
    /// Hooking swimming as well as walking matters because of the swim exit grace: UpdateMotion
    /// keeps routing to UpdateSwimming for a while after the player leaves swim depth. A controller
    /// that replaced only walking would lose the player for those ticks.
    /// </summary>
    internal static readonly MethodDependency UpdateSwimming = Declare.Method(
        "character.update-swimming",
        "Prefix point where a controller replaces the swimming branch, including the grace period after leaving water.",
        Game,
        "Character",
        "UpdateSwimming",
        returnType: "void",
        parameters: ["float"],
        needs: MotionOnly);

    /// <summary>
    /// The hook is skipped together with the game's own branch on a refused tick. Leaving it
    /// unhooked would let the local player be moved by this later step of UpdateMotion even after
    /// the tick was refused.
    /// </summary>
    internal static readonly MethodDependency UpdateSinkingPlatform = Declare.Method(
        "character.update-sinking-platform",
        "Prefix point: skipped with the game's branch when a tick is refused after a consumer callback (it is the one later part of UpdateMotion that moves the local player).",
        Game,
        "Character",
        "UpdateSinkingPlatform",
        returnType: "void",
        parameters: ["float"],
        needs: MotionOnly);

    /// <summary>
    /// The parameter list must match exactly, including the ref marker on the first Vector3. A ref
    /// parameter is a different signature from a plain one, so a game change between them is
    /// reported as a mismatch.
    /// </summary>
    internal static readonly MethodDependency ApplyGroundForce = Declare.Method(
        "character.apply-ground-force",
        "Postfix point where drift is added to the walking target velocity, once per tick (shared by motion and wind; wind applies only what its UpdateWalking prefix cached).",
        Game,
        "Character",
        "ApplyGroundForce",
        returnType: "void",
        parameters: ["ref UnityEngine.Vector3", "UnityEngine.Vector3"],
        needs: MotionAndWind);

    /// <summary>
    /// Motion is only an optional consumer, so a rename here removes the held-momentum cut without
    /// blocking the motion service. The landing-damage assumption at the end also lists this method
    /// as its dependency.
    /// </summary>
    internal static readonly MethodDependency UpdateGroundContact = Declare.Method(
        "character.update-ground-contact",
        "Prefix: remove incoming held momentum into ground when the game judges the fall, before any landing or damage callback can release the hold.",
        Game,
        "Character",
        "UpdateGroundContact",
        returnType: "void",
        parameters: ["float"],
        needs: MotionOptional);

    /// <summary>
    /// This is a prefix so the controller is ended before the game's death handling runs. IsDead
    /// below covers the separate admission refusal for a player who is already dead.
    /// </summary>
    internal static readonly MethodDependency PlayerOnDeath = Declare.Method(
        "player.on-death",
        "Prefix point that ends an active controller before the game runs its death handling.",
        Game,
        "Player",
        "OnDeath",
        returnType: "void",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// The signature includes the bool return, which a postfix can inspect to act only after a
    /// teleport that succeeded. IsTeleporting separately refuses control during the teleport
    /// itself.
    /// </summary>
    internal static readonly MethodDependency PlayerTeleportTo = Declare.Method(
        "player.teleport-to",
        "Postfix point that ends an active controller after a successful teleport.",
        Game,
        "Player",
        "TeleportTo",
        returnType: "bool",
        parameters: ["UnityEngine.Vector3", "UnityEngine.Quaternion", "bool"],
        needs: MotionOnly);

    /// <summary>
    /// All eight parameter types must appear in this order for the declaration to match. Adding,
    /// removing or reordering one in the game turns into a named mismatch report, so this list must
    /// be edited together with any game update.
    /// </summary>
    internal static readonly MethodDependency PlayerAttachStart = Declare.Method(
        "player.attach-start",
        "Prefix point that ends an active controller when the player attaches to a chair, bed, ship or similar.",
        Game,
        "Player",
        "AttachStart",
        returnType: "void",
        parameters:
        [
            "UnityEngine.Transform",
            "UnityEngine.GameObject",
            "bool",
            "bool",
            "bool",
            "string",
            "UnityEngine.Vector3",
            "UnityEngine.Transform",
        ],
        needs: MotionOnly);

    /// <summary>
    /// The bool parameter is part of the matched signature. PlayerIsSleeping below covers a player
    /// who is already asleep at admission time.
    /// </summary>
    internal static readonly MethodDependency PlayerSetSleeping = Declare.Method(
        "player.set-sleeping",
        "Prefix point that ends an active controller when the player falls asleep.",
        Game,
        "Player",
        "SetSleeping",
        returnType: "void",
        parameters: ["bool"],
        needs: MotionOnly);

    /// <summary>
    /// OrientedPresentation is listed as required alongside motion because releasing a character
    /// also releases its morphology. That release has to happen in this prefix while the native
    /// object still exists.
    /// </summary>
    internal static readonly MethodDependency PlayerOnDestroy = Declare.Method(
        "player.on-destroy",
        "Prefix point that forgets a controlled player whose object is destroyed (logout, unload).",
        Game,
        "Player",
        "OnDestroy",
        returnType: "void",
        parameters: [],
        // Body: releasing a character releases its morphology before the native object disappears.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.OrientedPresentation),
        ]);

    /// <summary>
    /// Five services list this as required, so a rename blocks all of them, not just motion. The
    /// result decides between walking with drift and driving the body, and between ground and air
    /// wind.
    /// </summary>
    internal static readonly MethodDependency IsOnGround = Declare.Method(
        "character.is-on-ground",
        "Ground contact: chooses between walking with drift and driving the body, and between ground and air wind.",
        Game,
        "Character",
        "IsOnGround",
        returnType: "bool",
        parameters: [],
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Wind),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.PlayerPose),
            Need.Required(ServiceCatalog.SurfaceFootprints),
        ]);

    /// <summary>
    /// The member is named WaterContact because the C# name InWater is already taken by the
    /// animator parameter declared further down. Motion is optional here, unlike InLiquidSwimDepth,
    /// which is required.
    /// </summary>
    internal static readonly MethodDependency WaterContact = Declare.Method(
        "character.in-water",
        "Water contact at any positive depth, including wading.",
        Game,
        "Character",
        "InWater",
        returnType: "bool",
        parameters: [],
        needs: MotionOptional);

    /// <summary>
    /// This test differs from WaterContact: water contact is true at any positive depth, while this
    /// one is true only at swimming depth. The controller's deep-water handling and the end of
    /// coasting key off this test.
    /// </summary>
    internal static readonly MethodDependency InLiquidSwimDepth = Declare.Method(
        "character.in-liquid-swim-depth",
        "Swim depth test: a controller treats deep water differently and ends coasting on entering it.",
        Game,
        "Character",
        "InLiquidSwimDepth",
        returnType: "bool",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// This is required by motion even though it only feeds reported state, so a rename blocks the
    /// motion service rather than leaving blanks in frames and traces.
    /// </summary>
    internal static readonly MethodDependency IsSwimming = Declare.Method(
        "character.is-swimming",
        "Swimming state, reported in controller frames and traces.",
        Game,
        "Character",
        "IsSwimming",
        returnType: "bool",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// Motion, wind and bodies all require this single point. Forces and wind samples are therefore
    /// taken from the same position for a given character.
    /// </summary>
    internal static readonly MethodDependency GetCenterPoint = Declare.Method(
        "character.get-center-point",
        "Body centre: the point forces are measured from and wind is sampled at.",
        Game,
        "Character",
        "GetCenterPoint",
        returnType: "UnityEngine.Vector3",
        parameters: [],
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Wind),
            Need.Required(ServiceCatalog.Bodies),
        ]);

    /// <summary>
    /// Health and Bodies depend on this as well as motion. A rename therefore surfaces for all
    /// three services at once.
    /// </summary>
    internal static readonly MethodDependency IsDead = Declare.Method(
        "character.is-dead",
        "A dead player cannot be controlled.",
        Game,
        "Character",
        "IsDead",
        returnType: "bool",
        parameters: [],
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Health),
            Need.Required(ServiceCatalog.Bodies),
        ]);

    /// <summary>
    /// Motion, wind and health all require this. The teleport postfix above ends an active
    /// controller, while this predicate keeps a new one, or a wind push, from starting
    /// mid-teleport.
    /// </summary>
    internal static readonly MethodDependency IsTeleporting = Declare.Method(
        "character.is-teleporting",
        "A teleporting player is neither controlled nor pushed by wind.",
        Game,
        "Character",
        "IsTeleporting",
        returnType: "bool",
        parameters: [],
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Wind),
            Need.Required(ServiceCatalog.Health),
        ]);

    /// <summary>
    /// Health is required next to motion because of the pending-record case in the body comment. A
    /// controller must not take a body that debug flight already owns.
    /// </summary>
    internal static readonly MethodDependency IsDebugFlying = Declare.Method(
        "character.is-debug-flying",
        "Debug flight owns the body; a controller stays out of its way.",
        Game,
        "Character",
        "IsDebugFlying",
        returnType: "bool",
        parameters: [],
        // Body: a player without a live float health may be pending inside the native opt-in bracket; a
        // controller has no clean motion contract for native debug flight on such a record.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Health),
        ]);

    /// <summary>
    /// Wind and bodies also require this, matching the stated rule that an attached player is
    /// neither controlled nor pushed. PlayerAttachStart above ends a controller that is active at
    /// the moment of attaching.
    /// </summary>
    internal static readonly MethodDependency IsAttached = Declare.Method(
        "character.is-attached",
        "An attached player (chair, ship, bed) is neither controlled nor pushed by wind.",
        Game,
        "Character",
        "IsAttached",
        returnType: "bool",
        parameters: [],
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Wind),
            Need.Required(ServiceCatalog.Bodies),
        ]);

    /// <summary>
    /// This is one of a run of admission predicates, from IsRiding through
    /// PlayerGetDoodadController, each refusing control in one state. They are declared separately
    /// so a game rename reports the exact predicate that moved.
    /// </summary>
    internal static readonly MethodDependency IsRiding = Declare.Method(
        "character.is-riding",
        "A riding player is not controlled.",
        Game,
        "Character",
        "IsRiding",
        returnType: "bool",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// This refusal is separate from InBed and IsAttached; each predicate is declared on its own so
    /// a rename names exactly the one that moved.
    /// </summary>
    internal static readonly MethodDependency IsSitting = Declare.Method(
        "character.is-sitting",
        "A sitting player is not controlled.",
        Game,
        "Character",
        "IsSitting",
        returnType: "bool",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// This predicate refuses control. The Encumbered animator parameter further down is a
    /// different point: it is a pose flag that is cleared while driven.
    /// </summary>
    internal static readonly MethodDependency IsEncumbered = Declare.Method(
        "character.is-encumbered",
        "An encumbered player is not controlled.",
        Game,
        "Character",
        "IsEncumbered",
        returnType: "bool",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// Health also requires this predicate. The cutscene-tag assumption at the end names this
    /// declaration, so a change to how the game detects cutscenes is reported against it.
    /// </summary>
    internal static readonly MethodDependency InCutscene = Declare.Method(
        "character.in-cutscene",
        "A player in a cutscene is not controlled.",
        Game,
        "Character",
        "InCutscene",
        returnType: "bool",
        parameters: [],
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Health),
        ]);

    /// <summary>
    /// This refusal is declared on Character, while PlayerIsSleeping below is declared on Player.
    /// Both must keep matching their own types.
    /// </summary>
    internal static readonly MethodDependency InBed = Declare.Method(
        "character.in-bed",
        "A player in bed is not controlled.",
        Game,
        "Character",
        "InBed",
        returnType: "bool",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// This is declared on Player rather than Character, so the type argument must stay Player for
    /// the lookup to match.
    /// </summary>
    internal static readonly MethodDependency PlayerIsSleeping = Declare.Method(
        "player.is-sleeping",
        "A sleeping player is not controlled.",
        Game,
        "Player",
        "IsSleeping",
        returnType: "bool",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// The return type is the game's IDoodadController interface, written unqualified because it
    /// lives in the game assembly. Only the return signature is declared, so a player counts as
    /// steering according to how the caller interprets the result.
    /// </summary>
    internal static readonly MethodDependency PlayerGetDoodadController = Declare.Method(
        "player.get-doodad-controller",
        "A player steering something (ship, cart) is not controlled.",
        Game,
        "Player",
        "GetDoodadController",
        returnType: "IDoodadController",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// The result is read together with UpdateRotation below. It decides whether a driven player
    /// turns toward the camera even without movement input.
    /// </summary>
    internal static readonly MethodDependency AlwaysRotateCamera = Declare.Method(
        "character.always-rotate-camera",
        "Whether a driven player turns to face the camera even without movement input.",
        Game,
        "Character",
        "AlwaysRotateCamera",
        returnType: "bool",
        parameters: [],
        needs: MotionOnly);

    /// <summary>
    /// The signature is matched with all three parameters and the float return. A change to any of
    /// them in the game makes this declaration fail rather than calling the method with the wrong
    /// arguments.
    /// </summary>
    internal static readonly MethodDependency UpdateRotation = Declare.Method(
        "character.update-rotation",
        "Turns a driven player toward the movement or camera direction, as vanilla walking would.",
        Game,
        "Character",
        "UpdateRotation",
        returnType: "float",
        parameters: ["float", "float", "bool"],
        needs: MotionOnly);

    /// <summary>
    /// This is needed because replacing the movement branch also skips the game's own call to it.
    /// OrientedPresentation is listed as required, so that service is blocked as well if the method
    /// disappears.
    /// </summary>
    internal static readonly MethodDependency UpdateEyeRotation = Declare.Method(
        "character.update-eye-rotation",
        "Keeps the look direction current while a controller replaces the movement branch that normally updates it.",
        Game,
        "Character",
        "UpdateEyeRotation",
        returnType: "void",
        parameters: [],
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.OrientedPresentation),
        ]);

    /// <summary>
    /// This is declared on ZNetView, the type of the m_nview field declared below, and the two
    /// share the same nine required services. The validity test precedes any write, since an
    /// ownership or state write to a player whose view is gone is refused.
    /// </summary>
    internal static readonly MethodDependency ZNetViewIsValid = Declare.Method(
        "znetview.is-valid",
        "Ownership check: never write to a player whose network view is gone.",
        Game,
        "ZNetView",
        "IsValid",
        returnType: "bool",
        parameters: [],
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Health),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.LooseBodies),
            Need.Required(ServiceCatalog.PlayerContacts),
            Need.Required(ServiceCatalog.PlayerPose),
            Need.Required(ServiceCatalog.SurfaceFootprints),
            Need.Required(ServiceCatalog.OrientedPresentation),
            Need.Required(ServiceCatalog.TraversalInput),
        ]);

    /// <summary>
    /// The needs list is ZNetViewIsValid's plus Growth, which goes first as the owner according to
    /// the body comment. Any of ten services is blocked if the method moves.
    /// </summary>
    internal static readonly MethodDependency ZNetViewIsOwner = Declare.Method(
        "znetview.is-owner",
        "Ownership check: only the owning machine may move a player.",
        Game,
        "ZNetView",
        "IsOwner",
        returnType: "bool",
        parameters: [],
        // Growth owns this inspected predicate through its OrientedPresentation port; Motion still depends
        // on the port so the retained adapter cannot disappear while its hooks remain observable.
        needs: [
            Need.Required(ServiceCatalog.Growth),
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Health),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.LooseBodies),
            Need.Required(ServiceCatalog.PlayerContacts),
            Need.Required(ServiceCatalog.PlayerPose),
            Need.Required(ServiceCatalog.SurfaceFootprints),
            Need.Required(ServiceCatalog.OrientedPresentation),
            Need.Required(ServiceCatalog.TraversalInput),
        ]);

    // --- Fields ----------------------------------------------------------------------------------------------

    internal static readonly FieldDependency LocalPlayer = Declare.Field(
        "player.local-player",
        "The local player: the only character this machine may control, push or feed test input to.",
        Game,
        "Player",
        "m_localPlayer",
        Scope.Static,
        fieldType: "Player",
        // Body: both Motion routing and Effective Attributes recalculation need the same local-player projection.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Wind),
            Need.Required(ServiceCatalog.TestInput),
            Need.Optional(ServiceCatalog.Diagnostics),
            Need.Required(ServiceCatalog.Items),
            Need.Required(ServiceCatalog.PlayerContacts),
            Need.Required(ServiceCatalog.PlayerSpeed),
            Need.Required(ServiceCatalog.PlayerPose),
            Need.Required(ServiceCatalog.SurfaceFootprints),
            Need.Required(ServiceCatalog.OrientedPresentation),
            Need.Required(ServiceCatalog.TraversalInput),
        ]);

    /// <summary>
    /// The field is read as a Rigidbody, and the Physics properties declared later, such as
    /// linearVelocity, useGravity and isKinematic, act on the instance it holds. A rename here cuts
    /// every one of those body paths at once.
    /// </summary>
    internal static readonly FieldDependency Body = Declare.Field(
        "character.body",
        "The player's rigidbody: velocity, gravity and collision mode are written through it.",
        Game,
        "Character",
        "m_body",
        fieldType: "UnityEngine.Rigidbody",
        // Body: surveying, accounting and applying all interpret this one concrete player body instance.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Wind),
            Need.Required(ServiceCatalog.Bodies),
        ]);

    /// <summary>
    /// Its friction is changed through the properties declared later: material is declared
    /// read-only, while staticFriction, dynamicFriction and frictionCombine are writable. The
    /// zeroing is therefore done on the material's own properties, not by replacing the material.
    /// </summary>
    internal static readonly FieldDependency Collider = Declare.Field(
        "character.collider",
        "The player's capsule: its friction material is zeroed while a controller drives the body.",
        Game,
        "Character",
        "m_collider",
        fieldType: "UnityEngine.CapsuleCollider",
        needs: MotionOnly);

    /// <summary>
    /// The value found here is the ZNetView instance that ZNetViewIsValid and ZNetViewIsOwner are
    /// called on, which is why all three carry the same list of required services.
    /// </summary>
    internal static readonly FieldDependency NView = Declare.Field(
        "character.nview",
        "The player's network view, for the ownership check.",
        Game,
        "Character",
        "m_nview",
        fieldType: "ZNetView",
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Health),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.LooseBodies),
            Need.Required(ServiceCatalog.PlayerContacts),
            Need.Required(ServiceCatalog.PlayerPose),
            Need.Required(ServiceCatalog.SurfaceFootprints),
            Need.Required(ServiceCatalog.OrientedPresentation),
            Need.Required(ServiceCatalog.TraversalInput),
        ]);

    /// <summary>
    /// Poses are written into this instance through AnimatorGetHash, AnimatorSetFloat and
    /// AnimatorSetBool declared in the animator section. PlayerPose is required alongside motion.
    /// </summary>
    internal static readonly FieldDependency ZAnim = Declare.Field(
        "character.zanim",
        "The synchronised animator: a driven player's pose is written here so other players see it.",
        Game,
        "Character",
        "m_zanim",
        fieldType: "ZSyncAnimation",
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.PlayerPose)]);

    /// <summary>
    /// Three services require this field. The body comment notes that neutral resets this same
    /// field between mount and release, so test input and controller steering both go through one
    /// world-space vector.
    /// </summary>
    internal static readonly FieldDependency MoveDir = Declare.Field(
        "character.move-dir",
        "World-space movement input: read as steering by a controller, overwritten by test input.",
        Game,
        "Character",
        "m_moveDir",
        fieldType: "UnityEngine.Vector3",
        // Body: neutral resets this exact identity between mount and release.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.TestInput),
            Need.Required(ServiceCatalog.Bodies),
        ]);

    /// <summary>
    /// This vector is read from the game as a normal. Motion, bodies and surface footprints all
    /// project onto the same stored value, so each of them sees the surface the game last recorded.
    /// </summary>
    internal static readonly FieldDependency LastGroundNormal = Declare.Field(
        "character.last-ground-normal",
        "Surface normal under the player, for projecting forces onto the ground.",
        Game,
        "Character",
        "m_lastGroundNormal",
        fieldType: "UnityEngine.Vector3",
        // Body: drift sampling and surface cuts both reinterpret this one source footprint.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.SurfaceFootprints),
        ]);

    /// <summary>
    /// This flag, the normal below and the current ground collider are all optional to motion. They
    /// feed the UpdateGroundContact prefix, so losing one narrows fall judging without blocking
    /// motion.
    /// </summary>
    internal static readonly FieldDependency HasGroundContact = Declare.Field(
        "character.has-ground-contact",
        "The contact flag UpdateGroundContact tests before judging and consuming a fall.",
        Game,
        "Character",
        "m_groundContact",
        fieldType: "bool",
        needs: MotionOptional);

    /// <summary>
    /// This is read in the same prefix as the contact flag above. It is the surface direction the
    /// game is about to land the player on.
    /// </summary>
    internal static readonly FieldDependency GroundContactNormal = Declare.Field(
        "character.ground-contact-normal",
        "The normal selected by the native solver for the upcoming landing.",
        Game,
        "Character",
        "m_groundContactNormal",
        fieldType: "UnityEngine.Vector3",
        needs: MotionOptional);

    /// <summary>
    /// The C# name differs from the game field name m_lowestContactCollider, which is the one
    /// matched. A current-contact query built on it excludes ground grace because the game clears
    /// it after consumption.
    /// </summary>
    internal static readonly FieldDependency CurrentGroundCollider = Declare.Field(
        "character.current-ground-collider",
        "Ground collider in the latest solve. Cleared after consumption, so a current-contact query excludes ground grace.",
        Game,
        "Character",
        "m_lowestContactCollider",
        fieldType: "UnityEngine.Collider",
        needs: MotionOptional);

    /// <summary>
    /// This is optional to motion, so if the field moves, frames lose the support velocity but the
    /// controller keeps working. GetPointVelocity declared later gives the velocity at a point on
    /// such a body.
    /// </summary>
    internal static readonly FieldDependency LastGroundBody = Declare.Field(
        "character.last-ground-body",
        "The moving body the player last stood on (a ship, a cart), whose velocity a controller's frame reports as the support velocity.",
        Game,
        "Character",
        "m_lastGroundBody",
        fieldType: "UnityEngine.Rigidbody",
        needs: MotionOptional);

    /// <summary>
    /// This timestamp is required by both motion and surface footprints. The 0.2 s grace means the
    /// game's ground test can still report ground shortly after this value stops being refreshed.
    /// </summary>
    internal static readonly FieldDependency LastGroundTouch = Declare.Field(
        "character.last-ground-touch",
        "Seconds since the last ground contact (the game's own ground test adds a 0.2 s grace on top); reported in frames.",
        Game,
        "Character",
        "m_lastGroundTouch",
        fieldType: "float",
        // Body: landing compensation and surface cuts both interpret this same timestamp.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.SurfaceFootprints),
        ]);

    /// <summary>
    /// Clearing it while driven matters because a Drive skips ApplyGroundForce, the place where the
    /// game keeps the ship-local position. Without the clear, release would reuse a stale anchor
    /// taken before the drive.
    /// </summary>
    internal static readonly FieldDependency LastAttachBody = Declare.Field(
        "character.last-attach-body",
        "The ship the game anchors a standing player to (ship-local position kept in ApplyGroundForce, which a Drive skips); cleared while driven so the game takes a fresh anchor at release.",
        Game,
        "Character",
        "m_lastAttachBody",
        fieldType: "UnityEngine.Rigidbody",
        needs: MotionOptional);

    /// <summary>
    /// For example, resetting it each driven tick to the current height, releasing at height 30 and
    /// landing at 20 gives a 10 m drop. The LandingDamageFromMaxAltitude assumption states that
    /// difference.
    /// </summary>
    internal static readonly FieldDependency MaxAirAltitude = Declare.Field(
        "character.max-air-altitude",
        "Highest point since leaving the ground: reset while driven so landing damage counts only from release.",
        Game,
        "Character",
        "m_maxAirAltitude",
        fieldType: "float",
        needs: MotionOnly);

    /// <summary>
    /// For example, with the timer held at 0.5, the check that keeps choosing UpdateSwimming while
    /// the timer is below 0.5 is false, so the next tick goes to walking. This relies on
    /// SwimExitGrace at the end.
    /// </summary>
    internal static readonly FieldDependency SwimTimer = Declare.Field(
        "character.swim-timer",
        "Seconds since leaving swim depth: held at the exit threshold so a driven player is not stuck in swim state.",
        Game,
        "Character",
        "m_swimTimer",
        fieldType: "float",
        needs: MotionOnly);

    /// <summary>
    /// This is zeroed while driven so vanilla smoothing does not carry stale speed. On release it
    /// is seeded from the rigidbody's real velocity, so walking resumes from the actual speed
    /// rather than from zero.
    /// </summary>
    internal static readonly FieldDependency CurrentVel = Declare.Field(
        "character.current-vel",
        "Vanilla's smoothed walking velocity: zeroed while driven, seeded from the real velocity on release.",
        Game,
        "Character",
        "m_currentVel",
        fieldType: "UnityEngine.Vector3",
        // Body: release seeds this one vanilla velocity observation from the rigidbody, not from any candidate.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Bodies),
        ]);

    /// <summary>
    /// This is written together with m_currentTurnVelChange below. Both belong to the same
    /// smoothing, and writing only one would leave that smoothing inconsistent.
    /// </summary>
    internal static readonly FieldDependency CurrentTurnVel = Declare.Field(
        "character.current-turn-vel",
        "Smoothed turning speed, written while driven so the turn animation stays continuous.",
        Game,
        "Character",
        "m_currentTurnVel",
        fieldType: "float",
        needs: MotionOnly);

    /// <summary>
    /// The stated reason names m_currentTurnVel, so these two fields must be written as a pair
    /// whenever a driven player turns.
    /// </summary>
    internal static readonly FieldDependency CurrentTurnVelChange = Declare.Field(
        "character.current-turn-vel-change",
        "Smoothing state that goes with m_currentTurnVel.",
        Game,
        "Character",
        "m_currentTurnVelChange",
        fieldType: "float",
        needs: MotionOnly);

    /// <summary>
    /// This is kept current while driven because the replaced branch normally updates it. Without
    /// that, the game would see a jump in position on the first vanilla tick after release.
    /// </summary>
    internal static readonly FieldDependency LastPos = Declare.Field(
        "character.last-pos",
        "Last position, updated while driven as the replaced branch would.",
        Game,
        "Character",
        "m_lastPos",
        fieldType: "UnityEngine.Vector3",
        needs: MotionOnly);

    /// <summary>
    /// This is the handback threshold. For example, if the value read is 7 and a released player
    /// moves at 5, control returns to vanilla walking, while at 9 it does not.
    /// </summary>
    internal static readonly FieldDependency RunSpeed = Declare.Field(
        "character.run-speed",
        "Native run speed: the speed below which a released player is handed back to vanilla walking.",
        Game,
        "Character",
        "m_runSpeed",
        fieldType: "float",
        needs: MotionOnly);

    /// <summary>
    /// This is the game's own turning rate read as a float, so a driven player turns at the same
    /// native rate rather than at a separately chosen speed.
    /// </summary>
    internal static readonly FieldDependency TurnSpeed = Declare.Field(
        "character.turn-speed",
        "Native turn speed, used when turning a driven player.",
        Game,
        "Character",
        "m_turnSpeed",
        fieldType: "float",
        needs: MotionOnly);

    // --- The synchronised animator (ZSyncAnimation), through which a driven player's pose is written -----

    internal static readonly MethodDependency AnimatorGetHash = Declare.Method(
        "zsyncanimation.get-hash",
        "Turns an animator parameter name into the id the synchronised animator takes.",
        Game,
        "ZSyncAnimation",
        "GetHash",
        Scope.Static,
        returnType: "int",
        parameters: ["string"],
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.PlayerPose)]);

    /// <summary>
    /// This takes the int id that AnimatorGetHash produces from a parameter name, so the name-keyed
    /// parameters declared below are written through that hash rather than by string.
    /// </summary>
    internal static readonly MethodDependency AnimatorSetFloat = Declare.Method(
        "zsyncanimation.set-float",
        "Writes a float pose parameter for a driven player.",
        Game,
        "ZSyncAnimation",
        "SetFloat",
        returnType: "void",
        parameters: ["int", "float"],
        needs: MotionOnly);

    /// <summary>
    /// Unlike SetFloat, this lists PlayerPose as required alongside motion, because of the fallback
    /// jump flag noted in the body comment.
    /// </summary>
    internal static readonly MethodDependency AnimatorSetBool = Declare.Method(
        "zsyncanimation.set-bool",
        "Writes a bool pose parameter for a driven player.",
        Game,
        "ZSyncAnimation",
        "SetBool",
        returnType: "void",
        parameters: ["int", "bool"],
        // Body: landscape presentation reads the fallback jump flag carried by the active adapter.
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.PlayerPose)]);

    /// <summary>
    /// This and the parameter declarations after it are declared by name and type, without an
    /// owning member, on the Character type in the game assembly. A type mismatch, such as Float
    /// where the animator holds a Bool, is part of what the declaration checks.
    /// </summary>
    internal static readonly NamedKeyDependency ForwardSpeed = Declare.AnimatorParameter(
        "animator.forward-speed",
        "Zeroed while driven so the legs do not run in mid-air.",
        "forward_speed",
        AnimatorParameterType.Float,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// This is written together with forward_speed, so leg animation stops in both axes while the
    /// body is driven.
    /// </summary>
    internal static readonly NamedKeyDependency SidewaySpeed = Declare.AnimatorParameter(
        "animator.sideway-speed",
        "Zeroed while driven.",
        "sideway_speed",
        AnimatorParameterType.Float,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// This uses the creature variant of the animator parameter factory, as do flying, skating and
    /// skategliding. The C# name ends in Param so it does not clash with the TurnSpeed field
    /// declaration above.
    /// </summary>
    internal static readonly NamedKeyDependency TurnSpeedParam = Declare.CreatureAnimatorParameter(
        "animator.turn-speed",
        "Carries the driven player's turning speed.",
        "turn_speed",
        AnimatorParameterType.Float,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// The key string is inWater in camel case, while most keys here use underscores or plain
    /// lowercase. The string must match the animator's own spelling exactly.
    /// </summary>
    internal static readonly NamedKeyDependency InWater = Declare.AnimatorParameter(
        "animator.in-water",
        "Swim pose for a driven player in deep water.",
        "inWater",
        AnimatorParameterType.Bool,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// This is cleared only while a controller supports the feet, so a driven but unsupported
    /// player can still show the falling pose.
    /// </summary>
    internal static readonly NamedKeyDependency Falling = Declare.AnimatorParameter(
        "animator.falling",
        "Clear the falling animation while a controller supports the feet.",
        "falling",
        AnimatorParameterType.Bool,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// This is a Bool set per tick from the driven state, choosing between the grounded and
    /// airborne pose.
    /// </summary>
    internal static readonly NamedKeyDependency OnGround = Declare.AnimatorParameter(
        "animator.on-ground",
        "Ground or airborne pose for a driven player.",
        "onGround",
        AnimatorParameterType.Bool,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// This is the pose flag, separate from the IsEncumbered admission predicate; an encumbered
    /// player is refused control anyway.
    /// </summary>
    internal static readonly NamedKeyDependency Encumbered = Declare.AnimatorParameter(
        "animator.encumbered",
        "Cleared while driven.",
        "encumbered",
        AnimatorParameterType.Bool,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// This is declared with the creature factory like turn_speed. It is cleared so a driven player
    /// never shows the flying pose.
    /// </summary>
    internal static readonly NamedKeyDependency Flying = Declare.CreatureAnimatorParameter(
        "animator.flying",
        "Cleared while driven.",
        "flying",
        AnimatorParameterType.Bool,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// The key is declared with the plain factory, while skating just below uses the creature
    /// factory; the two must not be swapped.
    /// </summary>
    internal static readonly NamedKeyDependency Slipping = Declare.AnimatorParameter(
        "animator.slipping",
        "Cleared while driven; a sliding pose may set it.",
        "slipping",
        AnimatorParameterType.Bool,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// This is cleared with slipping while driven. Either may be set again when the sliding pose
    /// applies.
    /// </summary>
    internal static readonly NamedKeyDependency Skating = Declare.CreatureAnimatorParameter(
        "animator.skating",
        "Cleared while driven; a sliding pose may set it.",
        "skating",
        AnimatorParameterType.Bool,
        Game,
        "Character",
        MotionOptional);

    /// <summary>
    /// The key is the single word skategliding, with no separator, and must keep that spelling.
    /// </summary>
    internal static readonly NamedKeyDependency SkateGliding = Declare.CreatureAnimatorParameter(
        "animator.skate-gliding",
        "Cleared while driven.",
        "skategliding",
        AnimatorParameterType.Bool,
        Game,
        "Character",
        MotionOptional);

    // --- The body (UnityEngine.PhysicsModule). Velocity and angular velocity are exactly the fields the
    // Unity 6 rename listed (`velocity` → `linearVelocity`), so they are declared where they are used. ---

    internal static readonly PropertyDependency LinearVelocity = Declare.Property(
        "rigidbody.linear-velocity",
        "Read and written every driven tick (renamed from 'velocity' in Unity 6, the kind of change this guards).",
        Physics,
        "UnityEngine.Rigidbody",
        "linearVelocity",
        returnType: "UnityEngine.Vector3",
        canRead: true,
        canWrite: true,
        // Body: this is the one Rigidbody projection accounted and applied for either bound player.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Wind),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.LooseBodies),
        ]);

    /// <summary>
    /// Motion requires this, while LooseBodies lists it only as optional. Zeroing it each driven
    /// tick stops rotation that contacts would otherwise build up on the capsule.
    /// </summary>
    internal static readonly PropertyDependency AngularVelocity = Declare.Property(
        "rigidbody.angular-velocity",
        "Zeroed while driven so the capsule does not tumble.",
        Physics,
        "UnityEngine.Rigidbody",
        "angularVelocity",
        returnType: "UnityEngine.Vector3",
        canRead: true,
        canWrite: true,
        needs: [Need.Required(ServiceCatalog.Motion), Need.Optional(ServiceCatalog.LooseBodies)]);

    /// <summary>
    /// It is both read and written: the prior value is read before switching it off, and that saved
    /// value is written back on release, for Loose Body ownership and for controllers.
    /// </summary>
    internal static readonly PropertyDependency UseGravity = Declare.Property(
        "rigidbody.use-gravity",
        "Engine gravity is switched off while a controller integrates gravity itself, and restored after.",
        Physics,
        "UnityEngine.Rigidbody",
        "useGravity",
        returnType: "bool",
        canRead: true,
        canWrite: true,
        // Body: Loose Body ownership needs the prior gravity state and restores it before releasing.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.LooseBodies),
        ]);

    /// <summary>
    /// It is read before the change so the earlier mode can be restored on release; only motion
    /// requires it.
    /// </summary>
    internal static readonly PropertyDependency CollisionDetectionMode = Declare.Property(
        "rigidbody.collision-detection-mode",
        "Continuous collision detection while driven at speed, restored on release.",
        Physics,
        "UnityEngine.Rigidbody",
        "collisionDetectionMode",
        returnType: "UnityEngine.CollisionDetectionMode",
        canRead: true,
        canWrite: true,
        needs: MotionOnly);

    /// <summary>
    /// This is declared read-only: the code only tests it and never changes it. A true value
    /// refuses driving for motion, bodies and loose bodies.
    /// </summary>
    internal static readonly PropertyDependency IsKinematic = Declare.Property(
        "rigidbody.is-kinematic",
        "A kinematic body is never driven.",
        Physics,
        "UnityEngine.Rigidbody",
        "isKinematic",
        returnType: "bool",
        canRead: true,
        canWrite: false,
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.LooseBodies),
        ]);

    /// <summary>
    /// This is read-only here; the friction change is written through the three PhysicsMaterial
    /// properties below on the material this property returns.
    /// </summary>
    internal static readonly PropertyDependency ColliderMaterial = Declare.Property(
        "collider.material",
        "The capsule's friction material, zeroed while driven.",
        Physics,
        "UnityEngine.Collider",
        "material",
        returnType: "UnityEngine.PhysicsMaterial",
        canRead: true,
        canWrite: false,
        needs: MotionOnly);

    /// <summary>
    /// This is written to 0 together with dynamicFriction; zeroing only one would leave grip either
    /// while standing or while sliding.
    /// </summary>
    internal static readonly PropertyDependency StaticFriction = Declare.Property(
        "physics-material.static-friction",
        "Zeroed while driven.",
        Physics,
        "UnityEngine.PhysicsMaterial",
        "staticFriction",
        returnType: "float",
        canRead: true,
        canWrite: true,
        needs: MotionOnly);

    /// <summary>
    /// This is the sliding half of the pair with staticFriction; both are writable and motion
    /// requires both.
    /// </summary>
    internal static readonly PropertyDependency DynamicFriction = Declare.Property(
        "physics-material.dynamic-friction",
        "Zeroed while driven.",
        Physics,
        "UnityEngine.PhysicsMaterial",
        "dynamicFriction",
        returnType: "float",
        canRead: true,
        canWrite: true,
        needs: MotionOnly);

    /// <summary>
    /// A minimum combine takes the smaller of the two surfaces' frictions, so with the capsule's
    /// set to 0, contact friction is 0 whatever the ground uses.
    /// </summary>
    internal static readonly PropertyDependency FrictionCombine = Declare.Property(
        "physics-material.friction-combine",
        "Set to minimum while driven so the ground cannot grip a driven player.",
        Physics,
        "UnityEngine.PhysicsMaterial",
        "frictionCombine",
        returnType: "UnityEngine.PhysicsMaterialCombine",
        canRead: true,
        canWrite: true,
        needs: MotionOnly);

    /// <summary>
    /// This is a static, read-only property. Controllers, bodies and loose bodies all read this
    /// live value, so they integrate the same gravity vector the engine would otherwise apply.
    /// </summary>
    internal static readonly PropertyDependency Gravity = Declare.Property(
        "physics.gravity",
        "World gravity vector handed to controllers that integrate gravity themselves.",
        Physics,
        "UnityEngine.Physics",
        "gravity",
        Scope.Static,
        returnType: "UnityEngine.Vector3",
        canRead: true,
        canWrite: false,
        // Body: active sustenance reads this same live gravity boundary before the motion tick begins.
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.LooseBodies),
        ]);

    // --- What a sustained contact reports --------------------------------------------------------------------
    // Player contact admission needs Character.GetVelocity.
    // OnCollisionStay, the game's own ground-contact rule, is declared as a watch only — removing it breaks
    // nothing visible until a landing fails to credit, which is what being earlier than the game's own test
    // means. Collision.GetContacts fills a non-allocating buffer.

    internal static readonly MethodDependency OnCollisionStay = Declare.Method(
        "character.on-collision-stay",
        "Watched: the game's own ground-contact rule, which the contact probe copies to mark ground contacts.",
        Game,
        "Character",
        "OnCollisionStay",
        returnType: "void",
        parameters: ["UnityEngine.Collision"],
        // Body: also prunes Body Contact Markers and Player Body Contact despawn callbacks.
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies)]);

    /// <summary>
    /// The method returns the contact count as an int. Only that many leading entries of the reused
    /// ContactPoint buffer belong to the current collision; entries beyond it may hold data from an
    /// earlier read.
    /// </summary>
    internal static readonly MethodDependency CollisionGetContacts = Declare.Method(
        "collision.get-contacts",
        "Reads a collision's contact points into a reused buffer (no allocation).",
        Physics,
        "UnityEngine.Collision",
        "GetContacts",
        returnType: "int",
        parameters: ["UnityEngine.ContactPoint[]"],
        // Body: collision-event payload consumers still share this non-allocating body-contact buffer read.
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies)]);

    /// <summary>
    /// This must stay above ContactMatrix and ContactSpeed, which read it; static initialisers run
    /// in textual order. RelativeVelocity builds an equivalent list inline instead.
    /// </summary>
    private static readonly Need[] ContactNeeds = [Need.Required(ServiceCatalog.PlayerContacts)];

    /// <summary>
    /// This is a static engine query taking two layer indices. Its bool result says whether
    /// collision between those layers is ignored.
    /// </summary>
    internal static readonly MethodDependency ContactMatrix = Declare.Method(
        "contacts.layer-matrix",
        "Identify character layers which require overlap entry detection.",
        Physics,
        "UnityEngine.Physics",
        "GetIgnoreLayerCollision",
        Scope.Static,
        returnType: "bool",
        parameters: ["int", "int"],
        needs: ContactNeeds);

    /// <summary>
    /// This is written on one line with named arguments but is still a full method declaration. It
    /// has an empty parameter list and a Vector3 return, and only player contacts require it.
    /// </summary>
    internal static readonly MethodDependency ContactSpeed = Declare.Method(
        "contacts.character-velocity",
        "Read simulated or replicated body velocity at overlap entry.",
        Game, "Character", "GetVelocity", returnType: "UnityEngine.Vector3", parameters: [], needs: ContactNeeds);

    /// <summary>
    /// This is read only, at overlap entry, and gives the engine's relative speed of the two
    /// colliders at impact.
    /// </summary>
    internal static readonly PropertyDependency RelativeVelocity = Declare.Property(
        "collision.relative-velocity",
        "Measure impact speed on entry before sustained contact.",
        Physics,
        "UnityEngine.Collision",
        "relativeVelocity",
        returnType: "UnityEngine.Vector3",
        canRead: true,
        canWrite: false,
        needs: [Need.Required(ServiceCatalog.PlayerContacts)]);

    /// <summary>
    /// The value may be null when the other collider has no rigidbody. Callers needing its velocity
    /// or mass, such as GetPointVelocity and Mass below, apply only to the non-null case.
    /// </summary>
    internal static readonly PropertyDependency CollisionRigidbody = Declare.Property(
        "collision.rigidbody",
        "The other body in a contact, for its velocity and mass.",
        Physics,
        "UnityEngine.Collision",
        "rigidbody",
        returnType: "UnityEngine.Rigidbody",
        canRead: true,
        canWrite: false,
        // Body: body-contact wake uses the same Unity entity returned by the native contact.
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.PlayerContacts)]);

    /// <summary>
    /// This is read-only, from entries of the buffer filled by GetContacts. It is the normal the
    /// ground-contact rule tests against 0.1.
    /// </summary>
    internal static readonly PropertyDependency ContactNormal = Declare.Property(
        "contact-point.normal",
        "A contact's normal.",
        Physics,
        "UnityEngine.ContactPoint",
        "normal",
        returnType: "UnityEngine.Vector3",
        canRead: true,
        canWrite: false,
        // Body: body-contact eligibility is the projection through this shared contact normal parameter.
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies)]);

    /// <summary>
    /// This is read-only. The ground-contact rule compares it with the capsule radius and centre
    /// below.
    /// </summary>
    internal static readonly PropertyDependency ContactPointPosition = Declare.Property(
        "contact-point.point",
        "A contact's position.",
        Physics,
        "UnityEngine.ContactPoint",
        "point",
        returnType: "UnityEngine.Vector3",
        canRead: true,
        canWrite: false,
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies)]);

    /// <summary>
    /// This takes a world-space point and returns that body's velocity there, including the part
    /// from its spin. At a contact point it gives the surface speed; at the feet it gives the
    /// support speed.
    /// </summary>
    internal static readonly MethodDependency GetPointVelocity = Declare.Method(
        "rigidbody.get-point-velocity",
        "A surface's own velocity at a contact, and the support velocity under the player's feet.",
        Physics,
        "UnityEngine.Rigidbody",
        "GetPointVelocity",
        returnType: "UnityEngine.Vector3",
        parameters: ["UnityEngine.Vector3"],
        // Body: physical collision wake is driven by the play-space body-contact relative speed.
        needs: [Need.Required(ServiceCatalog.Motion), Need.Required(ServiceCatalog.Bodies)]);

    /// <summary>
    /// This is read-only. For example, a player of mass 90 hitting a body of mass 30 has a ratio of
    /// 3.
    /// </summary>
    internal static readonly PropertyDependency Mass = Declare.Property(
        "rigidbody.mass",
        "Mass ratio of the player to a dynamic surface it hits.",
        Physics,
        "UnityEngine.Rigidbody",
        "mass",
        returnType: "float",
        canRead: true,
        canWrite: false,
        needs: [
            Need.Required(ServiceCatalog.Motion),
            Need.Required(ServiceCatalog.Bodies),
            Need.Required(ServiceCatalog.LooseBodies),
        ]);

    /// <summary>
    /// This is used in the copied ground test: a contact counts only when it is less than this
    /// radius above the feet.
    /// </summary>
    internal static readonly PropertyDependency CapsuleRadius = Declare.Property(
        "capsule-collider.radius",
        "The player's capsule radius, in the copied ground-contact rule.",
        Physics,
        "UnityEngine.CapsuleCollider",
        "radius",
        returnType: "float",
        canRead: true,
        canWrite: false,
        needs: MotionOnly);

    /// <summary>
    /// This is used in the copied ground test: a contact must also lie below this centre to count
    /// as ground.
    /// </summary>
    internal static readonly PropertyDependency CapsuleCenter = Declare.Property(
        "capsule-collider.center",
        "The player's capsule centre, in the copied ground-contact rule.",
        Physics,
        "UnityEngine.CapsuleCollider",
        "center",
        returnType: "UnityEngine.Vector3",
        canRead: true,
        canWrite: false,
        needs: MotionOnly);

    // --- Clauses about incoming facts a body is only as good as -----------------------------------------------

    internal static readonly AssumptionDependency OwnerOnlyReachesMotion = Declare.Assumption(
        "motion.assume.owner-only",
        "Lets the motion hooks skip remote players with a cheap check instead of re-deriving ownership.",
        "CustomFixedUpdate calls UpdateMotion only for characters this machine owns; remote players never enter the walking or swimming branches here.",
        "volund.motion.remote-player-untouched",
        [CustomFixedUpdate, UpdateMotion],
        needs: MotionOnly);

    /// <summary>
    /// The list names only UpdateMotion, since the per-tick reset happens there before dispatch to
    /// walking or swimming. If the game stopped resetting, a zero-friction write would persist past
    /// release.
    /// </summary>
    internal static readonly AssumptionDependency FrictionResetEachTick = Declare.Assumption(
        "motion.assume.friction-reset",
        "A controller zeroes friction each tick and relies on the game to restore it after release.",
        "UpdateMotion resets the collider's friction material every tick before dispatching to walking or swimming, so a zero-friction write lasts one tick.",
        "volund.motion.friction-restored-on-release",
        [UpdateMotion],
        needs: MotionOnly);

    /// <summary>
    /// This lists both UpdateMotion and UpdateSwimming, because the grace is chosen in the former
    /// and carried out in the latter. The 0.5 threshold must match the value m_swimTimer is held
    /// at.
    /// </summary>
    internal static readonly AssumptionDependency SwimExitGrace = Declare.Assumption(
        "motion.assume.swim-exit-grace",
        "Why the swimming branch must be hooked too, and why m_swimTimer is held at 0.5 while driven.",
        "UpdateMotion keeps choosing UpdateSwimming while m_swimTimer is below 0.5 seconds after leaving swim depth.",
        "volund.motion.swim-exit",
        [UpdateMotion, UpdateSwimming],
        needs: MotionOnly);

    /// <summary>
    /// This uses the shared motion-and-wind needs. If ApplyGroundForce ran twice per tick, the
    /// drift would be added twice; if something outside UpdateWalking called it, replacing walking
    /// would not remove the drift.
    /// </summary>
    internal static readonly AssumptionDependency GroundForceInsideWalking = Declare.Assumption(
        "motion.assume.ground-force-once",
        "Drift added at ApplyGroundForce applies exactly once, and replacing walking also removes it.",
        "UpdateWalking calls ApplyGroundForce exactly once per tick, and nothing else calls it for a walking player.",
        "volund.motion.walk-drift-once",
        [UpdateWalking, ApplyGroundForce],
        needs: MotionAndWind);

    /// <summary>
    /// The refusal covers a transition into the tagged state, so admission already refuses the tick
    /// before the game's per-frame cache reports the cutscene.
    /// </summary>
    internal static readonly AssumptionDependency CutsceneTag = Declare.Assumption(
        "motion.assume.cutscene-tag",
        "Admission refuses a player whose animator is in, or transitioning into, a state tagged \"cutscene\", which the game treats as a cutscene a tick later.",
        "Player.InCutscene is true while the animator's current state is tagged \"cutscene\" (read through a per-frame cache).",
        "volund.motion.no-claim-in-cutscene",
        [InCutscene],
        needs: MotionOnly);

    /// <summary>
    /// For example, a contact with normal.y of -0.05 is not ground, since its absolute value is not
    /// above 0.1. It shares its last id with the landing-damage clause below, so the two are
    /// reported together.
    /// </summary>
    internal static readonly AssumptionDependency GroundContactRule = Declare.Assumption(
        "motion.assume.ground-contact-rule",
        "Contacts are marked as ground with the game's own test, so a controller judges the same contacts the game's landing damage covers.",
        "Character.OnCollisionStay counts a contact as ground when |normal.y| > 0.1, it is less than the capsule radius above the feet and below the capsule centre.",
        "volund.motion.landing-damage-credit",
        [OnCollisionStay],
        needs: MotionOnly);

    /// <summary>
    /// Motion is optional here. If the game changed how landing damage is computed, writing
    /// m_maxAirAltitude would stop setting the damage, but motion itself would keep running.
    /// </summary>
    internal static readonly AssumptionDependency LandingDamageFromMaxAltitude = Declare.Assumption(
        "motion.assume.landing-damage",
        "Writing m_maxAirAltitude is how a controller sets the landing damage after release.",
        "Landing damage is computed in UpdateGroundContact from m_maxAirAltitude minus the landing height.",
        "volund.motion.landing-damage-credit",
        [UpdateGroundContact],
        needs: MotionOptional);
}
