/*
 * Declares the player and character members that the traversal-input feature gates or reads:
 * interaction, placement, hovering, item use, attacks and received pushback. Every entry shares a
 * requirement on the traversal-input service, and the pushback hook also requires the knockback
 * service. Types split across Player, Humanoid and Character as each member is declared there.
 */
using System;
using Volund.Registry.Dependencies;

namespace Volund.Registry.Dependencies
{
    internal static class TraversalDependencies
    {
        /// <summary>
        /// The array is declared before the entries that use it, since static initializers run in
        /// textual order.
        /// </summary>
        private static readonly Need[] Required =
        {
            Need.Required(ServiceCatalog.TraversalInput),
        };

        internal static readonly MethodDependency Interact =
            Declare.Method("surface.interact", "Gate use of a hovered world object.",
                "assembly_valheim", "Player", "Interact", Scope.Instance, "void",
                new[] { "UnityEngine.GameObject", "bool", "bool" }, Required);

        internal static readonly MethodDependency Build =
            Declare.Method("surface.build", "Gate building inputs while retaining placement maintenance.",
                "assembly_valheim", "Player", "UpdatePlacement", Scope.Instance, "void", new[] { "bool", "float" }, Required);

        /// <summary>
        /// GetHoverObject returns the GameObject that Interact and UseOn take as their target
        /// parameter.
        /// </summary>
        internal static readonly MethodDependency Hover =
            Declare.Method("surface.hover", "Distinguish a use-on-target action from equipping the same hotbar item.",
                "assembly_valheim", "Player", "GetHoverObject", Scope.Instance,
                "UnityEngine.GameObject", Array.Empty<string>(), Required);

        internal static readonly MethodDependency UseOn =
            Declare.Method("surface.use-on", "Gate item use on an explicit world target.",
                "assembly_valheim", "Humanoid", "TryUseItemOnInteractable", Scope.Instance, "void",
                new[] { "ItemDrop+ItemData", "UnityEngine.GameObject", "bool" }, Required);

        internal static readonly MethodDependency Tool =
            Declare.Method("surface.item", "Gate held-item use including inventory input.",
                "assembly_valheim", "Humanoid", "UseItem", Scope.Instance, "void",
                new[] { "Inventory", "ItemDrop+ItemData", "bool" }, Required);

        internal static readonly MethodDependency Attack =
            Declare.Method("surface.attack", "Gate queued and immediate weapon attacks.",
                "assembly_valheim", "Humanoid", "StartAttack", Scope.Instance, "bool",
                new[] { "Character", "bool" }, Required);

        /// <summary>
        /// Unlike the other entries, this one builds its own two-service list, so the same pushback
        /// hook serves both traversal input and knockback.
        /// </summary>
        internal static readonly MethodDependency Push =
            Declare.Method(
                "surface.push",
                "Observe the magnitude of a received impulse before locomotion dissipates it, and scale the local player's pushback by held knockback factors.",
                "assembly_valheim", "Character", "ApplyPushback", Scope.Instance, "void",
                new[] { "UnityEngine.Vector3", "float" },
                new[] { Need.Required(ServiceCatalog.TraversalInput), Need.Required(ServiceCatalog.PlayerKnockback) });

        /// <summary>
        /// The Vector3 field is read alongside the Push hook, and its direction and magnitude are
        /// available together.
        /// </summary>
        internal static readonly FieldDependency PushVelocity =
            Declare.Field(
                "surface.push-velocity", "Read received knockback in metres per second.",
                "assembly_valheim", "Character", "m_pushForce", Scope.Instance,
                "UnityEngine.Vector3", Required);
    }
}
