using System;
using System.Numerics;
using Volund.Contracts;

namespace Volund.Control;

/// <summary>
/// One actor's traversal for one Update: the suppressions for that actor and the movement and
/// jump it has accumulated so far.
///
/// refused latches on any suppression that took something away, move not included.
/// </summary>
internal sealed class TraversalGate
{
    /// <summary>
    /// Bits set here are refused by Deny; movement is never refused, so it lies outside this mask.
    /// </summary>
    internal TraversalActions Blocked;
    internal Vector2 Move;

    private bool jump;
    private bool refused;
    private float push;

    /// <summary>True when the action is taken away from this actor this Update; the caller zeroes
    /// the control state for it.</summary>
    internal bool Deny(TraversalActions action)
    {
        if ((Blocked & action) == 0) return false;
        refused = true;
        return true;
    }

    /// <summary>Takes the movement, keeps the jump for later and clears the keys that are
    /// taken away this Update.</summary>
    internal void Controls(Vector2 move, ref TraversalButtons b)
    {
        Move = move;
        // Or-ed so that a jump pressed in any call this Update survives until TakeJump, even
        // though b.Jump is cleared below.
        jump |= b.Jump;
        // These four are cleared on every call, whatever Blocked holds; the jump lives on only in
        // the latch above.
        b.Jump = b.Crouch = b.Run = b.AutoRun = false;
        // Deny runs only when one of these keys is down, so an idle key never latches refused.
        if (b.Attack || b.AttackHold || b.Secondary || b.SecondaryHold)
            if (Deny(TraversalActions.Attack))
                b.Attack = b.AttackHold = b.Secondary = b.SecondaryHold = false;
        if (b.Block || b.BlockHold)
            if (Deny(TraversalActions.Block))
                b.Block = b.BlockHold = false;
        if (b.Dodge && Deny(TraversalActions.Dodge))
            b.Dodge = false;
    }

    /// <summary>Keeps the fastest speed pushed for this actor this Update.</summary>
    internal void Push(float speed) => push = Math.Max(push, speed);

    /// <summary>The jump gathered so far, cleared once taken.</summary>
    internal bool TakeJump()
    {
        bool value = jump;
        jump = false;
        return value;
    }

    /// <summary>
    /// Whether any Deny took something away since the last take; cleared once read.
    /// </summary>
    internal bool TakeRefusal()
    {
        bool value = refused;
        refused = false;
        return value;
    }

    /// <summary>The fastest pushed speed, reset once taken.</summary>
    internal float TakePushSpeed()
    {
        float value = push;
        push = 0f;
        return value;
    }
}
