/*
 * Declares the game and Unity members the self-check diagnostics read: the version string for
 * reports, the local player's animator and its parameters, the prefab registry and the environment
 * list. Two probes wait for singletons, ZNetScene.instance and EnvMan.instance, that exist only
 * once a world is loading. Some entries serve other features too: the animator is optional for
 * motion, the environment manager instance is also required by the world clock, and the
 * timed-block fingerprint lists diagnostics only as optional.
 */

namespace Volund.Registry.Dependencies;

internal static class DiagnosticsDependencies
{
    /// <summary>
    /// Assembly name for every game member here. Only the animator parameters come from a Unity
    /// module instead.
    /// </summary>
    private const string Game = "assembly_valheim";

    /// <summary>
    /// Need list for entries used by diagnostics alone. It must precede them because static
    /// initializers run in textual order.
    /// </summary>
    private static readonly Need[] DiagnosticsOnly =
    [
        Need.Required(ServiceCatalog.Diagnostics)
    ];

    /// <summary>
    /// Static, with one bool parameter and a string return. Its result goes into every self-check
    /// report.
    /// </summary>
    internal static readonly MethodDependency GetVersionString =
        Declare.Method(
            "version.get-version-string",
            "The game version written into every self-check report.",
            Game,
            "Version",
            "GetVersionString",
            Scope.Static,
            "string",
            [ "bool" ],
            DiagnosticsOnly);

    /// <summary>
    /// The only entry in this file whose single need is optional. Its parameter list (HitData,
    /// Character) pins the BlockAttack signature being fingerprinted.
    /// </summary>
    internal static readonly MethodDependency TimedBlock =
        Declare.Method(
            "humanoid.block-attack",
            "Fingerprint the native timed-parry branch. After a change, rerun the consumer scenarios that exercise a timed parry, in single player and on a dedicated server.",
            Game,
            "Humanoid",
            "BlockAttack",
            Scope.Instance,
            "bool",
            [ "HitData", "Character" ],
            [ Need.Optional(ServiceCatalog.Diagnostics) ]);

    /// <summary>
    /// Shared with motion: required by diagnostics and optional for motion, which per the
    /// description reads the slipping pose from this animator before overriding it.
    /// </summary>
    internal static readonly FieldDependency Animator =
        Declare.Field(
            "character.animator",
            "The local player's animator, whose parameter list the animator probe compares with the registry; motion reads the slipping pose before overriding it.",
            Game,
            "Character",
            "m_animator",
            Scope.Instance,
            "UnityEngine.Animator",
            [
                Need.Required(ServiceCatalog.Diagnostics),
                Need.Optional(ServiceCatalog.Motion)
            ]);

    /// <summary>
    /// Declared against UnityEngine.AnimationModule rather than the game assembly, since Animator
    /// is a Unity type. It is read-only here.
    /// </summary>
    internal static readonly PropertyDependency AnimatorParameters =
        Declare.Property(
            "animator.parameters",
            "The animator's parameter names and types.",
            "UnityEngine.AnimationModule",
            "UnityEngine.Animator",
            "parameters",
            Scope.Instance,
            "UnityEngine.AnimatorControllerParameter[]",
            get: true,
            set: false,
            DiagnosticsOnly);

    /// <summary>
    /// Read-only static singleton. The prefab probe waits for it to be present before calling
    /// GetPrefab on it.
    /// </summary>
    internal static readonly PropertyDependency SceneInstance =
        Declare.Property(
            "znetscene.instance",
            "The prefab registry, present once a world is loading; the prefab probe waits for it.",
            Game,
            "ZNetScene",
            "instance",
            Scope.Static,
            "ZNetScene",
            get: true,
            set: false,
            DiagnosticsOnly);

    internal static readonly MethodDependency GetPrefab =
        Declare.Method(
            "znetscene.get-prefab",
            "Looks up a declared prefab by name.",
            Game,
            "ZNetScene",
            "GetPrefab",
            Scope.Instance,
            "UnityEngine.GameObject",
            [ "string" ],
            DiagnosticsOnly);

    /// <summary>
    /// Required by two features, diagnostics and the world clock, unlike the diagnostics-only
    /// entries around it.
    /// </summary>
    internal static readonly PropertyDependency EnvInstance =
        Declare.Property(
            "envman.instance",
            "The environment manager, present once a world is loading; the environment probe waits for it.",
            Game,
            "EnvMan",
            "instance",
            Scope.Static,
            "EnvMan",
            get: true,
            set: false,
            [
                Need.Required(ServiceCatalog.Diagnostics),
                Need.Required(ServiceCatalog.WorldClock)
            ]);

    /// <summary>
    /// Environments and EnvName go together: the list of EnvSetup entries, and each entry's m_name.
    /// </summary>
    internal static readonly FieldDependency Environments =
        Declare.Field(
            "envman.environments",
            "The list of known environments.",
            Game,
            "EnvMan",
            "m_environments",
            Scope.Instance,
            "System.Collections.Generic.List<EnvSetup>",
            DiagnosticsOnly);

    internal static readonly FieldDependency EnvName =
        Declare.Field(
            "envsetup.name",
            "An environment's name.",
            Game,
            "EnvSetup",
            "m_name",
            Scope.Instance,
            "string",
            DiagnosticsOnly);

}
