using System;
using System.Collections.Generic;
using Volund.Control;
using HarmonyLib;
using UnityEngine;
using Volund.Registry.Dependencies;
using Volund.Registry;

namespace Volund.Game
{
    /// <summary>
    /// Mutable members are fixed mod state or main-thread-only engine state.
    /// </summary>
    internal static class WindDriver
    {
        /// <summary>
        /// Cleared by a sampling or applying fault and set by status changes for "wind"; every hook
        /// and sampler checks it before doing any work.
        /// </summary>
        private static volatile bool s_usable;
        private static bool s_installed;
        private static bool s_closed;

        private static Hook s_walkingHook;
        private static Hook s_groundForceHook;

        /// <summary>
        /// Filled by the walking prefix and read by the ground-force postfix of the same fixed
        /// step.
        /// </summary>
        private static bool s_walkCrouching;
        private static bool s_walkOnGround;

        // The sample callback reads these fields instead of a fresh closure per call.
        private static Player s_ctxPlayer;
        private static Vector3 s_ctxCenter;
        private static bool s_ctxCalm;

        private static readonly GameStaticField<Player> s_localPlayer
            = Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
        private static readonly GameField<Character, Rigidbody> s_body
            = Bind.Field<Character, Rigidbody>(MotionDependencies.Body);
        private static readonly GameMethod<Func<Character, bool>> s_isOnGround
            = Bind.Method<Func<Character, bool>>(MotionDependencies.IsOnGround);
        private static readonly GameMethod<Func<Character, Vector3>> s_centerPoint
            = Bind.Method<Func<Character, Vector3>>(MotionDependencies.GetCenterPoint);
        private static readonly GameMethod<Func<Character, bool>> s_isTeleporting
            = Bind.Method<Func<Character, bool>>(MotionDependencies.IsTeleporting);
        private static readonly GameMethod<Func<Character, bool>> s_isAttached
            = Bind.Method<Func<Character, bool>>(MotionDependencies.IsAttached);
        private static readonly GameMethod<Func<Character, bool>> s_isCrouching
            = Bind.Method<Func<Character, bool>>(WindDependencies.IsCrouching);
        private static readonly GameMethod<Func<Character, bool>> s_inIntro
            = Bind.Method<Func<Character, bool>>(WindDependencies.InIntro);
        private static readonly GameAccessor<Rigidbody, Vector3> s_linearVelocity
            = Bind.Accessor<Rigidbody, Vector3>(MotionDependencies.LinearVelocity);

        private static CallbackGuard Guard => Callbacks.Guard;

        // Mutated only on the main thread; readers use an immutable snapshot.
        private static readonly RankedSet<WindSource> s_sources = new RankedSet<WindSource>();
        // Per-player scaling, the one channel a player can meter themselves.
        private static readonly WindFactors s_factors = new WindFactors();
        /// <summary>
        /// One slot per registered source; ResizeBuffer keeps its length equal to the source count.
        /// </summary>
        internal static WindContribution[] Buffer { get; private set; } = Array.Empty<WindContribution>();

        internal static void Install(bool headless)
        {
            // Unsubscribed before subscribing so a repeated Install leaves exactly one handler.
            s_closed = false;
            ServiceStates.Changed -= OnStatusChanged;
            ServiceStates.Changed += OnStatusChanged;
            s_usable = Api.IsUsable("wind");
            // Headless or unusable: nothing is hooked.
            if (headless || !s_usable) return;
            // The prefix decides whether this fixed update computes the walking at all.
            s_walkingHook = Hooks.Prefix(ServiceCatalog.Wind, MotionDependencies.UpdateWalking,
                AccessTools.Method(typeof(WindDriver), nameof(UpdateWalkingPrefix)), 200);
            // The postfix adds the wind the prefix sampled to the ground force.
            s_groundForceHook = s_walkingHook == null ? null : Hooks.Postfix(ServiceCatalog.Wind,
                MotionDependencies.ApplyGroundForce,
                AccessTools.Method(typeof(WindDriver), nameof(ApplyGroundForcePostfix)), 400);
            // Both hooks or neither: a prefix without its postfix would sample wind that nobody
            // adds.
            s_installed = s_walkingHook != null && s_groundForceHook != null;
            if (!s_installed)
            {
                // The prefix hook is undone so it never runs alone.
                s_walkingHook?.Dispose();
                s_walkingHook = null;
                // Reported only while the dependency still claims to be usable: otherwise there are
                // already back-to-back warnings because the root failure happens first and its chain
                // reacts after it.
                if (Api.IsUsable("wind"))
                    ServiceStates.Fault("wind", "installing the wind hooks",
                        new InvalidOperationException("a hook could not be installed; see the warnings above"));
            }
        }

