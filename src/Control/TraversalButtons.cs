/*
 * Holds one set of control button flags as a plain value with no logic.
 */
using Volund.Bodies;

namespace Volund.Control;

/// <summary>
/// A default value has every flag false.
/// </summary>
internal struct TraversalButtons
{
    internal bool Attack;

    internal bool AttackHold;

    internal bool Secondary;

    internal bool SecondaryHold;

    internal bool Block;

    internal bool BlockHold;

    internal bool Jump;

    internal bool Crouch;

    internal bool Run;

    internal bool AutoRun;

    internal bool Dodge;
}
