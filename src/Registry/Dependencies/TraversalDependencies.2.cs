/*
 * Declares the player and humanoid members that traversal hooks to gate interaction, building,
 * item use and attacks, and to observe received pushback. Each is required by the traversal input
 * service through one shared need array.
 */
using Volund.Registry.Ledger;

namespace Volund.Registry.Dependencies;

/// <summary>
/// Traversal's native entry points, declared rather than trusted with a name and an arity.
/// </summary>
internal static class TraversalDependencies
{
    private static readonly Need[] Required = { Need.Required(ServiceCatalog.TraversalInput) };

    internal static readonly MethodDependency Interact = Declare.Method(
        "surface.interact", "Gate use of a hovered world object.",
        "assembly_valheim", "Player", nameof(Player.Interact),
        Scope.Instance, "void", new[] { "UnityEngine.GameObject", "bool", "bool" }, Required);

    internal static readonly MethodDependency Build = Declare.Method(
        "surface.build", "Gate building inputs while retaining placement maintenance.",
        "assembly_valheim", "Player", nameof(Player.UpdatePlacement),
        Scope.Instance, "void", new[] { "bool", "float" }, Required);

    /// <summary>
    /// GetHoverObject takes no parameters. Its GameObject result is what the description uses to
    /// tell a use-on-target action apart from equipping.
    /// </summary>
    internal static readonly MethodDependency Hover = Declare.Method(
        "surface.hover", "Distinguish a use-on-target action from equipping the same hotbar item.",
        "assembly_valheim", "Player", nameof(Player.GetHoverObject),
        Scope.Instance, "UnityEngine.GameObject", System.Array.Empty<string>(), Required);

    /// <summary>
    /// Nested types are written with a plus between the outer and inner name.
    /// </summary>
    internal static readonly MethodDependency UseOn = Declare.Method(
        "surface.use-on", "Gate item use on an explicit world target.",
        "assembly_valheim", "Humanoid", nameof(Humanoid.TryUseItemOnInteractable),
        Scope.Instance, "void", new[]
        {
            "ItemDrop+ItemData", "UnityEngine.GameObject", "bool",
        }, Required);

    internal static readonly MethodDependency Tool = Declare.Method(
        "surface.item", "Gate held-item use including inventory input.",
        "assembly_valheim", "Humanoid", nameof(Humanoid.UseItem),
        Scope.Instance, "void", new[] { "Inventory", "ItemDrop+ItemData", "bool" }, Required);

    /// <summary>
    /// StartAttack returns bool, so the declared return type here is bool rather than void like the
    /// other gates.
    /// </summary>
    internal static readonly MethodDependency Attack = Declare.Method(
        "surface.attack", "Gate queued and immediate weapon attacks.",
        "assembly_valheim", "Humanoid", nameof(Humanoid.StartAttack),
        Scope.Instance, "bool", new[] { "Character", "bool" }, Required);

    internal static readonly MethodDependency Push = Declare.Method(
        "surface.push", "Observe the magnitude of a received impulse before locomotion dissipates it.",
        "assembly_valheim", "Character", nameof(Character.ApplyPushback),
        Scope.Instance, "void", new[] { "UnityEngine.Vector3", "float" }, Required);

    /// <summary>
    /// A GameField binding over this entry checks on first use that its value type formats as
    /// UnityEngine.Vector3 and that its owner type is Character or derives from it. It throws
    /// DependencyUnavailableException otherwise.
    /// </summary>
    internal static readonly FieldDependency PushVelocity = Declare.Field(
        "surface.push-velocity", "Read received knockback in metres per second.",
        "assembly_valheim", "Character", nameof(Character.m_pushForce),
        Scope.Instance, "UnityEngine.Vector3", Required);
}
