/*
 * Judges whether a disc-shaped footprint can stand where its rays landed. The footprint is sampled
 * by one centre ray and a ring of rim rays placed by Offset. Measure classifies each ray against
 * the previous foot plane and fits a new plane to the hit heights. It returns the first refusal in
 * a fixed priority and fills per-ray readings, which WalkableContactAhead later reads.
 * DisplayLimit, MayKeepDisplay and Display bound how far a shown normal may lag behind the proof
 * normal.
 */
using System;
using System.Numerics;
using Volund.Contracts;

namespace Volund.Bodies;

internal static partial class DiscFooting
{
    /// <summary>
    /// Accepts five to nine rays, positive sizes, a ray angle under 90 degrees and Reach beyond
    /// Skin. The sum is finite only when every summed term is finite.
    /// </summary>
    internal static bool Valid(in FittedFootprintSettings s)
    {
        return s.RayCount >= 5 && s.RayCount <= 9 &&
            s.Radius > 0f && s.MaxResidual > 0f &&
            s.RayDegrees > 0f && s.RayDegrees < 90f &&
            s.Skin > 0f && s.Reach > s.Skin &&
            s.DisplayDegreesPerSecond >= 0f &&
            s.DisplayDegreesPerMetre >= 0f &&
            s.MaxDisplayLagDegrees >= 0f && s.MaxDisplayLagDegrees <= 90f &&
            float.IsFinite(s.Radius + s.MaxResidual + s.Reach +
                s.DisplayDegreesPerSecond + s.DisplayDegreesPerMetre);
    }

    /// <summary>
    /// The display rates and lag limit are left out, so settings that differ only there count as
    /// the same disc.
    /// </summary>
    internal static bool SameDisc(
        in FittedFootprintSettings a, in FittedFootprintSettings b)
    {
        return a.RayCount == b.RayCount &&
            a.Radius == b.Radius && a.Reach == b.Reach &&
            a.Skin == b.Skin && a.MaxResidual == b.MaxResidual &&
            a.RayDegrees == b.RayDegrees &&
            a.AllowAdjacentGround == b.AllowAdjacentGround;
    }

