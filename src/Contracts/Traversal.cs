/*
 * Traversal contracts: which player actions a traversal frame blocks, the input a traversing
 * driver reads, and the tilted presentation it places. TraversalFrame implements both interfaces.
 */
using System;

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
}

/// <summary>A player's visual pose oriented to a surface.</summary>
public interface IOrientedPresentation
{
    bool IsActive { get; }
}
