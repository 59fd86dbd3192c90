// Plain stand-in for the host game's hits, which cannot be had here: hit data and its damage, the
// health members of characters, status effects and their manager.
using System;
using System.Collections.Generic;
using UnityEngine;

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
