/*
 * Declares the plant and animal members the Growth service depends on, along with the ZDO float
 * accessors it uses to read and store credited seconds. Every entry shares the single Required
 * array, so each one is required by Growth alone.
 */
using System;
using Volund.Contracts;

namespace Volund.Registry.Dependencies;

internal static class GrowthDependencies
{
    private static readonly Need[] Required = new[] { Need.Required(ServiceCatalog.Growth) };

    internal static readonly MethodDependency PlantAge = Declare.Method("growth.plant-age", "Add saved credit to the plant's elapsed age.", "assembly_valheim", "Plant", "TimeSincePlanted", Scope.Instance, "double", Array.Empty<string>(), Required);
    internal static readonly MethodDependency GrowUpdate = Declare.Method("growth.animal-update", "Adjust the maturity threshold in the owner's growth comparison.", "assembly_valheim", "Growup", "GrowUpdate", Scope.Instance, "void", Array.Empty<string>(), Required);
    internal static readonly MethodDependency PlantDuration = Declare.Method("growth.plant-duration", "Read the plant's seeded maturation time with active modifiers.", "assembly_valheim", "Plant", "GetGrowTime", Scope.Instance, "float", Array.Empty<string>(), Required);
    internal static readonly FieldDependency GrowTime = Declare.Field("growth.animal-duration", "Identify the duration operand of the native maturity check.", "assembly_valheim", "Growup", "m_growTime", Scope.Instance, "float", Required);
    /// <summary>
    /// Read and Write both take a string key with a float. Write's (string, float) list is what
    /// separates this ZDO.Set from the (string, byte[]) one used by Publish in BodyDependencies.
    /// </summary>
    internal static readonly MethodDependency Read = Declare.Method("growth.read-credit", "Read credited seconds from world data.", "assembly_valheim", "ZDO", "GetFloat", Scope.Instance, "float", new[] { "string", "float" }, Required);
    internal static readonly MethodDependency Write = Declare.Method("growth.write-credit", "Store credited seconds on the owning client.", "assembly_valheim", "ZDO", "Set", Scope.Instance, "void", new[] { "string", "float" }, Required);
}
