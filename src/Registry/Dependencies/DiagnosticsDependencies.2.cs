/*
 * Declares the game and engine members the Diagnostics service reads for its self-check: the
 * version string, the animator parameters, the prefab registry and the environment list, along
 * with a fingerprint of the timed-block method. Most entries share DiagnosticsOnly and so are
 * required by Diagnostics alone. TimedBlock is only Optional for it, and Animator is also listed,
 * as Optional, for Motion.
 */
using Volund.Contracts;

namespace Volund.Registry.Dependencies;

internal static class DiagnosticsDependencies
{
    /// <summary>
    /// Every entry uses this assembly name except AnimatorParameters, which lives in
    /// UnityEngine.AnimationModule.
    /// </summary>
    private const string Game = "assembly_valheim";

    /// <summary>
    /// It must stay above the entries that use it, because static initializers run in textual order
    /// and a later declaration would still be null when they read it.
    /// </summary>
    private static readonly Need[] DiagnosticsOnly = new[] { Need.Required(ServiceCatalog.Diagnostics) };

    internal static readonly MethodDependency GetVersionString = Declare.Method(
        "version.get-version-string",
        "The game version written into every self-check report.",
        Game, "Version", "GetVersionString", Scope.Static, "string", new[] { "bool" }, DiagnosticsOnly);

    internal static readonly MethodDependency TimedBlock = Declare.Method(
        "humanoid.block-attack",
        "Fingerprint the native timed-parry branch. After a change run boss.bearer.disarm and server.bearer.disarm.",
        Game, "Humanoid", "BlockAttack", Scope.Instance, "bool", new[] { "HitData", "Character" }, new[] { Need.Optional(ServiceCatalog.Diagnostics) });

    internal static readonly FieldDependency Animator = Declare.Field(
        "character.animator",
        "The local player's animator, whose parameter list the animator probe compares with the registry; motion reads the slipping pose before overriding it.",
        Game, "Character", "m_animator", Scope.Instance, "UnityEngine.Animator", new[] { Need.Required(ServiceCatalog.Diagnostics), Need.Optional(ServiceCatalog.Motion) });

    internal static readonly PropertyDependency AnimatorParameters = Declare.Property(
        "animator.parameters", "The animator's parameter names and types.",
        "UnityEngine.AnimationModule", "UnityEngine.Animator", "parameters",
        Scope.Instance, "UnityEngine.AnimatorControllerParameter[]", read: true, write: false, DiagnosticsOnly);

    /// <summary>
    /// SceneInstance and EnvInstance are static properties marked readable but not writable.
    /// GetPrefab and Environments are instance members reached through the objects these two
    /// return.
    /// </summary>
    internal static readonly PropertyDependency SceneInstance = Declare.Property(
        "znetscene.instance", "The prefab registry, present once a world is loading; the prefab probe waits for it.",
        Game, "ZNetScene", "instance", Scope.Static, "ZNetScene", read: true, write: false, DiagnosticsOnly);

    internal static readonly MethodDependency GetPrefab = Declare.Method(
        "znetscene.get-prefab", "Looks up a declared prefab by name.",
        Game, "ZNetScene", "GetPrefab", Scope.Instance, "UnityEngine.GameObject", new[] { "string" }, DiagnosticsOnly);

    internal static readonly PropertyDependency EnvInstance = Declare.Property(
        "envman.instance", "The environment manager, present once a world is loading; the environment probe waits for it.",
        Game, "EnvMan", "instance", Scope.Static, "EnvMan", read: true, write: false, DiagnosticsOnly);

    internal static readonly FieldDependency Environments = Declare.Field(
        "envman.environments", "The list of known environments.",
        Game, "EnvMan", "m_environments", Scope.Instance, "System.Collections.Generic.List<EnvSetup>", DiagnosticsOnly);

    /// <summary>
    /// Read on each EnvSetup element of the Environments list.
    /// </summary>
    internal static readonly FieldDependency EnvName = Declare.Field(
        "envsetup.name", "An environment's name.",
        Game, "EnvSetup", "m_name", Scope.Instance, "string", DiagnosticsOnly);
}
