/*
 * Builds a fixed table of the game-assembly members the health features hook or read, plus two
 * assumptions about how those members behave together. Each entry gives a dotted ID, a purpose
 * sentence, the assembly, the declaring type, the member name, its scope, its return or field type
 * as text, and, for methods, the parameter type names. Almost every entry shares one need list
 * that requires the Health service. The two assumption entries at the end group earlier method
 * entries into the behaviour they rely on. Static initializers run in textual order, so any array
 * or entry must be declared above the entries that use it.
 */
using Volund.Registry;
using static Volund.Registry.Declare;
using static Volund.Registry.ServiceCatalog;
// Scaled damage and the final subtraction are the admission seam.
namespace Volund.Registry.Dependencies;

internal static class HealthDependencies
{
    /// <summary>
    /// This one need list is shared by every entry except GetZdo. It must stay the first field:
    /// later initializers read it while the class initializes, and declared below them it would
    /// still be null when they run.
    /// </summary>
    static readonly Need[] Required = [Need.Required(Health)];
    /// <summary>
    /// Nested types are written as Outer+Inner, the form reflection uses in a type's full name.
    /// Here m_damage is the float on DamageTypes. The Channels entry below uses the same member
    /// name for the DamageTypes struct field on HitData, so the declaring type is what tells the
    /// two apart.
    /// </summary>
    internal static readonly FieldDependency GenericDamage = Field("health.fall-channel", "Preserve other channels while paying the generic fall amount.", "assembly_valheim", "HitData+DamageTypes", "m_damage", Scope.Instance, "float", Required);
    /// <summary>
    /// A static method with an empty parameter list, so the entry matches only the parameterless
    /// overload.
    /// </summary>
    internal static readonly MethodDependency Cinematic = Method("health.cinematic", "Skip fall payment during cinematics.", "assembly_valheim", "CinematicsManager", "IsPlaying", Scope.Static, "bool", [], Required);
    /// <summary>
    /// Parameter types are matched in order: the sender id as long, then the HitData.
    /// </summary>
    internal static readonly MethodDependency RpcDamage = Method("health.rpcdamage", "Run the early rule on the receiving owner.", "assembly_valheim", "Character", "RPC_Damage", Scope.Instance, "void", ["long", "HitData"], Required);
    internal static readonly MethodDependency Damage = Method("health.damage", "Submit owner-local impact damage through the combat pipeline.", "assembly_valheim", "Character", "Damage", Scope.Instance, "void", ["HitData"], Required);
    /// <summary>
    /// The return type is a nested type, and the single WeakSpot parameter fixes which overload is
    /// meant.
    /// </summary>
    internal static readonly MethodDependency Modifiers = Method("health.resistances", "Locate the pre-resistance stage after vanilla admission and blocking.", "assembly_valheim", "Character", "GetDamageModifiers", Scope.Instance, "HitData+DamageModifiers", ["WeakSpot"], Required);
    internal static readonly MethodDependency Stats = Method("health.tick.stats", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Stats", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Wet = Method("health.tick.wet", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Wet", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Poison = Method("health.tick.poison", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Poison", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Burning = Method("health.tick.burning", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Burning", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Smoke = Method("health.tick.smoke", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Smoke", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Apply = Method("health.apply", "Final damage and direct environmental hits.", "assembly_valheim", "Character", "ApplyDamage", Scope.Instance, "void", ["HitData", "bool", "bool", "HitData+DamageModifier"], Required);
    /// <summary>
    /// GetTotalDamage also appears on DamageTypes in the next entry. The two entries differ only by
    /// declaring type and must keep distinct IDs.
    /// </summary>
    internal static readonly MethodDependency Total = Method("health.total", "Locate the scaled damage operand.", "assembly_valheim", "HitData", "GetTotalDamage", Scope.Instance, "float", [], Required);
    internal static readonly MethodDependency TypedTotal = Method("health.typedtotal", "Read typed damage before resistance.", "assembly_valheim", "HitData+DamageTypes", "GetTotalDamage", Scope.Instance, "float", [], Required);
    /// <summary>
    /// Modify takes one float factor, and the purpose text says it is applied to every damage
    /// channel.
    /// </summary>
    internal static readonly MethodDependency Scale = Method("health.scale", "Scale every damage channel proportionately.", "assembly_valheim", "HitData+DamageTypes", "Modify", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Attacker = Method("health.attacker", "Resolve the attacker when still present.", "assembly_valheim", "HitData", "GetAttacker", Scope.Instance, "Character", [], Required);
    /// <summary>
    /// HaveAttacker sits beside GetAttacker because the purpose text separates an attacker that is
    /// gone from a hit that never had one.
    /// </summary>
    internal static readonly MethodDependency HaveAttacker = Method("health.haveattacker", "Distinguish a missing attacker from an environmental hit.", "assembly_valheim", "HitData", "HaveAttacker", Scope.Instance, "bool", [], Required);
    internal static readonly MethodDependency HealthValue = Method("health.healthvalue", "Measure the actual health change.", "assembly_valheim", "Character", "GetHealth", Scope.Instance, "float", [], Required);
    /// <summary>
    /// SetHealth is listed only so that this specific write can be recognised inside ApplyDamage.
    /// </summary>
    internal static readonly MethodDependency SetHealth = Method("health.sethealth", "Identify the lethal write inside ApplyDamage.", "assembly_valheim", "Character", "SetHealth", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency MaxHp = Method("health.maximum", "Cap paid healing at the current wound.", "assembly_valheim", "Character", "GetMaxHealth", Scope.Instance, "float", [], Required);
    internal static readonly MethodDependency Heal = Method("health.heal", "Expose healing to ordinary heal observers.", "assembly_valheim", "Character", "Heal", Scope.Instance, "void", ["float", "bool"], Required);
    internal static readonly MethodDependency RpcHeal = Method("health.rpcheal", "Restore the requested amount after prefix scaling.", "assembly_valheim", "Character", "RPC_Heal", Scope.Instance, "void", ["long", "float", "bool"], Required);
    /// <summary>
    /// The only entry with its own need list: it requires PlayerPose as well as Health, so it
    /// counts as needed by both services.
    /// </summary>
    internal static readonly MethodDependency GetZdo = Method("health.getzdo", "Read the replicated lethal record.", "assembly_valheim", "ZNetView", "GetZDO", Scope.Instance, "ZDO", [], [Need.Required(Health), Need.Required(PlayerPose)]);
    /// <summary>
    /// The (string, string) parameter list picks the string overload of Set, matching the
    /// single-value record. GetString in the next entry takes the same pair of strings.
    /// </summary>
    internal static readonly MethodDependency Write = Method("health.write", "Store the lethal record as a single value.", "assembly_valheim", "ZDO", "Set", Scope.Instance, "void", ["string", "string"], Required);
    internal static readonly MethodDependency Read = Method("health.read", "Read attribution on another owner.", "assembly_valheim", "ZDO", "GetString", Scope.Instance, "string", ["string", "string"], Required);
    internal static readonly MethodDependency CharacterRagdoll = Method("health.characterragdoll", "Copy the record to creature corpses.", "assembly_valheim", "Character", "OnRagdollCreated", Scope.Instance, "void", ["Ragdoll"], Required);
    /// <summary>
    /// Humanoid overrides the Character method, so each declaring type gets its own entry. A match
    /// on Character alone would not cover the override.
    /// </summary>
    internal static readonly MethodDependency HumanoidRagdoll = Method("health.humanoidragdoll", "Copy the record on the humanoid override.", "assembly_valheim", "Humanoid", "OnRagdollCreated", Scope.Instance, "void", ["Ragdoll"], Required);
    internal static readonly MethodDependency Tomb = Method("health.tomb", "Pair the tombstone with its source player.", "assembly_valheim", "Player", "CreateTombStone", Scope.Instance, "void", [], Required);
    internal static readonly MethodDependency SetupTomb = Method("health.setuptomb", "Locate the owner-initialized tombstone.", "assembly_valheim", "TombStone", "Setup", Scope.Instance, "void", ["string", "long"], Required);
    internal static readonly FieldDependency Kind = Field("health.kind", "Read the hit record.", "assembly_valheim", "HitData", "m_hitType", Scope.Instance, "HitData+HitType", Required);
    internal static readonly FieldDependency Tier = Field("health.tier", "Read the hit record.", "assembly_valheim", "HitData", "m_toolTier", Scope.Instance, "short", Required);
    internal static readonly FieldDependency Channels = Field("health.channels", "Read the hit record.", "assembly_valheim", "HitData", "m_damage", Scope.Instance, "HitData+DamageTypes", Required);
    internal static readonly FieldDependency AttackerId = Field("health.attackerid", "Read the hit record.", "assembly_valheim", "HitData", "m_attacker", Scope.Instance, "ZDOID", Required);
    /// <summary>
    /// ZDOID.ToString supplies the attacker ID text written by the Write entry.
    /// </summary>
    internal static readonly MethodDependency FormatId = Method("health.attacker-id-text", "Format the stable attacker ID for the replicated death record.", "assembly_valheim", "ZDOID", "ToString", Scope.Instance, "string", [], Required);
    /// <summary>
    /// The list names RpcDamage, Apply and all five status-effect updates, which are the sites the
    /// delivery claim relies on. Every referenced field is declared above, so it is already set
    /// when this initializer runs.
    /// </summary>
    internal static readonly AssumptionDependency OwnerPipeline = Assumption("health.assume.delivery", "A decoded combat hit reaches the final HP subtraction once; periodic damage arrives on separate hits.", "Blocking precedes resistance, the scaled amount passes the threshold, and the owner subtracts that residual.", "volund.health.hit", [RpcDamage, Apply, Stats, Wet, Burning, Smoke, Poison], Required);
    /// <summary>
    /// The corpse claim covers both ragdoll overrides and the two tombstone methods. As with the
    /// assumption above, its references must stay below the entries they name.
    /// </summary>
    internal static readonly AssumptionDependency CorpseRecord = Assumption("health.assume.corpse", "Death creates a networked corpse while the source victim is still readable.", "The owner initializes each ragdoll or tombstone before discarding the victim.", "volund.health.corpse", [CharacterRagdoll, HumanoidRagdoll, Tomb, SetupTomb], Required);
}
