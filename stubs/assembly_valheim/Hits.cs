// Plain stand-in for the host game's hits, which cannot be had here: hit data and its damage, the
// health members of characters, status effects and their manager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    /// <summary>
    /// Only four modifiers are defined here, while the game's enum has further grades such as very
    /// resistant, very weak and ignore.
    /// </summary>
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    public enum HitType { Undefined, Fall, Burning, Poisoned }

    /// <summary>
    /// Only four damage channels are kept here; the game's damage types also carry blunt, slash,
    /// pierce, chop, pickaxe, frost and lightning, so totals and scaling in this stub cover just
    /// these four.
    /// </summary>
    public struct DamageTypes
    {
        public float m_damage;
        public float m_fire;
        public float m_spirit;
        public float m_poison;

        public float GetTotalDamage() => m_damage + m_fire + m_spirit + m_poison;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_fire *= multiplier;
            m_spirit *= multiplier;
            m_poison *= multiplier;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_all;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public short m_toolTier;
    public ZDOID m_attacker;
    public Collider m_hitCollider;
    public short m_weakSpot = -1;
    public Skills.SkillType m_skill;
    /// <summary>Status effect the hit starts on its victim, 0 for none.</summary>
    public int m_statusEffectHash;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Writes the hit as the damage RPC carries it: a mask of the fields present (bits 0-3 the
    /// damage channels, bit 14 the attacker), then the fixed fields. Slots this stand-in does not
    /// keep (hit point and direction, and the like) are written as zero.
    /// </summary>
    public void Serialize(ref ZPackage pkg)
    {
        float[] channels = { m_damage.m_damage, m_damage.m_fire, m_damage.m_spirit, m_damage.m_poison };
        uint mask = m_attacker.IsNone() ? 0u : 1u << 14;
        for (int i = 0; i < channels.Length; i++)
            if (channels[i] != 0f) mask |= 1u << i;
        pkg.Write(mask);
        foreach (float channel in channels)
            if (channel != 0f) pkg.Write(channel);
        pkg.Write(m_toolTier);
        pkg.Write((byte)m_hitType);
        for (int i = 0; i < 6; i++) pkg.Write(0f);
        pkg.Write(m_statusEffectHash);
        if (!m_attacker.IsNone()) pkg.Write(m_attacker);
        pkg.Write(m_weakSpot);
        pkg.Write((byte)0);
        pkg.Write(0f);
        pkg.Write((short)m_skill);
        pkg.Write((byte)0);
        pkg.Write((byte)0);
        for (int i = 0; i < 3; i++) pkg.Write(0f);
        pkg.Write((short)0);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        ZPackage read = pkg;
        uint mask = read.ReadUInt();
        float Channel(int bit) => (mask & (1u << bit)) != 0 ? read.ReadSingle() : 0f;
        m_damage.m_damage = Channel(0);
        m_damage.m_fire = Channel(1);
        m_damage.m_spirit = Channel(2);
        m_damage.m_poison = Channel(3);
        m_toolTier = read.ReadShort();
        m_hitType = (HitType)read.ReadByte();
        for (int i = 0; i < 6; i++) read.ReadSingle();
        m_statusEffectHash = read.ReadInt();
        m_attacker = (mask & (1u << 14)) != 0 ? read.ReadZDOID() : ZDOID.None;
        m_weakSpot = read.ReadShort();
        read.ReadByte();
        read.ReadSingle();
        m_skill = (Skills.SkillType)read.ReadShort();
        read.ReadByte();
        read.ReadByte();
        for (int i = 0; i < 3; i++) read.ReadSingle();
        read.ReadShort();
    }
}

/// <summary>A character's status effects: added by name hash or instance, ticked by Update.</summary>
public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect.NameHash() == nameHash) return effect;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short toolTier = 0)
    {
        // The game's manager looks any name hash up in its object database and adds a copy of that
        // effect; this stub can create only burning, spirit and poison, and gives null for every
        // other hash that is not already active.
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect created;
        if (nameHash == s_statusEffectBurning) created = new SE_Burning { m_name = "Burning" };
        else if (nameHash == s_statusEffectSpirit) created = new SE_Burning { m_name = "Spirit" };
        else if (nameHash == s_statusEffectPoison) created = new SE_Poison { m_name = "Poison" };
        else return null;
        return AddStatusEffect(created, resetTime, itemLevel, skillLevel, toolTier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short toolTier = 0)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        statusEffect.Setup(m_character);
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => m_name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetTime()
    {
        m_time = 0f;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }
}

