/*
 * Declares the game members behind player speed, the low-slide pose, traversal input and melee
 * reach. Speed entries are the two Player speed-factor getters, and reach entries are Attack.Start
 * with the attack's range and type fields. Pose entries cover crouch handling, the Character state
 * checks that rule out the crouch animation, the crouching animator parameter, and the ZDO calls
 * that publish and read the pose flag. Three entries are also needed by traversal input.
 */
using UnityEngine;

namespace Volund.Registry.Dependencies;

internal static class PlayerDependencies
{
    /// <summary>
    /// Used as the assembly name by every entry from AttackStart down; the two speed entries spell
    /// out the same literal instead.
    /// </summary>
    private const string Game = "assembly_valheim";

    /// <summary>
    /// One shared needs array per service; editing an array's contents in source changes the needs
    /// of every entry that references it.
    /// </summary>
    private static readonly Need[] Speed = [Need.Required(ServiceCatalog.PlayerSpeed)];
    private static readonly Need[] Pose = [Need.Required(ServiceCatalog.PlayerPose)];
    private static readonly Need[] Reach = [Need.Required(ServiceCatalog.MeleeReach)];

    internal static readonly MethodDependency JogSpeedFactor = Declare.Method("player.jog-speed-factor", "Postfix point: held speed factors multiply the native jog speed.", "assembly_valheim", "Player", "GetJogSpeedFactor", Scope.Instance, returns: "float", parameters: [], needs: Speed);

    internal static readonly MethodDependency RunSpeedFactor = Declare.Method("player.run-speed-factor", "Postfix point: held speed factors multiply the native sprint speed.", "assembly_valheim", "Player", "GetRunSpeedFactor", Scope.Instance, returns: "float", parameters: [], needs: Speed);

    /// <summary>
    /// The nine parameter type names declare the full signature of Attack.Start, which returns
    /// bool. 'ItemDrop+ItemData' is the ItemData type nested inside ItemDrop.
    /// </summary>
    internal static readonly MethodDependency AttackStart = Declare.Method("attack.start", "Postfix point: held reach factors multiply the range of the swing's own attack clone, once, before anything reads it.", Game, "Attack", "Start", Scope.Instance, returns: "bool", parameters: [
        "Humanoid", "UnityEngine.Rigidbody", "ZSyncAnimation", "CharacterAnimEvent",
        "VisEquipment", "ItemDrop+ItemData", "Attack", "float", "float"
    ], needs: Reach);

    internal static readonly FieldDependency AttackRange = Declare.Field("attack.range", "A swing's melee range on its own attack clone, multiplied by held reach factors.", Game, "Attack", "m_attackRange", Scope.Instance, fieldType: "float", needs: Reach);

    /// <summary>
    /// 'Attack+AttackType' is the type nested inside Attack, so the field is declared with that
    /// nested type.
    /// </summary>
    internal static readonly FieldDependency AttackType = Declare.Field("attack.type", "Only horizontal and vertical swings take reach factors.", Game, "Attack", "m_attackType", Scope.Instance, fieldType: "Attack+AttackType", needs: Reach);

    internal static readonly MethodDependency UpdateCrouch = Declare.Method("player.update-crouch", "Prefix point: in the low-slide pose the crouch animation follows the pose instead of the sneak latch.", Game, "Player", "UpdateCrouch", Scope.Instance, returns: "void", ["float"], needs: Pose);

    internal static readonly MethodDependency IsCrouching = Declare.Method("player.is-crouching", "Postfix point: a player in the low-slide pose is not sneaking, on its owner and on every replica.", Game, "Player", "IsCrouching", Scope.Instance, returns: "bool", parameters: [], needs: Pose);

    /// <summary>
    /// Needed by two services, pose and traversal input, so its needs are written inline.
    /// </summary>
    internal static readonly FieldDependency CrouchToggled = Declare.Field("player.crouch-toggled", "The native sneak latch: read for consumers, cleared and held off while a consumer claims the crouch key.", Game, "Player", "m_crouchToggled", Scope.Instance, fieldType: "bool", needs: [
        Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.TraversalInput)
    ]);

    /// <summary>
    /// Declare.AnimatorParameter keys on the name 'crouching' with the Bool type, along with the
    /// Player type in the game assembly.
    /// </summary>
    internal static readonly NamedKeyDependency Crouching = Declare.AnimatorParameter("animator.crouching", "The grounded crouch animation shown in the low-slide pose.", "crouching", AnimatorParameterType.Bool, Game, "Player", needs: Pose);

    /// <summary>
    /// InAttack through IsStaggering are five parameterless bool checks on Character; among them
    /// only IsBlocking is also needed by traversal input.
    /// </summary>
    internal static readonly MethodDependency InAttack = Declare.Method("character.in-attack", "No crouch animation during an attack (the game's own rule for the sneak pose).", Game, "Character", "InAttack", Scope.Instance, returns: "bool", parameters: [], needs: Pose);

    internal static readonly MethodDependency IsDrawingBow = Declare.Method("character.is-drawing-bow", "No crouch animation while drawing a bow (the game's own rule for the sneak pose).", Game, "Character", "IsDrawingBow", Scope.Instance, returns: "bool", parameters: [], needs: Pose);

    internal static readonly MethodDependency IsBlocking = Declare.Method("character.is-blocking", "No crouch animation while blocking.", Game, "Character", "IsBlocking", Scope.Instance, returns: "bool", parameters: [], needs: [
        Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.TraversalInput)
    ]);

    internal static readonly MethodDependency InDodge = Declare.Method("character.in-dodge", "No crouch animation during a dodge.", Game, "Character", "InDodge", Scope.Instance, returns: "bool", parameters: [], needs: Pose);

    internal static readonly MethodDependency IsStaggering = Declare.Method("character.is-staggering", "No crouch animation while staggered.", Game, "Character", "IsStaggering", Scope.Instance, returns: "bool", parameters: [], needs: Pose);

    /// <summary>
    /// Jump takes one bool argument and returns void, and it is needed by both pose and traversal
    /// input.
    /// </summary>
    internal static readonly MethodDependency Jump = Declare.Method("character.jump", "In the low-slide pose a jump press is one native jump, never the guard or crouch dodge.", Game, "Character", "Jump", Scope.Instance, returns: "void", ["bool"], [
        Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.TraversalInput)
    ]);

    /// <summary>
    /// GetInt and the Set below key the flag by an int, unlike the string keys of the ZDO entries
    /// in PresentationDependencies. The (int, int, bool) parameter list is what separates this Set
    /// from the ZDO.Set overloads declared there.
    /// </summary>
    internal static readonly MethodDependency ZdoGetInt = Declare.Method("zdo.get-int", "Read a replica's low-slide flag.", Game, "ZDO", "GetInt", Scope.Instance, returns: "int", parameters: ["int", "int"], needs: Pose);

    internal static readonly MethodDependency ZdoSetInt = Declare.Method("zdo.set-int", "Publish the local player's low-slide flag on its own network object.", Game, "ZDO", "Set", Scope.Instance, returns: "void", ["int", "int", "bool"], needs: Pose);

    /// <summary>
    /// AddSessionHash takes the same int key type as GetInt and Set.
    /// </summary>
    internal static readonly MethodDependency ZdoSessionHash = Declare.Method("zdo.add-session-hash", "The low-slide flag is session data, like the game's own pose fields: not saved with the character.", Game, "ZDO", "AddSessionHash", Scope.Instance, returns: "void", ["int"], needs: Pose);
}
