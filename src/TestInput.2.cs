using UnityEngine;
using Volund.Game;

namespace Volund;

/// <summary>
/// Test input: replacing the local player's movement direction from an automated scenario.
/// </summary>
public static class TestInput
{
    /// <summary>
    /// Sets the direction the local player's movement input reads as.
    /// </summary>
    public static bool SetMoveDirection(Source source, Vector3? direction)
        => TestInputDriver.Set(source, direction);
    /// <summary>
    /// Reads back through the same driver, per source. The result is nullable, since
    /// SetMoveDirection also accepts null.
    /// </summary>
    public static Vector3? GetMoveDirection(Source source)
        => TestInputDriver.Get(source);
}
