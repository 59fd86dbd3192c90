/*
 * Declares the game members that the world clock feature reads, writes or observes: the
 * environment manager's day length and skip state, the network layer's time writes and world load,
 * and the world's seed and uid. Each entry is a static readonly value built once, when the class
 * is first used. Every entry except the skip flag lists the world clock as a required need.
 */

namespace Volund.Registry.Dependencies;

internal static class ClockDependencies
{
    /// <summary>
    /// Assembly name shared by every entry below, since all the members declared here live in the
    /// game's own assembly.
    /// </summary>
    private const string Game = "assembly_valheim";

    /// <summary>
    /// Need list reused by most entries. It must stay above them because static field initializers
    /// run in textual order, so an entry declared before it would receive null instead of this
    /// array.
    /// </summary>
    private static readonly Need[] Required =
    [
        Need.Required(ServiceCatalog.WorldClock)
    ];

    internal static readonly FieldDependency Day =
        Declare.Field(
            "envman.day-length",
            "Read the active environment's configured day length.",
            Game,
            "EnvMan",
            "m_dayLengthSec",
            Scope.Instance,
            "long",
            Required);

    internal static readonly MethodDependency Morning =
        Declare.Method(
            "envman.skip-to-morning",
            "Apply registered limits after the game sets its target.",
            Game,
            "EnvMan",
            "SkipToMorning",
            Scope.Instance,
            "void",
            parameters: [],
            needs: Required);

    /// <summary>
    /// Unlike its neighbours, this entry lists the world clock as an optional need rather than a
    /// required one.
    /// </summary>
    internal static readonly MethodDependency Skipping =
        Declare.Method(
            "envman.skipping",
            "Read whether the server is walking a skip.",
            Game,
            "EnvMan",
            "IsTimeSkipping",
            Scope.Instance,
            "bool",
            parameters: [],
            needs: [Need.Optional(ServiceCatalog.WorldClock)]);

    /// <summary>
    /// Declared with the double type string; per its description, the clock writes this target to
    /// shorten a skip that is already under way.
    /// </summary>
    internal static readonly FieldDependency Target =
        Declare.Field(
            "envman.skip-target",
            "Shorten the current skip.",
            Game,
            "EnvMan",
            "m_skipToTime",
            Scope.Instance,
            "double",
            Required);

    /// <summary>
    /// A static field on ZNet, unlike most members here. It holds a World, the declaring type of
    /// Seed and Uid below.
    /// </summary>
    internal static readonly FieldDependency World =
        Declare.Field(
            "znet.world",
            "Read the world for the admitted connection.",
            Game,
            "ZNet",
            "m_world",
            Scope.Static,
            "World",
            Required);

    internal static readonly FieldDependency Seed =
        Declare.Field(
            "world.seed",
            "Read the schedule seed.",
            Game,
            "World",
            "m_seed",
            Scope.Instance,
            "int",
            Required);

    /// <summary>
    /// Paired with Seed, because two worlds can share a seed and only the uid tells them apart.
    /// </summary>
    internal static readonly FieldDependency Uid =
        Declare.Field(
            "world.uid",
            "Distinguish worlds with the same seed.",
            Game,
            "World",
            "m_uid",
            Scope.Instance,
            "long",
            Required);

    /// <summary>
    /// Names the parameter types ZRpc and double. SetTime below is the local counterpart and takes
    /// a single double.
    /// </summary>
    internal static readonly MethodDependency ReceivedTime =
        Declare.Method(
            "znet.receive-time",
            "Observe each network correction.",
            Game,
            "ZNet",
            "RPC_NetTime",
            Scope.Instance,
            "void",
            parameters: ["ZRpc", "double"],
            needs: Required);

    internal static readonly MethodDependency SetTime =
        Declare.Method(
            "znet.set-time",
            "Observe each local clock write.",
            Game,
            "ZNet",
            "SetNetTime",
            Scope.Instance,
            "void",
            parameters: ["double"],
            needs: Required);

    /// <summary>
    /// Load and LoadError work together: the first marks when the server has finished reading saved
    /// time, and the static flag below marks a failed load, during which time is withheld.
    /// </summary>
    internal static readonly MethodDependency Load =
        Declare.Method(
            "znet.load-clock",
            "Wait for the server to finish reading saved time.",
            Game,
            "ZNet",
            "ServerLoadWorld",
            Scope.Instance,
            "void",
            parameters: [],
            needs: Required);

    internal static readonly FieldDependency LoadError =
        Declare.Field(
            "znet.load-error",
            "Withhold time if the server failed to load.",
            Game,
            "ZNet",
            "m_loadError",
            Scope.Static,
            "bool",
            Required);

    /// <summary>
    /// Declared read-only (mayRead true, mayWrite false), so HaveStopped is only consulted and
    /// never assigned.
    /// </summary>
    internal static readonly PropertyDependency Stopped =
        Declare.Property(
            "znet.stopped",
            "Invalidate the session during shutdown.",
            Game,
            "ZNet",
            "HaveStopped",
            Scope.Instance,
            "bool",
            get: true,
            set: false,
            Required);

}
