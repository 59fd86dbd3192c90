/*
 * Driver callbacks run inside the shared guard: Enter before the call, Exit in a finally block,
 * and then the guard's Decide on the caller's decide function and state produces the return value.
 * A thrown exception is caught and becomes error text; it never propagates into the game.
 * StepCallback has two forms. A MotionStep is called directly with the game frame. A portable
 * contract Step gets a frame that ContractAdapter measures into System.Numerics-based contract
 * types, and its returned Command is converted back into a MotionCommand. The adapter reuses its
 * contact and wind arrays from frame to frame, so a measured frame's spans stay valid only until
 * that adapter measures again.
 */
using System;
using Volund.Contracts;
using Volund.Control;
using Contract = Volund.Contracts.Frame;

using Contact = Volund.Contracts.Contact;
using ContractWind = Volund.Contracts.WindContribution;

namespace Volund.Game;

/// <summary>The one callback boundary for every movement step.</summary>
/// <remarks>
///     A cross-plugin lambda is not a public durable type: invoking it from another
///     plug‑in assembly can throw while JIT‑resolving the foreign anonymous type. Portable
///     drivers expose only nominal contract types; same‑assembly closures have nothing to
///     version, so they keep the allocation‑free fast path.
/// </remarks>
[Volund.Control.CallbackWrapper]
internal sealed class StepCallback
{
    /// <summary>
    /// Set only by the MotionStep constructor. For portable callbacks it stays null, which is why
    /// Call branches on _portable and not on this field.
    /// </summary>
    private readonly MotionStep _step;

    // The portable overload's delegate is a nominal Volund.Contracts.Step type.
    // Invoking it from this assembly never resolves a driver's own closure types.
    private readonly global::Volund.Contracts.Step _portable;

    // Created only for portable drivers; lambda callbacks bind the struct directly.
    private readonly ContractAdapter _adapter;

    internal bool IsPortable => _portable != null;

    /// <summary>
    /// Each portable callback gets its own adapter, so its reusable arrays are never shared with
    /// another callback's frames.
    /// </summary>
    internal StepCallback(global::Volund.Contracts.Step step)
    {
        _portable = step;
        _adapter = new ContractAdapter();
    }

    internal StepCallback(MotionStep step)
    {
        _step = step ?? throw new ArgumentNullException(nameof(step));
    }

    /// <summary>Runs the step under the guard and decides the body's outcome from it.</summary>
    internal bool Call<TState>(CallbackGuard guard, in MotionFrame frame,
        Func<TState, bool> decide, TState state,
        out MotionCommand command, out string? error)
    {
        // Both outs are assigned before the guard is entered, so a callback that throws still
        // leaves a default command and a defined error for the caller.
        command = default;
        error = null;

        // Exit sits in finally, so the guard is left even when the callback throws, and Decide
        // runs only after the guard has been exited.
        guard.Enter();
        try
        {
            if (_portable == null)
            {
                command = _step(frame);
            }
            else
            {
                // measured is a local copy passed by ref, so any changes the driver makes to it
                // are confined to this call.
                var measured = _adapter.Measure(frame);
                command = ContractAdapter.Convert(_portable(ref measured));
            }
        }
        catch (Exception exception)
        {
            // The command keeps its default value here, because the assignment inside the try
            // never completed.
            error = CallbackGuard.Describe(exception);
        }
        finally
        {
            guard.Exit();
        }

        // The boolean comes from the guard's decision on decide and state. A captured error is
        // reported through the out parameter and does not by itself change this return value.
        return guard.Decide(decide, state);
    }
}

/// <summary>The one callback boundary for a body's wind feed.</summary>
[Volund.Control.CallbackWrapper]
internal sealed class WindCallback
{
    private readonly WindSample _sample;

    internal WindCallback(WindSample sample)
    {
        _sample = sample ?? throw new ArgumentNullException(nameof(sample));
    }

    internal bool Call<TState>(CallbackGuard guard, Player player,
        UnityEngine.Vector3 position, Func<TState, bool> decide, TState state, out UnityEngine.Vector3 push, out string? error)
    {
        // Starting at zero means a sampler that throws contributes no wind push.
        push = UnityEngine.Vector3.zero;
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

/// <summary>Measures Unity‑facing frame data into the nominal portable types.</summary>
/// <remarks>
///     Measures each frame into <c>Volund.Contracts</c> types — ref structs let the fixed
///     spans live by reference, so the conversion allocates nothing after warm‑up. The
///     nominal contract types never resolve a driver's own assembly.
/// </remarks>
internal sealed class ContractAdapter
{
    /// <summary>
    /// Grown on demand and never shrunk, so measuring allocates only when a frame carries more
    /// contacts than any earlier frame did.
    /// </summary>
    private Contact[] contacts = Array.Empty<Contact>();

    private ContractWind[] wind = Array.Empty<ContractWind>();

    /// <summary>
    /// Read and Write copy x, y and z one to one between Unity and System.Numerics vectors.
    /// </summary>
    private static System.Numerics.Vector3 Read(UnityEngine.Vector3 v) =>
        new System.Numerics.Vector3(v.x, v.y, v.z);

    private static UnityEngine.Vector3 Write(System.Numerics.Vector3 v) =>
        new UnityEngine.Vector3(v.X, v.Y, v.Z);

    internal Contract Measure(in MotionFrame frame)
    {
        // Example: after a frame with 5 contacts, a frame with 3 does no resize. Slots 3 and 4
        // keep stale data, but the span built below covers only slots 0 to 2.
        if (contacts.Length < frame.ContactCount)
        {
            Array.Resize(ref contacts, frame.ContactCount);
        }

        for (var index = 0; index < frame.ContactCount; index++)
        {
            var contact = frame.ContactAt(index);
            contacts[index] = new Contact(Read(contact.Normal), Read(contact.SurfaceVelocity),
                contact.MassRatio, contact.Ground);
        }

        // Wind sources follow the same grow-only reuse rule as contacts.
        if (wind.Length < frame.WindCount)
        {
            Array.Resize(ref wind, frame.WindCount);
        }

        for (var index = 0; index < frame.WindCount; index++)
        {
            var contribution = frame.WindAt(index);
            wind[index] = new ContractWind(
                contribution.Source.PluginGuid,
                contribution.Source.Name,
                contribution.Source.Priority,
                Read(contribution.Acceleration));
        }

        // Contacts and WindSources are views into this adapter's arrays, not copies, so the next
        // Measure overwrites what they show.
        return new Contract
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
            WindSources = wind.AsSpan(0, frame.WindCount),
        };
    }

    /// <summary>Converts a contract command to the game's command.</summary>
    internal static MotionCommand Convert(Command c)
    {
        // Any kind outside Walk, Drive and Finish maps to a default MotionCommand.
        return c.Kind switch
        {
            Command.Kinds.Walk => MotionCommand.Walk(Write(c.Velocity)),
            Command.Kinds.Drive => MotionCommand.Drive(Write(c.Velocity), c.Body,
                c.Friction, c.Fall, c.Pose),
            Command.Kinds.Finish => MotionCommand.Finish(),
            _ => default,
        };
    }
}
