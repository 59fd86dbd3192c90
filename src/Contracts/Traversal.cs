/*
 * Traversal contracts: which player actions a traversal frame blocks, the input a traversing
 * driver reads, and the tilted presentation it places. TraversalFrame implements both interfaces.
 */
using System;
using System.Numerics;

namespace Volund.Contracts;

/// <summary>Player actions a traversal can take away.</summary>
[Flags]
public enum TraversalActions
{
    None = 0,
    Attack = 1 << 0,
    Block = 1 << 1,
    Dodge = 1 << 2,
    Interact = 1 << 3,
    Build = 1 << 4,
    UseOn = 1 << 5,
}

/// <summary>The local player's input as a traversal driver reads it.</summary>
public interface ITraversalInput
{
    bool IsActive { get; }
    /// <summary>Actions refused while the traversal runs.</summary>
    TraversalActions Blocked { get; set; }
    /// <summary>The movement input this update.</summary>
    Vector2 Move { get; }
    /// <summary>Whether jump was pressed since the last take.</summary>
    bool TakeJump();
    /// <summary>Whether any blocked action was refused since the last take.</summary>
    bool TakeRefusal();
    /// <summary>The fastest push speed since the last take.</summary>
    float TakePushSpeed();
}

/// <summary>A player's visual pose oriented to a surface.</summary>
public interface IOrientedPresentation
{
    bool IsActive { get; }
    /// <summary>Whether the camera can use the oriented pivot.</summary>
    bool CameraClear { get; }
    /// <summary>Shows the player standing at feet on a surface with this normal, facing tangent, until expiry.</summary>
    void Place(Vector3 feet, Vector3 normal, Vector3 tangent, double expiry);
    /// <summary>Returns the visual to its own pose.</summary>
    void Clear();
}