        private static void OnStatusChanged(ServiceStatus s)
        {
            if (s.Service == "wind") s_usable = s.IsUsable;
        }

        /// <summary>
        /// The wind sampled for the walking player: the prefix fills it and the ground-force postfix
        /// of the same fixed step takes it.
        /// </summary>
        private static readonly WalkCache<Player, RankedSet<WindSource>.Entry, Vector3> s_walk
            = new WalkCache<Player, RankedSet<WindSource>.Entry, Vector3>();

        // Bound once rather than at every one of the 50 walking calls a second.
        private static readonly Func<Player, bool> s_walkDecide = p => s_usable && !s_closed && MotionDriver.Writable(p);

        // Asked after a sampling fault: whether the walking may still run this frame.
        private static readonly Func<Player, bool> s_mayWalkAfterFault
            = p => !Guard.ShutdownPending && !s_closed && MotionDriver.Writable(p);

        // One source's push for the walking player, read from the context the prefix set.
        private static readonly WalkCache<Player, RankedSet<WindSource>.Entry, Vector3>.SampleOne s_sampleOne
            = (RankedSet<WindSource>.Entry e, out Vector3 push) =>
            {
                WindSource w = e.Value;
                push = Vector3.zero;
                // Calm (teleporting, attached, intro) or an inactive source gives no push but does
                // not stop the round.
                if (s_ctxCalm || !w.IsActive) return true;
                // The player is both the sample's subject and the state s_walkDecide is asked
                // with.
                bool allowed = Call(w, s_ctxPlayer, s_ctxCenter, s_walkDecide, s_ctxPlayer, out Vector3 raw);
                // When the sample threw, Call left raw at zero, so the factor changes nothing.
                push = raw * s_factors.FactorFor(s_ctxPlayer, w.Source);
                return allowed;
            };

        // The gate that decides whether Valheim's own walking is computed at all. Anything that goes
        // wrong before the postfix has been asked means that nobody applies the vector afterwards and
        // the character drifts in one direction: then the walking stands still for this frame rather
        // than flying off.
        private static bool UpdateWalkingPrefix(Character __instance)
        {
            // Invalidated first so an early return below can't leave an older step's sample for
            // the postfix.
            s_walk.Invalidate();
            // Each early return lets the game's walking run untouched and without wind.
            if (s_sources.Count == 0 || !s_usable || s_closed) return true;
            if (!ReferenceEquals(__instance, s_localPlayer.Get())) return true;
            if (MotionDriver.WalkingSkipped(__instance)) return true;
            Player p = (Player)__instance;
            try
            {
                s_ctxPlayer = p;
                // Read once here; the sampler and ApplyCached only see these copies.
                s_ctxCalm = s_isTeleporting.Call(p) || s_isAttached.Call(p) || s_inIntro.Call(p);
                s_ctxCenter = s_centerPoint.Call(p);
                s_walkCrouching = s_isCrouching.Call(p);
                s_walkOnGround = s_isOnGround.Call(p);
                // True means the walking may run; false falls through to refusing this tick.
                if (s_walk.Sample(p, Time.fixedTimeAsDouble, s_sources.Snapshot, s_sampleOne))
                    return true;
            }
            catch (Exception ex)
            {
                s_usable = false;
                ServiceStates.Fault("wind", "sampling wind for the walking player", ex);
                // AfterFault says whether the walking may still run; otherwise this tick is
                // refused too.
                if (s_walk.AfterFault(s_mayWalkAfterFault, p)) return true;
            }
            finally
            {
                // Cleared on every path so the shared field doesn't keep the player between steps.
                s_ctxPlayer = null;
            }
            // Returning false makes Harmony skip the original walking update for this step.
            MotionDriver.RefuseTick(__instance);
            return false;
        }

        private static void ApplyGroundForcePostfix(Character __instance, ref Vector3 vel)
        {
            if (!(__instance is Player p)) return;
            // Only a sample taken for this player at this fixed time is applied; otherwise the
            // velocity is left as it is.
            if (!s_walk.Take(p, Time.fixedTimeAsDouble, out var sources, out var pushes)) return;
            if (s_closed || !s_usable) return;
            try
            {
                ApplyCached(p, sources, pushes, ref vel);
            }
            catch (Exception ex)
            {
                s_usable = false;
                ServiceStates.Fault("wind", "applying wind to the walking player", ex);
            }
        }

