/*
 * Public enums and delegates of Volund's API, shared with other mods. Enum members take implicit
 * values from 0 in declaration order, so inserting or reordering members changes the numbers
 * compiled into consumers.
 */
namespace Volund;

public enum BodyMode { EngineGravity, ControllerGravity }

public enum ContributionKind { Hit, StatusTick, Fall, Environment, Displacement }

public enum CreditEffectChange { FreshInstance, HitAdd, HitReset, EnvironmentReset, Fire, Spirit, Poison }

public enum DamageStage { BeforeResistance, Final, FallBeforeShields, BeforeStatusDamage }

public enum FallMode { Vanilla, TrackControllerImpact }

public enum HealScaling { Respect, Exact, AllowDiversion }

public enum HealthSubmission { Unavailable, Refused, Submitted, CreditTooLarge }

public enum HoldEnd { Released, PlayerChanged, ServiceFault, Shutdown }

public enum HoldOutcomeKind { Committed, Aborted, Ended }

public enum ItemEventKind { Entered, Left, Equipped, Unequipped, Split, Merged }

public enum ItemResult
{
    Ok, Absent, UnknownVersion, Unusable, Stale, ForeignOwner, DifferentInventory, Equipped,
    InvalidCount, Full, AlreadyCommitted, Invalid, Busy, Refused,
}

public enum KeptDropReason { Expired, Disconnected, ChannelClosed, SessionEnded, Replaced, Unavailable }

public enum LatchState { Latched, AlreadyLatched, Claimed, Busy, Refused, NoAnswer, Released }

public enum MotionBranch { Walking, Swimming }

/// <summary>
/// IBodyAdapter.Authority reports one of these values once the body's authority has ended.
/// </summary>
public enum MotionEnd { Released, Preempted, Blocked, OwnershipLost, WorldLeft, Faulted }

public enum MotionPose { Airborne, Swimming, Sliding, Coasting, LowSlide, SupportedSlide }

/// <summary>
/// Receives the frame by read-only reference and returns the motion command for that step.
/// </summary>
public delegate MotionCommand MotionStep(in MotionFrame frame);

public enum OwnerAnswerKind
{
    Admitted, Refused, OwnerChanged, NoAnswer, Unavailable, Ended, RateLimited, OwnerLeft, ListenerEnded,
}

public enum PeerBackend { Other, Steam, PlayFab }

public enum RecordWrite { Applied, AlreadyApplied, Refused }

public enum SendResult
{
    Sent, Queued, NotConnected, NoPeerSupport, TooLarge, RateLimited, Unavailable, Partial, KeptFull,
}

public enum ServiceState { Unknown, Pending, Available, Degraded, Disabled }

public enum UpgradePolicy { Carry, Refuse, Drop }

/// <summary>
/// Returns a wind vector for the given player at a world position.
/// </summary>
public delegate UnityEngine.Vector3 WindSample(Player player, UnityEngine.Vector3 position);
