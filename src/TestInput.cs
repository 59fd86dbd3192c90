using UnityEngine;
using Volund.Control;

namespace Volund;

/// Test-only move direction input, held per source.
public static class TestInput
{
    /// Set or replace the test-only direction for a source; null removes it.
    public static bool SetMoveDirection(Source source, Vector3? direction)
        => Game.TestInputDriver.Set(source, direction);

    /// Return a source's direction, or null when absent.
    public static Vector3? GetMoveDirection(Source source) => Game.TestInputDriver.Get(source);
}
