/*
 * Plain data records for one disc contact and for a combined foot measurement, with no behavior of
 * their own.
 */
using System.Numerics;
using Volund.Contracts;

namespace Volund.Bodies;

internal struct DiscHit
{
    internal Vector3 Offset;
    internal Vector3 Point;
    internal Vector3 Normal;
    internal SurfaceRefusal Reason;
}

internal struct DiscMeasure
{
    internal Vector3 Foot;
    internal Vector3 Normal;
    internal float Residual;
    internal float Degrees;
    internal int Hits;
}
