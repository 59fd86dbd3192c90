/*
 * Declares the game members that damage-credit tracking depends on: victim state at death, damage
 * over time from status effects, hit serialization and weak spots, and the shared object records
 * that carry a per-session credit summary. Two need lists are shared. Most entries require only
 * damage credit, while the split-damage lookups (effect manager, effect lookup, poison remainder
 * and poison hash) also list health as optional. Three dose methods are wrapped in
 * Declare.WatchOnly. The assembly name is written out for each entry, and one entry comes from
 * assembly_utils.
 */

namespace Volund.Registry.Dependencies;

internal static class CreditDependencies
{
    /// <summary>
    /// Default need list. It must be declared before the fields that use it, because static
    /// initializers run from top to bottom.
    /// </summary>
    private static readonly Need[] Required =
    [
        Need.Required(ServiceCatalog.DamageCredit)
    ];

    /// <summary>
    /// Need list for the split-damage path: damage credit stays required and health is added as
    /// optional. Manager, Lookup, Remaining and PoisonHash use it, while the fire and spirit hashes
    /// keep the plain list.
    /// </summary>
    private static readonly Need[] AlsoSplit =
    [
        Need.Required(ServiceCatalog.DamageCredit),
        Need.Optional(ServiceCatalog.Health)
    ];

    /// <summary>
    /// Level and Tamed together form the victim state read at death; both are parameterless
    /// instance methods on Character.
    /// </summary>
    internal static readonly MethodDependency Level =
        Declare.Method(
            "credit.victim-level",
            "Read the victim's level at death.",
            "assembly_valheim",
            "Character",
            "GetLevel",
            Scope.Instance,
            "int",
            parameters: [],
            needs: Required);

    internal static readonly MethodDependency Tamed =
        Declare.Method(
            "credit.victim-tamed",
            "Read whether the victim was tamed at death.",
            "assembly_valheim",
            "Character",
            "IsTamed",
            Scope.Instance,
            "bool",
            parameters: [],
            needs: Required);

    /// <summary>
    /// Each of the three dose entries is built by Declare.Method and then passed through
    /// Declare.WatchOnly. Their descriptions name rules the game applies (the dose remainder and
    /// the active and minimum ticks) rather than values the feature reads.
    /// </summary>
    internal static readonly MethodDependency PoisonDose =
        Declare.WatchOnly(
            Declare.Method(
                "credit.poison-dose",
                "Watch the accepted poison dose and remainder rule.",
                "assembly_valheim",
                "SE_Poison",
                "AddDamage",
                Scope.Instance,
                "void",
                ["float"],
                needs: Required));

    internal static readonly MethodDependency FireDose =
        Declare.WatchOnly(
            Declare.Method(
                "credit.fire-dose",
                "Watch the active and minimum fire tick rules.",
                "assembly_valheim",
                "SE_Burning",
                "AddFireDamage",
                Scope.Instance,
                "bool",
                ["float"],
                needs: Required));

    /// <summary>
    /// Same declaring type and the same (float) to bool shape as FireDose. SE_Burning handles both
    /// fire and spirit, so only the method name separates the two entries.
    /// </summary>
    internal static readonly MethodDependency SpiritDose =
        Declare.WatchOnly(
            Declare.Method(
                "credit.spirit-dose",
                "Watch the active and minimum spirit tick rules.",
                "assembly_valheim",
                "SE_Burning",
                "AddSpiritDamage",
                Scope.Instance,
                "bool",
                ["float"],
                needs: Required));

    /// <summary>
    /// The one static string extension taken from the utilities assembly. It yields an int, the
    /// same parameter type that Remove and SessionHash take.
    /// </summary>
    internal static readonly MethodDependency KeyHash =
        Declare.Method(
            "credit.key-hash",
            "Identify the live summary field.",
            "assembly_utils",
            "StringExtensionMethods",
            "GetStableHashCode",
            Scope.Static,
            "int",
            ["string"],
            needs: Required);

