/*
 * Classifies each swept contact of a fixed step and latches Blocked once any contact comes out as
 * an obstacle; nothing in this struct resets it.
 */
using System;

namespace Volund.Bodies;

/// <summary>The extended fixed-step obstacle authority and exact touch classification.</summary>
internal struct FixedSweep
{
    private const float ContactSkin = 0.01f;

    internal bool Blocked { get; private set; }

    internal Hit Check(float travel, float distance, bool selected, bool sameSupport,
        bool standing, float normalDot)
    {
        Hit result = Classify(travel, distance, selected, sameSupport, standing, normalDot);
        Blocked |= result == Hit.Obstacle;
        return result;
    }

    private static Hit Classify(float travel, float distance, bool selected, bool sameSupport,
        bool standing, float normalDot)
    {
        // Tested in order: invalid input is an obstacle, the selected hit near the travel end is
        // the endpoint, then same support, then standing ground. Standing ground needs closing
        // travel times the inward normal to stay within 0.01, e.g. travel 0.5, distance 0.45 and
        // normalDot -0.1 give 0.005.
        if (!(distance >= 0.0f) || !float.IsFinite(distance) || !(travel >= 0.0f) || !float.IsFinite(travel))
            return Hit.Obstacle;
        if (selected && distance >= travel - ContactSkin) return Hit.Endpoint;
        if (sameSupport) return Hit.SameSupport;
        float closingTravel = Math.Max(0.0f, travel - distance);
        if (standing && float.IsFinite(normalDot)
            && closingTravel * Math.Max(0.0f, -normalDot) <= ContactSkin)
            return Hit.StandingGround;
        return Hit.Obstacle;
    }

    internal enum Hit { Endpoint, SameSupport, StandingGround, Obstacle }
}
