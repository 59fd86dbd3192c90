using Volund.Registry.Ledger;

namespace Volund.Registry.Dependencies;

/// <summary>
/// The native sneak mechanism, declared rather than trusted. Speed factors multiply the walk
/// and sprint speeds, while the crouch member drives the sneak animation.
/// </summary>
internal static class PlayerDependencies
{
    /// <summary>
    /// nameof pins only the member name at build time; the assembly, owner type and signature here
    /// are strings, so a renamed or re-signed game member is caught by the declaration's check, not
    /// by the compiler.
    /// </summary>
    private const string Game = "assembly_valheim";

    /// <summary>
    /// Both speed postfixes depend on the player-speed service alone; sharing one array keeps their
    /// declared needs identical.
    /// </summary>
    private static readonly Need[] Speed = { Need.Required(ServiceCatalog.PlayerSpeed) };
    /// <summary>
    /// Every pose seam below names this single need; an entry serving more than one service, like
    /// the sneak latch, builds its own array instead.
    /// </summary>
    private static readonly Need[] Pose = { Need.Required(ServiceCatalog.PlayerPose) };

    /// <summary>The jog speed, multiplied by the player's speed factors.</summary>
    internal static readonly MethodDependency JogSpeedFactor = Declare.Method(
        "player.jog-speed-factor", "Postfix point: held speed factors multiply the native jog speed.",
        Game, "Player", nameof(Player.GetJogSpeedFactor),
        Scope.Instance, "float", System.Array.Empty<string>(), Speed);

    /// <summary>The sprint speed, multiplied by the player's speed factors.</summary>
    internal static readonly MethodDependency RunSpeedFactor = Declare.Method(
        "player.run-speed-factor", "Postfix point: held speed factors multiply the native sprint speed.",
        Game, "Player", nameof(Player.GetRunSpeedFactor),
        Scope.Instance, "float", System.Array.Empty<string>(), Speed);

    /// <summary>
    /// The animation half of the pose. Prefix seam: in the pose the crouch animation follows the
    /// pose rather than the native latch.
    /// </summary>
    internal static readonly MethodDependency UpdateCrouch = Declare.Method(
        "player.update-crouch", "Prefix point: in the low-slide pose the crouch animation follows the pose instead of the sneak latch.",
        Game, "Player", nameof(Player.UpdateCrouch),
        Scope.Instance, "void", new[] { "float" }, Pose);

    /// <summary>
    /// Postfix seam: a player in the pose is not sneaking, on its owner and on every replica.
    /// </summary>
    internal static readonly MethodDependency IsCrouching = Declare.Method(
        "player.is-crouching", "Postfix point: a player in the low-slide pose is not sneaking, on its owner and on every replica.",
        Game, "Player", nameof(Player.IsCrouching),
        Scope.Instance, "bool", System.Array.Empty<string>(), Pose);

    /// <summary>
    /// The native sneak latch: read for consumers, cleared and held off while a consumer claims
    /// the crouch key.
    /// </summary>
    internal static readonly FieldDependency CrouchToggled = Declare.Field(
        "player.crouch-toggled", "The native sneak latch: read for consumers, cleared and held off while a consumer claims the crouch key.",
        Game, "Player", "m_crouchToggled", Scope.Instance, "bool",
        new[] { Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.TraversalInput) });

    /// <summary>
    /// The grounded crouch animation shown in the low-slide pose.
    /// </summary>
    internal static readonly NamedKeyDependency Crouching = Declare.AnimatorParameter(
        "animator.crouching", "The grounded crouch animation shown in the low-slide pose.",
        "crouching", AnimatorParameterType.Bool, Game, "Player", Pose);

    // The game's own crouch animation rules, which the pose animation keeps.
    internal static readonly MethodDependency InAttack = Declare.Method(
        "character.in-attack", "No crouch animation during an attack (the game's own rule for the sneak pose).",
        Game, "Character", nameof(Character.InAttack),
        Scope.Instance, "bool", System.Array.Empty<string>(), Pose);

    /// <summary>
    /// Drawing a bow suppresses the game's own sneak animation, so the pose animation checks it the
    /// same way.
    /// </summary>
    internal static readonly MethodDependency IsDrawingBow = Declare.Method(
        "character.is-drawing-bow", "No crouch animation while drawing a bow (the game's own rule for the sneak pose).",
        Game, "Character", nameof(Character.IsDrawingBow),
        Scope.Instance, "bool", System.Array.Empty<string>(), Pose);

    /// <summary>
    /// This entry and the three after it are further crouch-animation exclusions; all need only the
    /// pose service.
    /// </summary>
    internal static readonly MethodDependency IsBlocking = Declare.Method(
        "character.is-blocking", "No crouch animation while blocking.",
        Game, "Character", nameof(Character.IsBlocking),
        Scope.Instance, "bool", System.Array.Empty<string>(), Pose);

    internal static readonly MethodDependency InDodge = Declare.Method(
        "character.in-dodge", "No crouch animation during a dodge.",
        Game, "Character", nameof(Character.InDodge),
        Scope.Instance, "bool", System.Array.Empty<string>(), Pose);

    internal static readonly MethodDependency IsStaggering = Declare.Method(
        "character.is-staggering", "No crouch animation while staggered.",
        Game, "Character", nameof(Character.IsStaggering),
        Scope.Instance, "bool", System.Array.Empty<string>(), Pose);

    /// <summary>
    /// In the pose a jump press is one native jump, never the guard or crouch dodge.
    /// </summary>
    internal static readonly MethodDependency Jump = Declare.Method(
        "character.jump", "In the low-slide pose a jump press is one native jump, never the guard or crouch dodge.",
        Game, "Character", nameof(Character.Jump),
        Scope.Instance, "void", new[] { "bool" }, Pose);

    /// <summary>
    /// The int-keyed signature (key, fallback) selects this overload; a replica that never
    /// published the flag yields the fallback.
    /// </summary>
    internal static readonly MethodDependency ZdoGetInt = Declare.Method(
        "zdo.get-int", "Read a replica's low-slide flag.",
        Game, "ZDO", nameof(ZDO.GetInt), Scope.Instance, "int", new[] { "int", "int" }, Pose);

    /// <summary>
    /// ZDO.Set is heavily overloaded and nameof cannot tell the overloads apart; only this
    /// parameter list (int key, int value, bool) picks the one meant.
    /// </summary>
    internal static readonly MethodDependency ZdoSetInt = Declare.Method(
        "zdo.set-int", "Publish the local player's low-slide flag on its own network object.",
        Game, "ZDO", nameof(ZDO.Set), Scope.Instance, "void", new[] { "int", "int", "bool" }, Pose);

    /// <summary>
    /// Marking the key as session data keeps the flag out of the saved character, so a reloaded
    /// character does not come back flagged.
    /// </summary>
    internal static readonly MethodDependency ZdoSessionHash = Declare.Method(
        "zdo.add-session-hash", "The low-slide flag is session data, like the game's own pose fields: not saved with the character.",
        Game, "ZDO", nameof(ZDO.AddSessionHash), Scope.Instance, "void", new[] { "int" }, Pose);
}