        /// <summary>
        /// Adds each source's push to the walking's horizontal velocity. The drift eases toward the
        /// push times the response's ground seconds with its ease seconds as time constant; an ease
        /// of zero or less jumps straight to the target. Crouching scales the push by the response's
        /// crouch factor.
        ///
        /// Air: the push is also fed into the body's horizontal velocity, up to the response's air
        /// seconds of wind along its direction.
        /// </summary>
        private static void ApplyCached(Player p, RankedSet<WindSource>.Entry[] sources, Vector3[] pushes,
            ref Vector3 velocity)
        {
            // Read once for all sources of the frame; the prefix left them in the shared fields.
            float dt = Time.fixedDeltaTime;
            // Both were read by the prefix of this same step.
            bool crouching = s_walkCrouching;
            bool onGround = s_walkOnGround;
            for (int i = 0; i < sources.Length; i++)
            {
                WindSource ws = sources[i].Value;
                if (!ws.IsActive) continue;
                // Per player: a new player must not inherit the drift the wind gave another one.
                if (!ReferenceEquals(ws.For, p))
                {
                    ws.For = p;
                    ws.Drift = Vector3.zero;
                }

                WindResponse r = ws.Response;
                Vector3 push = pushes[i];
                // The crouch factor applies only to a nonzero push, before the vertical part is
                // dropped.
                if (push != Vector3.zero && crouching) push *= r.CrouchFactor;
                // Only horizontal wind reaches the drift and the air push.
                push.y = 0f;
                Vector3 target = push * r.GroundSeconds;
                // The per-step blend is 1 - e^(-dt/ease). With dt 0.02 and ease 0.1 that is about
                // 0.18, so the drift covers 18% of the way each step; push (2,0,0) with ground
                // seconds 0.5 gives target (1,0,0).
                ws.Drift = Vector3.Lerp(ws.Drift, target, r.EaseSeconds > 0f
                    ? 1f - Mathf.Exp(-dt / r.EaseSeconds) : 1f);
                // Calm, and the last of the wind has played out: what the drift kept is dropped,
                // not applied for one more frame.
                if (push == Vector3.zero && ws.Drift.sqrMagnitude < 0.0001f) { ws.Drift = Vector3.zero; continue; }
                velocity.x += ws.Drift.x;
                velocity.z += ws.Drift.z;
                // Counts only the steps in which drift was actually added.
                if (onGround) ws.GroundTicks++;

                // The air: the push drives the body's horizontal velocity, never beyond the response's
                // air seconds of wind along the push.
                if (push == Vector3.zero || onGround) continue;
                Rigidbody body = s_body.Get(p);
                if (body == null) continue;
                ws.AirTicks++;
                float magnitude = push.magnitude;
                // The division is safe: the push is nonzero with y at zero, so its horizontal
                // length is above zero.
                Vector3 along = push / magnitude;
                Vector3 horizontal = s_linearVelocity.Get(body);
                // The body's current speed along the push; y is ignored.
                float drift = horizontal.x * along.x + horizontal.z * along.z;
                float toward = magnitude * r.AirSeconds;
                if (drift >= toward) continue;
                // along has y at zero, so vertical velocity is kept. Example: magnitude 4, air
                // seconds 1.5, dt 0.02 give a cap of 6; at 5 along the push the step adds
                // min(0.08, 1) = 0.08, and at 6 or more nothing.
                s_linearVelocity.Set(body, horizontal + along * Mathf.Min(magnitude * dt, toward - drift));
            }
        }

        internal static WindSource Register(Source source, WindSample sample, WindResponse response)
        {
            if (sample == null) throw new ArgumentNullException(nameof(sample));
            if (!source.IsValid) throw new ArgumentException("invalid source", nameof(source));
            // When not active, a handle is returned without being registered, and it never
            // samples.
            bool active = s_usable && s_installed && !s_closed && !Guard.ShutdownPending;
            var entry = new WindSource(source, sample, response, active);
            if (!active) return entry;
            // Outside a callback a duplicate throws to the caller; inside one the add is queued,
            // so a duplicate can only switch the handle off with a warning.
            if (!Guard.InCallback)
            {
                if (!s_sources.Add(source, entry))
                    throw new ArgumentException(
                        $"A wind source {source} is already registered.", nameof(source));
                ResizeBuffer();
                VolundPlugin.LogInfo($"Volund wind: source {source} registered.");
                return entry;
            }
            Guard.DeferRegistration(() =>
            {
                // Removed or shut down while it was queued: not added.
                if (!entry.IsActive || s_closed) return;
                if (!s_sources.Add(source, entry))
                {
                    entry.IsActive = false;
                    VolundPlugin.Warn($"Volund wind: a wind source {source} is already registered; this one stays inactive.");
                    return;
                }
                ResizeBuffer();
                VolundPlugin.LogInfo($"Volund wind: source {source} registered.");
            }, () => entry.IsActive = false);
            return entry;
        }

        private static void ResizeBuffer()
        {
            // Reallocated only when the count changes; s_walk gets capacity for every source.
            if (Buffer.Length != s_sources.Count) Buffer = new WindContribution[s_sources.Count];
            s_walk.EnsureCapacity(s_sources.Count);
        }