    /// <summary>
    /// Remove, Changed and SessionHash act together on the summary. The byte array is removed, the
    /// data revision is raised so the removal is published, and the hash is kept out of world
    /// saves.
    /// </summary>
    internal static readonly MethodDependency Remove =
        Declare.Method(
            "credit.remove-summary",
            "Remove an expired summary.",
            "assembly_valheim",
            "ZDO",
            "RemoveByteArray",
            Scope.Instance,
            "bool",
            ["int"],
            needs: Required);

    internal static readonly MethodDependency Changed =
        Declare.Method(
            "credit.summary-removed",
            "Publish removal from an owned record.",
            "assembly_valheim",
            "ZDO",
            "IncreaseDataRevision",
            Scope.Instance,
            "void",
            parameters: [],
            needs: Required);

    internal static readonly MethodDependency SessionHash =
        Declare.Method(
            "credit.session-hash",
            "Exclude live summaries from world saves.",
            "assembly_valheim",
            "ZDOExtraData",
            "AddSessionHash",
            Scope.Static,
            "void",
            ["int"],
            needs: Required);

    /// <summary>
    /// Paired with SessionHash: per its description, the session-only hash is registered again when
    /// ZDOExtraData.Init runs.
    /// </summary>
    internal static readonly MethodDependency Init =
        Declare.Method(
            "credit.world-data",
            "Restore the summary's session-only hash at world initialization.",
            "assembly_valheim",
            "ZDOExtraData",
            "Init",
            Scope.Static,
            "void",
            parameters: [],
            needs: Required);

    /// <summary>
    /// On receipt, a whole object snapshot replaces the summary rather than being merged with it.
    /// </summary>
    internal static readonly MethodDependency Receive =
        Declare.Method(
            "credit.receive-record",
            "Replace the summary on receipt of a whole object snapshot.",
            "assembly_valheim",
            "ZDO",
            "Deserialize",
            Scope.Instance,
            "void",
            ["ZPackage"],
            needs: Required);

    /// <summary>
    /// EncodeHit and DecodeHit both take a by-reference ZPackage, written with the ref prefix in
    /// the parameter string. Both sides must carry the same fields as the damage RPC.
    /// </summary>
    internal static readonly MethodDependency EncodeHit =
        Declare.Method(
            "credit.encode-hit",
            "Send the same fields as the damage RPC.",
            "assembly_valheim",
            "HitData",
            "Serialize",
            Scope.Instance,
            "void",
            ["ref ZPackage"],
            needs: Required);

    internal static readonly MethodDependency DecodeHit =
        Declare.Method(
            "credit.decode-hit",
            "Decode the validated native hit on its owner.",
            "assembly_valheim",
            "HitData",
            "Deserialize",
            Scope.Instance,
            "void",
            ["ref ZPackage"],
            needs: Required);

    /// <summary>
    /// .ctor is the reflection name for an instance constructor. This entry selects the HitData
    /// constructor that takes one float, with void recorded as its return type.
    /// </summary>
    internal static readonly MethodDependency MakeHit =
        Declare.Method(
            "credit.create-hit",
            "Create an isolated hit for each credit gate and native submission.",
            "assembly_valheim",
            "HitData",
            ".ctor",
            Scope.Instance,
            "void",
            ["float"],
            needs: Required);

    /// <summary>
    /// This entry and the four below carry a weak spot across the network. The requester resolves a
    /// collider to a short index, the hit carries that index in m_weakSpot, and the owner looks the
    /// index up in its own m_weakSpots to restore the collider.
    /// </summary>
    internal static readonly MethodDependency FindWeakSpot =
        Declare.Method(
            "credit.find-weak-spot",
            "Resolve a requested hit's weak spot on the requester's instance as Character.Damage does.",
            "assembly_valheim",
            "Character",
            "FindWeakSpotIndex",
            Scope.Instance,
            "short",
            ["UnityEngine.Collider"],
            needs: Required);

