/*
 * Lets other parts scale the local player's jog and run speed and pushback, take over the crouch
 * key, claim jumps and suppress sneaking, by Harmony-patching the game methods that decide these.
 * Install patches each of three services on its own (player-speed, player-knockback, player-pose),
 * and a service acts only while it is usable, fully hooked and not shut down. Provider operations
 * add entries to per-kind sets and hand back handles, while the patches read those sets each time
 * the game calls them. Observe is meant to run regularly: it ends holds on any character that is
 * no longer the live local player and writes the no-sneak bit into the local player's ZDO. A throw
 * inside a service ends all of its holds and reports a fault, and Shutdown ends every hold and
 * takes the published bit back.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Volund.Control;
using static Volund.Control.Callbacks;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game
{
	/// <summary>The game-side driver for the player holds.
	///
	/// <p>It patches the two methods that decide jog and run speed, the
	/// pushback, the control decode that guards crouch and jump,
	/// UpdateCrouch and IsCrouching, then serves the provider
	/// operations. Game members are bound through Bind.* on the
	/// registry's dependency references.
	///
	/// <p>The no-sneak flag travels in the player's ZDO so it reaches
	/// every peer and a late join, and is honoured where sneaking is
	/// read — on every machine.</summary>
	internal static class PlayerHoldsDriver
	{
		/// <summary>
		/// The text hashed into SneakKey, so every machine must use exactly this string to read and
		/// write the same ZDO entry.
		/// </summary>
		internal const string SneakKeyName = "volund.pose.no-sneak";

		// The ZDO key turning crouch off for its holder — the one
		// externally visible fact a hold produces, honoured wherever
		// sneaking is read, on every machine.
		private static readonly int SneakKey = StableHash(SneakKeyName);

		/// <summary>
		/// Game members reached through the registry bindings; most calls through them in the hooks
		/// and provider operations sit inside a try whose catch faults the service that made the
		/// call.
		/// </summary>
		static readonly GameStaticField<Player> s_local = Bind.StaticField<Player>(
			MotionDependencies.LocalPlayer);
		static readonly GameField<Character, ZNetView> s_view = Bind.Field<Character, ZNetView>(
			MotionDependencies.NView);
		static readonly GameMethod<Func<ZNetView, bool>> s_valid = Bind.Method<Func<ZNetView, bool>>(
			MotionDependencies.ZNetViewIsValid);
		static readonly GameMethod<Func<ZNetView, bool>> s_owner = Bind.Method<Func<ZNetView, bool>>(
			MotionDependencies.ZNetViewIsOwner);
		static readonly GameMethod<Func<ZNetView, ZDO>> s_zdo = Bind.Method<Func<ZNetView, ZDO>>(
			HealthDependencies.GetZdo);
		static readonly GameMethod<Func<ZDO, int, int, int>> s_getInt = Bind.Method<Func<ZDO, int, int, int>>(
			PlayerDependencies.ZdoGetInt);
		static readonly GameMethod<Action<ZDO, int, int, bool>> s_setInt = Bind.Method<Action<ZDO, int, int, bool>>(
			PlayerDependencies.ZdoSetInt);
		static readonly GameMethod<Action<ZDO, int>> s_session = Bind.Method<Action<ZDO, int>>(
			PlayerDependencies.ZdoSessionHash);
		/// <summary>
		/// The player's crouch toggle: claims store its value when taken, clear it, keep it down
		/// while held, and may set it back when they end.
		/// </summary>
		static readonly GameField<Player, bool> s_latch = Bind.Field<Player, bool>(
			PlayerDependencies.CrouchToggled);
		static readonly GameField<Character, ZSyncAnimation> s_zanim = Bind.Field<Character, ZSyncAnimation>(
			MotionDependencies.ZAnim);
		static readonly GameMethod<Func<string, int>> s_getHash = Bind.Method<Func<string, int>>(
			MotionDependencies.AnimatorGetHash);
		static readonly GameMethod<Action<ZSyncAnimation, int, bool>> s_setBool = Bind.Method<Action<ZSyncAnimation, int, bool>>(
			MotionDependencies.AnimatorSetBool);
		static readonly GameMethod<Func<Character, bool>> s_onGround = Bind.Method<Func<Character, bool>>(
			MotionDependencies.IsOnGround);
		static readonly GameMethod<Func<Character, bool>> s_inAttack = Bind.Method<Func<Character, bool>>(
			PlayerDependencies.InAttack);
		static readonly GameMethod<Func<Character, bool>> s_drawingBow = Bind.Method<Func<Character, bool>>(
			PlayerDependencies.IsDrawingBow);
		static readonly GameMethod<Func<Character, bool>> s_blocking = Bind.Method<Func<Character, bool>>(
			PlayerDependencies.IsBlocking);
		static readonly GameMethod<Func<Character, bool>> s_inDodge = Bind.Method<Func<Character, bool>>(
			PlayerDependencies.InDodge);
		static readonly GameMethod<Func<Character, bool>> s_staggering = Bind.Method<Func<Character, bool>>(
			PlayerDependencies.IsStaggering);
		static readonly GameMethod<Action<Character, bool>> s_jump = Bind.Method<Action<Character, bool>>(
			PlayerDependencies.Jump);

		/// <summary>
		/// Speed and knockback factors are kept in separate sets so that each service's product and
		/// retirement stay independent.
		/// </summary>
		private static readonly SpeedFactors s_speeds = new SpeedFactors();
		private static readonly SpeedFactors s_knockbacks = new SpeedFactors();
		/// <summary>
		/// Player-pose claims and traversal claims live apart, so retiring player-pose leaves
		/// traversal claims standing, and EndClaim checks both sets before it gives the latch back.
		/// </summary>
		private static readonly CrouchClaims s_claims = new CrouchClaims();
		private static readonly CrouchClaims s_traversalClaims = new CrouchClaims();
		private static readonly PlayerFlags s_sneaks = new PlayerFlags();
		private static readonly PlayerFlags s_jumps = new PlayerFlags();

		/// <summary>
		/// Written from OnStatus and the Fault* methods and read inside the game hooks, each forms
		/// a three-way gate together with its hooked flag and s_closed.
		/// </summary>
		private static volatile bool s_speedUsable;
		private static volatile bool s_poseUsable;
		private static volatile bool s_knockbackUsable;
		/// <summary>
		/// True only when every patch of that service went in; only Install sets these, so a
		/// service that becomes usable again later stays off until the next Install.
		/// </summary>
		private static bool s_speedHooked;
		private static bool s_poseHooked;
		private static bool s_knockbackHooked;
		private static bool s_closed;
		/// <summary>
		/// Animator hash for the crouch bool, resolved in InstallPose before any pose patch goes in
		/// and used only by UpdateCrouchPrefix.
		/// </summary>
		private static int s_hashCrouching;

		/// <summary>
		/// What this machine last wrote: s_publishedOn is non-null only while a 1 stands in that
		/// player's ZDO, and s_published is read only when it is.
		/// </summary>
		private static Player s_publishedOn;
		private static int s_published;

		// A stable hash both peers compute the same way. Not
		// String.GetHashCode, which .NET randomises per process and
		// which on Unity's Mono is not what it is on .NET.
		internal static int StableHash(string text)
		{
			unchecked
			{
				// 32-bit FNV-1a: xor each char into the hash, then multiply by the prime, with
				// unchecked letting the product wrap; "a" gives 0xE40C292C, which the final cast
				// turns into -468965076.
				uint hash = 2166136261u;

				for (int i = 0; i < text.Length; i++)
				{
					hash ^= text[i];
					hash *= 16777619u;
				}

				return (int)hash;
			}
		}

		/// <summary>
		/// Pose holds, the pose hooks and callers all gate on this; any one of the three conditions
		/// failing turns it off.
		/// </summary>
		internal static bool PoseUsable
		{
			get { return s_poseUsable && s_poseHooked && !s_closed; }
		}

		private static bool SpeedOn
		{
			get { return s_speedUsable && s_speedHooked && !s_closed; }
		}

		private static bool KnockbackOn
		{
			get { return s_knockbackUsable && s_knockbackHooked && !s_closed; }
		}

		/// <summary>
		/// The hooked and closed flags are reset so Install can run again after Shutdown, and
		/// removing the handler before adding it keeps a repeat Install from subscribing twice.
		/// </summary>
		internal static void Install(bool headless)
		{
			s_speedHooked = false;
			s_poseHooked = false;
			s_knockbackHooked = false;
			s_closed = false;

			ServiceStates.Changed -= OnStatus;
			ServiceStates.Changed += OnStatus;
			// Read before the headless return, so the usability flags are current even where
			// nothing is patched.
			s_speedUsable = Api.IsUsable("player-speed");
			s_poseUsable = Api.IsUsable("player-pose");
			s_knockbackUsable = Api.IsUsable("player-knockback");

			// Headless, nothing is patched; the usability flags are still read.
			if (headless)
			{
				return;
			}

			// Each service installs in its own try, so one failing install leaves the other two to
			// proceed.
			try { InstallSpeed(); }
			catch (Exception e) { FaultSpeed("installing the player speed hooks", e); }

			try { InstallKnockback(); }
			catch (Exception e) { FaultKnockback("installing the player knockback hook", e); }

			try { InstallPose(); }
			catch (Exception e)
			{
				// A throw part-way through can leave some of the pose hooks in
				// place; remove them all so the game is never half-patched.
				Hooks.Remove(ServiceCatalog.PlayerPose);
				FaultPose("installing the player pose hooks", e);
			}
		}

		// A service that stops being usable retires what it armed.
		private static void OnStatus(ServiceStatus s)
		{
			// Retirement runs before the usable flag is updated; a status turning usable ends
			// nothing and only sets the flag.
			if (s.Service == "player-speed" && !s.IsUsable)
			{
				EndSpeedService();
			}

			if (s.Service == "player-pose" && !s.IsUsable)
			{
				EndPoseService();
			}

			if (s.Service == "player-knockback" && !s.IsUsable)
			{
				EndKnockbackService();
			}

			if (s.Service == "player-speed")
			{
				s_speedUsable = s.IsUsable;
			}

			if (s.Service == "player-pose")
			{
				s_poseUsable = s.IsUsable;
			}

			if (s.Service == "player-knockback")
			{
				s_knockbackUsable = s.IsUsable;
			}
		}

		private static void InstallSpeed()
		{
			if (!s_speedUsable)
			{
				return;
			}

			// One postfix serves both jog and run, since it only multiplies whatever result it is
			// given.
			MethodInfo post = AccessTools.Method(typeof(PlayerHoldsDriver), nameof(SpeedFactorPostfix));
			// The && short-circuits, so a failed jog patch leaves the run patch unattempted and
			// s_speedHooked false.
			s_speedHooked = Hooks.Postfix(ServiceCatalog.PlayerSpeed,
				PlayerDependencies.JogSpeedFactor,
				post, 400) != null
				&& Hooks.Postfix(ServiceCatalog.PlayerSpeed,
					PlayerDependencies.RunSpeedFactor,
					post, 400) != null;

			// Half a patch would scale one of jog and run speed but not the
			// other; take both off.
			if (!s_speedHooked)
			{
				Hooks.Remove(ServiceCatalog.PlayerSpeed);
			}
		}

		private static void InstallKnockback()
		{
			if (!s_knockbackUsable)
			{
				return;
			}

			// A single patch, so a failure leaves nothing half-installed to remove.
			s_knockbackHooked = Hooks.Prefix(ServiceCatalog.PlayerKnockback,
				TraversalDependencies.Push,
				AccessTools.Method(typeof(PlayerHoldsDriver), nameof(PushbackPrefix)),
				400) != null;
		}

		private static void InstallPose()
		{
			if (!s_poseUsable)
			{
				return;
			}

			s_hashCrouching = s_getHash.Call.Invoke(PlayerDependencies.Crouching.Key);
			// Controls, then UpdateCrouch, then IsCrouching; the first patch that fails stops the
			// chain, and the cleanup below removes whatever went in.
			s_poseHooked = InstallControls(ServiceCatalog.PlayerPose)
				&& Hooks.Prefix(ServiceCatalog.PlayerPose,
					PlayerDependencies.UpdateCrouch,
					AccessTools.Method(typeof(PlayerHoldsDriver), nameof(UpdateCrouchPrefix)),
					400) != null
				&& Hooks.Postfix(ServiceCatalog.PlayerPose,
					PlayerDependencies.IsCrouching,
					AccessTools.Method(typeof(PlayerHoldsDriver), nameof(IsCrouchingPostfix)),
					400) != null;

			if (!s_poseHooked)
			{
				Hooks.Remove(ServiceCatalog.PlayerPose);
			}
		}

		/// <summary>
		/// ControlsPostfix reads the __state flag ControlsPrefix sets, so the two are installed as
		/// a pair under the same service.
		/// </summary>
		private static bool InstallControls(Service service)
		{
			return Hooks.Prefix(service,
					TestInputDependencies.SetControls,
					AccessTools.Method(typeof(PlayerHoldsDriver), nameof(ControlsPrefix)),
					400) != null
				&& Hooks.Postfix(service,
					TestInputDependencies.SetControls,
					AccessTools.Method(typeof(PlayerHoldsDriver), nameof(ControlsPostfix)),
					400) != null;
		}

		// The traversal service's half: the same SetControls hooks,
		// registered under its own service unless the pose service has
		// already placed them.
		internal static bool EnsureTraversalControls()
		{
			// When the pose service has already placed these hooks, the same ControlsPrefix
			// already serves traversal frames, and patching again would run it twice.
			return s_poseHooked || InstallControls(ServiceCatalog.TraversalInput);
		}

		/// <summary>
		/// A hold is refused for a null player, while inside a Guard callback, or for any player
		/// other than the live local one.
		/// </summary>
		private static bool Refused(Player player)
		{
			return player == null
				|| Guard.InCallback
				|| !IsLocal(player);
		}

		// Reference equality against the game's own singleton — the only thing
		// the player machinery will ever act on.
		private static bool IsLocal(Player p)
		{
			// The bool test uses Unity's object conversion, which is false for a destroyed object,
			// before the reference comparison.
			return p && p == s_local.Get();
		}

		// A failure in one player hook is a compatibility problem that will
		// recur every time it is checked; left in place it would throw from
		// the same places each time. The three surfaces fault separately, so
		// one drifted hook cannot take the others with it.
		private static void FaultSpeed(string what, Exception e)
		{
			// The usable flag drops before the holds end, so the hooks, which check it, stop
			// acting on this service at once.
			s_speedUsable = false;
			EndSpeedService();
			ServiceStates.Fault("player-speed", what, e);
		}

		private static void FaultKnockback(string what, Exception e)
		{
			s_knockbackUsable = false;
			EndKnockbackService();
			ServiceStates.Fault("player-knockback", what, e);
		}

		private static void FaultPose(string what, Exception e)
		{
			s_poseUsable = false;
			EndPoseService();
			ServiceStates.Fault("player-pose", what, e);
		}

		// Retirement: every hold of the service ends as a service fault.
		private static void EndSpeedService()
		{
			s_speeds.EndAll(HoldEnd.ServiceFault);
		}

		private static void EndKnockbackService()
		{
			s_knockbacks.EndAll(HoldEnd.ServiceFault);
		}

		private static void EndPoseService()
		{
			s_claims.EndAll(HoldEnd.ServiceFault);
			s_sneaks.EndAll(HoldEnd.ServiceFault);
			s_jumps.EndAll(HoldEnd.ServiceFault);
			ClearPublished();
		}

		// ------- provider operations -------

		internal static SpeedHandle HoldSpeed(Player player, Source source, float factor)
		{
			// The gate is checked outside the try and the refusal inside, so only a throw from the
			// refusal check or the set faults the service.
			if (!SpeedOn)
			{
				return null;
			}

			try
			{
				if (Refused(player))
				{
					return null;
				}

				// A null entry from the set yields a null handle, and the caller sees the same
				// result as a refusal.
				var entry = s_speeds.Add(player, source, factor);
				return entry == null ? null : new SpeedHandle(entry);
			}
			catch (Exception e)
			{
				FaultSpeed("holding a speed factor", e);
				return null;
			}
		}

		internal static void SetSpeed(SpeedHandle h, float factor)
		{
			// A null handle is passed on as a null entry; what the set does with that is up to
			// SpeedFactors.
			s_speeds.Set(h != null ? h.Entry : null, factor);
		}

		internal static void EndSpeed(SpeedHandle h)
		{
			s_speeds.End(h != null ? h.Entry : null, HoldEnd.Released);
		}

		internal static float SpeedProduct(Player player)
		{
			// 1 is the neutral factor, returned when the service is off or the player is missing
			// or destroyed.
			if (!SpeedOn || !player)
			{
				return 1.0f;
			}

			return s_speeds.Product(player, MotionDriver.Controls(player));
		}

		// A postfix on the jog and run speed factors: the game's value is
		// scaled by the product of the holds on this player. It costs
		// nothing where no hold is held.
		private static void SpeedFactorPostfix(Player __instance, ref float __result)
		{
			// Holds on a player with no factors still cost one Count read; for example, a product
			// of 0.4 turns a game factor of 1.5 into 0.6.
			if (s_speeds.Count == 0 || !s_speedUsable)
			{
				return;
			}

			try
			{
				__result *= s_speeds.Product(__instance, MotionDriver.Controls(__instance));
			}
			catch (Exception e)
			{
				FaultSpeed("applying a speed factor", e);
			}
		}

		internal static KnockbackHandle HoldKnockback(Player player, Source source, float factor)
		{
			if (!KnockbackOn)
			{
				return null;
			}

			try
			{
				if (Refused(player))
				{
					return null;
				}

				var entry = s_knockbacks.Add(player, source, factor);
				return entry == null ? null : new KnockbackHandle(entry);
			}
			catch (Exception e)
			{
				FaultKnockback("holding a knockback factor", e);
				return null;
			}
		}

		internal static void SetKnockback(KnockbackHandle h, float factor)
		{
			s_knockbacks.Set(h != null ? h.Entry : null, factor);
		}

		internal static void EndKnockback(KnockbackHandle h)
		{
			s_knockbacks.End(h != null ? h.Entry : null, HoldEnd.Released);
		}

		internal static float KnockbackProduct(Player player)
		{
			if (!KnockbackOn || !player)
			{
				return 1.0f;
			}

			// Knockback passes false where speed passes the player's controls value.
			return s_knockbacks.Product(player, false);
		}

		// The one place the game's pushback is applied to the local
		// character, which is what the service scales. Before it is used
		// and only while a hold is in, so the value the game computed
		// reaches its caller untouched otherwise — and cannot reach another
		// character, whose own pushes are none of this service's business.
		private static void PushbackPrefix(Character __instance, ref float pushForce)
		{
			// The empty-set check comes first, so with no knockback holds the prefix neither reads
			// the local player nor touches pushForce.
			if (s_knockbacks.Count == 0 || !s_knockbackUsable)
			{
				return;
			}

			try
			{
				Player local = s_local.Get();
				// The object casts force a plain reference comparison, which skips Unity's
				// overloaded equality.
				if ((object)__instance == (object)local)
				{
					pushForce *= s_knockbacks.Product(__instance, false);
				}
			}
			catch (Exception e)
			{
				FaultKnockback("scaling a pushback", e);
			}
		}

		// A claim records the existing latch and clears it once, when it
		// is taken, so the latch goes down and stays down while it is held.
		internal static CrouchClaim Claim(Player player, Source source)
		{
			// A throw while claiming, including one from clearing the latch, faults the pose
			// service and returns no claim.
			if (!PoseUsable)
			{
				return null;
			}

			try
			{
				return TakeCrouch(player, source, s_claims);
			}
			catch (Exception e)
			{
				FaultPose("claiming the crouch key", e);
				return null;
			}
		}

		// The traversal dispatch's crouch claim: the same fold of the latch
		// as a player-pose claim, kept in its own set and not gated on
		// player-pose. A failure reaches the caller.
		internal static CrouchClaim TraversalCrouch(Player player, Source source)
		{
			return TakeCrouch(player, source, s_traversalClaims);
		}

		// Clears the crouch latch for the traversal dispatch.
		internal static void ClearTraversalLatch(Player p)
		{
			s_latch.Set(p, false);
		}

		private static CrouchClaim TakeCrouch(Player p, Source source, CrouchClaims claims)
		{
			if (Refused(p))
			{
				return null;
			}

			// The latch's value at claim time is stored with the entry before it is cleared, since
			// clearing it would lose that value.
			var entry = claims.Add(p, source, s_latch.Get(p));
			if (entry == null)
			{
				return null;
			}

			try
			{
				// If clearing throws, the entry just added is ended at once so no claim outlives a
				// latch it failed to clear, and the exception still reaches the caller.
				s_latch.Set(p, false);
			}
			catch
			{
				claims.End(entry, HoldEnd.ServiceFault);
				throw;
			}

			return new CrouchClaim(claims, entry, p);
		}

		internal static bool TakePress(CrouchClaim c, out bool grounded)
		{
			grounded = false;
			// grounded is false whenever the claim is null or TryTake declines.
			return c != null && c.Claims.TryTake(c.Entry, out grounded);
		}

		// Ends the claim and, where asked, gives the latch back — but
		// only where nothing else still holds it releasable, so
		// releasing one claim of two can never hand the toggle back
		// while the other still owns it.
		internal static void EndClaim(CrouchClaim c, bool restore)
		{
			// A repeat call on an ended claim returns at once, so ending a claim twice is
			// harmless.
			if (c == null || c.Entry.Ended.HasValue)
			{
				return;
			}

			c.Claims.End(c.Entry, HoldEnd.Released);

			// Nothing is restored unless the caller asked for it and the latch was down-pressed
			// when the claim was taken.
			if (!restore || !c.WasLatched)
			{
				return;
			}

			// A prelude claim gives the toggle back under the service that owns
			// it — the player-pose restore below must not run (or fault) on a
			// frame no player hold is in.
			bool traversal = ReferenceEquals(c.Claims, s_traversalClaims);
			// A traversal claim restores only while traversal-input is usable; a pose claim
			// restores only while PoseUsable holds.
			if (traversal ? !Api.IsUsable("traversal-input") : !PoseUsable)
			{
				return;
			}

			try
			{
				// Only onto the live local player: a release that lands after
				// the character is gone must not restore onto a destroyed Player.
				if (IsLocal(c.Player))
				{
					// A traversal restore also requires that CreatureBodies reports the player's
					// view as owned.
					if (!traversal || CreatureBodies.OwnsView(c.Player))
					{
						// Another live crouch claim still owns the toggle;
						// restoring now would hand the key back under it.
						if (!s_claims.Any(c.Player) && !s_traversalClaims.Any(c.Player))
						{
							s_latch.Set(c.Player, true);
						}
					}
				}
			}
			catch (Exception e)
			{
				// A failed restore faults only the service that owns the claim, so the other
				// pipeline keeps running.
				if (traversal)
				{
					TraversalFrame.InputFault("giving the crouch toggle back", e);
				}
				else
				{
					FaultPose("giving the crouch toggle back", e);
				}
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

		// Both flag services have the one shape; the kind it claims is
		// the only difference, so the two cannot drift apart.
		private static PoseHold Flag(PlayerFlags set, Player player, Source source, string what)
		{
			if (!PoseUsable)
			{
				return null;
			}

			try
			{
				if (Refused(player))
				{
					return null;
				}

				// The set may decline to add, which gives a null hold just as a refusal does.
				var entry = set.Add(player, source);
				return entry == null ? null : new PoseHold(set, entry);
			}
			catch (Exception e)
			{
				FaultPose(what, e);
				return null;
			}
		}

		internal static bool Latched(Player player)
		{
			if (!PoseUsable || !player)
			{
				return false;
			}

			try
			{
				// Unlike the claims, reading the latch needs no local-player check; any live
				// player is read.
				return s_latch.Get(player);
			}
			catch (Exception e)
			{
				FaultPose("reading the crouch latch", e);
				return false;
			}
		}

		// Reads whichever place the truth is for this player.
		internal static bool Suppressed(Player player)
		{
			if (!PoseUsable || !player)
			{
				return false;
			}

			try
			{
				// The local player answers from in-memory holds; any other player answers from the
				// bit its owner wrote into its ZDO.
				return IsLocal(player) ? LocalSuppressed(player) : ReplicaSuppressed(player);
			}
			catch (Exception e)
			{
				FaultPose("reading a player's sneak suppression", e);
				return false;
			}
		}

		private static bool LocalSuppressed(Player p)
		{
			// A held low slide also counts, so sliding hides sneaking even with no sneak hold in
			// place.
			return s_sneaks.Any(p) || MotionDriver.LowSlideHeld(p);
		}

		private static bool ReplicaSuppressed(Player p)
		{
			// A player whose view is missing, destroyed or invalid reads as not suppressed, and a
			// ZDO without the key reads 0, which is not suppressed.
			ZNetView view = s_view.Get(p);
			if (!view || !s_valid.Call.Invoke(view))
			{
				return false;
			}

			ZDO zdo = s_zdo.Call.Invoke(view);
			return zdo != null && s_getInt.Call.Invoke(zdo, SneakKey, 0) == 1;
		}

		// ------- driving the game's own methods -------

		private static void ControlsPrefix(
			Player __instance,
			Vector3 movedir,
			ref bool attack,
			ref bool attackHold,
			ref bool secondaryAttack,
			ref bool secondaryAttackHold,
			ref bool block,
			ref bool blockHold,
			ref bool jump,
			ref bool crouch,
			ref bool run,
			ref bool autoRun,
			ref bool dodge,
			out bool __state)
		{
			// Carried to ControlsPostfix: true only when a claimed jump was taken out of this
			// frame's input.
			__state = false;

			// A jump pressed while holding still needs this method even on a
			// frame nothing else asks for it.
			bool needed = PoseUsable && jump && MotionDriver.HoldingStill(__instance);

			// Otherwise only a traversal frame, a crouch claim or a jump
			// claim needs anything here.
			if (!TraversalFrame.HasInput && !needed)
			{
				// With no traversal input and no held-still jump, the prefix returns only when
				// pose is off or neither crouch nor jump claims exist.
				if (!s_poseUsable || (s_claims.Count == 0 && s_jumps.Count == 0))
				{
					return;
				}
			}

			// Everything is edited on this copy and written back to the ref parameters at the end,
			// so each early return leaves the game's input untouched.
			var buttons = new TraversalButtons
			{
				Attack = attack,
				AttackHold = attackHold,
				Secondary = secondaryAttack,
				SecondaryHold = secondaryAttackHold,
				Block = block,
				BlockHold = blockHold,
				Jump = jump,
				Crouch = crouch,
				Run = run,
				AutoRun = autoRun,
				Dodge = dodge
			};

			bool replaced;
			// False leaves the game's input as it was; replaced reports that the traversal frame
			// substituted its own buttons.
			if (!TraversalFrame.ReadControls(__instance, movedir, ref buttons, out replaced))
			{
				return;
			}

			// The dispatch frame's buttons as they stood before the player
			// holds below, restored when those fault (replaced frames only).
			TraversalButtons incoming = buttons;
			try
			{
				// The held-still jump is checked first, so the crouch and jump claims below see
				// the press already dropped.
				if (needed)
				{
					// Holding still with no dodge, block or crouch pressed, no
					// crouch latch and no active block, the jump press is dropped.
					if (!buttons.Dodge && !buttons.Block && !buttons.BlockHold && !buttons.Crouch
						&& !s_latch.Get(__instance) && !s_blocking.Call.Invoke(__instance))
					{
						// Dodge, block or crouch pressed, the crouch latch down, or an active
						// block each keeps the jump press.
						buttons.Jump = false;
					}
				}

				// Crouch claims act only on frames the traversal dispatch did not replace.
				if (!replaced && s_poseUsable && s_claims.Any(__instance))
				{
					// While a crouch claim is held, a crouch press goes to the
					// claims and the game never sees it; the latch stays down.
					if (buttons.Crouch)
					{
						// The press goes to the claims with the ground state read at that moment,
						// which later reaches TakePress callers as grounded.
						s_claims.Press(__instance, s_onGround.Call.Invoke(__instance));
					}

					// The latch is cleared on every such frame, not only on a press, so nothing
					// else can set it back while a claim is held.
					s_latch.Set(__instance, false);
					buttons.Crouch = false;
				}

				// A claimed jump is taken out of the game's input, jump and
				// dodge alike, and made in the postfix instead.
				if (s_poseUsable && buttons.Jump && s_jumps.Any(__instance))
				{
					// Dodge is cleared with jump so the press produces neither, and the postfix
					// then makes the jump itself.
					__state = true;
					buttons.Jump = buttons.Dodge = false;
				}
			}
			catch (Exception e)
			{
				// One player hold failing must never also close the traversal
				// pipeline: drop the player holds and keep this frame's buttons
				// as they stood before anything here was written back.
				FaultPose("reading the crouch and jump controls", e);
				// On a frame that was not replaced, returning here skips the write-back and the
				// game keeps its own buttons; a replaced frame gets the dispatch's buttons back.
				__state = false;
				if (!replaced)
				{
					return;
				}

				buttons = incoming;
			}

			// Every button is written back, including ones nothing here changed, so the traversal
			// frame's replacements reach the game.
			attack = buttons.Attack;
			attackHold = buttons.AttackHold;
			secondaryAttack = buttons.Secondary;
			secondaryAttackHold = buttons.SecondaryHold;
			block = buttons.Block;
			blockHold = buttons.BlockHold;
			jump = buttons.Jump;
			crouch = buttons.Crouch;
			run = buttons.Run;
			autoRun = buttons.AutoRun;
			dodge = buttons.Dodge;
		}

		// Makes the claimed jump that the prefix took out of the input.
		private static void ControlsPostfix(Player __instance, bool __state)
		{
			// The postfix acts only on a frame whose prefix took a jump out and while pose is
			// still usable.
			if (!__state || !s_poseUsable)
			{
				return;
			}

			try
			{
				// The jump set is checked again, since a claim may have ended between the prefix
				// and the postfix.
				if (s_jumps.Any(__instance))
				{
					s_jump.Call.Invoke(__instance, false);
				}
			}
			catch (Exception e)
			{
				FaultPose("replacing a dodge with a jump", e);
			}
		}

		private static bool UpdateCrouchPrefix(Player __instance)
		{
			// Returning true lets the game's own UpdateCrouch run; that happens whenever pose is
			// off or no low slide is held.
			if (!s_poseUsable || !MotionDriver.LowSlideHeld(__instance))
			{
				return true;
			}

			try
			{
				ZSyncAnimation anim = s_zanim.Get(__instance);
				// The animator bool is set from the game's own conditions, except that pose
				// support removes the ground check.
				if (anim != null)
				{
					// With pose support the airborne gate drops; attacks, bow
					// draws, blocks, dodges and staggers still hide the pose.
					s_setBool.Call.Invoke(anim, s_hashCrouching,
						(MotionDriver.HasPoseSupport || s_onGround.Call.Invoke(__instance))
						&& !s_inAttack.Call.Invoke(__instance)
						&& !s_drawingBow.Call.Invoke(__instance)
						&& !s_blocking.Call.Invoke(__instance)
						&& !s_inDodge.Call.Invoke(__instance)
						&& !s_staggering.Call.Invoke(__instance));
				}

				// Returning false skips the original UpdateCrouch, so the game cannot overwrite
				// the bool just set.
				return false;
			}
			catch (Exception e)
			{
				FaultPose("showing the low-slide pose", e);
				// After a fault the original runs, so the game's own pose logic takes over again.
				return true;
			}
		}

		// A postfix: the original still decides, and only a true answer for
		// a suppressed player is turned false.
		private static void IsCrouchingPostfix(Player __instance, ref bool __result)
		{
			// A false answer needs no check, so most calls return before any lookup.
			if (!__result || !s_poseUsable)
			{
				return;
			}

			try
			{
				if (IsLocal(__instance)
					? LocalSuppressed(__instance)
					: ReplicaSuppressed(__instance))
				{
					__result = false;
				}
			}
			catch (Exception e)
			{
				FaultPose("reading whether a player sneaks", e);
			}
		}

		// ------- publication of the no-sneak flag -------

		// The flag is written from the holder's side because only the
		// owner may write the ZDO; every other peer reads it under the
		// same key.

		internal static void Observe()
		{
			// A flag still published after pose turned off or after shutdown is taken back before
			// anything else.
			if (s_publishedOn != null && (!s_poseUsable || s_closed))
			{
				ClearPublished();
			}

			// Which services have anything to sweep this frame.
			bool speed = s_speedUsable && s_speeds.Count > 0;
			// Each service flag pairs usability with a non-empty set, so idle services skip the
			// sweep.
			bool knockback = s_knockbackUsable && s_knockbacks.Count > 0;
			// Pose also has work while a flag is published or a low slide is active, because the
			// published bit may need to change with no hold in place.
			bool pose = s_poseUsable && (s_claims.Count > 0 || s_sneaks.Count > 0
				|| s_jumps.Count > 0 || s_publishedOn != null || MotionDriver.LowSlideActive);

			// Traversal claims are swept whether or not any player service
			// is in use, since TraversalCrouch gates on none of them.
			if (!speed && !knockback && !pose && s_traversalClaims.Count == 0)
			{
				return;
			}

			Player local;
			try
			{
				local = s_local.Get();
			}
			catch (Exception e)
			{
				// Only the services that had work this frame fault, so a service that was idle is
				// left running.
				if (speed) FaultSpeed("reading the local player", e);
				if (knockback) FaultKnockback("reading the local player", e);
				if (pose) FaultPose("reading the local player", e);
				return;
			}

			// A destroyed local player counts as none, so every hold on it ends.
			if (!local)
			{
				// Normalising to null makes EndOthers end every hold and makes the ReferenceEquals
				// checks treat a destroyed player as absent.
				local = null;
			}

			if (speed)
			{
				s_speeds.EndOthers(local);
			}

			if (knockback)
			{
				s_knockbacks.EndOthers(local);
			}

			// Traversal crouch claims on anything but the local player end
			// here too, whether or not the player-pose service is in use.
			s_traversalClaims.EndOthers(local);

			if (!pose)
			{
				return;
			}

			// A character that goes while it holds is one nothing releases a
			// claim for. Ending it without restoring is the right end: the
			// thing it was acting on is gone, and handing the latch back
			// would hand it to whoever next takes that character.
			s_claims.EndOthers(local);
			s_sneaks.EndOthers(local);
			s_jumps.EndOthers(local);

			try
			{
				// Whatever the ZDO still carries for a character that has
				// gone or is not local is taken back first.
				if (s_publishedOn != null && !ReferenceEquals(s_publishedOn, local))
				{
					// A record on another character is cleared before anything is written for the
					// current one.
					ClearPublished();
				}

				// While that clear is still pending, nothing is published for
				// the new player, so the old flag and the new one never coexist.
				if (s_publishedOn != null && !ReferenceEquals(s_publishedOn, local))
				{
					// The clear failed and kept its record, so nothing is written until a later
					// frame clears it.
					return;
				}

				// The value is the same bit for every suppression kind, so
				// it is computed once rather than per kind.
				int value = local != null && LocalSuppressed(local) ? 1 : 0;
				// Only a 1 is ever recorded, so no record means 0; for example, a fresh sneak hold
				// gives value 1 against written 0 and publishes, and ending it gives 0 against 1
				// and publishes 0, leaving the record null.
				int written = s_publishedOn != null ? s_published : 0;
				if (value == written)
				{
					return;
				}

				// Only a change is written, and the record follows what was
				// actually written.
				if (local != null && Publish(local, value))
				{
					// A failed Publish leaves the record as it was, so the same change is tried
					// again next frame.
					s_publishedOn = value == 1 ? local : null;
					s_published = value;
				}
			}
			catch (Exception e)
			{
				// A throw while publishing faults the pose service, whose retirement then tries to
				// clear the flag.
				FaultPose("publishing the sneak flag", e);
			}
		}

		// Writes the flag into the player's own ZDO when it differs; false
		// when the view is not valid or not owned here.
		private static bool Publish(Player p, int value)
		{
			ZNetView view = s_view.Get(p);
			// Only the owner of a valid view writes, and otherwise false is returned with nothing
			// written.
			if (!view || !s_valid.Call.Invoke(view) || !s_owner.Call.Invoke(view))
			{
				return false;
			}

			ZDO zdo = s_zdo.Call.Invoke(view);
			if (zdo == null)
			{
				return false;
			}

			// Nothing is written when the ZDO already holds the value; the session-hash binding is
			// called on the key before the set.
			if (s_getInt.Call.Invoke(zdo, SneakKey, 0) != value)
			{
				s_session.Call.Invoke(zdo, SneakKey);
				s_setInt.Call.Invoke(zdo, SneakKey, value, false);
			}

			// True means the ZDO now holds the value, whether or not a write was needed.
			return true;
		}

		private static void ClearPublished()
		{
			// A local copy is used, so the record is read once and cleared through the same
			// reference.
			Player p = s_publishedOn;
			if (p == null)
			{
				return;
			}

			// A player the game destroyed cannot be written to and needs
			// no clearing.
			if (!p)
			{
				// The destroyed player's record is simply dropped, with no write attempted.
				s_publishedOn = null;
				return;
			}

			// A clear that fails keeps the record, and the next frame asks
			// again.
			try
			{
				ZNetView view = s_view.Get(p);
				// The record is dropped when the view is gone, invalid or not owned here, or when
				// the 0 is written; given a valid owned view, Publish returns false only for a
				// null ZDO, and that is the only case where the record stays.
				if (!view || !s_valid.Call.Invoke(view) || !s_owner.Call.Invoke(view) || Publish(p, 0))
				{
					s_publishedOn = null;
				}
			}
			catch (Exception e)
			{
				// An exception drops the record and says what is left behind.
				s_publishedOn = null;
				// A warning is all that records the bit possibly left standing in the ZDO.
				VolundPlugin.Warn(
					"Volund: could not take back the no-sneak flag: " + e.Message);
			}
		}

		internal static void Shutdown()
		{
			// s_closed is set first, so every gate reads closed before the holds end and the hooks
			// stop acting at once.
			s_closed = true;
			ServiceStates.Changed -= OnStatus;

			// Every hold ends and the published flag is taken back.
			s_speeds.EndAll(HoldEnd.Shutdown);
			s_knockbacks.EndAll(HoldEnd.Shutdown);
			s_claims.EndAll(HoldEnd.Shutdown);
			s_traversalClaims.EndAll(HoldEnd.Shutdown);
			s_sneaks.EndAll(HoldEnd.Shutdown);
			s_jumps.EndAll(HoldEnd.Shutdown);
			// Runs after every set has ended, so nothing is left that could lead Observe to
			// publish the flag again.
			ClearPublished();
		}
	}
}
