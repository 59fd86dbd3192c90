// Plain stand-in for the host game's characters, which cannot be had here: characters, humanoids
// and players, hits and their damage, status effects, skills and the creature AI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    public enum HitType { Undefined, Fall, Drowning, Burning, Poisoned }

    public struct DamageTypes
    {
    }

    public struct DamageModifiers
    {
    }
}

public class BaseAI : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
}

public interface IDestructible
{
}

public interface Interactable
{
}

public class SEMan
{
}

public class StatusEffect : ScriptableObject
{
}

public class SE_Stats : StatusEffect
{
}

public class SE_Poison : StatusEffect
{
}

public class SE_Burning : StatusEffect
{
}

public class SE_Wet : SE_Stats
{
}

public class SE_Smoke : StatusEffect
{
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Axes, Unarmed }
}

public class Ragdoll : MonoBehaviour
{
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical }
}

public class GameCamera : MonoBehaviour
{
}

public class InventoryGui : MonoBehaviour
{
}
