using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Volund.Checking;
using Volund.Contracts;
using Volund.Control;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game
{
    // The one place Volund writes Player.FixedUpdate state. Registrations from every plugin
    // meet here.
    internal static class MotionDriver
    {
        private static bool s_installed;
        private static volatile bool s_usable;
        private static bool s_landingHookInstalled;
        /// <summary>
        /// Set only while StartCore is admitting a claim, for Prepare and Install to read.
        /// </summary>
        private static Player s_admitPlayer;
        private static StepCallback s_admitStep;

        // Fields Volund entries resolve lazily on the first need-drive frame only. Holding
        // them as static readers keeps deferred resolution independent of the Check service's
        // current snapshot.
        // The local player, read where the game does (Game.Update's Player.m_localPlayer
        // use). NOT GameObject.Find("_LocalPlayer"): a player-shaped object created by
        // another mod (the VWPS swap clone pattern, described in HANDOVER.md) is not the
        // local player, and driving it would do precisely the harm this refuses: the prefix
        // false-returns FixedUpdate on it, and grounding never runs.
        private static readonly GameStaticField<Player> s_localPlayer = Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
        private static readonly GameField<Character, Rigidbody> s_body = Bind.Field<Character, Rigidbody>(MotionDependencies.Body);
        private static readonly GameField<Character, CapsuleCollider> s_collider = Bind.Field<Character, CapsuleCollider>(MotionDependencies.Collider);
        private static readonly GameField<Character, ZNetView> s_nview = Bind.Field<Character, ZNetView>(MotionDependencies.NView);
        private static readonly GameField<Character, ZSyncAnimation> s_zanim = Bind.Field<Character, ZSyncAnimation>(MotionDependencies.ZAnim);
        private static readonly GameField<Character, Vector3> s_moveDir = Bind.Field<Character, Vector3>(MotionDependencies.MoveDir);
        private static readonly GameField<Character, Vector3> s_lastGroundNormal = Bind.Field<Character, Vector3>(MotionDependencies.LastGroundNormal);
        private static readonly GameField<Character, bool> s_hasGroundContact =
            Bind.Field<Character, bool>(MotionDependencies.HasGroundContact);
        private static readonly GameField<Character, Vector3> s_groundContactNormal =
            Bind.Field<Character, Vector3>(MotionDependencies.GroundContactNormal);
        private static readonly GameField<Character, Collider> s_groundContact =
            Bind.Field<Character, Collider>(MotionDependencies.CurrentGroundCollider);
        private static readonly GameField<Character, Rigidbody> s_lastGroundBody =
            Bind.Field<Character, Rigidbody>(MotionDependencies.LastGroundBody);
        private static readonly GameField<Character, float> s_lastGroundTouch = Bind.Field<Character, float>(MotionDependencies.LastGroundTouch);
        private static readonly GameField<Character, float> s_maxAirAltitude = Bind.Field<Character, float>(MotionDependencies.MaxAirAltitude);
        private static readonly GameField<Character, float> s_swimTimer = Bind.Field<Character, float>(MotionDependencies.SwimTimer);
        private static readonly GameField<Character, Vector3> s_currentVel = Bind.Field<Character, Vector3>(MotionDependencies.CurrentVel);
        private static readonly GameField<Character, float> s_currentTurnVel = Bind.Field<Character, float>(MotionDependencies.CurrentTurnVel);
        private static readonly GameField<Character, float> s_currentTurnVelChange = Bind.Field<Character, float>(MotionDependencies.CurrentTurnVelChange);
        private static readonly GameField<Character, Vector3> s_lastPos = Bind.Field<Character, Vector3>(MotionDependencies.LastPos);
        private static readonly GameField<Character, float> s_runSpeed = Bind.Field<Character, float>(MotionDependencies.RunSpeed);
        private static readonly GameField<Character, float> s_turnSpeed = Bind.Field<Character, float>(MotionDependencies.TurnSpeed);
        private static readonly GameMethod<Func<Character, bool>> s_isOnGround = Bind.Method<Func<Character, bool>>(MotionDependencies.IsOnGround);
        private static readonly GameMethod<Func<Character, bool>> s_inWater = Bind.Method<Func<Character, bool>>(MotionDependencies.WaterContact);
        private static readonly GameMethod<Func<Character, bool>> s_inSwimDepth = Bind.Method<Func<Character, bool>>(MotionDependencies.InLiquidSwimDepth);
        private static readonly GameMethod<Func<Character, bool>> s_isSwimming = Bind.Method<Func<Character, bool>>(MotionDependencies.IsSwimming);
        private static readonly GameMethod<Func<Character, Vector3>> s_centerPoint = Bind.Method<Func<Character, Vector3>>(MotionDependencies.GetCenterPoint);
        private static readonly GameMethod<Func<Character, bool>> s_isDead = Bind.Method<Func<Character, bool>>(MotionDependencies.IsDead);
        private static readonly GameMethod<Func<Character, bool>> s_isTeleporting = Bind.Method<Func<Character, bool>>(MotionDependencies.IsTeleporting);
        private static readonly GameMethod<Func<Character, bool>> s_isDebugFlying = Bind.Method<Func<Character, bool>>(MotionDependencies.IsDebugFlying);
        private static readonly GameMethod<Func<Character, bool>> s_isAttached = Bind.Method<Func<Character, bool>>(MotionDependencies.IsAttached);
        private static readonly GameMethod<Func<Character, bool>> s_isRiding = Bind.Method<Func<Character, bool>>(MotionDependencies.IsRiding);
        private static readonly GameMethod<Func<Character, bool>> s_isSitting = Bind.Method<Func<Character, bool>>(MotionDependencies.IsSitting);
        private static readonly GameMethod<Func<Character, bool>> s_isEncumbered = Bind.Method<Func<Character, bool>>(MotionDependencies.IsEncumbered);
        private static readonly GameMethod<Func<Character, bool>> s_inBed = Bind.Method<Func<Character, bool>>(MotionDependencies.InBed);
        private static readonly GameMethod<Func<Character, bool>> s_inCutscene = Bind.Method<Func<Character, bool>>(MotionDependencies.InCutscene);
        private static readonly GameMethod<Func<Character, bool>> s_inIntro = Bind.Method<Func<Character, bool>>(WindDependencies.InIntro);
        private static readonly GameMethod<Func<Character, bool>> s_isCrouching = Bind.Method<Func<Character, bool>>(WindDependencies.IsCrouching);
        private static readonly GameMethod<Func<Player, bool>> s_isSleeping = Bind.Method<Func<Player, bool>>(MotionDependencies.PlayerIsSleeping);
        private static readonly GameMethod<Func<Player, IDoodadController>> s_doodad = Bind.Method<Func<Player, IDoodadController>>(MotionDependencies.PlayerGetDoodadController);
        private static readonly GameMethod<Func<Character, bool>> s_alwaysRotateCamera = Bind.Method<Func<Character, bool>>(MotionDependencies.AlwaysRotateCamera);
        private static readonly GameMethod<Func<Character, float, float, bool, float>> s_updateRotation =
            Bind.Method<Func<Character, float, float, bool, float>>(MotionDependencies.UpdateRotation);

        private static readonly GameMethod<Action<Character>> s_updateEyeRotation = Bind.Method<Action<Character>>(MotionDependencies.UpdateEyeRotation);
        private static readonly GameMethod<Func<ZNetView, bool>> s_viewValid = Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsValid);
        private static readonly GameMethod<Func<ZNetView, bool>> s_viewOwner = Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsOwner);
        private static readonly GameMethod<Func<string, int>> s_getHash = Bind.Method<Func<string, int>>(MotionDependencies.AnimatorGetHash);
        private static readonly GameMethod<Action<ZSyncAnimation, int, float>> s_setFloat = Bind.Method<Action<ZSyncAnimation, int, float>>(MotionDependencies.AnimatorSetFloat);
        private static readonly GameMethod<Action<ZSyncAnimation, int, bool>> s_setBool = Bind.Method<Action<ZSyncAnimation, int, bool>>(MotionDependencies.AnimatorSetBool);
        private static readonly GameAccessor<Rigidbody, Vector3> s_linearVelocity =
            Bind.Accessor<Rigidbody, Vector3>(MotionDependencies.LinearVelocity);
        private static readonly GameAccessor<Rigidbody, Vector3> s_angularVelocity =
            Bind.Accessor<Rigidbody, Vector3>(MotionDependencies.AngularVelocity);
        private static readonly GameAccessor<Rigidbody, bool> s_useGravity = Bind.Accessor<Rigidbody, bool>(MotionDependencies.UseGravity);
        private static readonly GameAccessor<Rigidbody, CollisionDetectionMode> s_ccd =
            Bind.Accessor<Rigidbody, CollisionDetectionMode>(MotionDependencies.CollisionDetectionMode);
        private static readonly GameAccessor<Rigidbody, bool> s_isKinematic = Bind.Accessor<Rigidbody, bool>(MotionDependencies.IsKinematic);
        private static readonly GameAccessor<Collider, PhysicsMaterial> s_material = Bind.Accessor<Collider, PhysicsMaterial>(MotionDependencies.ColliderMaterial);
        private static readonly GameAccessor<PhysicsMaterial, float> s_staticFriction =
            Bind.Accessor<PhysicsMaterial, float>(MotionDependencies.StaticFriction);
        private static readonly GameAccessor<PhysicsMaterial, float> s_dynamicFriction =
            Bind.Accessor<PhysicsMaterial, float>(MotionDependencies.DynamicFriction);
        private static readonly GameAccessor<PhysicsMaterial, PhysicsMaterialCombine> s_frictionCombine =
            Bind.Accessor<PhysicsMaterial, PhysicsMaterialCombine>(MotionDependencies.FrictionCombine);
        private static readonly GameStaticGetter<Vector3> s_gravity = Bind.StaticGetter<Vector3>(MotionDependencies.Gravity);
        // Guard check for a cutscene actually playing on the player.
        private static readonly GameField<Character, Animator> s_animator = Bind.Field<Character, Animator>(DiagnosticsDependencies.Animator);
        private static readonly GameField<Character, Rigidbody> s_lastAttachBody =
            Bind.Field<Character, Rigidbody>(MotionDependencies.LastAttachBody);

        // THE single point of contact with the local player's motion. Everything the game
        // decided this tick is already on the body; this decides who writes what, exactly,
        // nothing else. Other entities' controllers are never seen here.
        private static readonly MotionArbiter s_arbiter = new MotionArbiter(Teardown, m => VolundPlugin.Warn(m), Callbacks.Guard)
        {
            Authority = AuthorityFor,
            AdmissionCheck = AdmissionBlocked
        };
        private static readonly Action<LeaseCore> s_prepare = Prepare;
        private static readonly Action<LeaseCore> s_install = Install;
        /// <summary>
        /// -1 means no drive has been recorded. Every test against fixed time treats it as never.
        /// </summary>
        private static double s_lastDriveTime = -1;

        // "this frame" means Time.fixedTime, not fixedDeltaTime (unsafe during fixed-time
        // catch-up). This frame's retained drift, once applied by the
        // ApplyGroundForcePostfix below; -1 while nothing is set.
        private static double s_driftTime = -1;
        /// <summary>
        /// One buffer is reused for every frame. s_contactCount marks how many entries are current,
        /// and writes past 32 are dropped.
        /// </summary>
        private static readonly MotionContact[] s_contacts = new MotionContact[MaxContacts];
        /// <summary>
        /// Paired with s_refused. A refusal only matches while this equals the current fixed time.
        /// </summary>
        private static double s_refusedTime = -1;

        // A holder's measurement outside a step: the current player's frame, sampled on the
        // branch the game would run.
        private static readonly Func<LeaseCore, bool> s_measure = core =>
        {
            Player player = s_player;
            // Only a lease whose subject is the currently taken player can be measured. The branch
            // is the one the game would pick from its swimming state.
            if (ReferenceEquals(player, null) || !ReferenceEquals(core.Subject, player)) return false;
            return Fill(player, s_isSwimming.Call(player) ? MotionBranch.Swimming : MotionBranch.Walking,
                UnityEngine.Time.fixedDeltaTime, core);
        };
        private static readonly Port s_port = new Port();

        private static Player s_player;
        private static Rigidbody s_playerBody;
        private static CapsuleCollider s_playerCollider;
        private static bool s_gravityChanged;
        private static bool s_gravityBefore;
        private static bool s_gravityWritten;
        private static bool s_ccdChanged;
        private static CollisionDetectionMode s_ccdBefore;
        private const CollisionDetectionMode CcdOurs = CollisionDetectionMode.ContinuousDynamic;
        private static bool s_bodyDrove;
        private static bool s_bodyDrifted;
        private static bool s_bodyHeldFall;
        private static bool s_slippingSet;

        private static bool s_lastWasDrive;
        private static MotionPose s_lastPose;
        private static Vector3 s_lastCommand;
        private static global::Volund.Control.HeldMomentum s_hold;
        private static BodyMode s_lastBody;
        private static Vector3 s_drift;
        private const int MaxContacts = 32;
        private const float SwimExitSeconds = 0.5f;
        private static int s_contactCount;
        private static bool s_recording;

        private static Character s_refused;

        // Sampled on demand: bursts and skipped walking frames "read WITHOUT consuming" an
        // imperative lease's one-shot WindDriver.Consume() -- identical values to the
        // Continuous aggregation the game also reads this frame.
        private static FrameData s_frame;

        // The current step's command and whether it already reached the body.
        private static MotionCommand s_command;
        private static bool s_velocityWritten;
        private static bool s_resolved;

        // Animator parameter hashes, and whether each parameter is usable.
        private static int s_hashForward;
        private static int s_hashSideway;
        private static int s_hashTurn;
        private static int s_hashInWater;
        private static int s_hashFalling;
        private static int s_hashOnGround;
        private static int s_hashEncumbered;
        private static int s_hashFlying;
        private static int s_hashSlipping;
        private static int s_hashSkating;
        private static int s_hashSkateGliding;
        private static int s_cutsceneTag;
        private static bool s_wForward;
        private static bool s_wSideway;
        private static bool s_wTurn;
        private static bool s_wInWater;
        private static bool s_wFalling;
        private static bool s_wOnGround;
        private static bool s_wEncumbered;
        private static bool s_wFlying;
        private static bool s_wSlipping;
        private static bool s_wSkating;
        private static bool s_wSkateGliding;

        // CallbackGuard lives in Volund.Control.Callbacks.
        private static CallbackGuard Guard => Callbacks.Guard;

        /// <summary>
        /// Holding requires both a usable service and the landing hook, which is what reports
        /// landings during a hold.
        /// </summary>
        internal static bool HoldAvailable => s_usable && s_landingHookInstalled;

        // Exact current Player only. The remembered body is not enough after Valheim's
        // ordinary movement has restored outside Gravity.
        internal static bool HoldingStill(Player player)
        {
            // The hold is only reported for the exact player object being driven.
            return s_hold.Active && ReferenceEquals(player, s_player);
        }

        private static System.Numerics.Vector3 Numerics(Vector3 v)
        {
            return new System.Numerics.Vector3(v.x, v.y, v.z);
        }

        private static Vector3 HoldVelocity(Vector3 solved, out bool displaced)
        {
            // Resume works on System.Numerics vectors, so positions and velocities are converted
            // both ways here.
            System.Numerics.Vector3 velocity = s_hold.Resume(Numerics(s_playerBody.position), Numerics(solved), out displaced);
            return new Vector3(velocity.X, velocity.Y, velocity.Z);
        }

        private static void ReturnHeldVelocity(bool writable)
        {
            if (!s_hold.Active)
                return;
            if (writable)
            {
                bool ignored;
                s_linearVelocity.Set(s_playerBody, HoldVelocity(s_linearVelocity.Get(s_playerBody), out ignored));
            }
            // The hold is dropped whether or not the velocity could be written back.
            s_hold = default(global::Volund.Control.HeldMomentum);
        }

        // ----------------------------------------------------------------
        // Install
        // ----------------------------------------------------------------

        internal static void Install(bool headless)
        {
            // Reopened first so claims are accepted again after an earlier Close. The handler is
            // removed before it is added, so repeated Install calls never subscribe twice.
            s_arbiter.Reopen();
            ServiceStates.Changed -= OnStatusChanged;
            ServiceStates.Changed += OnStatusChanged;
            s_usable = Api.IsUsable("motion");

            // A dedicated server's Player.FixedUpdate early-returns on its dummy player, so
            // prefixes there would never receive the local grounding the driver needs. Hooks
            // are local-player-gated anyway (TryGroundVelocity checks m_nview.IsOwner);
            // installing zero of them on a server keeps the game's own methods unpatched.
            if (headless)
            {
                VolundPlugin.LogInfo(
                    "Volund motion: dedicated server (no local player); player motion hooks not installed.");
                return;
            }
            if (!s_usable)
                return; // nothing registered against an unusable service

            // Installed once, never uninstalled: a hook without a LeaseCore is a no-op.
            // Prefixes at 400 = VWPS's own patch priority, so Volund's gates and releases are
            // legible to tools that watch method priority. No cost: a prefix returning null
            // leaves every later instance and the original on their declared priority.
            List<Hook> hooks = new List<Hook>();
            // The && chain stops at the first hook that fails. Only the hooks added so far are
            // then disposed, and the service faults only if it still counted as usable.
            if (!(Add(hooks, Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.UpdateMotion, Patch(nameof(UpdateMotionPrefix)), 400))
                && Add(hooks, Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.UpdateWalking, Patch(nameof(UpdateWalkingPrefix)), 400))
                && Add(hooks, Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.UpdateSwimming, Patch(nameof(UpdateSwimmingPrefix)), 400))
                && Add(hooks, Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.UpdateSinkingPlatform, Patch(nameof(UpdateSinkingPlatformPrefix)), 400))
                && Add(hooks, Hooks.Postfix(ServiceCatalog.Motion, MotionDependencies.ApplyGroundForce, Patch(nameof(ApplyGroundForcePostfix)), 400))
                && Add(hooks, Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.PlayerOnDeath, Patch(nameof(OnDeathPrefix)), 400))
                && Add(hooks, Hooks.Postfix(ServiceCatalog.Motion, MotionDependencies.PlayerTeleportTo, Patch(nameof(TeleportToPostfix)), 400))
                && Add(hooks, Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.PlayerAttachStart, Patch(nameof(AttachStartPrefix)), 400))
                && Add(hooks, Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.PlayerSetSleeping, Patch(nameof(SetSleepingPrefix)), 400))
                && Add(hooks, Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.PlayerOnDestroy, Patch(nameof(OnDestroyPrefix)), 400))))
            {
                foreach (Hook hook in hooks)
                    hook.Dispose();
                if (Api.IsUsable("motion"))
                    ServiceStates.Fault("motion", "installing the motion hooks",
                        new InvalidOperationException("a hook could not be installed; see the warnings above"));
                return;
            }
            // Set only once every hook is in place, so StartCore refuses claims after any partial
            // install.
            s_installed = true;

            // With the height/slope/base-contact observability capabilities both bound, the
            // exact current contact is read at true pre-clear before any FixedUpdate write.
            // Without them Hold is disabled.
            s_landingHookInstalled = TryInstallLandingHook();
        }

        private static bool TryInstallLandingHook()
        {
            if (!global::Volund.Control.HeldMomentum.CanObserveLanding(
                MotionDependencies.UpdateGroundContact.Resolved != null,
                MotionDependencies.HasGroundContact.Resolved != null,
                MotionDependencies.GroundContactNormal.Resolved != null))
                return false;
            try
            {
                // Resolve before Harmony patches the declared pre-clear method, so an ordinary
                // missing or wrong-typed binding cannot escape into the private inner pass.
                s_hasGroundContact.Resolve();
                s_groundContactNormal.Resolve();
            }
            catch (Exception e)
            {
                VolundPlugin.Warn("Volund motion: Hold unavailable while binding the landing contact fields: " + e.Message);
                return false;
            }
            // Priority 0, unlike the 400 of the hooks above. Hold stays off unless this patch is
            // applied.
            return Hooks.Prefix(ServiceCatalog.Motion, MotionDependencies.UpdateGroundContact, Patch(nameof(UpdateGroundContactPrefix)), 0) != null;
        }

        // Called from Unloader.Sweep before the service is disabled; see that file.
        internal static void ShutdownNow()
        {
            s_arbiter.Close();
            s_installed = false;
            // Hook objects are owned by CallbackAudit/Hooks and disposed there.
            s_landingHookInstalled = false;
            // Harmony cannot remove a prefix, but a disabled service cannot accept a tick.
            // For a controlled local player this synchronously returns the original game
            // FixedUpdate before the owner unpatch; nothing can run between.
            LeaseCore active = s_arbiter.Active;
            // Ended after Close, so the lease hands the body back before the hooks stop being
            // served.
            if (active != null) s_arbiter.End(active, MotionEnd.Faulted, "Volund is unloading");
            ServiceStates.Changed -= OnStatusChanged;
            // A Gate delegate captured by a dying plugin typed against that process's
            // Participants.cs would throw TypeLoadException on every later FixedUpdate.
            s_arbiter.Gates.Clear();
            s_frame = default(FrameData); // drops ResDb's Player/Mover references immediately
        }

        // Refusals already deferred complete as inactive. From a callback, remove only the
        // object that really died, so registrations made by the callback keep their place.
        internal static void SweepRegistrations()
        {
            // Nothing is removed while a callback runs, because the gate set may be in use by the
            // caller's own evaluation.
            if (s_arbiter.Gates.Count == 0 || Callbacks.Guard.InCallback) return;
            int dropped = s_arbiter.Gates.RemoveWhere(Gone);
            if (dropped > 0)
                VolundPlugin.LogInfo($"Volund motion: {dropped} gate(s) dropped with their player.");
        }

        internal static bool Gone(object subject)
        {
            UnityEngine.Object o = subject as UnityEngine.Object; // Unity null is a destroyed player
            return !ReferenceEquals(o, null) && o == null;
        }

        private static MotionEnd? AuthorityFor(object subject)
        {
            Player p = subject as Player;
            if (p == null) return MotionEnd.WorldLeft;
            // Valheim normalizes the copied VWPS clone's m_nview to the canonical local
            // reference on its first destroy-time Humanoid.OnDestroy. A clone destroyed
            // later has no reference; its own ordinary OnDestroy prefix already ends the
            // controlled canonical player before a second key reaches the arbiter.
            // If such a second object is actually registered, its authority check remains
            // false and the ordinary destroy receipt above ends the current holder.
            if (!Writable(p)) return MotionEnd.OwnershipLost;
            // The order sets the reported end: lost ownership first, then the game's own blocking
            // states, then a missing or kinematic body.
            if (BlockedReason(p) != null) return MotionEnd.Blocked;
            Rigidbody body = s_body.Get(p);
            if (body == null || s_isKinematic.Get(body)) return MotionEnd.Blocked;
            // One body, not one per player: while another player's body is the one being
            // driven, writing THIS player's would drive a different object.
            if (s_playerBody != null && ReferenceEquals(p, s_player) && !ReferenceEquals(body, s_playerBody))
                return MotionEnd.Blocked;
            return null;
        }

        private static bool Add(List<Hook> hooks, Hook h)
        {
            if (h == null) return false;
            hooks.Add(h);
            return true;
        }

        private static MethodInfo Patch(string name)
        {
            return AccessTools.Method(typeof(MotionDriver), name);
        }

        private static void OnStatusChanged(ServiceStatus status)
        {
            if (status.Service != "motion") return;
            s_usable = status.IsUsable;
            // The end is deferred so a status change raised inside a callback cannot end the lease
            // mid-callback.
            if (!s_usable && s_arbiter.Active != null)
                Callbacks.Guard.Defer(() => s_arbiter.End(s_arbiter.Active, MotionEnd.Faulted));
            // Nothing is unpatched: a later disable burst would re-apply without the patches
            // a reload restores (the water-ownership lesson).
        }

        internal static void Fault(string what, Exception e)
        {
            // Cleared first, so every hook passes through from this point even if reporting the
            // fault throws.
            s_usable = false;
            // A throw while reporting is swallowed, so the active lease is still ended below.
            try
            {
                ServiceStates.Fault("motion", what, e);
            }
            catch
            {
            }
            if (s_arbiter.Active != null)
                s_arbiter.End(s_arbiter.Active, MotionEnd.Faulted);
        }

        // ----------------------------------------------------------------
        // Claims
        // ----------------------------------------------------------------

        // Acquire and use Start. TryStart remains a compiled compatibility overload and narrows
        // false to a live finite wait on the one-step lease's old unbounded surface.
        internal static bool TryStart(Player player, Source source, MotionStep step,
            Action<MotionEnd> ended, out MotionLease lease, Func<bool> tryPay)
        {
            StartResult<MotionLease> r = StartCore(player, source, step, null, ended, tryPay);
            lease = r.Lease;
            // Any result other than Reject reports true, including Wait and Busy.
            return r.State != StartState.Reject;
        }

        // A bounded physical acquisition. Portable is authoritative; Managed supplies the
        // optional typed object payload for one local domain. Exact outcomes are
        // Lease/Busy/Wait/Reject; neither callback belongs to the lease.
        internal static StartResult<MotionLease> Start(Player player, Source source, Step step,
            Action<MotionEnd> ended, Func<bool> tryPay = null)
        {
            return StartCore(player, source, null, step, ended, tryPay);
        }

        private static StartResult<MotionLease> StartCore(Player player, Source source, MotionStep step,
            Step portable, Action<MotionEnd> ended, Func<bool> tryPay)
        {
            LastRefusal = null;
            if (!s_usable || !s_installed)
                return Refused(s_arbiter.Closed ? Refusal.LocalEpochClosed : Refusal.ServiceUnavailable);
            if (player == null) return Refused(Refusal.UnresolvedOwner);
            if ((step == null && portable == null) || !source.IsValid)
                return Refused(Refusal.Argument);
            // Checked after the cheap argument tests but before any arbiter state is touched.
            if (Callbacks.Guard.InCallback)
            {
                LastRefusal = "claims cannot be made from inside a Volund callback";
                return Refused(s_arbiter.Closed ? Refusal.LocalEpochClosed : Refusal.CallbackReentry, LastRefusal);
            }
            if (s_arbiter.Closed) return Refused(Refusal.LocalEpochClosed);
            LeaseCore core;
            MotionLease lease;
            try
            {
                if (!Writable(player)) return Refused(Refusal.UnresolvedOwner);
                // Prepare and Install are cached delegates without arguments of their own, so the
                // player and step reach them through these two fields, which are set only for the
                // duration of this call.
                s_admitPlayer = player;
                s_admitStep = portable != null ? new StepCallback(portable) : new StepCallback(step);
                Admission admission = s_arbiter.TryStart(player, source, ended, tryPay, s_prepare, s_install, out core);
                if (admission == Admission.Vetoed || admission == Admission.Blocked)
                {
                    LastRefusal = s_arbiter.LastRefusal;
                    VolundPlugin.LogInfo(
                        $"Volund motion: claim of {source} refused: {LastRefusal}");
                }
                if (admission != Admission.Admitted)
                    return Refused(StartOutcome.Reason(admission, s_arbiter.LastAuthority),
                        admission == Admission.Vetoed || admission == Admission.Blocked ? LastRefusal : null);
            }
            catch (Exception e)
            {
                Fault("starting a motion lease", e);
                return Refused(Refusal.ServiceUnavailable);
            }
            finally
            {
                // Cleared on every path, including refusals and faults, so no admitted player or
                // step stays referenced after the call.
                s_admitPlayer = null;
                s_admitStep = null;
            }
            lease = (MotionLease)core.Payload;
            if (core.IsActive)
                VolundPlugin.LogInfo($"Volund motion: {source} holds the local player.");
            // An admitted core that is not yet active is reported as Wait, with the lease already
            // attached.
            return new StartResult<MotionLease>(core.IsActive ? StartState.Lease : StartState.Wait, lease, Refusal.None, core.EndDetail);
        }

        private static StartResult<MotionLease> Refused(Refusal reason, string detail = null)
        {
            return new StartResult<MotionLease>(StartState.Reject, null, reason, detail);
        }

        // The lease payload, bindings and animator parameters, ready before the body is taken.
        private static void Prepare(LeaseCore core)
        {
            core.Payload = new MotionLease(core, s_admitStep);
            if (s_body.Get(s_admitPlayer) == null || s_admitPlayer.gameObject == null)
                throw new InvalidOperationException("the player has no body to drive");
            ResolveBindings();
            // A zero forward hash marks the parameters as not yet hashed, so the hashes are
            // computed once. The usable flags are refreshed on every Prepare, because check
            // results can change between claims.
            if (s_hashForward == 0) HashParameters();
            RefreshParameterFlags();
        }

        // The switch itself: the body becomes this lease's until it ends.
        private static void Install(LeaseCore core)
        {
            if (!ReferenceEquals(s_player, s_admitPlayer))
            {
                Rigidbody body = s_body.Get(s_admitPlayer);
                if (body == null)
                    throw new InvalidOperationException("the player has no body to drive");
                TakeBody(s_admitPlayer, body);
            }
            s_lastWasDrive = false;
            s_lastDriveTime = -1;
            s_recording = false;
            s_contactCount = 0;
        }

        private static void ResolveBindings()
        {
            // Set only after every binding below succeeded. A throw leaves it false, so the next
            // Prepare tries again.
            if (s_resolved) return;
            s_localPlayer.Get();
            // The array only exists to read each method binding's Call here during Prepare.
            // KeepAlive keeps those reads from being treated as unused.
            GC.KeepAlive(new object[] { s_isOnGround.Call, s_inSwimDepth.Call, s_isSwimming.Call, s_centerPoint.Call, s_isDead.Call, s_isTeleporting.Call, s_isDebugFlying.Call, s_isAttached.Call, s_isRiding.Call, s_isSitting.Call, s_isEncumbered.Call, s_inBed.Call, s_inCutscene.Call, s_inIntro.Call, s_isSleeping.Call, s_doodad.Call, s_alwaysRotateCamera.Call, s_updateRotation.Call, s_updateEyeRotation.Call, s_viewValid.Call, s_viewOwner.Call, s_getHash.Call, s_setFloat.Call, s_setBool.Call });
            Player player = s_admitPlayer;
            s_linearVelocity.Resolve(); s_angularVelocity.Resolve(); s_useGravity.Resolve(); s_ccd.Resolve(); s_isKinematic.Resolve();
            s_material.Resolve(); s_staticFriction.Resolve(); s_dynamicFriction.Resolve(); s_frictionCombine.Resolve();
            s_gravity.Get(); s_collider.Get(player); s_zanim.Get(player); s_moveDir.Get(player); s_lastGroundNormal.Get(player);
            s_lastGroundTouch.Get(player); s_maxAirAltitude.Get(player); s_swimTimer.Get(player);
            s_currentVel.Get(player); s_currentTurnVel.Get(player); s_currentTurnVelChange.Get(player);
            s_lastPos.Get(player); s_runSpeed.Get(player); s_turnSpeed.Get(player);
            s_nview.Get(player);
            s_resolved = true;
        }

        // Query and retained-handle release share LeaseCore reference equality. A holder may
        // asynchronously address a replaced object, but it cannot release that hold.
        internal static bool Controls(Player player)
        {
            return player != null && s_arbiter.Active != null && ReferenceEquals(s_arbiter.Active.Subject, player);
        }

        // Exact current holder Source or the existing zero value when no managed local
        // domain exists.
        internal static Source Holder(Player player)
        {
            return Controls(player) ? s_arbiter.Active.Source : default(Source);
        }

        // Fall-suppression queries (Sneak / WaterWalking): the FULL marker test. LowSlide
        // marks only Sneak's own held command; SupportedSlide additionally includes
        // WaterWalking's command -- with support composition both may hold together.
        internal static bool LowSlideHeld(Player player)
        {
            return Controls(player) && s_lastWasDrive
                && (s_lastPose == MotionPose.LowSlide || s_lastPose == MotionPose.SupportedSlide);
        }

        // "WaterWalking's own held marker" of the SDK (PROTOCOL.md): set while the
        // canonical marker lease holds. Callers use this instead of
        // GetLastPose() -- a Sneak command sharing the player must not be mistaken for
        // buoyancy -- and the two-marker supersede collapses to this one truthful check.
        internal static bool HasPoseSupport => s_lastWasDrive && s_lastPose == MotionPose.SupportedSlide;

        // "Whether WaterWalking has a held command on this player": TakeoffStep's
        // GetOverrideHolder() == DriverOwner && IsMotionControlled() reads exactly this
        // under arbitration (the old body check used the driven rigidbody).
        internal static bool LowSlideActive => s_arbiter.Active != null && s_lastWasDrive
            && (s_lastPose == MotionPose.LowSlide || s_lastPose == MotionPose.SupportedSlide);

        // ----------------------------------------------------------------
        // Gates and releases (explicit rather than OnDestroy/OnDisable
        // references, so the clone trap -- note the motion driver -- cannot strand them).
        // Deferred while a callback is running, evaluated before any new
        // claim, dropped with their player (see SweepRegistrations).
        // ----------------------------------------------------------------

        // When the most recent Gate refused a holder's authority, and with what text.
        // The break shell surfaces it as an owner preview diagnostic exactly as it did
        // when the shell kept its own gate set.
        internal static string LastRefusal { get; private set; }
        internal static MotionGate AddGate(Source owner, Player player, Func<Player, string> gate, Source[] appliesTo)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            if (gate == null) throw new ArgumentNullException(nameof(gate));
            ClaimGates.Gate g = ClaimGates.Create(owner, player, appliesTo, ConsumerFunc<object, Source, string>.Narrowed(gate));
            // Insertion is deferred out of any running callback. If it is dropped instead, the
            // gate is marked removed, so the handle returned below never reads as live.
            Callbacks.Guard.DeferRegistration(() => s_arbiter.Gates.Insert(g), () => g.Removed = true);
            // A falsehood is left detectable by the surface's state query; the throw, were
            // there a caller, would have to be deferred too and arrive as an uncaught
            // exception on the Unity thread.
            VolundPlugin.LogInfo($"Volund motion: gate added by {owner}.");
            return new MotionGate(g);
        }

        internal static void RemoveGate(MotionGate gate)
        {
            if (gate == null) return;
            // The flag hides the gate from authority checks at once. The set itself only shrinks
            // once no callback is running.
            gate.Gate.Removed = true; // the reader of authority stops seeing it, now
            Callbacks.Guard.Defer(() => s_arbiter.Gates.Remove(gate.Gate));
        }

            internal static void Release(MotionLease lease)
        {
            if (lease == null) return;
            // Ending is deferred so a release from inside a callback completes only after that
            // callback returns.
            Callbacks.Guard.Defer(() => s_arbiter.End(lease.Core, MotionEnd.Released));
        }

        // ----------------------------------------------------------------
        // The player's motion, read fresh -- this is the side channel VWPS never had.
        // After every other mod's callbacks: whatever they wrote is what is measured.
        // ----------------------------------------------------------------

        internal static bool TryMeasure(MotionLease lease, out MotionFrame frame)
        {
            frame = default(MotionFrame);
            if (lease == null || !s_usable)
                return false;
            try
            {
                if (!s_arbiter.TryMeasure(lease.Core, s_measure))
                    return false;
                frame = new MotionFrame(in s_frame);
                return true;
            }
            catch (Exception e)
            {
                Fault("measuring for a holder", e);
                return false;
            }
        }

        internal static void Watchdog()
        {
            LeaseCore c = s_arbiter.Active;
            if (c == null || !s_usable || Callbacks.Guard.InCallback) return;
            try
            {
                // A lease the arbiter no longer verifies gets no gate check on this pass.
                if (!s_arbiter.Verify(c)) return;
                s_arbiter.CheckGates(c);
            }
            catch (Exception e)
            {
                Fault("the motion watchdog", e);
            }
        }

                internal static bool TryGroundVelocity(Player p, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            // Unity's bool test also rejects a destroyed player. Without the ground-collider
            // binding no velocity is reported.
            if (!s_usable || !p || MotionDependencies.CurrentGroundCollider.Resolved == null) return false;
            try
            {
                // The owned body only: a remote or VWPS-clone player returns false, so
                // (in the caller) Point's roof-velocity math leaves it alone.
                if (!Writable(p)) return false;
                Collider c = s_groundContact.Get(p);
                if (!c) return false;
                Rigidbody b = c.attachedRigidbody;
                // Ground without a rigidbody still reports true with zero velocity. False means
                // there is no contact, or the player is not the owned local player.
                if (b)
                    velocity = b.GetPointVelocity(p.transform.position);
                return true;
            }
            catch (Exception e)
            {
                Fault("reading current ground contact", e);
                return false;
            }
        }

        // True for the local player's live instance and nothing else. The CALLER compares
        // object identity only in this revision (the raw NOT-Found refusal); it never
        // resolves the name itself.
        internal static bool Writable(Player p)
        {
            // It must be the very object the game holds as its local player, with a valid network
            // view this client owns. A copy of the player fails the identity test.
            if (p == null || !ReferenceEquals(p, s_localPlayer.Get())) return false;
            ZNetView v = s_nview.Get(p);
            return v != null && s_viewValid.Call(v) && s_viewOwner.Call(v);
        }

        private static string AdmissionBlocked(object subject)
        {
            Player p = subject as Player;
            if (p == null) return "gone";
            string blocked = BlockedReason(p);
            if (blocked != null) return blocked;
            Rigidbody body = s_body.Get(p);
            // Fail closed: every write below is guarded on the body being live and non-kinematic,
            // so a player without one could not be driven at all. Treating that as Blocked keeps
            // admission AHEAD of TakeBody, whose kinematic refusal throws and would otherwise have
            // taken the service Faulted -- a per-player incompatibility must not be a global outage.
            if (body == null || s_isKinematic.Get(body)) return "has no body to drive";
            // A request made while the animator plays a cutscene-tagged state, or is moving
            // INTO one, is refused here, before any effect is enacted.
            // Declared binding: resolve from the exact animator instance. Scene/name search
            // stays out of the identity/support/entry path; Volund still owns tag lookup and
            // current-state refusal below because this guard is a per-admission decision.
            if (DiagnosticsDependencies.Animator.Resolved != null)
            {
                Animator a = s_animator.Get(p);
                if (a != null && a.isActiveAndEnabled)
                {
                    // The tag hash is computed once, and zero marks it as not yet computed.
                    if (s_cutsceneTag == 0) s_cutsceneTag = s_getHash.Call("cutscene");
                    // Layer 0 only. A cutscene tag in the current state or in the target of a
                    // running transition both refuse admission.
                    if (a.GetCurrentAnimatorStateInfo(0).tagHash == s_cutsceneTag)
                        return "in a cutscene";
                    if (a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).tagHash == s_cutsceneTag)
                        return "entering a cutscene";
                }
            }
            return null;
        }

        // The host's own state means it is writing over anything Volund sets this tick:
        // dead/teleporting/cutscene/sleep skip the movement routine, debug fly overrides the
        // movement velocity, attach owns the transform, doodad controllers own motion, and a
        // mounted player gets no controller update at all. None of these is a
        // remote-control claim Volund registered; each is vanilla behavior the driven lease
        // must not fight.
        private static string BlockedReason(Player p)
        {
            if (s_isDead.Call(p)) return "dead";
            if (s_isTeleporting.Call(p)) return "teleporting";
            if (s_inIntro.Call(p) || s_inCutscene.Call(p)) return "in a cutscene";
            if (s_isDebugFlying.Call(p)) return "debug flying";
            if (s_isSleeping.Call(p) || s_inBed.Call(p)) return "asleep";
            if (s_isAttached.Call(p)) return "attached";
            if (s_isRiding.Call(p) || s_doodad.Call(p) != null) return "steering or riding";
            if (s_isSitting.Call(p)) return "sitting";
            if (s_isEncumbered.Call(p)) return "encumbered";
            return null;
        }

        private static void TakeBody(Player player, Rigidbody body)
        {
            s_player = player;
            s_playerBody = body;
            s_playerCollider = s_collider.Get(player);
            // Every engagement flag starts clear for a newly taken body, so teardown only undoes
            // what this lease changes.
            s_gravityChanged = s_bodyDrove = s_bodyDrifted = s_bodyHeldFall = s_slippingSet = s_ccdChanged = false;
            CollisionDetectionMode ccd = s_ccd.Get(body);
            // Only Discrete is raised to ContinuousDynamic, and only then is the previous mode
            // remembered. Any continuous mode already on the body is left as is and never
            // restored.
            if (ccd == CollisionDetectionMode.Discrete)
            {
                s_ccdBefore = ccd;
                s_ccd.Set(body, CcdOurs);
                s_ccdChanged = true;
            }
            // An existing probe is reused and bound again, so repeated takes never stack
            // components.
            MotionContactProbe probe = player.gameObject.GetComponent<MotionContactProbe>() ?? player.gameObject.AddComponent<MotionContactProbe>();
            probe.Bind(player, body, s_playerCollider);
        }

        private static void HashParameters()
        {
            s_hashForward = s_getHash.Call(MotionDependencies.ForwardSpeed.Key);
            s_hashSideway = s_getHash.Call(MotionDependencies.SidewaySpeed.Key);
            s_hashTurn = s_getHash.Call(MotionDependencies.TurnSpeedParam.Key);
            s_hashInWater = s_getHash.Call(MotionDependencies.InWater.Key);
            s_hashFalling = s_getHash.Call(MotionDependencies.Falling.Key);
            s_hashOnGround = s_getHash.Call(MotionDependencies.OnGround.Key);
            s_hashEncumbered = s_getHash.Call(MotionDependencies.Encumbered.Key);
            s_hashFlying = s_getHash.Call(MotionDependencies.Flying.Key);
            s_hashSlipping = s_getHash.Call(MotionDependencies.Slipping.Key);
            s_hashSkating = s_getHash.Call(MotionDependencies.Skating.Key);
            s_hashSkateGliding = s_getHash.Call(MotionDependencies.SkateGliding.Key);
        }

        private static void RefreshParameterFlags()
        {
            s_wForward = Usable(MotionDependencies.ForwardSpeed);
            s_wSideway = Usable(MotionDependencies.SidewaySpeed);
            s_wTurn = Usable(MotionDependencies.TurnSpeedParam);
            s_wInWater = Usable(MotionDependencies.InWater);
            s_wFalling = Usable(MotionDependencies.Falling);
            s_wOnGround = Usable(MotionDependencies.OnGround);
            s_wEncumbered = Usable(MotionDependencies.Encumbered);
            s_wFlying = Usable(MotionDependencies.Flying);
            s_wSlipping = Usable(MotionDependencies.Slipping);
            s_wSkating = Usable(MotionDependencies.Skating);
            s_wSkateGliding = Usable(MotionDependencies.SkateGliding);
        }

        private static bool Usable(NamedKeyDependency d)
        {
            EntryResult r = VolundPlugin.Check?.ResultFor(d);
            // With no check service or no entry for the parameter it counts as usable. Only
            // Missing and Changed turn a parameter off.
            return r == null
                || (r.Outcome != EntryOutcome.Missing && r.Outcome != EntryOutcome.Changed);
        }

        // The one teardown: the body's modes are restored, then the books cleared.
        private static void Teardown(LeaseCore core, MotionEnd reason, LeaseCore successor)
        {
            TraversalFrame.LeaseEnded(core, reason);
            Player p = (Player)core.Subject;
            // This return comes before the try, so the finally's reset never runs on a same-player
            // handover. The player, body, gravity and CCD bookkeeping stay in place for the
            // successor, and only the drive-recency fields are cleared.
            if (successor != null && ReferenceEquals(successor.Subject, p))
            {
                // The successor owns the body's CURRENT velocity (its first frame reads it as
                // Carry). Restore our remembered value to the body, but keep our engagement
                // flags on Volund's books: the successor's first drive frame will replace the
                // body and re-read the same remembered value, then own the rest of the
                // handover through its own ending.
                if (s_hold.Active)
                    ReturnHeldVelocity(s_playerBody != null && Writable(p));
                s_lastWasDrive = false;
                s_lastDriveTime = -1;
                return;
            }
            bool writable = false;
            try
            {
                // An ownership transfer or world leave is not a reason to write the NEW
                // context: the body (if ours) is left as the receiver must find it.
                writable = reason != MotionEnd.OwnershipLost && reason != MotionEnd.WorldLeft
                    && s_playerBody != null && Writable(p);
                ReturnHeldVelocity(writable);
                if (writable)
                {
                    Rigidbody body = s_playerBody;
                    Vector3 velocity = s_linearVelocity.Get(body);
                    // Restored only while the body still carries the exact value Volund last
                    // wrote. If something else changed useGravity since then, its value is left
                    // alone.
                    if (s_gravityChanged && s_useGravity.Get(body) == s_gravityWritten)
                        s_useGravity.Set(body, s_gravityBefore);
                    // Only the horizontal part goes back to the controller, and only if Volund
                    // drove or drifted the body.
                    if (s_bodyDrove || s_bodyDrifted)
                        s_currentVel.Set(p, new Vector3(velocity.x, 0f, velocity.z));
                    // A held fall hands its altitude back before any real frame runs.
                    HandFallBack(p, velocity);
                    ClearSlipping(p);
                    // As with gravity, the old mode returns only while the body is still on
                    // ContinuousDynamic. A mode set by another writer in the meantime is kept.
                    if (s_ccdChanged && s_ccd.Get(body) == CcdOurs)
                        s_ccd.Set(body, s_ccdBefore);
                }
                VolundPlugin.LogInfo(
                    $"Volund motion: {core.Source} ended ({reason}{(core.EndDetail != null ? ": " + core.EndDetail : "")})"
                    + (writable ? "." : "; the body was left alone."));
            }
            finally
            {
                s_player = null;
                s_playerBody = null;
                s_hold = default(global::Volund.Control.HeldMomentum);
                s_playerCollider = null;
                s_gravityChanged = s_bodyDrove = s_bodyDrifted = s_bodyHeldFall = s_slippingSet = s_ccdChanged = false;
                s_lastWasDrive = false;
                s_lastDriveTime = -1;
                s_recording = false;
                s_contactCount = 0;
                s_driftTime = -1;
                // The departing character is dropped from the cached frame, so the frame keeps no
                // reference to it.
                s_frame.Player = null; // un-cache the departing Character (RefDrop freezes are mod-side)
            }
        }

        private static void ClearSlipping(Player p)
        {
            if (!s_slippingSet) return;
            s_slippingSet = false;
            ZSyncAnimation anim = s_zanim.Get(p);
            if (anim != null && s_wSlipping)
                s_setBool.Call(anim, s_hashSlipping, false);
        }

        // Altitude tracking after a held fall: the current position raised by the apex the
        // release velocity implies.
        private static void HandFallBack(Player p, Vector3 v)
        {
            if (!s_bodyHeldFall) return;
            s_bodyHeldFall = false;
            // The equilibrium apex of the release velocity under this exact gravity.
            float g = Mathf.Abs(s_gravity.Get().y);
            // Worked example: a release velocity with y = -10 under gravity y = -9.81 gives drop =
            // 100 / 19.62 ≈ 5.10, so the fall altitude becomes the current height plus 5.10, the
            // height a body would fall from rest to reach that speed. Rising or level velocities
            // and near-zero gravity give a drop of 0, which also avoids dividing by zero.
            float drop = v.y < 0f && g > 0.0001f ? v.y * v.y / (2f * g) : 0f;
            s_maxAirAltitude.Set(p, p.transform.position.y + drop);
        }

        internal static bool Recording(GameObject go)
        {
            return s_recording && s_player != null && ReferenceEquals(s_player.gameObject, go);
        }

        internal static void AddContact(in MotionContact c)
        {
            // Contacts beyond the 32 slots are dropped without notice for the rest of the step.
            if (s_contactCount < MaxContacts) s_contacts[s_contactCount++] = c;
        }

        internal static Vector3 CenterOf(Player p)
        {
            return s_centerPoint.Call(p);
        }

        // ----------------------------------------------------------------
        // Game-thread callbacks
        // ----------------------------------------------------------------
        // The callback flows stand on their own for this service: the remaining differences
        // are Valheim semantics -- the refused walking-step skip throws Character's body away
        // (withholding the skill raise of a withheld step is a measured fact), and a BURST is
        // a transient flight of lower precedence than a held acceptance.

        private static bool RefusedThisTick(Character c)
        {
            // A refusal holds only for the same character and the exact fixed time it was filed
            // at. The next fixed step runs normally again without any clearing.
            return ReferenceEquals(c, s_refused) && s_refusedTime == UnityEngine.Time.fixedTimeAsDouble;
        }
        // The withheld walking step does no work either (it runs instead of setting
        // m_originalBody velocities next frame). A swim step counts too: it can rest via
        // BurstStillness one frame and resume thirteen ordinary frames later, and the
        // swimming MODE owns the velocity posture in the gap between -- left to the game
        // it runs unsupervised (the unconditional ZERO step, its own no-swimming esp).
        internal static bool WalkingSkipped(Character c)
        {
            // A step counts as skipped if it was refused, or if the driven player was already
            // driven in this same fixed step.
            return RefusedThisTick(c) || (ReferenceEquals(c, s_player) && s_lastWasDrive && s_lastDriveTime == UnityEngine.Time.fixedTimeAsDouble);
        }

        internal static void RefuseTick(Character c)
        {
            s_refused = c;
            s_refusedTime = UnityEngine.Time.fixedTimeAsDouble;
        }

        private static void UpdateGroundContactPrefix(Character __instance, bool __runOriginal)
        {
            // Landing is sampled only when an earlier prefix has not already skipped the original
            // contact update for the driven player.
            if (!s_hold.Active || !ReferenceEquals(__instance, s_player) || !s_usable || !__runOriginal) return;
            try
            {
                // The second argument is the height fallen so far: the recorded air altitude minus
                // the current height.
                s_hold.GroundContact(s_hasGroundContact.Get(__instance), MotionDriver.s_maxAirAltitude.Get(__instance) - __instance.transform.position.y, Numerics(s_groundContactNormal.Get(__instance)));
            }
            catch (Exception exception)
            {
                Fault("reading a landing during a motion hold", exception);
            }
        }

        private static bool UpdateMotionPrefix(Character __instance)
        {
            // As in Branch, only the driven player while the service is usable is ever
            // intercepted.
            if (s_player == null || !ReferenceEquals(__instance, s_player) || !s_usable) return true;
            LeaseCore core = s_arbiter.Active;
            if (core == null) return true;
            s_port.Player = s_player;
            try
            {
                // Returns whether to run the original; a receipt is the true leaf boundary.
                // An exhausted Filter is normally inactive here; its next true ordinary frame
                // supplies one ordinary release observation and lets the original run.
                return TickFlow.BeforeMotion(s_arbiter, core, s_port);
            }
            catch (Exception e)
            {
                Fault("checking the controlled player", e);
                return TickFlow.AfterEnd(s_port);
            }
        }

        private static bool UpdateWalkingPrefix(Character __instance, float dt)
        {
            return Branch(__instance, MotionBranch.Walking, dt);
        }

        private static bool UpdateSwimmingPrefix(Character __instance, float dt)
        {
            return Branch(__instance, MotionBranch.Swimming, dt);
        }

        private static bool UpdateSinkingPlatformPrefix(Character __instance)
        {
            // Authoritative here, deliberately: under Point the vertical remains Point's;
            // under a rest the driven posture supersedes it (which this skip makes true).
            return !RefusedThisTick(__instance);
        }

        private static bool Branch(Character instance, MotionBranch branch, float dt)
        {
            // Refusal is checked before the holder test, so it applies to whichever character was
            // refused this tick, driven or not.
            if (RefusedThisTick(instance)) return false; // withheld: no velocities, no skill
            // Any character other than the driven player, or a disabled service, runs the game's
            // step untouched.
            if (s_player == null || !ReferenceEquals(instance, s_player) || !s_usable) return true;
            LeaseCore core = s_arbiter.Active;
            if (core == null) return true;
            s_port.Player = s_player;
            s_port.Branch = branch;
            s_port.Dt = dt;

            s_velocityWritten = false;
            s_command = default(MotionCommand);

            try
            {
                // A refusal carries its own WalkingRule, and the engine's skip consults it
                // per step: step1 (BurstStep1Velocity) suppresses the WALKING velocity write
                // but the game's own ON-GROUND test still resumes walking on the next step2
                // (it reads m_originalBody.velocity, exactly as an ordinary step does), so
                // it vetoes the write only when the body is no longer on the ground, while
                // Withhold also drops an airborne step2's write and the skip's last-calc arm
                // -- the game's value survives into step3 unscaled and unabsorbed (the
                // 1.2703 observation). A Swimming
                // procedure's resting command routes through SWIMMING regardless: water is
                // not ground -- resting a swimmer routed through the on-ground rule drove
                // into the seabed under any own-down yield.
                return TickFlow.Branch(s_arbiter, core, s_port);
            }
            catch (Exception e)
            {
                Fault("running a motion step", e);
                // The burst ended by a handled exception: a skipped walking step mirrors
                // genuine unsupervision, a returned one is not touched, and the game's
                // real FixedUpdate never runs. Either way the burst ends here.
                return !s_velocityWritten && TickFlow.AfterEnd(s_port);
            }
        }

        private static void ApplyGroundForcePostfix(Character __instance, ref Vector3 vel)
        {
            if (s_player == null || !ReferenceEquals(__instance, s_player)) return;
            // The drift is only added in the fixed step ApplyWalk stored it for. A drift from an
            // earlier step is never added again, and -1 never matches a real fixed time.
            if (s_driftTime != UnityEngine.Time.fixedTimeAsDouble) return; // nothing retained this frame
            vel = vel + s_drift;
            // 0.0000000100000004 is 0.0001 squared, so any drift faster than 0.0001 units/s marks
            // the body as drifted. Teardown then writes the body's horizontal velocity back into
            // CurrentVel.
            if (s_drift.sqrMagnitude > 0.0000000100000004f) s_bodyDrifted = true;
        }

        // ----------------------------------------------------------------
        // Terminal events (each ends a claim)
        // ----------------------------------------------------------------

        // Valheim's own death, teleport, attach, sleep and destroy each end the lease that
        // holds the player.
        private static void OnDeathPrefix(Player __instance)
        {
            EndFor(__instance, MotionEnd.Blocked, "died");
        }

        private static void TeleportToPostfix(Player __instance, bool __result)
        {
            // Only a teleport the game reports as started ends the lease.
            if (__result) EndFor(__instance, MotionEnd.Blocked, "teleported");
        }

        private static void AttachStartPrefix(Player __instance)
        {
            EndFor(__instance, MotionEnd.Blocked, "attached");
        }

        private static void SetSleepingPrefix(Player __instance, bool sleep)
        {
            // Waking up ends nothing. Only going to sleep does.
            if (sleep) EndFor(__instance, MotionEnd.Blocked, "fell asleep");
        }

        private static void OnDestroyPrefix(Player __instance)
        {
            EndFor(__instance, MotionEnd.WorldLeft, "was destroyed");
        }

        // Ending from here would unpatch Player.Update in the middle of its enumeration;
        // the release is filed first and COMPLETES after the game has received its false.
        // Under spoiled food (VWPS) the player this fires for may be the Player.Start()
        // instance #2, never the body the supervised lease drove.
        private static void EndFor(Player player, MotionEnd reason, string what)
        {
            LeaseCore core = s_arbiter.Active;
            if (core == null || !ReferenceEquals(core.Subject, player)) return;
            VolundPlugin.LogInfo($"Volund motion: {core.Source} ends: the player {what}.");
            // Ending is filed rather than done here. The arbiter ends this captured core, even if
            // the lease held by the time it runs is a different one.
            Callbacks.Guard.Defer(() =>
            {
                try
                {
                    s_arbiter.End(core, reason);
                }
                catch (Exception e)
                {
                    Fault("handing the player back", e);
                }
            });
        }

        // Reads the same values the game's Update read for this burst frame. No SetTurnFrontTowardsCamera
        // call (the portable archetype the native barrel port may bind as an expectation).
        private static bool Fill(Player p, MotionBranch branch, float dt, LeaseCore core, bool inStep = false)
        {
            Rigidbody body = s_playerBody;
            ref FrameData f = ref s_frame;
            double time = UnityEngine.Time.fixedTimeAsDouble;
            // Outside a fixed step any recorded drive counts as past. Inside one, it counts only
            // once fixed time has moved beyond the drive's own time, so a read in the same step as
            // the drive reports the previous step as pending rather than fresh.
            bool pastFresh = s_lastDriveTime >= 0 && (!UnityEngine.Time.inFixedTimeStep || time > s_lastDriveTime);
            f.Player = p; f.Dt = dt; f.Time = time;
            f.Position = p.transform.position; f.Center = s_centerPoint.Call(p);
            f.Velocity = s_linearVelocity.Get(body);
            f.HoldDisplaced = false;
            if (s_hold.Active)
            {
                Vector3 solved = HoldVelocity(f.Velocity, out f.HoldDisplaced);
                // Outside a step the body's raw velocity is reported. Inside one, the step sees
                // the velocity the hold would resume with.
                if (inStep)
                    f.Velocity = solved;
            }
            f.HasPreviousCommand = s_lastWasDrive;
            f.PreviousStepPending = s_lastWasDrive && !pastFresh;
            // Fresh means the drive was at most about one fixed step ago. With dt = 0.02 the
            // window is 0.0301: a drive 0.02 s earlier counts, and one 0.04 s earlier (a skipped
            // step) does not.
            f.PreviousFresh = s_lastWasDrive && pastFresh && time - s_lastDriveTime <= dt * 1.5 + 0.0001;
            f.PreviousCommand = s_lastWasDrive ? s_lastCommand : Vector3.zero;
            f.PreviousBody = s_lastBody;
            f.Gravity = s_gravity.Get();
            f.OnGround = s_isOnGround.Call(p);
            f.GroundNormal = s_lastGroundNormal.Get(p);
            f.GroundContactAge = s_lastGroundTouch.Get(p);
            f.SupportVelocity = Vector3.zero;
            // Support velocity comes from the last ground rigidbody at the player's position, and
            // only while on ground with that binding resolved.
            if (f.OnGround && MotionDependencies.LastGroundBody.Resolved != null)
            {
                Rigidbody b = s_lastGroundBody.Get(p);
                if (b != null) f.SupportVelocity = b.GetPointVelocity(f.Position);
            }
            f.Input = s_moveDir.Get(p);
            f.Facing = p.transform.forward;
            // Declared gate only: no crouch binding means the game never gates m_speed on it
            // either, so burstSpeed reading false is exact.
            f.Crouching = WindDependencies.IsCrouching.Resolved != null && s_isCrouching.Call(p);
            f.RunSpeed = s_runSpeed.Get(p);
            f.Branch = branch;
            // Water contact is known only for portable steps with the binding resolved. Otherwise
            // InWater is always false.
            f.WaterContactKnown = ((MotionLease)core.Payload).Step.IsPortable && MotionDependencies.WaterContact.Resolved != null;
            f.InWater = f.WaterContactKnown && s_inWater.Call(p);
            f.InSwimDepth = s_inSwimDepth.Call(p);
            f.Swimming = s_isSwimming.Call(p);
            f.Contacts = s_contacts;
            // A companion's contacts and an old Frame's contacts are never this author's
            // current evidence; stale contact history must not outlive its lifetime.
            f.ContactCount = f.PreviousFresh ? s_contactCount : 0;
            f.WindSources = WindDriver.Buffer;
            // Fill's result is whatever the wind sample returns, and the frame fields above are
            // filled either way.
            return WindDriver.Sample(p, f.Center, f.WindSources, s_arbiter.Decision, core, out f.Wind, out f.WindCount, PlayerHoldsDriver.PoseUsable && LowSlideHeld(p));
        }

        private static void ApplyWalk(Player p, in MotionCommand c, MotionBranch branch)
        {
            // A walk ends any hold: the held velocity goes back on the body before that velocity
            // is read below.
            ReturnHeldVelocity(true);
            Vector3 velocity = s_linearVelocity.Get(s_playerBody);

            if (s_bodyDrove)
                s_currentVel.Set(p, new Vector3(velocity.x, 0f, velocity.z));
            HandFallBack(p, velocity);
            // Back to "already lost, stop" now that the game drives the fall again.
            if (branch == MotionBranch.Swimming) ClearSlipping(p);
            // A walking-branch frame during the client's local water fall must
            // write its animation intent even without horizontal input, releasing any
            // swimming support presentation.
            else s_slippingSet = false;

            // Back to the player's own persistent modes; the remainder of THIS frame is
            // Valheim's own step (its ZDO write happens after FixedUpdate returns).
            s_bodyDrove = false;
            s_bodyDrifted = false;
            // From here the game's persistent body modes are its own again: the gravity an earlier
            // drive switched is given back now, so a later teardown has nothing to restore.
            if (s_gravityChanged && s_useGravity.Get(s_playerBody) == s_gravityWritten)
                s_useGravity.Set(s_playerBody, s_gravityBefore);
            s_gravityChanged = false; // body modes are ours until the next arbitration
            // The command's velocity is handed to the game's ground force once, below.
            s_drift = c.Velocity;
            s_driftTime = UnityEngine.Time.fixedTimeAsDouble;

            s_lastWasDrive = false;
            s_lastDriveTime = -1;
            s_recording = false;
            s_contactCount = 0;
        }

        private static void ApplyDrive(Player p, in MotionCommand c, MotionBranch branch, float dt)
        {
            Rigidbody body = s_playerBody;
            Vector3 position = p.transform.position;
            // Point mode turns the body's gravity off for the drive and leaves falling to the
            // command's velocity.
            bool point = c.Body == BodyMode.ControllerGravity;
            // A command that does not hold momentum first returns any earlier held velocity to the
            // body, so the pre-drive velocity read next already includes it.
            if (!c.HoldsMomentum) ReturnHeldVelocity(true);
            Vector3 beforeVelocity = s_linearVelocity.Get(body);
            bool beforeGravity = s_useGravity.Get(body);
            PhysicsMaterial bodyMaterial = c.Friction >= 0 && s_playerCollider != null ? s_material.Get(s_playerCollider) : null;
            ZSyncAnimation anim = s_zanim.Get(p);
            // Only a command with the default fall mode hands a held fall back before writing.
            // Other modes keep the held altitude in Volund's hands.
            if (c.Fall == default(FallMode))
                HandFallBack(p, beforeVelocity);

            // The pre-lease gravity flag is captured only on the first drive after the body was
            // taken or walked. Later drives keep the original, so teardown restores the value from
            // before Volund's writes and not one Volund wrote itself.
            if (!s_gravityChanged)
            {
                s_gravityBefore = beforeGravity;
                s_gravityChanged = true;
            }
            // ControllerGravity means the body's own gravity is switched off for the drive. Every
            // other body mode drives with gravity on.
            s_gravityWritten = !point;
            s_useGravity.Set(body, s_gravityWritten);
            s_linearVelocity.Set(body, c.Velocity);
            // Begun after the new velocity is written, but seeded from the velocity the body had
            // before this drive, so a later resume can return it.
            if (c.HoldsMomentum) s_hold.Begin(Numerics(body.position), Numerics(beforeVelocity));
            s_velocityWritten = true;

            // The terminal rest resolves its surface-material leg
            // here -- after the resting owner's still-held command was the last closing
            // writer, before the engine's own step runs.
            if (bodyMaterial != null)
            {
                // Friction is clamped to 0..1 and combined by Minimum, so the lower of the two
                // surfaces' friction applies. A negative Friction leaves bodyMaterial null and the
                // material untouched.
                float f = Mathf.Clamp01(c.Friction);
                s_staticFriction.Set(bodyMaterial, f);
                s_dynamicFriction.Set(bodyMaterial, f);
                s_frictionCombine.Set(bodyMaterial, PhysicsMaterialCombine.Minimum);
            }

            s_angularVelocity.Set(body, Vector3.zero);

            // Held-but-NOT-falling continuations (point, or an explicit
            // TrackControllerImpact): the controller's own per-frame rule
            // tracks the point and a landing only respawns at a kept altitude
            // (Player.cs:2273-2292). On a STEEP released fall the point rule's
            // impact cancel (Player.cs:2245-2260; 1.5 m/s -> 3 m/s widening)
            // zeroes the engine step -- and a following container-seeking
            // TrackOwnDown step NEGATES the carried vertical, so the track
            // latches until an absorption window opens (MEASURED 2026-07-31).
            // The apex rebase wants
            // KINEMATIC apexes (the ladder-exit/debug-fly lineage, line 2259:
            // a first rebase suppresses the impact) -- vertical-pin
            // continuation frames are excluded, which is what kept the prompt
            // frame 283-287 released-fall rebase unchanged.
            if (c.Fall == FallMode.TrackControllerImpact)
            {
                // The altitude is rebased to the current height every such drive. The held-fall
                // flag makes HandFallBack later replace it with the height implied by the release
                // velocity.
                s_maxAirAltitude.Set(p, position.y);
                s_bodyHeldFall = true; // rebase only while the fall is actually out of controller hands
            }
            else if (branch == MotionBranch.Swimming)
            {
                // One reader (Point/Carry/TrackControllerImpact), one altitude: the
                // moving-platform exit compares m_maxAirAltitude - m_groundHeight, so a
                // swimmer who leaves SEEK above her stale pre-entry record leaves the
                // platform on two frames and lands on the messies' five-metre rule
                // (MEASURED esp.). Voluntary owner climb proved before the positive
                // consumer stays out due to standing-high support-crouch's displacement.
                s_maxAirAltitude.Set(p, position.y);
            }
            if (MotionDependencies.LastAttachBody.Resolved != null)
                s_lastAttachBody.Set(p, null);
            bool drives = c.Pose == MotionPose.Coasting || c.Pose == MotionPose.Sliding
                || c.Pose == MotionPose.LowSlide || c.Pose == MotionPose.SupportedSlide;
            s_lastPose = c.Pose;
            // Coasting's velocity carries no vertical: CurrentVel's Vector3 setter drops y
            // silently, which is exactly what Valheim's own move-dir branch does.
            s_currentVel.Set(p, drives ? new Vector3(c.Velocity.x, 0, c.Velocity.z) : Vector3.zero);
            // This reads the frame filled for this step, so the depth test matches what the step
            // itself saw.
            if (!s_frame.InSwimDepth)
            {
                ref float swimTimer = ref s_swimTimer.Ref(p);
                // Out of swim depth, the swim timer is floored at 0.5 s and never lowered. A timer
                // already above that keeps its value.
                if (swimTimer < SwimExitSeconds) swimTimer = SwimExitSeconds;
            }

            Animate(p, anim, dt, c.Pose, position);
            s_bodyDrove = true;
            s_bodyDrifted = false;
            // These fields let the next Fill tell pending, fresh and stale drives apart. Contacts
            // start empty and recording begins, so only collisions after this drive are collected.
            s_lastWasDrive = true; s_lastDriveTime = UnityEngine.Time.fixedTimeAsDouble; s_lastCommand = c.Velocity; s_lastBody = c.Body; s_contactCount = 0; s_recording = true;
        }

        // The game's own animator writes, declared on the Player.UpdateMotion wrapper: the
        // rotation burst's turn value, the swimming flag, and the moved position as
        // m_lastPos (the messies' pull measures it -- doc 5.5).
        private static void Animate(Player p, ZSyncAnimation zanim, float dt, MotionPose pose, Vector3 position)
        {
            float turn = 0f;
            // A rotation step runs only with move input longer than 0.1 or when the camera always
            // rotates the player. Otherwise the smoothed turn eases back toward 0.
            if (s_moveDir.Get(p).magnitude > 0.1f || s_alwaysRotateCamera.Call(p))
                turn = s_updateRotation.Call(p, s_turnSpeed.Get(p), dt, false);
            s_updateEyeRotation.Call(p);
            ref float smoothed = ref s_currentTurnVel.Ref(p);
            // The turn value is eased with a 0.5 s smoothing time and a 99/s rate cap. The damping
            // velocity lives on the player, so the easing carries on across frames.
            smoothed = Mathf.SmoothDamp(smoothed, turn, ref s_currentTurnVelChange.Ref(p), 0.5f, 99f);
            if (zanim != null)
            {
                Action<ZSyncAnimation, int, float> setFloat = s_setFloat.Call;
                Action<ZSyncAnimation, int, bool> setBool = s_setBool.Call;
                // Undeclared parameters (the game's own failed lookups) are skipped outright.
                if (s_wForward) setFloat(zanim, s_hashForward, 0f);
                if (s_wSideway) setFloat(zanim, s_hashSideway, 0f);
                if (s_wTurn) setFloat(zanim, s_hashTurn, smoothed);
                if (s_wInWater) setBool(zanim, s_hashInWater, pose == MotionPose.Swimming);
                // Falling is cleared only for a supported slide. Other poses leave the game's own
                // falling value in place.
                if (s_wFalling && pose == MotionPose.SupportedSlide) setBool(zanim, s_hashFalling, false);
                if (s_wOnGround) setBool(zanim, s_hashOnGround, pose == MotionPose.SupportedSlide || s_isOnGround.Call(p));
                if (s_wEncumbered) setBool(zanim, s_hashEncumbered, false);
                if (s_wFlying) setBool(zanim, s_hashFlying, false);
                if (s_wSlipping)
                {
                    setBool(zanim, s_hashSlipping, pose == MotionPose.Sliding);
                    // Remembered so ClearSlipping knows whether Volund set the flag and must take
                    // it back.
                    s_slippingSet = pose == MotionPose.Sliding;
                }
                if (s_wSkating) setBool(zanim, s_hashSkating, false);
                if (s_wSkateGliding) setBool(zanim, s_hashSkateGliding, false);
            }
            // This is the position from before the drive's velocity takes effect.
            s_lastPos.Set(p, position);
        }

        // The tick flow's view of this driver: one step, its measurement and its writes.
        private sealed class Port : ITickPort
        {
            internal Player Player;
            internal MotionBranch Branch;
            internal float Dt;
            private StepKind _last;

            public bool Step(LeaseCore core, out string error)
            {
                MotionFrame frame = new MotionFrame(in s_frame);
                // The command goes straight into s_command, which ApplyDrive and ApplyWalk read
                // afterwards. Nothing else may write s_command between this step and those calls.
                bool ok = ((MotionLease)core.Payload).Step.Call(Guard, in frame, s_arbiter.Decision, core, out s_command, out error);
                // A hold the driver cannot observe becomes a finish.
                if (s_command.HoldsMomentum && !HeldMomentum.CanHold(HoldAvailable, s_frame.HoldDisplaced))
                    s_command = MotionCommand.Finish();
                // Any kind other than Drive or Walk is reported as Finish.
                _last = s_command.Kind == MotionCommand.Kinds.Drive ? StepKind.Drive
                    : s_command.Kind == MotionCommand.Kinds.Walk ? StepKind.Walk
                    : StepKind.Finish;
                return ok;
            }

            public StepKind LastStep => _last;

            public bool Measure(LeaseCore core)
            {
                return Fill(Player, Branch, Dt, core, true);
            }

            public void ApplyDrive()
            {
                MotionDriver.ApplyDrive(Player, in s_command, Branch, Dt);
            }

            public void ApplyWalk()
            {
                MotionDriver.ApplyWalk(Player, in s_command, Branch);
            }

            public bool GameMayRun()
            {
                // The game may run only while the arbiter is open and the player has no reason to
                // end its authority.
                return Player != null && !s_arbiter.Closed && !AuthorityFor(Player).HasValue;
            }

            public void Refuse()
            {
                RefuseTick(Player);
            }
        }
    }
}