/// <summary>Stats effect: health over time, paid through the character's damage pipeline.</summary>
public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_healthOverTimeInterval = 1f;
    protected float m_tickTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_tickTimer += dt;
        if (m_tickTimer < m_healthOverTimeInterval || m_healthOverTime >= 0f || m_character == null) return;
        m_tickTimer = 0f;
        HitData hit = new HitData(-m_healthOverTime);
        m_character.Damage(hit);
    }
}

public class SE_Wet : SE_Stats
{
    public float m_damagePerTick;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        m_time += dt;
        m_tickTimer += dt;
        if (m_tickTimer < m_healthOverTimeInterval || m_damagePerTick <= 0f || m_character == null) return;
        m_tickTimer = 0f;
        HitData hit = new HitData(m_damagePerTick);
        m_character.Damage(hit);
    }
}

/// <summary>Poison: a dose left to pay, one part a second.</summary>
public class SE_Poison : StatusEffect
{
    public float m_damageLeft;
    public float m_damagePerHit;
    public float m_damageInterval = 1f;
    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        m_damagePerHit = Mathf.Max(1f, damage / 5f);
        m_ttl = m_time + 5f;
    }

    public override bool IsDone() => m_damageLeft <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f || m_character == null) return;
        m_timer = 0f;
        float part = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= part;
        HitData hit = new HitData { m_hitType = HitData.HitType.Poisoned };
        hit.m_damage.m_poison = part;
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

/// <summary>Burning (fire) or spirit: the dose is paid in equal ticks.</summary>
public class SE_Burning : StatusEffect
{
    public float m_fireDamageLeft;
    public float m_spiritDamageLeft;
    public float m_damageInterval = 1f;
    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_fireDamageLeft = Mathf.Max(m_fireDamageLeft, damage);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_spiritDamageLeft = Mathf.Max(m_spiritDamageLeft, damage);
        return true;
    }

    public override bool IsDone() => m_fireDamageLeft <= 0f && m_spiritDamageLeft <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || IsDone() || m_character == null) return;
        m_timer = 0f;
        HitData hit = new HitData { m_hitType = HitData.HitType.Burning };
        hit.m_damage.m_fire = Mathf.Min(1f, m_fireDamageLeft);
        hit.m_damage.m_spirit = Mathf.Min(1f, m_spiritDamageLeft);
        m_fireDamageLeft -= hit.m_damage.m_fire;
        m_spiritDamageLeft -= hit.m_damage.m_spirit;
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

/// <summary>Smoke: a fixed amount each interval while it lasts.</summary>
public class SE_Smoke : StatusEffect
{
    public float m_damagePerTick = 1f;
    public float m_damageInterval = 1f;
    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_character == null) return;
        m_timer = 0f;
        HitData hit = new HitData(m_damagePerTick);
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

