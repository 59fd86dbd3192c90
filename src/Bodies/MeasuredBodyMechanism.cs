/*
 * Probe contract that SupportTurn calls with a capsule, its travel, a radius and the pass being
 * checked.
 */
using System.Numerics;
using Volund.Contracts;

namespace Volund.Bodies;

internal interface ITurnProbe
{
    SurfaceRefusal Probe(Vector3 sole, Vector3 head, Vector3 travel, float radius, TurnPass pass);
}

internal enum TurnPass { Original, OtherRoots, Unpadded, FirstHalf, SecondHalf }