    /// <summary>
    /// Ray 0 sits at the centre. The other rays are spread evenly around a circle of Radius in the
    /// plane square to axis. With RayCount 5, the four rim rays sit at 0, 90, 180 and 270 degrees
    /// from u. The helper becomes UnitZ when axis is nearly parallel to UnitY, because the cross
    /// product would then be close to zero.
    /// </summary>
    internal static Vector3 Offset(int i, Vector3 axis,
        in FittedFootprintSettings s)
    {
        if (i == 0)
            return Vector3.Zero;
        Vector3 u = Vector3.Normalize(Vector3.Cross(
            MathF.Abs(axis.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitZ,
            axis));
        Vector3 v = Vector3.Cross(axis, u);
        float angle = 2f * MathF.PI * (i - 1) / (s.RayCount - 1);
        return s.Radius * (u * MathF.Cos(angle) +
            v * MathF.Sin(angle));
    }

    /// <summary>
    /// Returns the index of the one rim ray that may stand in as a walkable face beside the disc,
    /// or -1. It needs at least six rays and a centre hit. Exactly one rim ray may be refused: as
    /// UnwalkableSurface, with offset Y below -1% of radius, a normal Y of at least walkableY, and
    /// a normal not pointing against axis.
    /// </summary>
    private static int GroundBesideFace(ReadOnlySpan<DiscHit> rays,
        Vector3 axis, float walkableY, float radius)
    {
        if (rays.Length < 6 || rays[0].Reason !=
            SurfaceRefusal.None)
            return -1;
        int front = -1;
        for (int i = 1; i < rays.Length; i++)
        {
            DiscHit ray = rays[i];
            if (ray.Reason == SurfaceRefusal.None)
                continue;
            if (front >= 0 ||
                ray.Reason != SurfaceRefusal.UnwalkableSurface ||
                ray.Offset.Y >= -0.01f * radius ||
                ray.Normal.Y < walkableY ||
                Vector3.Dot(ray.Normal, axis) < 0f)
                return -1;
            front = i;
        }
        return front;
    }

    internal static SurfaceRefusal Measure(ReadOnlySpan<DiscHit> rays,
        Vector3 axis, Vector3 travel,
        Vector3 previousNormal, Vector3 previousFoot,
        float alignment, float walkableY,
        in FittedFootprintSettings s,
        Span<DiscRayReading> readings, out DiscMeasure fit)
    {
        fit = new DiscMeasure();
        DiscHit centre = rays[0];
        // Travel with its part along the previous normal removed. Below a squared length of 1e-10
        // the disc counts as still, and then no ray is leading.
        Vector3 forward = travel - previousNormal * Vector3.Dot(travel,
            previousNormal);
        bool moving = forward.LengthSquared() > 1e-10f;
        if (moving)
            forward = Vector3.Normalize(forward);

        bool cornerMiss = false;
        bool stayed = true;
        int gripped = 0;
        int stepFace = s.AllowAdjacentGround ?
            GroundBesideFace(rays, axis, walkableY, s.Radius) : -1;
        SurfaceRefusal fault = SurfaceRefusal.None;
        SurfaceRefusal foundation = SurfaceRefusal.None;
        bool adjacentStep = false;
        for (int j = 0; j < rays.Length; j++)
        {
            DiscHit ray = rays[j];
            bool hit = ray.Reason == SurfaceRefusal.None;
            bool falling = ray.Reason == SurfaceRefusal.MissedGround ||
                ray.Reason == SurfaceRefusal.UnwalkableSurface;
            if (hit || (ray.Normal != default && falling))
                fit.Hits++;
            // Leading means more than 1% of radius ahead along forward. Position instead sorts
            // rays by the sign of offset Y, so the two labels can disagree.
            bool leading = moving &&
                Vector3.Dot(ray.Offset, forward) >
                0.01f * s.Radius;
            DiscRayPosition position = j == 0 ? DiscRayPosition.Centre :
                MathF.Abs(ray.Offset.Y) <= 0.01f * s.Radius ?
                    DiscRayPosition.Middle :
                ray.Offset.Y > 0f ? DiscRayPosition.Leading :
                DiscRayPosition.Trailing;
            readings[j] = new DiscRayReading(position, leading,
                ray.Reason, float.NaN, float.NaN);

            float residual = Vector3.Dot(ray.Point - previousFoot,
                previousNormal);
            bool planted = hit && MathF.Abs(residual) <= s.MaxResidual;
            bool faces = Vector3.Dot(ray.Normal, axis) >= 0f;
            bool reversedStep = faces &&
                ray.Normal.Y >= walkableY &&
                Vector3.Dot(ray.Normal, previousNormal) < alignment;
            // A corner is a leading UnwalkableSurface refusal with a real normal facing axis. It
            // must lie more than MaxResidual below the old plane, or be a reversed step no higher
            // than Skin above it. With MaxResidual 0.05, a residual of -0.08 qualifies.
            bool corner =
                (leading && ray.Reason ==
                 SurfaceRefusal.UnwalkableSurface &&
                 ray.Normal != default && faces &&
                 (residual < -s.MaxResidual ||
                  (reversedStep && residual <= s.Skin)));

            if (j == stepFace)
            {
                adjacentStep = corner;
                continue;
            }

            // A corner overrides an earlier MissingSurfaceHit as the fault. Any other refusal only
            // sets foundation, and only the first one does.
            if (!hit)
            {
                if (ray.Reason == SurfaceRefusal.MissingSurfaceHit ||
                    corner)
                {
                    if (fault == SurfaceRefusal.None || corner)
                        fault = ray.Reason;
                }
                else if (foundation == SurfaceRefusal.None)
                {
                    foundation = ray.Reason;
                }
            }
            if (leading)
            {
                if (ray.Reason == SurfaceRefusal.MissingSurfaceHit ||
                    corner ||
                    (hit && reversedStep))
                {
                    cornerMiss = true;
                    continue;
                }
            }

            // Rays not leading count as grip and must stay planted on, and aligned with, the
            // previous plane. Other leading rays only need to stay planted and within RayDegrees.
            if (!leading)
            {
                gripped++;
                stayed &= planted &&
                    Vector3.Dot(ray.Normal, previousNormal) >= alignment;
            }
            else if (!planted ||
                SurfaceFit.Degrees(Vector3.Dot(ray.Normal, previousNormal)) >
                s.RayDegrees)
            {
                stayed = false;
            }
        }

        bool mayHold = cornerMiss && gripped >= 2 && stayed;
        // A foundation refusal wins over any fault. A fault becomes StepTooTall when the disc has
        // an edge ahead, at least two gripping rays and nothing slipped. Only after both checks
        // may a moving disc also hold on a low lip.
        if (foundation != SurfaceRefusal.None)
            return foundation;
        if (fault != SurfaceRefusal.None)
            return mayHold ? SurfaceRefusal.StepTooTall : fault;
        if (!mayHold && moving)
        {
            mayHold = NativeLip(rays, readings, axis, forward, walkableY,
                alignment, s);
        }

        // This is a least-squares plane through heights measured along axis from the centre point.
        // sum gives the mean height, and aim times measure gives the slope. For evenly spread rim
        // offsets of length Radius, measure is 2/((n-1)r²); with 5 rays and Radius 0.5 that is 2.
        float sum = 0f;
        Vector3 aim = Vector3.Zero;
        for (int j = 0; j < rays.Length; j++)
        {
            if (j == stepFace)
                continue;
            DiscHit ray = rays[j];
            float height = Vector3.Dot(ray.Point - centre.Point, axis);
            sum += height;
            aim += ray.Offset * height;
        }

        float measure = 2f / ((rays.Length - 1) * s.Radius * s.Radius);
        // The face ray's height h is chosen so that h lies exactly on the plane fitted with h
        // included. Solving h = (sum+h)/n + (aim+side·h)·side·measure, with side of length Radius,
        // gives the divisor 1 - selfWeight. For 7 rays, selfWeight is 1/7 + 2/6, about 0.476.
        if (stepFace >= 0)
        {
            Vector3 side = rays[stepFace].Offset;
            float selfWeight = 1f / rays.Length + 2f / (rays.Length - 1);
            float height = (sum / rays.Length +
                Vector3.Dot(aim, side) * measure) / (1f - selfWeight);
            sum += height;
            aim += side * height;
        }
        fit.Normal = Vector3.Normalize(axis - aim * measure);
        fit.Foot = centre.Point + axis * (sum / rays.Length);
        for (int j = 0; j < rays.Length; j++)
        {
            if (j == stepFace)
                continue;
            DiscHit ray = rays[j];
            float residual = Vector3.Dot(ray.Point - fit.Foot, fit.Normal);
            float angle = SurfaceFit.Degrees(Vector3.Dot(ray.Normal, fit.Normal));
            readings[j] = new DiscRayReading(readings[j].Position,
                readings[j].Leading, ray.Reason, residual, angle);
            fit.Residual = Math.Max(fit.Residual, MathF.Abs(residual));
            fit.Degrees = Math.Max(fit.Degrees, angle);
        }
        // The face ray's real point must lie within Skin of the fitted plane. Otherwise the face
        // is a step, and it becomes StepTooTall only if it looked like a corner and the disc
        // holds.
        if (stepFace >= 0 &&
            MathF.Abs(Vector3.Dot(rays[stepFace].Point - fit.Foot,
                fit.Normal)) > s.Skin)
        {
            return adjacentStep && gripped >= 2 && stayed
                ? SurfaceRefusal.StepTooTall
                : SurfaceRefusal.UnwalkableSurface;
        }
        if (mayHold)
            return SurfaceRefusal.StepTooTall;
        if (fit.Residual > s.MaxResidual)
            return SurfaceRefusal.SurfaceJumped;
        if (fit.Degrees > s.RayDegrees)
            return SurfaceRefusal.SurfaceTorn;
        // Any two rays, the face excluded, whose normals are 90 degrees or more apart mean the
        // ground folds under the disc.
        for (int j = 1; j < rays.Length; j++)
        {
            for (int k = 0; k < j; k++)
            {
                if (j != stepFace && k != stepFace &&
                    Vector3.Dot(rays[j].Normal, rays[k].Normal) <= 0f)
                    return SurfaceRefusal.SurfaceTorn;
            }
        }

        if (Vector3.Dot(previousNormal, fit.Normal) < alignment)
            return SurfaceRefusal.TurnTooSharp;
        return SurfaceRefusal.None;
    }

    /// <summary>
    /// Finds the leading hit ray furthest ahead, by a positive amount, that proves walkable ground
    /// on the way up. Its normal must be walkable and aligned with fromNormal, and its PlaneOffset
    /// from Measure must lie within skin. The search is skipped unless travel climbs and proof is
    /// aligned with fromNormal.
    /// </summary>
    internal static int WalkableContactAhead(ReadOnlySpan<DiscHit> rays,
        ReadOnlySpan<DiscRayReading> readings,
        Vector3 travel, Vector3 fromNormal, Vector3 proof,
        float alignment, float walkableY, float skin)
    {
        Vector3 forward = travel - fromNormal * Vector3.Dot(travel, fromNormal);
        if (forward.Y <= 0f || Vector3.Dot(proof, fromNormal) < alignment)
            return -1;
        float best = 0;
        int ray = -1;
        for (int i = 1; i < rays.Length; i++)
        {
            DiscHit hit = rays[i];
            if (!readings[i].Leading || hit.Reason != SurfaceRefusal.None ||
                hit.Normal.Y < walkableY)
                continue;
            if (MathF.Abs(readings[i].PlaneOffset) > skin ||
                Vector3.Dot(hit.Normal, fromNormal) < alignment)
                continue;
            float height = Vector3.Dot(hit.Offset, forward);
            if (height > best)
            {
                ray = i;
                best = height;
            }
        }
        return ray;
    }

    /// <summary>
    /// A lag limit of zero or less falls back to RayDegrees. Lag 10 with RayDegrees 25 gives 10,
    /// and lag 0 gives 25.
    /// </summary>
    private static float DisplayLimit(in FittedFootprintSettings s)
    {
        return s.MaxDisplayLagDegrees <= 0f ? s.RayDegrees :
            Math.Min(s.MaxDisplayLagDegrees, s.RayDegrees);
    }

    internal static bool MayKeepDisplay(bool actual, SurfaceRefusal blocked,
        Vector3 previous, Vector3 advanced, Vector3 proof,
        in FittedFootprintSettings s)
    {
        return actual && previous != default && previous != advanced &&
            blocked is SurfaceRefusal.MoveBlocked or
                SurfaceRefusal.SweepBlocked or
                SurfaceRefusal.ClearanceBlocked &&
            SurfaceFit.Degrees(Vector3.Dot(previous, proof)) <= DisplayLimit(in s);
    }

    /// <summary>
    /// Turns from toward proof by seconds times DisplayDegreesPerSecond plus metres times
    /// DisplayDegreesPerMetre, but never leaves a lag above DisplayLimit. With an angle of 30, a
    /// limit of 10 and a budget of 6, allowed is max(20, 6) = 20, so the result stays 10 degrees
    /// short of proof.
    /// </summary>
    internal static Vector3 Display(Vector3 from, Vector3 proof,
        float seconds, float metres, in FittedFootprintSettings s)
    {
        if (from == default)
            return proof;
        float angle = SurfaceFit.Degrees(Vector3.Dot(from, proof));
        float allowed = Math.Max(angle - DisplayLimit(in s),
            seconds * s.DisplayDegreesPerSecond +
            metres * s.DisplayDegreesPerMetre);
        if (allowed >= angle || angle < 0.001f)
            return proof;
        Vector3 side = Vector3.Normalize(proof -
            from * Vector3.Dot(from, proof));
        float radians = allowed * (MathF.PI / 180f);
        return Vector3.Normalize(from * MathF.Cos(radians) +
            side * MathF.Sin(radians));
    }

    /// <summary>
    /// A lip is a low edge that the game's own step-up climbs: every leading ray lands ahead on
    /// walkable ground that rises above the centre by no more than Skin, and every other ray
    /// stays within alignment of the axis.
    /// </summary>
    private static bool NativeLip(ReadOnlySpan<DiscHit> rays,
        ReadOnlySpan<DiscRayReading> readings, Vector3 axis, Vector3 forward,
        float walkableY, float alignment, in FittedFootprintSettings s)
    {
        // Any refused rim ray rules out a lip, while the centre ray is not checked. Points must
        // lie ahead of the centre, and at least one leading ray is needed.
        int lips = 0;
        for (int j = 1; j < rays.Length; j++)
        {
            DiscHit ray = rays[j];
            if (ray.Reason != SurfaceRefusal.None)
                return false;
            if (!readings[j].Leading)
            {
                if (Vector3.Dot(ray.Normal, axis) < alignment)
                    return false;
                continue;
            }

            float rise = Vector3.Dot(ray.Point - rays[0].Point, axis);
            if (ray.Normal.Y < walkableY || rise > s.Skin ||
                Vector3.Dot(ray.Point - rays[0].Point, forward) <= 0f)
                return false;
            lips++;
        }
        return lips > 0;
    }
}
