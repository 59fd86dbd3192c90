/*
 * Declares, as static fields, descriptors for the game members the health features touch. Each
 * entry gives a key, a purpose, the assembly, the declaring type and member name, static or
 * instance scope, the return or field type, parameter types for methods, and the services that
 * need it. Method, field and property entries come first. Three assumption entries at the end
 * group earlier entries under a stated expectation about hit delivery, status-damage splitting and
 * corpse creation. All entries are read-only and reuse the need arrays declared at the top.
 */
namespace Volund.Registry.Dependencies;

internal static class HealthDependencies {
    /// <summary>
    /// Static initializers run in textual order, so these need arrays must stay above every field
    /// that passes them; moved below, those fields would receive null. Required makes Health depend
    /// on an entry, while FloorsOnly and SplitOnly each hold an optional Health need, so the
    /// floor-selection and split entries are not essential to Health.
    /// </summary>
    private static readonly Need[] Required = [Need.Required(ServiceCatalog.Health)];
    private static readonly Need[] FloorsOnly = [Need.Optional(ServiceCatalog.Health)];
    private static readonly Need[] SplitOnly = [Need.Optional(ServiceCatalog.Health)];
    /// <summary>
    /// Type names are plain strings, with a nested type written using '+' as in
    /// HitData+DamageTypes, the runtime's reflection naming. The empty array after the return type
    /// means a method with no parameters.
    /// </summary>
    internal static readonly MethodDependency LoadedCharacters = Declare.Method("health.loaded-characters", "Select floors for already loaded characters.", "assembly_valheim", "Character", "GetAllCharacters", Scope.Static, "System.Collections.Generic.List<Character>", [], FloorsOnly);
    internal static readonly MethodDependency CharacterAwake = Declare.Method("health.loaded-character", "Select floors when a character finishes loading.", "assembly_valheim", "Character", "Awake", Scope.Instance, "void", [], FloorsOnly);
    /// <summary>
    /// This is not the same member as Channels further down. This m_damage is the float generic
    /// channel inside DamageTypes, while Channels is HitData's m_damage of type DamageTypes. The
    /// two differ by declaring type and field type, so both are listed.
    /// </summary>
    internal static readonly FieldDependency GenericDamage = Declare.Field("health.fall-channel", "Preserve other channels while paying the generic fall amount.", "assembly_valheim", "HitData+DamageTypes", "m_damage", Scope.Instance, "float", Required);
    internal static readonly MethodDependency Cinematic = Declare.Method("health.cinematic", "Skip fall payment during cinematics.", "assembly_valheim", "CinematicsManager", "IsPlaying", Scope.Static, "bool", [], Required);
    /// <summary>
    /// Builds its own need array because both Health and DamageCredit require this member, so its
    /// absence counts against each service.
    /// </summary>
    internal static readonly MethodDependency RpcDamage = Declare.Method("health.rpcdamage", "Run the early and status-damage rules on the receiving owner.", "assembly_valheim", "Character", "RPC_Damage", Scope.Instance, "void", ["long", "HitData"], [
        Need.Required(ServiceCatalog.Health), Need.Required(ServiceCatalog.DamageCredit)
    ]);
    internal static readonly MethodDependency Damage = Declare.Method("health.damage", "Submit owner-local impact damage through the combat pipeline.", "assembly_valheim", "Character", "Damage", Scope.Instance, "void", ["HitData"], Required);
    /// <summary>
    /// The single parameter type WeakSpot selects the GetDamageModifiers overload that takes that
    /// argument.
    /// </summary>
    internal static readonly MethodDependency Modifiers = Declare.Method("health.resistances", "Locate the pre-resistance stage after vanilla admission and blocking.", "assembly_valheim", "Character", "GetDamageModifiers", Scope.Instance, "HitData+DamageModifiers", ["WeakSpot"], Required);
    /// <summary>
    /// This and the next four entries share one purpose text and differ only in the status-effect
    /// class. Each UpdateStatusEffect takes one float, and each entry has its own key.
    /// </summary>
    internal static readonly MethodDependency Stats = Declare.Method("health.tick.stats", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Stats", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Wet = Declare.Method("health.tick.wet", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Wet", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Poison = Declare.Method("health.tick.poison", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Poison", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Burning = Declare.Method("health.tick.burning", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Burning", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Smoke = Declare.Method("health.tick.smoke", "Identify status damage at its dispatch site.", "assembly_valheim", "SE_Smoke", "UpdateStatusEffect", Scope.Instance, "void", ["float"], Required);
    /// <summary>
    /// The four parameter types are listed in declaration order: HitData, two bools, then the
    /// nested DamageModifier.
    /// </summary>
    internal static readonly MethodDependency Apply = Declare.Method("health.apply", "Final damage and direct environmental hits.", "assembly_valheim", "Character", "ApplyDamage", Scope.Instance, "void", ["HitData", "bool", "bool", "HitData+DamageModifier"], Required);
    /// <summary>
    /// There are two GetTotalDamage entries, this one on HitData and TypedTotal on its nested
    /// DamageTypes, sharing a member name but differing by declaring type.
    /// </summary>
    internal static readonly MethodDependency Total = Declare.Method("health.total", "Locate the scaled damage operand.", "assembly_valheim", "HitData", "GetTotalDamage", Scope.Instance, "float", [], Required);
    internal static readonly MethodDependency TypedTotal = Declare.Method("health.typedtotal", "Read typed damage before resistance.", "assembly_valheim", "HitData+DamageTypes", "GetTotalDamage", Scope.Instance, "float", [], Required);
    internal static readonly MethodDependency Scale = Declare.Method("health.scale", "Scale every damage channel proportionately.", "assembly_valheim", "HitData+DamageTypes", "Modify", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency Attacker = Declare.Method("health.attacker", "Resolve the attacker when still present.", "assembly_valheim", "HitData", "GetAttacker", Scope.Instance, "Character", [], Required);
    internal static readonly MethodDependency HaveAttacker = Declare.Method("health.haveattacker", "Distinguish a missing attacker from an environmental hit.", "assembly_valheim", "HitData", "HaveAttacker", Scope.Instance, "bool", [], Required);
    internal static readonly MethodDependency HealthValue = Declare.Method("health.healthvalue", "Measure the actual health change.", "assembly_valheim", "Character", "GetHealth", Scope.Instance, "float", [], Required);
    internal static readonly MethodDependency SetHealth = Declare.Method("health.sethealth", "Identify the lethal write inside ApplyDamage.", "assembly_valheim", "Character", "SetHealth", Scope.Instance, "void", ["float"], Required);
    internal static readonly MethodDependency MaxHp = Declare.Method("health.maximum", "Cap paid healing at the current wound.", "assembly_valheim", "Character", "GetMaxHealth", Scope.Instance, "float", [], Required);
    internal static readonly MethodDependency Heal = Declare.Method("health.heal", "Expose healing to ordinary heal observers.", "assembly_valheim", "Character", "Heal", Scope.Instance, "void", ["float", "bool"], Required);
    internal static readonly MethodDependency RpcHeal = Declare.Method("health.rpcheal", "Restore the requested amount after prefix scaling.", "assembly_valheim", "Character", "RPC_Heal", Scope.Instance, "void", ["long", "float", "bool"], Required);
    /// <summary>
    /// Both Health and PlayerPose require this member, so it carries an inline array with two
    /// required needs instead of the shared one.
    /// </summary>
    internal static readonly MethodDependency GetZdo = Declare.Method("health.getzdo", "Read the replicated lethal record.", "assembly_valheim", "ZNetView", "GetZDO", Scope.Instance, "ZDO", [], [
        Need.Required(ServiceCatalog.Health), Need.Required(ServiceCatalog.PlayerPose)
    ]);
    /// <summary>
    /// The parameter types pick the two-string overloads of ZDO.Set and ZDO.GetString, so the
    /// lethal record goes in and out as one string value.
    /// </summary>
    internal static readonly MethodDependency Write = Declare.Method("health.write", "Store the lethal record as a single value.", "assembly_valheim", "ZDO", "Set", Scope.Instance, "void", ["string", "string"], Required);
    internal static readonly MethodDependency Read = Declare.Method("health.read", "Read attribution on another owner.", "assembly_valheim", "ZDO", "GetString", Scope.Instance, "string", ["string", "string"], Required);
    /// <summary>
    /// Humanoid's own OnRagdollCreated is listed apart from Character's, so each declaring type has
    /// its own entry with the same Ragdoll parameter.
    /// </summary>
    internal static readonly MethodDependency CharacterRagdoll = Declare.Method("health.characterragdoll", "Copy the record to creature corpses.", "assembly_valheim", "Character", "OnRagdollCreated", Scope.Instance, "void", ["Ragdoll"], Required);
    internal static readonly MethodDependency HumanoidRagdoll = Declare.Method("health.humanoidragdoll", "Copy the record on the humanoid override.", "assembly_valheim", "Humanoid", "OnRagdollCreated", Scope.Instance, "void", ["Ragdoll"], Required);
    internal static readonly MethodDependency Tomb = Declare.Method("health.tomb", "Pair the tombstone with its source player.", "assembly_valheim", "Player", "CreateTombStone", Scope.Instance, "void", [], Required);
    internal static readonly MethodDependency SetupTomb = Declare.Method("health.setuptomb", "Locate the owner-initialized tombstone.", "assembly_valheim", "TombStone", "Setup", Scope.Instance, "void", ["string", "long"], Required);
    internal static readonly FieldDependency Kind = Declare.Field("health.kind", "Read the hit record.", "assembly_valheim", "HitData", "m_hitType", Scope.Instance, "HitData+HitType", Required);
    internal static readonly FieldDependency Tier = Declare.Field("health.tier", "Read the hit record.", "assembly_valheim", "HitData", "m_toolTier", Scope.Instance, "short", Required);
    internal static readonly FieldDependency Channels = Declare.Field("health.channels", "Read the hit record.", "assembly_valheim", "HitData", "m_damage", Scope.Instance, "HitData+DamageTypes", Required);
    /// <summary>
    /// The three split channels and the rate entries below all use SplitOnly, leaving them optional
    /// for Health.
    /// </summary>
    internal static readonly FieldDependency SplitFire = Declare.Field("health.split-fire", "Read and lower the fire part of a routed hit.", "assembly_valheim", "HitData+DamageTypes", "m_fire", Scope.Instance, "float", SplitOnly);
    internal static readonly FieldDependency SplitSpirit = Declare.Field("health.split-spirit", "Read and lower the spirit part of a routed hit.", "assembly_valheim", "HitData+DamageTypes", "m_spirit", Scope.Instance, "float", SplitOnly);
    internal static readonly FieldDependency SplitPoison = Declare.Field("health.split-poison", "Read and lower the poison part of a routed hit; locate the split.", "assembly_valheim", "HitData+DamageTypes", "m_poison", Scope.Instance, "float", SplitOnly);
    /// <summary>
    /// TakenRate and PlayerDamageRate are static fields on Game, read without an instance.
    /// EnemyDifficulty is an instance method, and GameInstance is the static property that supplies
    /// that instance.
    /// </summary>
    internal static readonly FieldDependency TakenRate = Declare.Field("health.taken-rate", "Scale the split parts by a player victim's damage-taken rate.", "assembly_valheim", "Game", "m_localDamgeTakenRate", Scope.Static, "float", SplitOnly);
    internal static readonly FieldDependency PlayerDamageRate = Declare.Field("health.player-damage-rate", "Scale the split parts by a creature victim's player damage rate.", "assembly_valheim", "Game", "m_playerDamageRate", Scope.Static, "float", SplitOnly);
    internal static readonly PropertyDependency GameInstance = Declare.Property("health.game", "Find the game for the creature victim's difficulty scale.", "assembly_valheim", "Game", "instance", Scope.Static, "Game", true, false, SplitOnly);
    internal static readonly MethodDependency EnemyDifficulty = Declare.Method("health.enemy-difficulty", "Scale the split parts by a creature victim's difficulty.", "assembly_valheim", "Game", "GetDifficultyDamageScaleEnemy", Scope.Instance, "float", ["UnityEngine.Vector3"], SplitOnly);
    /// <summary>
    /// AttackerId reads the hit's ZDOID, and FormatId turns it into text through ZDOID.ToString,
    /// the string form that Write stores.
    /// </summary>
    internal static readonly FieldDependency AttackerId = Declare.Field("health.attackerid", "Read the hit record.", "assembly_valheim", "HitData", "m_attacker", Scope.Instance, "ZDOID", Required);
    internal static readonly MethodDependency FormatId = Declare.Method("health.attacker-id-text", "Format the stable attacker ID for the replicated death record.", "assembly_valheim", "ZDOID", "ToString", Scope.Instance, "string", [], Required);
    /// <summary>
    /// Each assumption takes a key, a statement, a more detailed condition, a further key string,
    /// the entries it rests on, and its needs. Those entries are passed as field values already
    /// built, which is why the assumptions sit last; placed above RpcDamage or Apply, the array
    /// would capture null.
    /// </summary>
    internal static readonly AssumptionDependency OwnerPipeline = Declare.Assumption("health.assume.delivery", "A decoded combat hit reaches the final HP subtraction once; periodic damage arrives on separate hits.", "Blocking precedes resistance, the scaled amount passes the threshold, and the owner subtracts that residual.", "volund.health.hit", [RpcDamage, Apply, Stats, Wet, Burning, Smoke, Poison], Required);
    /// <summary>
    /// Spans two registries, listing three CreditDependencies fields alongside this class's own
    /// entries.
    /// </summary>
    internal static readonly AssumptionDependency Split = Declare.Assumption("health.assume.split", "The status-damage stage offers what the game splits off a routed hit, on the scale of its ticks.", "After armour, the routed hit's fire, spirit and poison are what the game passes to the three Add calls, and their ticks apply ApplyDamage's taken rate.", "volund.health.split.part", [RpcDamage, Apply, Burning, Poison, CreditDependencies.FireDose, CreditDependencies.SpiritDose, CreditDependencies.PoisonDose], Required);
    /// <summary>
    /// Rests on both ragdoll hooks and both tombstone members declared above.
    /// </summary>
    internal static readonly AssumptionDependency CorpseRecord = Declare.Assumption("health.assume.corpse", "Death creates a networked corpse while the source victim is still readable.", "The owner initializes each ragdoll or tombstone before discarding the victim.", "volund.health.corpse", [CharacterRagdoll, HumanoidRagdoll, Tomb, SetupTomb], Required);
}