// Health, damage and credit members of characters; their motion and body members are in Characters.cs.
public partial class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public int m_level = 1;
    public bool m_tamed;
    public WeakSpot[] m_weakSpots = new WeakSpot[0];
    public HitData.DamageModifiers m_damageModifiers;
    public SEMan m_seman;
    /// <summary>The last hit that reached ApplyDamage and lowered health.</summary>
    public HitData m_lastHit;
    /// <summary>The last amount ApplyDamage would show as damage text.</summary>
    public float m_lastDamageShown;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        BindParts();
        m_seman = new SEMan(this);
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    public int GetLevel() => m_level;

    public bool IsTamed() => m_tamed;

    public float GetHealth() => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        m_health = Mathf.Max(0f, Mathf.Min(health, GetMaxHealth()));
    }

    public float GetMaxHealth() => m_maxHealth;

    public short FindWeakSpotIndex(Collider c)
    {
        if (c == null || m_weakSpots == null) return -1;
        for (short i = 0; i < m_weakSpots.Length; i++)
            if (m_weakSpots[i] != null && m_weakSpots[i].m_collider == c) return i;
        return -1;
    }

    private WeakSpot GetWeakSpot(short index) =>
        m_weakSpots != null && index >= 0 && index < m_weakSpots.Length ? m_weakSpots[index] : null;

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers modifiers = m_damageModifiers;
        if (weakspot != null) modifiers.m_all = HitData.DamageModifier.Weak;
        return modifiers;
    }

    /// <summary>Submits a hit to this character's damage handler.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The game sends the hit as an RPC through the character's network view; this stub calls
        // RPC_Damage directly on the same object, with sender 0 and no serialization in between.
        if (hit == null) return;
        if (hit.m_weakSpot < 0) hit.m_weakSpot = FindWeakSpotIndex(hit.m_hitCollider);
        RPC_Damage(0L, hit);
    }

    /// <summary>
    /// Owner side of a hit: weak spot and resistance, the status effect it starts, the poison,
    /// fire and spirit doses, then the direct damage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        HitData.DamageModifier mod = HitData.DamageModifier.Normal;
        StatusEffect effect = null;
        WeakSpot weakSpot = hit != null ? GetWeakSpot(hit.m_weakSpot) : null;
        if (hit == null || GetHealth() <= 0f) return;
        HitData.DamageModifiers modifiers = GetDamageModifiers(weakSpot);
        mod = modifiers.m_all;
        hit.m_damage.Modify(ModifierScale(mod));
        if (hit.m_statusEffectHash != 0 && m_seman != null)
        {
            effect = m_seman.GetStatusEffect(hit.m_statusEffectHash);
            if (effect == null)
                effect = m_seman.AddStatusEffect(hit.m_statusEffectHash, false, 0, 0f, hit.m_toolTier);
            else
                effect.ResetTime();
        }
        // Fire, spirit and poison are paid over time by their status effects, so the direct
        // damage below is what is left.
        AddPoisonDamage(hit.m_damage.m_poison, hit.m_toolTier);
        AddFireDamage(hit.m_damage.m_fire, hit.m_toolTier);
        AddSpiritDamage(hit.m_damage.m_spirit, hit.m_toolTier);
        hit.m_damage.m_fire = 0f;
        hit.m_damage.m_spirit = 0f;
        hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, mod);
        m_lastHit = hit;
    }

    private static float ModifierScale(HitData.DamageModifier mod)
    {
        switch (mod)
        {
            case HitData.DamageModifier.Resistant: return 0.5f;
            case HitData.DamageModifier.Weak: return 1.5f;
            case HitData.DamageModifier.Immune: return 0f;
            default: return 1f;
        }
    }

    /// <summary>Subtracts the hit's total damage from health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        float damage = 0f;
        float total = hit.GetTotalDamage();
        if (total <= 0.1f) return;
        if (showDamageText) m_lastDamageShown = total;
        damage = total;
        float health = GetHealth() - damage;
        SetHealth(health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFireDamage(float damage, short toolTier)
    {
        if (damage <= 0f || m_seman == null) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, toolTier) is SE_Burning burning)
            burning.AddFireDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSpiritDamage(float damage, short toolTier)
    {
        if (damage <= 0f || m_seman == null) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit, true, 0, 0f, toolTier) is SE_Burning spirit)
            spirit.AddSpiritDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPoisonDamage(float damage, short toolTier)
    {
        if (damage <= 0f || m_seman == null) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true, 0, 0f, toolTier) is SE_Poison poison)
            poison.AddDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f) return;
        // As with Damage, the game routes healing through a network RPC, while this stub calls
        // RPC_Heal directly with sender 0.
        RPC_Heal(0L, hp, showText);
    }

    /// <summary>Raises health by the amount, up to the maximum; the dead are not healed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        float health = GetHealth();
        float healed = 0f;
        if (health <= 0f) return;
        healed = Mathf.Min(health + hp, GetMaxHealth());
        SetHealth(healed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnRagdollCreated(Ragdoll ragdoll)
    {
    }
}

public partial class Humanoid : Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnRagdollCreated(Ragdoll ragdoll)
    {
        base.OnRagdollCreated(ragdoll);
    }
}

public partial class Player : Humanoid
{
    /// <summary>Identity the tombstone records as its owner.</summary>
    public long m_tombOwnerId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        // The game creates the tombstone from a prefab and moves the player's inventory into it;
        // this stub only makes a bare object with a network view and a new ZDO, and records the
        // name and owner identity on it.
        GameObject go = new GameObject("TombStone", typeof(ZNetView));
        go.transform.position = transform.position;
        go.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(transform.position, "TombStone".GetStableHashCode()));
        TombStone tomb = go.AddComponent<TombStone>();
        tomb.Setup(gameObject.name, m_tombOwnerId);
    }
}
