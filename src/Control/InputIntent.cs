/*
 * Outcome enums for admitting and gating input, plus ITickPort, the per-tick surface that
 * measures, steps and applies a lease's movement, with StepKind naming what LastStep reports.
 */
using System.Numerics;
using Volund.Contracts;

namespace Volund.Control;

internal enum Admission
{
    Admitted, Outranked, Duplicate, PaymentRefused, Busy, Invalid, Closed, Blocked, Vetoed,
}

internal enum GateVerdict { Allowed, Vetoed, Stopped }

internal interface ITickPort
{
    bool Measure(LeaseCore lease);
    bool Step(LeaseCore lease, out string error);
    StepKind LastStep { get; }
    void ApplyDrive();
    void ApplyWalk();
    bool GameMayRun();
    void Refuse();
}

internal enum StepKind { Finish, Walk, Drive }
