/*
 * Runs the motion step and wind callbacks and turns any exception they throw into an error string.
 * StepCallback holds either a native MotionStep or a portable contract Step; on the portable path
 * it measures the Unity frame into a contract Frame through its own ContractAdapter and converts
 * the returned Command back. Both wrappers bracket the call with guard.Enter and a finally
 * guard.Exit, then return guard.Decide, so the bool comes from the guard's decision, not from
 * whether the callback succeeded. ContractAdapter reuses its contact and wind arrays between
 * measurements.
 */
using System;
using UnityEngine;
using Volund.Control;

namespace Volund.Game
{
    // Thin boundary shells around the callbacks: each runs its callback inside
    // the guard and reports an exception as an error string — no logging, no
    // bookkeeping.
    [CallbackWrapper]
    internal sealed class StepCallback
    {
        private readonly MotionStep _step;
        private readonly Volund.Contracts.Step _portable;
        private readonly ContractAdapter _adapter;
        internal bool IsPortable => _portable != null;

        internal StepCallback(MotionStep step)
        {
            _step = step ?? throw new ArgumentNullException(nameof(step));
        }

        internal StepCallback(Volund.Contracts.Step step)
        {
            _portable = step;
            // Each portable callback owns its adapter, so the buffers behind one callback's frames
            // are never shared with another callback.
            _adapter = new ContractAdapter();
        }

        /// <summary>
        /// Returns the guard's decision; on an exception, command stays default and error holds the
        /// description.
        /// </summary>
        internal bool Call<TState>(CallbackGuard guard, in MotionFrame frame,
            Func<TState, bool> decide, TState state, out MotionCommand command,
            out string error)
        {
            command = default;
            error = null;
            // Exit sits in finally, so every Enter is paired with an Exit even when the step,
            // Measure or Convert throws.
            guard.Enter();
            try
            {
                if (_portable == null)
                {
                    command = _step(in frame);
                }
                else
                {
                    // Measuring and converting run inside the try, so a failure there is reported
                    // as a callback error.
                    var contractFrame = _adapter.Measure(in frame);
                    command = ContractAdapter.Convert(_portable(ref contractFrame));
                }
            }
            catch (Exception exception)
            {
                error = CallbackGuard.Describe(exception);
            }
            finally
            {
                guard.Exit();
            }
            // The caller's decide predicate receives state unchanged and is called after Exit.
            return guard.Decide(decide, state);
        }
    }

    [CallbackWrapper]
    internal sealed class WindCallback
    {
        private readonly WindSample _sample;

        internal WindCallback(WindSample sample)
        {
            _sample = sample ?? throw new ArgumentNullException(nameof(sample));
        }

        internal bool Call<TState>(CallbackGuard guard, Player player, Vector3 position,
            Func<TState, bool> decide, TState state, out Vector3 push, out string error)
        {
            // If the sample throws, push stays zero.
            push = Vector3.zero;
            error = null;
            guard.Enter();
            try
            {
                push = _sample(player, position);
            }
            catch (Exception exception)
            {
                error = CallbackGuard.Describe(exception);
            }
            finally
            {
                guard.Exit();
            }
            return guard.Decide(decide, state);
        }
    }

    // Unity types are converted in this one measurement: the reused buffers
    // are filled here and the portable frame carries spans over them; no
    // native type crosses.
    internal sealed class ContractAdapter
    {
        private Volund.Contracts.Contact[] contacts =
            Array.Empty<Volund.Contracts.Contact>();
        private Volund.Contracts.WindContribution[] wind =
            Array.Empty<Volund.Contracts.WindContribution>();

        /// <summary>
        /// Read and Write copy the components one by one between Unity's Vector3 and
        /// System.Numerics.Vector3.
        /// </summary>
        private static System.Numerics.Vector3 Read(Vector3 v) =>
            new System.Numerics.Vector3(v.x, v.y, v.z);
        private static Vector3 Write(System.Numerics.Vector3 v) =>
            new Vector3(v.X, v.Y, v.Z);

        internal Volund.Contracts.Frame Measure(in MotionFrame frame)
        {
            // Buffers only grow. After a frame with 5 contacts the array holds 5; a later frame
            // with 2 overwrites slots 0 and 1 and leaves stale entries in 2 to 4, which the span
            // excludes.
            if (contacts.Length < frame.ContactCount)
            {
                Array.Resize(ref contacts, frame.ContactCount);
            }
            for (var i = 0; i < frame.ContactCount; i++)
            {
                var c = frame.ContactAt(i);
                contacts[i] = new Volund.Contracts.Contact(
                    Read(c.Normal), Read(c.SurfaceVelocity), c.MassRatio, c.Ground);
            }
            if (wind.Length < frame.WindCount)
            {
                Array.Resize(ref wind, frame.WindCount);
            }
            for (var i = 0; i < frame.WindCount; i++)
            {
                var w = frame.WindAt(i);
                // Each wind entry carries its source's plugin guid, name and priority with the
                // acceleration.
                wind[i] = new Volund.Contracts.WindContribution(
                    w.Source.PluginGuid, w.Source.Name, w.Source.Priority, Read(w.Acceleration));
            }
            // The spans point into this adapter's arrays, so the returned Frame is valid only
            // until the next Measure on the same adapter overwrites or replaces them.
            return new Volund.Contracts.Frame
            {
                Dt = frame.Dt,
                Time = frame.Time,
                Position = Read(frame.Position),
                Center = Read(frame.Center),
                Velocity = Read(frame.Velocity),
                HasPreviousCommand = frame.HasPreviousCommand,
                PreviousCommand = Read(frame.PreviousCommand),
                PreviousBody = frame.PreviousBody,
                PreviousCommandFresh = frame.PreviousCommandFresh,
                PreviousStepPending = frame.PreviousStepPending,
                Gravity = Read(frame.Gravity),
                OnGround = frame.OnGround,
                GroundContactAge = frame.GroundContactAge,
                GroundNormal = Read(frame.GroundNormal),
                SupportVelocity = Read(frame.SupportVelocity),
                Input = Read(frame.Input),
                Facing = Read(frame.Facing),
                Crouching = frame.Crouching,
                RunSpeed = frame.RunSpeed,
                Branch = frame.Branch,
                InSwimDepth = frame.InSwimDepth,
                WaterContactKnown = frame.WaterContactKnown,
                InWater = frame.InWater,
                Swimming = frame.Swimming,
                Wind = Read(frame.Wind),
                Contacts = contacts.AsSpan(0, frame.ContactCount),
                WindSources = wind.AsSpan(0, frame.WindCount)
            };
        }

        /// <summary>
        /// Maps the Walk, Drive and Finish kinds; any other kind yields default(MotionCommand).
        /// </summary>
        internal static MotionCommand Convert(Volund.Contracts.Command c)
        {
            switch (c.Kind)
            {
                case Volund.Contracts.Command.Kinds.Walk:
                    return MotionCommand.Walk(Write(c.Velocity));
                case Volund.Contracts.Command.Kinds.Drive:
                    // Drive is the only kind that carries body, friction, fall and pose along with
                    // the velocity.
                    return MotionCommand.Drive(Write(c.Velocity),
                        c.Body, c.Friction, c.Fall, c.Pose);
                case Volund.Contracts.Command.Kinds.Finish:
                    return MotionCommand.Finish();
                default:
                    return default;
            }
        }
    }
}
