// Plain stand-in for the host game's characters, which cannot be had here: characters, humanoids
// and players, their motion, attacks and camera, skills and the creature AI.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
}

public partial class Humanoid : Character
{
}

public partial class Player : Humanoid
{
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
