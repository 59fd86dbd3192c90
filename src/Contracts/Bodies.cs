/*
 * Body path contracts: the path queries a loose body's adapter answers (sweeps, corridor
 * preparation, fall and landing support, clearance), the kinds of obstacle a clearance query
 * reports, and BodyDeparture, which describes a body leaving a player (for example one just
 * thrown) so that player does not count as an obstacle while the body moves away.
 * Declared in Volund.Bodies, beside IBodyAdapter, because BodyFrame and LooseBodies look here.
 */
using System;
using System.Numerics;

namespace Volund.Bodies;

/// <summary>What stopped a path or clearance query; None when nothing did.</summary>
public enum BodyObstacle
{
    None,
    StaticSolid,
    Player,
    Vehicle,
    Structure,
    Ward,
    Readiness,
    Surface,
    Liquid,
}

/// <summary>Sweeps of the body along a direction.</summary>
public interface IBodyPath
{
}

/// <summary>A prepared region between two points and what it holds.</summary>
public interface IBodyCorridor
{
}

/// <summary>Support and landing below a falling body.</summary>
public interface IBodyFallPath
{
}

/// <summary>Clearance of a move, with an optional departure from a player.</summary>
public interface IBodyContactClearance
{
}

/// <summary>
/// A body leaving a player: which player (0 for none), where the body started, where that player
/// stood at the start, where the body is now and the direction it leaves in. The default
/// departure names no player and exempts nothing.
/// </summary>
public readonly struct BodyDeparture
{
    /// <summary>Tolerance, in metres, for "no closer than before".</summary>
    private const float Slack = 0.005f;

    public BodyDeparture(long player, Vector3 origin, Vector3 playerPosition, Vector3 current, Vector3 direction)
    {
        Player = player;
        Origin = origin;
        PlayerPosition = playerPosition;
        Current = current;
        Direction = direction;
    }

    /// <summary>The departing player's id; 0 means no departure.</summary>
    public long Player { get; }
    /// <summary>The body's position when it left.</summary>
    public Vector3 Origin { get; }
    /// <summary>The departing player's position when the body left.</summary>
    public Vector3 PlayerPosition { get; }
    /// <summary>The body's position now; clearance measures players' closest points from here.</summary>
    public Vector3 Current { get; }
    /// <summary>The direction the body leaves in; zero states none.</summary>
    public Vector3 Direction { get; }

    private bool Stated =>
        Player != 0L && Direction.LengthSquared() > 0f && Finite(Direction) && Finite(Current);

    /// <summary>
    /// Any player is cleared when its closest point lies behind the body along the departure
    /// direction and the move from p to landing does not head toward that point.
    /// </summary>
    public bool ClearsPlayer(Vector3 closest, Vector3 p, Vector3 landing)
    {
        if (!Stated || !Finite(closest) || !Finite(p) || !Finite(landing)) return false;
        if (Vector3.Dot(closest - Current, Direction) > 0f) return false;
        return Vector3.Dot(landing - p, closest - p) <= 0f;
    }

    /// <summary>
    /// The departing player alone is allowed while the body is still within reach of that player's
    /// column, keeps heading out along the departure direction, sits no deeper in the player than
    /// it did at launch (or than its own footprint), and lands no closer to the player than it is.
    /// The launch origin follows the player's movement since launch.
    /// </summary>
    public bool Allows(long playerId, Vector3 playerPosition, Vector3 closestAtLaunch, Vector3 closestNow,
        Vector3 landing, float reach, Vector3 closestOnColumn, float footprint)
    {
        if (!Stated || playerId != Player) return false;
        if (!Finite(playerPosition) || !Finite(closestAtLaunch) || !Finite(closestNow) ||
            !Finite(landing) || !Finite(closestOnColumn) || !(reach >= 0f) || !(footprint >= 0f)) return false;
        // Beyond reach of the player's column the body has left; the ordinary test applies again.
        Vector3 fromColumn = Current - closestOnColumn;
        fromColumn.Y = 0f;
        if (fromColumn.LengthSquared() > reach * reach) return false;
        // Turning back toward the launch side is not part of the departure.
        if (Vector3.Dot(landing - Current, Direction) < 0f) return false;
        Vector3 launch = Origin + playerPosition - PlayerPosition;
        float launchGap = Vector3.Distance(launch, closestAtLaunch);
        float gapNow = Vector3.Distance(Current, closestNow);
        if (gapNow + Slack < MathF.Min(launchGap, footprint)) return false;
        return Vector3.Distance(landing, closestNow) + Slack >= gapNow;
    }

    private static bool Finite(Vector3 v) => float.IsFinite(v.X + v.Y + v.Z) && float.IsFinite(v.LengthSquared());
}
