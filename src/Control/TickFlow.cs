/*
 * Decides each frame, through the arbiter and a tick port, whether the game's own movement runs:
 * verify the lease, then check gates or measure and step it. A failed verification refuses at
 * once; later failures ask the port whether the game may still run.
 */
namespace Volund.Control
{
    internal static class TickFlow
    {
        internal static bool BeforeMotion(MotionArbiter arbiter, LeaseCore lease, ITickPort port)
        {
            if (!arbiter.Verify(lease)) return Refuse(port);
            // With no gates there is nothing to veto, so a verified lease proceeds.
            if (arbiter.Gates.Count == 0) return true;
            return arbiter.CheckGates(lease) || AfterEnd(port);
        }

        /// True: the game does its own work this frame. False: the player's move is over.
        internal static bool Branch(MotionArbiter arbiter, LeaseCore lease, ITickPort port)
        {
            if (!arbiter.Verify(lease)) return Refuse(port);
            if (!port.Measure(lease)) return AfterEnd(port);
            bool stepped = port.Step(lease, out string error);
            if (error != null)
            {
                arbiter.StepFaulted(lease, error);
                return AfterEnd(port);
            }
            if (!stepped) return AfterEnd(port);
            switch (port.LastStep)
            {
                case StepKind.Walk: port.ApplyWalk(); return true;
                // A drive step moves the player itself, so the game's own work is skipped.
                case StepKind.Drive: port.ApplyDrive(); return false;
                default:                                                // the step admitted neither: the lease is released
                    arbiter.End(lease, MotionEnd.Released);
                    return AfterEnd(port);
            }
        }

        internal static bool AfterEnd(ITickPort port) => port.GameMayRun() || Refuse(port);

        private static bool Refuse(ITickPort port)
        {
            port.Refuse();
            return false;
        }
    }
}
