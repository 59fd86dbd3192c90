/*
 * Declares the game members the growth feature adjusts: plant age and grow time, the animal growth
 * check, and the world-data float where credited seconds are saved. Every entry lists growth as
 * its one required need.
 */

namespace Volund.Registry.Dependencies;

internal static class GrowthDependencies
{
    /// <summary>
    /// Shared by every entry. It is declared first because static initializers run in textual
    /// order.
    /// </summary>
    private static readonly Need[] Required =
    [
        Need.Required(ServiceCatalog.Growth)
    ];

    /// <summary>
    /// PlantAge and PlantDuration are the two plant members: saved credit is added to the elapsed
    /// age, and the duration is read with its active modifiers applied.
    /// </summary>
    internal static readonly MethodDependency PlantAge =
        Declare.Method(
            "growth.plant-age",
            "Add saved credit to the plant's elapsed age.",
            "assembly_valheim",
            "Plant",
            "TimeSincePlanted",
            Scope.Instance,
            "double",
            [],
            Required);

    /// <summary>
    /// Animal side: GrowUpdate holds the maturity comparison that is adjusted, and GrowTime names
    /// its m_growTime operand.
    /// </summary>
    internal static readonly MethodDependency GrowUpdate =
        Declare.Method(
            "growth.animal-update",
            "Adjust the maturity threshold in the owner's growth comparison.",
            "assembly_valheim",
            "Growup",
            "GrowUpdate",
            Scope.Instance,
            "void",
            [],
            Required);

    internal static readonly MethodDependency PlantDuration =
        Declare.Method(
            "growth.plant-duration",
            "Read the plant's seeded maturation time with active modifiers.",
            "assembly_valheim",
            "Plant",
            "GetGrowTime",
            Scope.Instance,
            "float",
            [],
            Required);

    internal static readonly FieldDependency GrowTime =
        Declare.Field(
            "growth.animal-duration",
            "Identify the duration operand of the native maturity check.",
            "assembly_valheim",
            "Growup",
            "m_growTime",
            Scope.Instance,
            "float",
            Required);

    /// <summary>
    /// Read and Write pin ZDO.GetFloat and ZDO.Set to their (string, float) signatures. Credited
    /// seconds are stored by the owning client and read back from world data.
    /// </summary>
    internal static readonly MethodDependency Read =
        Declare.Method(
            "growth.read-credit",
            "Read credited seconds from world data.",
            "assembly_valheim",
            "ZDO",
            "GetFloat",
            Scope.Instance,
            "float",
            ["string", "float"],
            Required);

    internal static readonly MethodDependency Write =
        Declare.Method(
            "growth.write-credit",
            "Store credited seconds on the owning client.",
            "assembly_valheim",
            "ZDO",
            "Set",
            Scope.Instance,
            "void",
            ["string", "float"],
            Required);

}
