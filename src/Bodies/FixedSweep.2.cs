/*
 * Classifies each hit met along a fixed sweep. Blocked records whether any hit so far was an
 * obstacle, and it never turns off.
 */
using System;

namespace Volund.Bodies;

internal struct FixedSweep
{
    private const float ContactSkin = 0.01f;

    internal enum Hit
    {
        Endpoint,
        SameSupport,
        StandingGround,
        Obstacle
    }

    internal bool Blocked { get; private set; }

    internal Hit Check(float travel, float distance, bool selected,
        bool sameSupport, bool standing, float normalDot)
    {
        Hit hit = Classify(travel, distance, selected, sameSupport,
            standing, normalDot);
        Blocked |= hit == Hit.Obstacle;
        return hit;
    }

    private static Hit Classify(float travel, float distance,
        bool selected, bool sameSupport, bool standing, float normalDot)
    {
        // Negative, NaN or infinite inputs count as obstacles.
        if (!(distance >= 0f) || !float.IsFinite(distance) ||
            !(travel >= 0f) || !float.IsFinite(travel))
            return Hit.Obstacle;
        if (selected && distance >= travel - ContactSkin)
            return Hit.Endpoint;
        if (sameSupport)
            return Hit.SameSupport;
        float depth = Math.Max(0f, travel - distance);
        // Standing ground may be entered only slightly. With travel 1 and distance 0.95, the
        // product is 0.005 at normalDot -0.1, which passes, and 0.025 at -0.5, which does not.
        if (standing && float.IsFinite(normalDot) &&
            depth * Math.Max(0f, -normalDot) <= ContactSkin)
            return Hit.StandingGround;
        return Hit.Obstacle;
    }
}