    /// <summary>
    /// Owner-side array, indexed by the short value carried in HitWeakSpot.
    /// </summary>
    internal static readonly FieldDependency WeakSpots =
        Declare.Field(
            "credit.weak-spots",
            "Find the owner instance's weak spot at the carried index.",
            "assembly_valheim",
            "Character",
            "m_weakSpots",
            Scope.Instance,
            "WeakSpot[]",
            needs: Required);

    internal static readonly FieldDependency WeakSpotCollider =
        Declare.Field(
            "credit.weak-spot-collider",
            "Restore the collider the owner's Character.Damage resolves the weak spot from.",
            "assembly_valheim",
            "WeakSpot",
            "m_collider",
            Scope.Instance,
            "UnityEngine.Collider",
            needs: Required);

    internal static readonly FieldDependency HitCollider =
        Declare.Field(
            "credit.hit-collider",
            "Read and restore the collider a hit struck.",
            "assembly_valheim",
            "HitData",
            "m_hitCollider",
            Scope.Instance,
            "UnityEngine.Collider",
            needs: Required);

    internal static readonly FieldDependency HitWeakSpot =
        Declare.Field(
            "credit.hit-weak-spot",
            "Carry the resolved weak-spot index in the serialized hit.",
            "assembly_valheim",
            "HitData",
            "m_weakSpot",
            Scope.Instance,
            "short",
            needs: Required);

    /// <summary>
    /// Skills+SkillType uses the reflection notation for a nested type: SkillType declared inside
    /// Skills.
    /// </summary>
    internal static readonly FieldDependency Skill =
        Declare.Field(
            "health.hit-skill",
            "Read the hit skill.",
            "assembly_valheim",
            "HitData",
            "m_skill",
            Scope.Instance,
            "Skills+SkillType",
            needs: Required);

    internal static readonly MethodDependency Prefab =
        Declare.Method(
            "credit.prefab",
            "Freeze the victim prefab.",
            "assembly_valheim",
            "ZDO",
            "GetPrefab",
            Scope.Instance,
            "int",
            parameters: [],
            needs: Required);

    /// <summary>
    /// Read-only property, used to tell a former owner's pending snapshot apart from the current
    /// owner's.
    /// </summary>
    internal static readonly PropertyDependency Revision =
        Declare.Property(
            "credit.owner-revision",
            "Discard a former owner's pending snapshot.",
            "assembly_valheim",
            "ZDO",
            "OwnerRevision",
            Scope.Instance,
            "ushort",
            get: true,
            set: false,
            needs: Required);

    /// <summary>
    /// A parameterless int identifier for a status effect instance. FireHash, SpiritHash and
    /// PoisonHash below are the static hashes of the three damage effects.
    /// </summary>
    internal static readonly MethodDependency Hash =
        Declare.Method(
            "status.name-hash",
            "Identify the ticking effect instance.",
            "assembly_valheim",
            "StatusEffect",
            "NameHash",
            Scope.Instance,
            "int",
            parameters: [],
            needs: Required);

    /// <summary>
    /// Add and NewEffect name the same method, AddStatusEffect. Only the first parameter type (int
    /// versus StatusEffect) separates the two overloads, so both parameter lists must stay exact.
    /// </summary>
    internal static readonly MethodDependency Add =
        Declare.Method(
            "credit.add-effect",
            "Observe an explicit hit effect accepted by the manager.",
            "assembly_valheim",
            "SEMan",
            "AddStatusEffect",
            Scope.Instance,
            "StatusEffect",
            ["int", "bool", "int", "float", "short"],
            needs: Required);

    internal static readonly MethodDependency NewEffect =
        Declare.Method(
            "credit.new-effect",
            "Forget expired credit when the manager creates a fresh effect.",
            "assembly_valheim",
            "SEMan",
            "AddStatusEffect",
            Scope.Instance,
            "StatusEffect",
            ["StatusEffect", "bool", "int", "float", "short"],
            needs: Required);

