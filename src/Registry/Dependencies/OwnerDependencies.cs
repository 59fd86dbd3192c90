/*
 * Declares the two ZDOID members used to build keys: the static m_userIDs list of longs and the
 * (long, uint) constructor. Both share one needs array naming owner requests, damage credit and
 * body holds.
 */

namespace Volund.Registry.Dependencies;

internal static class OwnerDependencies
{
    private static readonly Need[] Required = [
        Need.Required(ServiceCatalog.OwnerRequests),
        Need.Required(ServiceCatalog.DamageCredit),
        Need.Required(ServiceCatalog.BodyHolds)
    ];

    internal static readonly FieldDependency Users = Declare.Field("owner.key-users", "Reject unknown users before interning a wire key.", "assembly_valheim", "ZDOID", "m_userIDs", Scope.Static, "System.Collections.Generic.List<long>", Required);
    internal static readonly MethodDependency Key = Declare.Method("owner.key-create", "Resolve a session key using the game's user table.", "assembly_valheim", "ZDOID", ".ctor", Scope.Instance, returns: "void", ["long", "uint"], Required);
}