        // Factors are per (player, source); one whose player is gone is dropped.
        internal static void SweepRegistrations()
        {
            // Inside a callback the sweep is skipped rather than queued; a later call does it.
            if (s_factors.Count == 0 || Guard.InCallback) return;
            int removed = s_factors.RemoveWhere(MotionDriver.Gone);
            if (removed > 0)
                VolundPlugin.LogInfo($"Volund wind: {removed} per-player factor(s) dropped with their player.");
        }

        internal static void ShutdownNow()
        {
            // Closed first so the hooks and samplers stop before the tables are emptied.
            s_closed = true;
            s_installed = false;
            s_walk.Invalidate();
            // Each handle is switched off so a consumer holding one sees it inactive after the
            // clear.
            foreach (var entry in s_sources.Snapshot) entry.Value.IsActive = false;
            s_sources.Clear();
            ResizeBuffer();
            s_factors.Clear();
            // Install subscribes again.
            ServiceStates.Changed -= OnStatusChanged;
        }
        internal static WindScale Scale(Source owner, Player player, Source wind, float factor)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            var entry = WindFactors.Create(owner, player, wind, factor);
            // An entry dropped by a pending shutdown is marked Removed, and Insert ignores Removed
            // entries.
            Guard.DeferRegistration(() => s_factors.Insert(entry), () => entry.Removed = true);
            var scale = new WindScale(entry);
            VolundPlugin.LogInfo($"Volund wind: {owner} scales {wind.PluginGuid}/{wind.Name} by {factor:0.###} for a player.");
            return scale;
        }

        internal static void Unscale(WindScale scale)
        {
            if (scale == null) return;
            // Marked at once so FactorFor ignores it while the removal itself waits for the
            // callbacks to end.
            scale.Entry.Removed = true;
            Guard.Defer(() => s_factors.Remove(scale.Entry));
        }

        internal static void Remove(WindSource handle)
        {
            if (handle == null) return;
            // Inactive at once, so samplers skip it before the deferred removal runs.
            handle.IsActive = false;
            Guard.Defer(() => { s_sources.Remove(handle); ResizeBuffer(); });
        }

        /// <summary>
        /// The total wind external movement code adds at a position. <paramref name="into"/> is filled
        /// with the contributors up to its length. <paramref name="decide"/> is asked after each
        /// source; a <c>false</c> result stops the round and is returned.
        /// </summary>
        internal static bool Sample<TState>(Player player, Vector3 position, WindContribution[] into,
            Func<TState, bool> decide, TState state, out Vector3 sum, out int count, bool lowProfile = false)
        {
            sum = Vector3.zero; count = 0;
            if (!s_usable || s_closed) return true;
            var entries = s_sources.Snapshot;
            int n = 0;
            bool allowed = true;
            // The source whose decide said no is still summed and counted; only the sources after
            // it are skipped.
            for (int i = 0; i < entries.Length && allowed; i++)
            {
                WindSource w = entries[i].Value;
                if (!w.IsActive) continue;
                allowed = Call(w, player, position, decide, state, out var push);
                push *= s_factors.FactorFor(player, w.Source);
                // lowProfile applies the crouch factor after the per-player factor.
                if (lowProfile) push *= w.Response.CrouchFactor;
                sum += push;
                if (into != null && n < into.Length) into[n] = new WindContribution(w.Source, push);
                n++;
            }
            // count is how many contributions were written, never more than into's length; sum
            // also covers contributors that didn't fit.
            count = into == null ? 0 : Math.Min(n, into.Length);
            return allowed;
        }

        // The wind at a position for movement code outside the walking: nothing while a consumer
        // callback runs or shutdown is pending, and nothing when the round was stopped.
        internal static Vector3 SampleAt(Player player, Vector3 position)
        {
            if (Guard.InCallback || Guard.ShutdownPending) return Vector3.zero;
            // With no decide, only a pending shutdown stops the round.
            return Sample<object>(player, position, null, null, null, out var sum, out _, false)
                ? sum : Vector3.zero;
        }

        private static bool Call<TState>(WindSource w, Player player, Vector3 position,
            Func<TState, bool> decide, TState state, out Vector3 push)
        {
            bool allowed = w.Sample.Call(Guard, player, position, decide, state, out push, out string error);
            // A failing sample adds nothing, and the round goes on unless Decide says otherwise.
            if (error != null)
            {
                // A source whose code fails will fail again on every frame: switch it off with a
                // warning rather than per frame.
                VolundPlugin.Warn($"Volund wind: the sample of {w.Source} threw {error}; the source is switched off.");
                // IsActive drops at once; the removal itself waits while a callback runs.
                Remove(w);
                push = Vector3.zero;
            }
            return allowed;
        }
    }
}
