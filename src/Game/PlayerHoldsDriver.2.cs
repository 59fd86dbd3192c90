/*
 * Holds player state through the game's hooked methods under two services, player-speed and
 * player-pose. Callers take handles, such as speed factors, crouch claims, sneak and jump flags,
 * that are kept per player in shared static sets. The game's hooked methods read these sets every
 * frame. Install hooks the game, ServiceStates changes and faults end the affected holds, and
 * Observe is called repeatedly to end holds on non-local players and keep the local no-sneak flag
 * in the player's ZDO in step. Shutdown ends everything.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Volund;
using Volund.Control;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game
{
    /// <summary>Player state held through Volund's hook registry: speed factors, crouch claims,
    /// jump claims and the no-sneak flag published in the owner's ZDO.</summary>
    internal static class PlayerHoldsDriver
    {
        /// <summary>
        /// A service takes new holds only while it is usable, its hooks went in and Shutdown has
        /// not run.
        /// </summary>
        private static bool SpeedOn { get { return s_speedUsable && s_speedHooked && !s_closed; } }
        internal static bool PoseUsable { get { return s_poseUsable && s_poseHooked && !s_closed; } }

        /// <summary>
        /// Game members bound through the registry: fields are read with Get and Set, methods
        /// invoked with Call.
        /// </summary>
        private static readonly GameStaticField<Player> s_local =
            Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
        private static readonly GameField<Character, ZNetView> s_view =
            Bind.Field<Character, ZNetView>(MotionDependencies.NView);
        private static readonly GameMethod<Func<ZNetView, bool>> s_valid =
            Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsValid);
        private static readonly GameMethod<Func<ZNetView, bool>> s_owner =
            Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsOwner);
        private static readonly GameMethod<Func<ZNetView, ZDO>> s_zdo =
            Bind.Method<Func<ZNetView, ZDO>>(HealthDependencies.GetZdo);
        private static readonly GameMethod<Func<ZDO, int, int, int>> s_getInt =
            Bind.Method<Func<ZDO, int, int, int>>(PlayerDependencies.ZdoGetInt);
        private static readonly GameMethod<Action<ZDO, int, int, bool>> s_setInt =
            Bind.Method<Action<ZDO, int, int, bool>>(PlayerDependencies.ZdoSetInt);
        private static readonly GameMethod<Action<ZDO, int>> s_session =
            Bind.Method<Action<ZDO, int>>(PlayerDependencies.ZdoSessionHash);
        private static readonly GameField<Player, bool> s_latch =
            Bind.Field<Player, bool>(PlayerDependencies.CrouchToggled);
        private static readonly GameField<Character, ZSyncAnimation> s_zanim =
            Bind.Field<Character, ZSyncAnimation>(MotionDependencies.ZAnim);
        private static readonly GameMethod<Func<string, int>> s_getHash =
            Bind.Method<Func<string, int>>(MotionDependencies.AnimatorGetHash);
        private static readonly GameMethod<Action<ZSyncAnimation, int, bool>> s_setBool =
            Bind.Method<Action<ZSyncAnimation, int, bool>>(MotionDependencies.AnimatorSetBool);
        private static readonly GameMethod<Func<Character, bool>> s_onGround =
            Bind.Method<Func<Character, bool>>(MotionDependencies.IsOnGround);
        private static readonly GameMethod<Func<Character, bool>> s_inAttack =
            Bind.Method<Func<Character, bool>>(PlayerDependencies.InAttack);
        private static readonly GameMethod<Func<Character, bool>> s_drawingBow =
            Bind.Method<Func<Character, bool>>(PlayerDependencies.IsDrawingBow);
        private static readonly GameMethod<Func<Character, bool>> s_blocking =
            Bind.Method<Func<Character, bool>>(PlayerDependencies.IsBlocking);
        private static readonly GameMethod<Func<Character, bool>> s_inDodge =
            Bind.Method<Func<Character, bool>>(PlayerDependencies.InDodge);
        private static readonly GameMethod<Func<Character, bool>> s_staggering =
            Bind.Method<Func<Character, bool>>(PlayerDependencies.IsStaggering);
        private static readonly GameMethod<Action<Character, bool>> s_jump =
            Bind.Method<Action<Character, bool>>(PlayerDependencies.Jump);
        /// <summary>
        /// Computed once from the constant name, so every process derives the same ZDO key.
        /// </summary>
        private readonly static int SneakKey = StableHash(SneakKeyName);

        /// <summary>
        /// Folds each char into a 32-bit value by xor then multiply, wrapping on overflow, so the
        /// result depends only on the text.
        /// </summary>
        internal static int StableHash(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char letter in text)
                {
                    hash ^= letter;
                    hash *= 16777619;
                }

                return (int)hash;
            }
        }
        internal const string SneakKeyName = "volund.pose.no-sneak";

        /// <summary>
        /// The usable flags follow ServiceStates and faults, the hooked flags record whether the
        /// hooks went in, and s_closed is set by Shutdown.
        /// </summary>
        private static volatile bool s_speedUsable;
        private static volatile bool s_poseUsable;
        private static bool s_speedHooked;
        private static bool s_poseHooked;
        private static bool s_closed;
        private static int s_hashCrouching;
        private static readonly SpeedFactors s_speeds = new SpeedFactors();
        private static readonly CrouchClaims s_claims = new CrouchClaims();
        /// <summary>
        /// Traversal crouch claims live apart from pose claims and are not gated by PoseUsable.
        /// </summary>
        private static readonly CrouchClaims s_traversalClaims = new CrouchClaims();
        private static readonly PlayerFlags s_sneaks = new PlayerFlags();
        private static readonly PlayerFlags s_jumps = new PlayerFlags();
        /// <summary>
        /// The player whose ZDO was given the flag, and the value written; null means nothing is
        /// left to take back.
        /// </summary>
        private static Player s_publishedOn;
        private static int s_published;

        internal static void Install(bool headless)
        {
            // Resets hook state and re-subscribes, removing first so repeated installs never add
            // OnStatus twice.
            s_speedHooked = s_poseHooked = s_closed = false;
            ServiceStates.Changed -= OnStatus;
            ServiceStates.Changed += OnStatus;
            s_speedUsable = Api.IsUsable("player-speed");
            s_poseUsable = Api.IsUsable("player-pose");
            // Headless runs install no hooks, so SpeedOn and PoseUsable stay false.
            if (headless)
            {
                return;
            }
            try { InstallSpeed(); }
            catch (Exception e) { Fault("player-speed", "installing the player speed hooks", e); }
            try { InstallPose(); }
            catch (Exception e)
            {
                // Removes any pose hooks placed before the failure.
                Hooks.Remove(ServiceCatalog.PlayerPose);
                Fault("player-pose", "installing the player pose hooks", e);
            }
        }

        private static void OnStatus(ServiceStatus s)
        {
            // Holds are ended before the flag is stored, while a fault still sees the old state.
            if (s.Service == "player-speed" && !s.IsUsable) EndSpeedService();
            if (s.Service == "player-pose" && !s.IsUsable) EndPoseService();
            if (s.Service == "player-speed") s_speedUsable = s.IsUsable;
            if (s.Service == "player-pose") s_poseUsable = s.IsUsable;
        }

        /// <summary>Multiplies the player's jog and run speed factors by the held factors.</summary>
        private static void InstallSpeed()
        {
            if (!s_speedUsable) return;
            MethodInfo post = AccessTools.Method(typeof(PlayerHoldsDriver), nameof(SpeedFactorPostfix));
            // Both speed hooks must succeed; if the jog hook fails the run hook is not tried, and
            // all speed hooks are removed.
            s_speedHooked =
                Hooks.Postfix(ServiceCatalog.PlayerSpeed, PlayerDependencies.JogSpeedFactor, post, 400)
                    != null
                    && Hooks.Postfix(
                        ServiceCatalog.PlayerSpeed,
                        PlayerDependencies.RunSpeedFactor,
                        post,
                        400)
                        != null;
            if (!s_speedHooked) Hooks.Remove(ServiceCatalog.PlayerSpeed);
        }

        /// <summary>Hooks the controls, the crouch update and the crouching check.</summary>
        private static void InstallPose()
        {
            if (!s_poseUsable) return;
            // The crouching hash is looked up before hooking so UpdateCrouchPrefix can use it.
            s_hashCrouching = s_getHash.Call(PlayerDependencies.Crouching.Key);
            s_poseHooked =
                InstallControls(ServiceCatalog.PlayerPose)
                    && Hooks.Prefix(
                        ServiceCatalog.PlayerPose,
                        PlayerDependencies.UpdateCrouch,
                        AccessTools.Method(
                            typeof(PlayerHoldsDriver),
                            nameof(UpdateCrouchPrefix)),
                        400) != null
                    && Hooks.Postfix(
                        ServiceCatalog.PlayerPose,
                        PlayerDependencies.IsCrouching,
                        AccessTools.Method(
                            typeof(PlayerHoldsDriver),
                            nameof(IsCrouchingPostfix)),
                        400) != null;
            if (!s_poseHooked) Hooks.Remove(ServiceCatalog.PlayerPose);
        }

        private static bool InstallControls(Service service)
        {
            MethodInfo controlPrefix =
                AccessTools.Method(typeof(PlayerHoldsDriver), nameof(ControlsPrefix));
            MethodInfo controlPostfix =
                AccessTools.Method(typeof(PlayerHoldsDriver), nameof(ControlsPostfix));
            return Hooks.Prefix(service, TestInputDependencies.SetControls, controlPrefix, 400)
                    != null
                && Hooks.Postfix(service, TestInputDependencies.SetControls, controlPostfix, 400)
                    != null;
        }

        internal static bool EnsureTraversalControls()
        {
            // Pose hooks already include the controls; otherwise they are installed under the
            // traversal input service.
            return s_poseHooked || InstallControls(ServiceCatalog.TraversalInput);
        }

        private static bool Refused(Player player)
        {
            // Refuses a null or non-local player and any call made from inside a callback.
            return player == null || Callbacks.Guard.InCallback || !IsLocal(player);
        }

        private static void EndSpeedService()
        {
            s_speeds.EndAll(HoldEnd.ServiceFault);
        }

        private static void EndPoseService()
        {
            s_claims.EndAll(HoldEnd.ServiceFault);
            s_sneaks.EndAll(HoldEnd.ServiceFault);
            s_jumps.EndAll(HoldEnd.ServiceFault);
            ClearPublished();
        }

        /// <summary>A held speed multiplies in, for the lifetime of the returned handle.</summary>
        internal static SpeedHandle HoldSpeed(Player player, Source source, float factor)
        {
            // Returns null when the service is off, the player is refused, or the set declines the
            // entry.
            if (!SpeedOn) return null;
            try
            {
                if (Refused(player)) return null;
                SpeedFactors.Entry entry = s_speeds.Add(player, source, factor);
                return entry != null ? new SpeedHandle(entry) : null;
            }
            catch (Exception e)
            {
                Fault("player-speed", "holding a speed factor", e);
                return null;
            }
        }

        internal static void SetSpeed(SpeedHandle handle, float factor)
        {
            s_speeds.Set(handle != null ? handle.Entry : null, factor);
        }

        internal static void EndSpeed(SpeedHandle handle)
        {
            s_speeds.End(handle != null ? handle.Entry : null, HoldEnd.Released);
        }

        internal static float SpeedProduct(Player player)
        {
            // Returns 1 (no change) when speed is off or the player is missing.
            return SpeedOn && player ? s_speeds.Product(player, MotionDriver.Controls(player)) : 1.0f;
        }

        private static void SpeedFactorPostfix(Player __instance, ref float __result)
        {
            // With no factors held the game's result is left as it is; otherwise a Product of 0.5
            // turns 1.2 into 0.6.
            if (s_speeds.Count == 0 || !s_speedUsable) return;
            try { __result *= s_speeds.Product(__instance, MotionDriver.Controls(__instance)); }
            catch (Exception e) { Fault("player-speed", "applying a speed factor", e); }
        }

        internal static CrouchClaim Claim(Player player, Source source)
        {
            if (!PoseUsable) return null;
            try { return TakeCrouch(player, source, s_claims); }
            catch (Exception e)
            {
                Fault("player-pose", "claiming the crouch key", e);
                return null;
            }
        }

        internal static CrouchClaim TraversalCrouch(Player player, Source source)
        {
            // Unlike Claim, exceptions reach the caller here.
            return TakeCrouch(player, source, s_traversalClaims);
        }

        internal static void ClearTraversalLatch(Player p)
        {
            s_latch.Set(p, false);
        }

        private static CrouchClaim TakeCrouch(Player p, Source source, CrouchClaims claims)
        {
            if (Refused(p)) return null;
            // The entry keeps the latch value it found, so EndClaim can hand it back.
            CrouchClaims.Entry entry = claims.Add(p, source, s_latch.Get(p));
            if (entry == null) return null;
            try
            {
                // If the latch cannot be cleared, the new entry is ended before rethrowing so no
                // claim is left without a handle.
                s_latch.Set(p, false);
            }
            catch
            {
                claims.End(entry, HoldEnd.ServiceFault);
                throw;
            }

            return new CrouchClaim(claims, entry, p);
        }

        /// <summary>Takes a crouch press recorded for the claim, with whether the player was
        /// grounded when it was pressed.</summary>
        internal static bool TakePress(CrouchClaim claim, out bool grounded)
        {
            grounded = false;
            return claim != null && claim.Claims.TryTake(claim.Entry, out grounded);
        }

        internal static void EndClaim(CrouchClaim claim, bool restore)
        {
            // Ending twice has no effect, because an ended entry returns here.
            if (claim == null || claim.Entry.Ended != null) return;
            claim.Claims.End(claim.Entry, HoldEnd.Released);
            // A latch is handed back only if restore is asked for and the claim found the latch
            // set.
            if (!restore || !claim.WasLatched) return;
            bool traversal = claim != null && claim.Claims == s_traversalClaims;
            if (traversal
                ? !Api.IsUsable("traversal-input")
                : !PoseUsable) return;
            try
            {
                // A latch the claim took is handed back only when no other claim still holds it.
                if (IsLocal(claim.Player))
                {
                    // Traversal claims also need the player's view to be owned.
                    if ((!traversal || CreatureBodies.OwnsView(claim.Player))
                        && !s_claims.Any(claim.Player) && !s_traversalClaims.Any(claim.Player))
                        s_latch.Set(claim.Player, true);
                }
            }
            catch (Exception e)
            {
                if (traversal) TraversalFrame.InputFault("giving the crouch toggle back", e);
                else Fault("player-pose", "giving the crouch toggle back", e);
            }
        }

        internal static PoseHold Sneak(Player player, Source source)
        {
            return Flag(s_sneaks, player, source, "holding sneak suppression");
        }

        internal static PoseHold Jump(Player player, Source source)
        {
            return Flag(s_jumps, player, source, "claiming the jump");
        }

        private static PoseHold Flag(PlayerFlags set, Player player, Source source, string what)
        {
            // Sneak and jump flags share this path; a null hold means the flag was not taken.
            if (!PoseUsable) return null;
            try
            {
                if (Refused(player)) return null;
                PlayerFlags.Entry entry = set.Add(player, source);
                return entry != null ? new PoseHold(set, entry) : null;
            }
            catch (Exception e)
            {
                Fault("player-pose", what, e);
                return null;
            }
        }

        /// <summary>Whether the player's crouch toggle is latched. An unreadable latch reads as
        /// not latched.</summary>
        internal static bool Latched(Player player)
        {
            if (!PoseUsable || !player) return false;
            try { return s_latch.Get(player); }
            catch (Exception e)
            {
                Fault("player-pose", "reading the crouch latch", e);
                return false;
            }
        }

        internal static bool Suppressed(Player player)
        {
            if (!PoseUsable || !player) return false;
            // The local player is read from held state, other players from their published ZDO
            // value.
            try { return IsLocal(player) ? LocalSuppressed(player) : ReplicaSuppressed(player); }
            catch (Exception e)
            {
                Fault("player-pose", "reading a player's sneak suppression", e);
                return false;
            }
        }

        /// <summary>The local player is suppressed by a held sneak flag or a held low slide.</summary>
        private static bool LocalSuppressed(Player p)
        {
            return s_sneaks.Any(p) || MotionDriver.LowSlideHeld(p);
        }

        private static bool ReplicaSuppressed(Player p)
        {
            ZNetView view = s_view.Get(p);
            if (!view || !s_valid.Call(view)) return false;
            ZDO zdo = s_zdo.Call(view);
            // Only the value 1 counts as suppressed.
            return zdo != null && s_getInt.Call(zdo, SneakKey, 0) == 1;
        }

        /// <summary>Rewrites the frame's controls: a stationary jump is dropped, claimed crouch
        /// presses are recorded and withheld, and a claimed jump replaces the jump and dodge.
        /// Whether the postfix has to jump travels in __state.</summary>
        private static void ControlsPrefix(Player __instance, Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge,
            out bool __state)
        {
            __state = false;
            // A jump pressed while holding still is a candidate to drop.
            bool stationaryJump = PoseUsable && jump && MotionDriver.HoldingStill(__instance);
            // Returns early when there is no traversal input, no stationary jump, and nothing
            // held.
            if (!TraversalFrame.HasInput && !stationaryJump)
                if (!s_poseUsable || s_claims.Count == 0 && s_jumps.Count == 0) return;
            TraversalButtons values = new TraversalButtons
            {
                Attack = attack, AttackHold = attackHold, Secondary = secondaryAttack,
                SecondaryHold = secondaryAttackHold, Block = block, BlockHold = blockHold,
                Jump = jump, Crouch = crouch, Run = run, AutoRun = autoRun, Dodge = dodge,
            };
            bool applied;
            // If ReadControls declines, the game's controls stay untouched; applied marks that
            // traversal input set the values.
            if (!TraversalFrame.ReadControls(__instance, movedir, ref values, out applied)) return;
            TraversalButtons original = values;
            try
            {
                // The jump is dropped only if no dodge, block, crouch, latch or active block goes
                // with it.
                if (stationaryJump && !values.Dodge && !values.Block && !values.BlockHold
                    && !values.Crouch && !s_latch.Get(__instance)
                    && !s_blocking.Call(__instance))
                    values.Jump = false;
                // A claimed crouch press is recorded with the grounded state, then withheld and
                // the latch cleared so the game does not toggle crouch.
                if (!applied && s_poseUsable && s_claims.Any(__instance))
                {
                    if (values.Crouch) s_claims.Press(__instance, s_onGround.Call(__instance));
                    s_latch.Set(__instance, false);
                    values.Crouch = false;
                }
                // A held jump flag withholds both jump and dodge and tells the postfix to jump.
                if (s_poseUsable && values.Jump && s_jumps.Any(__instance))
                {
                    __state = true;
                    values.Jump = values.Dodge = false;
                }
            }
            catch (Exception e)
            {
                Fault("player-pose", "reading the crouch and jump controls", e);
                __state = false;
                // Without traversal values nothing is written back; otherwise the values read
                // before the rewrite are restored.
                if (!applied) return;
                values = original;
            }
            // Writes the rewritten buttons back into the game's arguments.
            attack = values.Attack; attackHold = values.AttackHold;
            secondaryAttack = values.Secondary; secondaryAttackHold = values.SecondaryHold;
            block = values.Block; blockHold = values.BlockHold; jump = values.Jump;
            crouch = values.Crouch; run = values.Run; autoRun = values.AutoRun;
            dodge = values.Dodge;
        }

        /// <summary>Performs the claimed jump after the game's controls have run.</summary>
        private static void ControlsPostfix(Player __instance, bool __state)
        {
            if (!__state || !s_poseUsable) return;
            // Checks the flag again, since the hold may have ended during the game's controls.
            try { if (s_jumps.Any(__instance)) s_jump.Call(__instance, false); }
            catch (Exception e)
            {
                Fault("player-pose", "replacing a dodge with a jump", e);
            }
        }

        /// <summary>While a low slide is held, the crouch animation bool is set here instead of
        /// by the game's own crouch update.</summary>
        private static bool UpdateCrouchPrefix(Player __instance)
        {
            // Returning true lets the game run its own crouch update.
            if (!s_poseUsable || !MotionDriver.LowSlideHeld(__instance)) return true;
            try
            {
                ZSyncAnimation anim = s_zanim.Get(__instance);
                // The crouch bool is true only when grounded or pose support is present, and not
                // attacking, drawing a bow, blocking, dodging or staggering.
                if (anim != null)
                    s_setBool.Call(anim, s_hashCrouching, (MotionDriver.HasPoseSupport || s_onGround.Call(__instance))
                        && !s_inAttack.Call(__instance) && !s_drawingBow.Call(__instance)
                        && !s_blocking.Call(__instance) && !s_inDodge.Call(__instance)
                        && !s_staggering.Call(__instance));
                // Skips the game's crouch update so it cannot overwrite the bool set here.
                return false;
            }
            catch (Exception e)
            {
                Fault("player-pose", "showing the low-slide pose", e);
                return true;
            }
        }

        private static void IsCrouchingPostfix(Player __instance, ref bool __result)
        {
            // Only a true result can change, and only to false.
            if (!__result || !s_poseUsable) return;
            try
            {
                if ((IsLocal(__instance) ? LocalSuppressed(__instance)
                    : ReplicaSuppressed(__instance))) __result = false;
            }
            catch (Exception e)
            {
                Fault("player-pose", "reading whether a player sneaks", e);
            }
        }

        private static bool IsLocal(Player p)
        {
            // A destroyed or null player is never local.
            return p && p == s_local.Get();
        }

        private static void Fault(string service, string what, Exception e)
        {
            // Any service other than player-speed is treated as player-pose: the service is marked
            // unusable, its holds end, then the fault is reported.
            if (service == "player-speed")
            {
                s_speedUsable = false;
                EndSpeedService();
            }
            else
            {
                s_poseUsable = false;
                EndPoseService();
            }

            ServiceStates.Fault(service, what, e);
        }

        /// <summary>Ends holds on players other than the local one and publishes the local
        /// player's no-sneak flag in its ZDO whenever it changes.</summary>
        internal static void Observe()
        {
            // Takes the flag back once pose is off or shut down.
            if (s_publishedOn != null && (!s_poseUsable || s_closed)) ClearPublished();
            bool speed = s_speedUsable && s_speeds.Count > 0;
            bool pose = s_poseUsable && (s_claims.Count > 0 || s_sneaks.Count > 0
                || s_jumps.Count > 0 || s_publishedOn != null || MotionDriver.LowSlideActive);
            // Returns without reading the local player when no service has anything held or
            // published.
            if (!speed && !pose && s_traversalClaims.Count == 0) return;
            Player local;
            try { local = s_local.Get(); }
            catch (Exception e)
            {
                if (speed) Fault("player-speed", "reading the local player", e);
                if (pose) Fault("player-pose", "reading the local player", e);
                return;
            }
            // A destroyed local player becomes null, so EndOthers ends every hold.
            if (!local) local = null;
            if (speed) s_speeds.EndOthers(local);
            s_traversalClaims.EndOthers(local);
            if (!pose) return;
            s_claims.EndOthers(local);
            s_sneaks.EndOthers(local);
            s_jumps.EndOthers(local);
            try
            {
                // A flag on a different player is taken back first; if that is not finished,
                // publishing waits for a later call.
                if (s_publishedOn != null && s_publishedOn != local)
                    ClearPublished();
                if (s_publishedOn != null && s_publishedOn != local) return;
                int want = local != null && LocalSuppressed(local) ? 1 : 0;
                // Writes only on change: wanting 1 with nothing published writes 1, and wanting 0
                // after 1 writes 0 and forgets the player.
                if (want == (s_publishedOn != null ? s_published : 0)) return;
                if (local != null && Publish(local, want))
                {
                    s_publishedOn = want == 1 ? local : null;
                    s_published = want;
                }
            }
            catch (Exception e)
            {
                Fault("player-pose", "publishing the sneak flag", e);
            }
        }

        private static bool Publish(Player p, int value)
        {
            ZNetView view = s_view.Get(p);
            // Only the view's owner writes; a false result leaves the published state as it was,
            // so a later Observe tries again.
            if (!view || !s_valid.Call(view) || !s_owner.Call(view)) return false;
            ZDO zdo = s_zdo.Call(view);
            if (zdo == null) return false;
            // The value is written only when it differs.
            if (s_getInt.Call(zdo, SneakKey, 0) != value)
            {
                s_session.Call(zdo, SneakKey);
                s_setInt.Call(zdo, SneakKey, value, false);
            }
            // True even when no write was needed, since the ZDO already holds the value.
            return true;
        }

        private static void ClearPublished()
        {
            Player p = s_publishedOn;
            if (p == null) return;
            // A destroyed player is forgotten without touching its ZDO.
            if (!p) { s_publishedOn = null; return; }
            try
            {
                ZNetView view = s_view.Get(p);
                // The player is forgotten once the view is gone, invalid or not owned, or 0 was
                // written; otherwise it is kept for another try.
                if (!view || !s_valid.Call(view) || !s_owner.Call(view) || Publish(p, 0))
                    s_publishedOn = null;
            }
            catch (Exception e)
            {
                s_publishedOn = null;
                VolundPlugin.Warn("Volund: could not take back the no-sneak flag: " + e.Message);
            }
        }

        /// <summary>Ends every hold and takes back the published no-sneak flag.</summary>
        internal static void Shutdown()
        {
            // Closing first turns SpeedOn and PoseUsable off, so no new holds start while the sets
            // are ended.
            s_closed = true;
            ServiceStates.Changed -= OnStatus;
            s_speeds.EndAll(HoldEnd.Shutdown);
            s_claims.EndAll(HoldEnd.Shutdown);
            s_traversalClaims.EndAll(HoldEnd.Shutdown);
            s_sneaks.EndAll(HoldEnd.Shutdown);
            s_jumps.EndAll(HoldEnd.Shutdown);
            ClearPublished();
        }
    }
}