    /// <summary>
    /// Covers the other path, where a hit refreshes an existing effect instead of adding a new one.
    /// </summary>
    internal static readonly MethodDependency Reset =
        Declare.Method(
            "credit.reset-time",
            "Observe a hit refreshing an existing effect.",
            "assembly_valheim",
            "StatusEffect",
            "ResetTime",
            Scope.Instance,
            "void",
            parameters: [],
            needs: Required);

    /// <summary>
    /// The effect's m_character, which gives the subject once NewEffect has installed the effect.
    /// </summary>
    internal static readonly FieldDependency Subject =
        Declare.Field(
            "credit.effect-subject",
            "Read the subject of a newly installed effect.",
            "assembly_valheim",
            "StatusEffect",
            "m_character",
            Scope.Instance,
            "Character",
            needs: Required);

    /// <summary>
    /// The character's effect manager, used with Lookup to fetch the active effect after split
    /// damage.
    /// </summary>
    internal static readonly FieldDependency Manager =
        Declare.Field(
            "credit.manager",
            "Find the accepted split effect.",
            "assembly_valheim",
            "Character",
            "m_seman",
            Scope.Instance,
            "SEMan",
            needs: AlsoSplit);

    internal static readonly MethodDependency Lookup =
        Declare.Method(
            "credit.find-effect",
            "Read the active effect after split damage.",
            "assembly_valheim",
            "SEMan",
            "GetStatusEffect",
            Scope.Instance,
            "StatusEffect",
            ["int"],
            needs: AlsoSplit);

    internal static readonly FieldDependency Remaining =
        Declare.Field(
            "credit.poison-left",
            "Check whether incoming poison refreshed the effect.",
            "assembly_valheim",
            "SE_Poison",
            "m_damageLeft",
            Scope.Instance,
            "float",
            needs: AlsoSplit);

    /// <summary>
    /// Fire, spirit and poison each pair a static SEMan hash with a Character method that takes
    /// (float, short). The hash identifies the effect that the game's application creates or
    /// refreshes.
    /// </summary>
    internal static readonly FieldDependency FireHash =
        Declare.Field(
            "seman.hash-burning",
            "Identify the fire effect.",
            "assembly_valheim",
            "SEMan",
            "s_statusEffectBurning",
            Scope.Static,
            "int",
            needs: Required);

    internal static readonly MethodDependency Fire =
        Declare.Method(
            "credit.split-fire",
            "Observe the game's fire application.",
            "assembly_valheim",
            "Character",
            "AddFireDamage",
            Scope.Instance,
            "void",
            ["float", "short"],
            needs: Required);

    internal static readonly FieldDependency SpiritHash =
        Declare.Field(
            "seman.hash-spirit",
            "Identify the spirit effect.",
            "assembly_valheim",
            "SEMan",
            "s_statusEffectSpirit",
            Scope.Static,
            "int",
            needs: Required);

    internal static readonly MethodDependency Spirit =
        Declare.Method(
            "credit.split-spirit",
            "Observe the game's spirit application.",
            "assembly_valheim",
            "Character",
            "AddSpiritDamage",
            Scope.Instance,
            "void",
            ["float", "short"],
            needs: Required);

    internal static readonly FieldDependency PoisonHash =
        Declare.Field(
            "seman.hash-poison",
            "Identify the poison effect.",
            "assembly_valheim",
            "SEMan",
            "s_statusEffectPoison",
            Scope.Static,
            "int",
            needs: AlsoSplit);

    /// <summary>
    /// Takes the same (float, short) parameters as Fire and Spirit, but only its matching hash,
    /// PoisonHash, uses the split-damage need list.
    /// </summary>
    internal static readonly MethodDependency Poison =
        Declare.Method(
            "credit.split-poison",
            "Observe the game's poison application.",
            "assembly_valheim",
            "Character",
            "AddPoisonDamage",
            Scope.Instance,
            "void",
            ["float", "short"],
            needs: Required);

}
