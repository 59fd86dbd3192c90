/*
 * Public string keys, one per shared service, that other mods use to name Volund's services.
 */
namespace Volund;

/// <summary>
/// These are const, so each value is copied into every assembly that reads it at compile time. A
/// changed string leaves already built mods on the old value until they are rebuilt.
/// </summary>
public static class ServiceNames
{
    public const string ServerRecords = "server-records";
    public const string BodyHolds = "body-holds";
    public const string OwnerRequests = "owner-requests";
    public const string WorldClock = "world-clock";
    public const string AdminListGuard = "admin-list-guard";
    public const string PeerChannel = "peer-channel";
    public const string DamageCredit = "damage-credit";
    public const string Growth = "growth";
    public const string SurfaceFootprints = "surface-footprints";
    public const string OrientedPresentation = "oriented-presentation";
    public const string TraversalInput = "traversal-input";
    public const string PlayerContacts = "player-contacts";
    public const string PlayerSpeed = "player-speed";
    public const string PlayerKnockback = "player-knockback";
    public const string MeleeReach = "melee-reach";
    public const string PlayerPose = "player-pose";
    public const string Motion = "motion";
    public const string LooseBodies = "loose-bodies";
    public const string Bodies = "bodies";
    public const string Health = "health";
    public const string Wind = "wind";
    public const string TestInput = "test-input";
    public const string Items = "items";
    public const string EquipCompletion = "equip-completion";
    public const string Diagnostics = "diagnostics";
}
