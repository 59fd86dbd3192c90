/*
 * Routes Valheim damage and healing through registered rules by means of Harmony patches that
 * Install attaches to the native damage, heal, ragdoll and tombstone methods. A hit enters at
 * TryHit or TryDamage, or arrives natively. RPC_Damage is rewritten to check ownership and to run
 * Early before resistance modifiers. Apply is wrapped by BeginApply, FallPrefix and EndApply, and
 * rewritten to call Scaled, Final, CouldKill and RecordDeath. Per-hit state lives in one
 * DamageDelivery per character and HitData object, and heals pass thread-static requests from
 * TryHeal through BeginHeal to AdmitHeal. Lethal hits are stored as a ZDO string, copied to
 * ragdolls and tombstones, and erased when health becomes positive again.
 */
namespace Volund;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Volund.Control;
using Volund.Game;
using Volund.Registry;
using Volund.Registry.Dependencies;

public static class Health {
    private static bool _installed;
    /// <summary>
    /// Shared rule set consulted by Early, Final and FallPrefix; Shutdown clears it, which drops
    /// every installed rule at once.
    /// </summary>
    private static readonly DamageRules Rules = new(Callbacks.Guard, VolundPlugin.Warn);
    private static readonly GameField<Character, ZNetView> View = Bind.Field<Character, ZNetView>(MotionDependencies.NView);
    private static readonly GameMethod<Func<ZNetView, bool>> Valid = Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsValid);
    private static readonly GameMethod<Func<ZNetView, bool>> Owner = Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsOwner);
    private static readonly GameMethod<Func<Character, bool>> Dead = Bind.Method<Func<Character, bool>>(MotionDependencies.IsDead);
    private static readonly GameMethod<Func<Character, float>> Hp = Bind.Method<Func<Character, float>>(HealthDependencies.HealthValue);
    private static readonly GameMethod<Action<Character, float, bool>> Heal = Bind.Method<Action<Character, float, bool>>(HealthDependencies.Heal);
    private static readonly GameMethod<Action<Character, HitData, bool, bool, HitData.DamageModifier>> Apply =
        Bind.Method<Action<Character, HitData, bool, bool, HitData.DamageModifier>>(HealthDependencies.Apply);
    private static readonly GameField<HitData, HitData.HitType> Kind = Bind.Field<HitData, HitData.HitType>(HealthDependencies.Kind);
    private static readonly GameField<HitData, short> Tier = Bind.Field<HitData, short>(HealthDependencies.Tier);
    private static readonly GameField<HitData, ZDOID> AttackerId = Bind.Field<HitData, ZDOID>(HealthDependencies.AttackerId);
    private static readonly GameMethod<Func<HitData, Character>> Attacker = Bind.Method<Func<HitData, Character>>(HealthDependencies.Attacker);
    private static readonly GameMethod<Func<HitData, bool>> HaveAttacker = Bind.Method<Func<HitData, bool>>(HealthDependencies.HaveAttacker);
    /// <summary>
    /// Accessed through Ref so that Multiply and the fall edit change the hit's own damage struct
    /// instead of a copy.
    /// </summary>
    private static readonly GameField<HitData, HitData.DamageTypes> Channels = Bind.Field<HitData, HitData.DamageTypes>(HealthDependencies.Channels);
    private static readonly GameMethod<FormatId> IdText = Bind.Method<FormatId>(HealthDependencies.FormatId);
    private static readonly GameMethod<TypedTotal> Total = Bind.Method<TypedTotal>(HealthDependencies.TypedTotal);
    private static readonly GameMethod<Scale> Multiply = Bind.Method<Scale>(HealthDependencies.Scale);
    private static readonly GameMethod<Func<ZNetView, ZDO>> Zdo = Bind.Method<Func<ZNetView, ZDO>>(HealthDependencies.GetZdo);
    private static readonly GameMethod<Action<ZDO, string, string>> Write = Bind.Method<Action<ZDO, string, string>>(HealthDependencies.Write);
    private static readonly GameMethod<Func<ZDO, string, string, string>> Read = Bind.Method<Func<ZDO, string, string, string>>(HealthDependencies.Read);
    /// <summary>
    /// Two-level weak table: the outer key is the character and the inner key is the HitData object
    /// by reference, so resending the same HitData reuses its delivery, and entries go away once
    /// either object is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, ConditionalWeakTable<HitData, DamageDelivery>> Deliveries = new();
    private static readonly GameMethod<Action<Character, HitData>> RoutedHit = Bind.Method<Action<Character, HitData>>(HealthDependencies.Damage);
    private static readonly GameMethod<Func<Character, float>> MaxHp = Bind.Method<Func<Character, float>>(HealthDependencies.MaxHp);
    private static readonly GameMethod<Func<Character, bool>> DebugFlying = Bind.Method<Func<Character, bool>>(MotionDependencies.IsDebugFlying);
    private static readonly GameMethod<Func<Character, bool>> Teleporting = Bind.Method<Func<Character, bool>>(MotionDependencies.IsTeleporting);
    private static readonly GameMethod<Func<Character, bool>> Cutscene = Bind.Method<Func<Character, bool>>(MotionDependencies.InCutscene);
    private static readonly GameMethod<IsCinematicPlaying> Cinematic = Bind.Method<IsCinematicPlaying>(HealthDependencies.Cinematic);
    /// <summary>
    /// Read in Install and used by SetupTomb only outside batch mode, matching the condition on the
    /// tomb transpiler.
    /// </summary>
    private static readonly GameMethod<Action<TombStone, string, long>> TombSetup = Bind.Method<Action<TombStone, string, long>>(HealthDependencies.SetupTomb);

    /// <summary>
    /// Both conditions must hold, so the hooks fall back to native behaviour whenever the health
    /// service stops being usable, even after a successful Install.
    /// </summary>
    public static bool Installed => _installed && Api.IsUsable("health");

    // A foreign action is admissible only while its target is still live and this participant owns authority.
    private static bool Owned(ZNetView view) => (bool)view && Valid.Call(view) && Owner.Call(view);
    /// <summary>
    /// The subject must be a Character that Unity still considers alive, and its view must be valid
    /// and owned here.
    /// </summary>
    private static bool Owned(object subject) => subject is Character { } c && (bool)c && Owned(View.Get(c));
    /// <summary>
    /// Adds not dead and strictly positive HP; the casts cannot fail because Owned already proved
    /// the subject is a Character.
    /// </summary>
    private static bool Ready(object subject) => Owned(subject) && !Dead.Call((Character)subject) && Hp.Call((Character)subject) > 0;

    // Commands keep marker and status form explicit. Damage delivery remains keyed by identity alone.
    private static DamageDelivery Delivery(Character c, HitData hit) => Deliveries.GetOrCreateValue(c).GetValue(hit, _ => new());
    private static DamageCause Cause(Character c, HitData hit, DamageDelivery delivery) =>
        new(c, Attacker.Call(hit), Kind.Get(hit).ToString(), Tier.Get(hit), HaveAttacker.Call(hit), delivery.Id, delivery.Marker, delivery.StatusTick);

    // A capability's installed rules remain visible until its scope disposes.
    /// <summary>Observes one damage source at one Valheim damage stage.</summary>
    public static IDisposable Intercept(Source source, DamageStage stage, Func<DamageCause, float, DamageChange> rule) =>
        Rules.Add(source, stage, rule);

    /// <summary>Submits life damage through Valheim's routed command boundary.</summary>
    public static bool TryHit(Character target, HitData hit) => TryHit(target, hit, out _);
    /// <summary>Submits life damage and reports whether Valheim accepted it into its pipeline.</summary>
    public static bool TryHit(Character target, HitData hit, out HealthSubmission status) =>
        Submit(target, hit, null, true, out status);
    /// <summary>Submits life damage or player status to one owned participant.</summary>
    public static bool TryDamage(Character target, HitData hit, string? marker = null) =>
        TryDamage(target, hit, marker, out _);
    /// <summary>Submits life damage or player status and reports whether Valheim accepted it.</summary>
    public static bool TryDamage(Character target, HitData hit, string? marker, out HealthSubmission status) =>
        Submit(target, hit, marker, false, out status);
    /// <summary>
    /// Shared body of TryHit and TryDamage. The status starts as Unavailable and only becomes
    /// Refused or Submitted once the gate runs. Submitted is set before the native call, so it
    /// reports that Valheim was entered even if that call does not return normally. The routed path
    /// goes through the bound Damage method. The direct path stamps the marker and calls Apply with
    /// both flags false and the default modifier.
    /// </summary>
    private static bool Submit(Character target, HitData hit, string? marker, bool routed, out HealthSubmission status) {
        var outcome = HealthSubmission.Unavailable;
        var submitted = Installed && ServiceGate.Run("health", "submitting owned damage", () => {
            // A null hit, a call made from inside a rule callback, or a pending shutdown is
            // refused before the target is examined.
            if (hit is null || Callbacks.Guard.InCallback || Callbacks.Guard.ShutdownPending) {
                outcome = HealthSubmission.Refused;
                return false;
            } else if (!Ready(target)) {
                outcome = HealthSubmission.Refused;
                return false;
            }
            if (routed) {
                var routedCall = RoutedHit.Call;
                outcome = HealthSubmission.Submitted;
                routedCall(target, hit);
            } else {
                var apply = Apply.Call;
                // The marker is stored on the delivery for this exact HitData, so Cause and
                // RecordDeath see it later while that object passes through Apply.
                var delivery = Delivery(target, hit);
                delivery.Marker = marker;
                outcome = HealthSubmission.Submitted;
                apply(target, hit, false, false, default);
            }
            return true;
        }, false);
        status = outcome;
        return submitted;
    }

    // Explicit native request scales once only for the matching RPC_Heal(target).
    [ThreadStatic]
    private static HealRequest? pendingHeal, currentHeal;
    /// <summary>
    /// Set only around the routed Damage call made by RoutedStatus, and consumed by DecodeStatus so
    /// the next RPC_Damage for that victim is marked as a status tick.
    /// </summary>
    [ThreadStatic]
    private static Character? routedStatusVictim;
    /// <summary>The typed cause carried through the native heal entrance for this participant.</summary>
    public static Source HealingCause => currentHeal?.Cause ?? default;
    /// <summary>Applies one positive player heal command and returns realized recovery.</summary>
    public static float TryHeal(
        Character target,
        float amount,
        Source cause,
        HealScaling scaling = HealScaling.Respect,
        bool showText = false,
        Func<float, bool>? tryPay = null) =>
        TryHeal(target, amount, cause, out _, scaling, showText, tryPay);
    /// <summary>Applies one positive player heal command and reports whether Valheim accepted it.</summary>
    public static float TryHeal(
        Character target,
        float amount,
        Source cause,
        out HealthSubmission status,
        HealScaling scaling = HealScaling.Respect,
        bool showText = false,
        Func<float, bool>? tryPay = null) {
        // Stays Unavailable when the service is not installed, and the method then returns 0
        // without running the gate.
        status = HealthSubmission.Unavailable;
        if (!Installed) return 0;
        var outcome = HealthSubmission.Unavailable;
        // The payment callback is narrowed once, before the gate, and travels inside the
        // HealRequest to HealAdmission.
        var payment = tryPay is null ? null : ConsumerFunc<float, Source, bool>.Narrowed(tryPay);
        var realized = ServiceGate.Run("health", "healing an owned character", () => {
            // The test !(amount > 0) rejects zero, negative values and NaN; the IsInfinity test
            // rejects positive infinity.
            if (!cause.IsValid || !(amount > 0) || float.IsInfinity(amount)) {
                outcome = HealthSubmission.Refused;
                return 0f;
            } else if (Callbacks.Guard.InCallback || Callbacks.Guard.ShutdownPending) {
                outcome = HealthSubmission.Refused;
                return 0f;
            } else if (!Ready(target)) {
                outcome = HealthSubmission.Refused;
                return 0f;
            }
            var apply = Heal.Call;
            var before = Hp.Call(target);
            // The previous request is restored in finally, so a nested TryHeal or a throwing heal
            // cannot leave a stale request for an unrelated heal.
            var previous = pendingHeal;
            pendingHeal = new() { Target = target, Cause = cause, Amount = amount, Scaling = scaling, Payment = payment };
            try {
                outcome = HealthSubmission.Submitted;
                apply(target, amount, showText);
            } finally { pendingHeal = previous; }
            // Realized recovery is the HP difference clamped at zero. For example, 40 before and
            // 55 after gives 15, and 0 is returned if the target is no longer owned afterwards.
            return Owned(target)
                ? Math.Max(0, Hp.Call(target) - before)
                : 0f;
        }, 0f);
        status = outcome;
        return realized;
    }

    /// <summary>
    /// Prefix on the heal method. A request is adopted only when its target is this instance, and
    /// pending is cleared in every case, so at most one heal entry per TryHeal can take it. The
    /// outer current request is saved in __state for EndHeal.
    /// </summary>
    private static void BeginHeal(Character __instance, out HealRequest? __state) {
        __state = currentHeal;
        currentHeal = pendingHeal?.Target == __instance ? pendingHeal : null;
        pendingHeal = null;
    }

    /// <summary>
    /// Finalizer, so the outer request is restored even when the heal throws.
    /// </summary>
    private static void EndHeal(HealRequest? __state) => currentHeal = __state;

    /// <summary>
    /// Prefix on RPC_Heal running one step below High priority; it changes the hp argument
    /// according to the request's scaling before the native body runs.
    /// </summary>
    private static void BeforeDiversion(Character __instance, ref float hp) {
        if (Installed && currentHeal is { } request && ReferenceEquals(request.Target, __instance))
            hp = HealAdmission.BeforeDiversion(request.Scaling, request.Amount, hp);
    }

    /// <summary>
    /// Called from the rewritten RPC_Heal with the heal amount, the target and its current health.
    /// Heals not started by TryHeal for this target pass through unchanged. A request already used,
    /// or a call made inside a rule callback, yields 0. Otherwise the request is marked used and
    /// HealAdmission decides, with a readiness check that also demands HP still equal to the value
    /// read before.
    /// </summary>
    private static float AdmitHeal(float scaled, Character target, float before) {
        if (currentHeal is not { } request || !ReferenceEquals(request.Target, target)) return scaled;
        if (request.Used || Callbacks.Guard.InCallback) return 0;
        request.Used = true;
        return HealthBoundary.AdmitHeal(scaled, () => HealAdmission.Admit(
            before, MaxHp.Call(target), HealAdmission.Amount(request.Scaling, request.Amount, scaled),
            request.Payment, request.Cause, Callbacks.Guard,
            c => Ready(c) && Hp.Call((Character)c) == before, target, VolundPlugin.Warn));
    }

    private static IEnumerable<CodeInstruction> HealIL(IEnumerable<CodeInstruction> instructions, ILGenerator generator) =>
        Rewrite(instructions, HealthDependencies.RpcHeal, code => RewriteHeal(code, generator));
    /// <summary>
    /// Finds the only MaxHp call and steps back to the sequence that adds the heal amount to
    /// current health. It inserts a call to AdmitHeal, stores the result back into the amount
    /// argument, and returns early unless the result is above zero. Bgt is false for NaN, so a NaN
    /// admission also returns.
    /// </summary>
    private static List<CodeInstruction> RewriteHeal(List<CodeInstruction> code, ILGenerator generator) {
        // The offset of four assumes the current-health load, the amount load, the add and one
        // more instruction sit before the call; the check below verifies the first three and
        // throws otherwise, which Rewrite turns into a service fault.
        var stats = Anchor(code, HealthDependencies.MaxHp) - 4;
        if (code[stats].opcode != OpCodes.Ldloc_0 || code[stats + 1].opcode != OpCodes.Ldarg_2 || code[stats + 2].opcode != OpCodes.Add)
            throw new InvalidOperationException("health.rpcheal: expected current health plus the heal amount.");
        // The labels move to the new first instruction, so branches that reached the original
        // addition now run the admission first.
        var amount = new CodeInstruction(OpCodes.Ldarg_2).MoveLabelsFrom(code[stats]);
        var proceed = generator.DefineLabel();
        AddLabel(code[stats], proceed);
        code.InsertRange(stats, [
            amount,
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldloc_0),
            CodeInstruction.Call(typeof(Health), nameof(AdmitHeal)),
            new(OpCodes.Dup),
            new(OpCodes.Starg_S, (byte)2),
            new(OpCodes.Ldc_R4, 0f),
            new(OpCodes.Bgt, proceed),
            new(OpCodes.Ret)]);
        return code;
    }

    /// <summary>
    /// Resolves a private static patch method of this class by name; every name passed here is a
    /// nameof of a method in this class.
    /// </summary>
    private static MethodInfo Patch(string name) =>
        typeof(Health).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Registers all hooks, then sets _installed only if the service is still usable. Reading the
    /// Call properties first touches those bindings before any patch is attached. Tombstone hooks
    /// are skipped in batch mode.
    /// </summary>
    internal static void Install() {
        _ = RoutedHit.Call;
        _ = Apply.Call;
        if (!Application.isBatchMode) _ = TombSetup.Call;
        var service = ServiceCatalog.Health;
        // Stats and Wet reach damage through the routed Damage method, so their call is swapped
        // for RoutedStatus.
        foreach (var dependency in new MethodDependency[] { HealthDependencies.Stats, HealthDependencies.Wet })
            Hooks.Transpiler(service, dependency, Patch(nameof(RoutedStatusIL)));
        // Poison, Burning and Smoke call Apply directly, so their call is swapped for
        // DirectStatus.
        foreach (var dependency in new MethodDependency[] { HealthDependencies.Poison, HealthDependencies.Burning, HealthDependencies.Smoke })
            Hooks.Transpiler(service, dependency, Patch(nameof(DirectStatusIL)));
        // First priority lets DecodeStatus mark the status tick before other prefixes on
        // RPC_Damage run.
        Hooks.Prefix(service, HealthDependencies.RpcDamage, Patch(nameof(DecodeStatus)), Priority.First);
        Hooks.Transpiler(service, HealthDependencies.RpcDamage, Patch(nameof(EarlyIL)));
        Hooks.Prefix(service, HealthDependencies.Apply, Patch(nameof(BeginApply)), Priority.First);
        // Runs after BeginApply, and through __runOriginal it sees whether an earlier prefix has
        // already cancelled Apply.
        Hooks.Prefix(service, HealthDependencies.Apply, Patch(nameof(FallPrefix)), Priority.Normal);
        Hooks.Transpiler(service, HealthDependencies.Apply, Patch(nameof(FinalIL)));
        Hooks.Finalizer(service, HealthDependencies.Apply, Patch(nameof(EndApply)), Priority.Normal);
        Hooks.Postfix(service, HealthDependencies.SetHealth, Patch(nameof(ClearOnRecovery)), Priority.Normal);
        Hooks.Postfix(service, HealthDependencies.CharacterRagdoll, Patch(nameof(RagdollCreated)), Priority.Normal);
        Hooks.Postfix(service, HealthDependencies.HumanoidRagdoll, Patch(nameof(RagdollCreated)), Priority.Normal);
        if (!Application.isBatchMode)
            Hooks.Transpiler(service, HealthDependencies.Tomb, Patch(nameof(TombIL)));
        Hooks.Prefix(service, HealthDependencies.Heal, Patch(nameof(BeginHeal)), Priority.First);
        Hooks.Finalizer(service, HealthDependencies.Heal, Patch(nameof(EndHeal)), Priority.Normal);
        Hooks.Prefix(service, HealthDependencies.RpcHeal, Patch(nameof(BeforeDiversion)), Priority.High - 1);
        Hooks.Transpiler(service, HealthDependencies.RpcHeal, Patch(nameof(HealIL)));
        _installed = Api.IsUsable("health");
    }

    internal static void Shutdown() {
        _installed = false;
        Rules.Clear();
    }

    /// <summary>
    /// When the delivery refuses to begin, Apply is skipped and __state stays null, so EndApply has
    /// nothing to settle. A null hit or an uninstalled service passes through untouched.
    /// </summary>
    private static bool BeginApply(Character __instance, HitData hit, out DamageDelivery? __state) {
        __state = null;
        if (!Installed || hit is null) return true;
        var delivery = Delivery(__instance, hit);
        if (!delivery.BeginApply()) return false;
        __state = delivery;
        return true;
    }
    /// <summary>
    /// Finalizer, so the delivery is settled whether Apply completed, returned early from an
    /// inserted ret, or threw.
    /// </summary>
    private static void EndApply(DamageDelivery? __state) =>
        __state?.Settle(Callbacks.Guard, VolundPlugin.Warn);

    /// <summary>
    /// Only non-cancelled fall hits with fall rules present are processed. An unready target
    /// cancels Apply, and debug flight, teleporting, cutscenes and cinematics leave the hit
    /// unchanged. Zero or NaN generic damage is skipped. Readiness is checked again after the
    /// rules, which may change the target.
    /// </summary>
    private static bool FallPrefix(Character __instance, HitData hit, bool __runOriginal) =>
        !__runOriginal || !Installed || !Rules.HasFallRules || ServiceGate.Run("health", "applying fall protection before shields", () => {
            if (hit is null || Kind.Get(hit) != HitData.HitType.Fall) return true;
            else if (!Ready(__instance)) return false;
            if (DebugFlying.Call(__instance) || Teleporting.Call(__instance) || Cutscene.Call(__instance) || Cinematic.Call()) return true;
            var delivery = Delivery(__instance, hit);
            ref var channels = ref Channels.Ref(hit);
            var fallField = Bind.Resolved<FieldInfo>(HealthDependencies.GenericDamage);
            var old = (float)fallField.GetValue(channels);
            if (!(old > 0)) return true;
            var next = Rules.Run(DamageStage.FallBeforeShields, Cause(__instance, hit, delivery), old, Ready, delivery);
            if (!Ready(__instance)) return false;
            // SetValue on a struct would write into a temporary copy, so the struct is boxed,
            // edited in the box, and unboxed back through the ref into the hit.
            if (next != old) { object boxed = channels; fallField.SetValue(boxed, next); channels = (HitData.DamageTypes)boxed; }
            return true;
        }, true);

    /// <summary>
    /// Called from RPC_Damage before resistance modifiers; false makes the patched method return.
    /// The rule result rescales every channel by the same factor, so a total of 50 reduced to 25
    /// multiplies each channel by 0.5. A non-positive or NaN result cancels the hit. A zero total
    /// skips the rules and proceeds unchanged.
    /// </summary>
    private static bool Early(Character c, HitData hit) =>
        HealthBoundary.BeforeResistance(() => {
            if (!Ready(c)) return false;
            var delivery = Delivery(c, hit);
            ref var channels = ref Channels.Ref(hit);
            var total = Total.Call(ref channels);
            if (total > 0) {
                var next = Rules.Run(DamageStage.BeforeResistance, Cause(c, hit, delivery), total, Ready, delivery);
                if (!(next > 0) || !Ready(c)) return false;
                if (total != next) Multiply.Call(ref channels, next / total);
            }
            return true;
        });

    /// <summary>
    /// Receives the damage Apply is about to take from health. An unready target yields 0. A zero
    /// result on a ready target whose payment was accepted still counts as applied for settlement.
    /// </summary>
    private static float Final(float amount, Character c, HitData hit) =>
        HealthBoundary.Final(amount, () => {
            if (!Ready(c)) return 0f;
            var delivery = Delivery(c, hit);
            var result = Rules.Run(DamageStage.Final, Cause(c, hit, delivery), amount, Ready, delivery);
            if (result == 0 && Ready(c) && delivery.PaymentAccepted) delivery.Applied = true;
            return result;
        });

    /// <summary>
    /// Requires exactly count calls to the resolved method and returns the index of the last one,
    /// so with the default count the call must be unique; any other count throws, which Rewrite
    /// catches.
    /// </summary>
    private static int Anchor(List<CodeInstruction> code, MethodDependency method, int count = 1) {
        var matches = code.Select((instruction, index) => (instruction, index))
            .Where(x => x.instruction.Calls(Bind.Resolved<MethodInfo>(method)))
            .ToArray();
        if (matches.Length != count)
            throw new InvalidOperationException($"Expected {count} calls to {method.Id}, found {matches.Length}.");
        return matches[count - 1].index;
    }

    /// <summary>
    /// Prefix on RPC_Damage. The victim stored by RoutedStatus is consumed on its first matching
    /// arrival, so only one routed hit per status call is marked.
    /// </summary>
    private static void DecodeStatus(Character __instance, HitData hit) {
        if (!ReferenceEquals(routedStatusVictim, __instance) || hit is null) return;
        routedStatusVictim = null;
        Delivery(__instance, hit).StatusTick = true;
    }
    /// <summary>
    /// Replaces the Damage call in Stats and Wet with the same arguments; the previous victim is
    /// restored so nested routed calls do not lose it.
    /// </summary>
    private static void RoutedStatus(Character victim, HitData hit) {
        var previous = routedStatusVictim;
        routedStatusVictim = victim;
        try { RoutedHit.Call(victim, hit); } finally { routedStatusVictim = previous; }
    }
    /// <summary>
    /// Replaces the Apply call in the poison, burning and smoke handlers, marking the delivery
    /// before forwarding the unchanged arguments.
    /// </summary>
    private static void DirectStatus(Character victim, HitData hit, bool text, bool effects, HitData.DamageModifier mod) {
        Delivery(victim, hit).StatusTick = true;
        Apply.Call(victim, hit, text, effects, mod);
    }
    private static IEnumerable<CodeInstruction> RoutedStatusIL(IEnumerable<CodeInstruction> instructions) =>
        ReplaceCall(instructions, HealthDependencies.Damage, nameof(RoutedStatus));
    private static IEnumerable<CodeInstruction> DirectStatusIL(IEnumerable<CodeInstruction> instructions) =>
        ReplaceCall(instructions, HealthDependencies.Apply, nameof(DirectStatus));
    /// <summary>
    /// The replacement is a static method whose first parameter takes the instance, so the stack
    /// shape before the call stays valid; labels move to the new call.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceCall(IEnumerable<CodeInstruction> instructions, MethodDependency target, string replacement) =>
        Rewrite(instructions, target, code => {
            var call = Anchor(code, target);
            code[call] = CodeInstruction.Call(typeof(Health), replacement).MoveLabelsFrom(code[call]);
            return code;
        });
    /// <summary>
    /// Adds a branch target through the public labels field, read by reflection.
    /// </summary>
    private static void AddLabel(CodeInstruction instruction, Label label) =>
        ((IList<Label>)typeof(CodeInstruction).GetField("labels").GetValue(instruction)).Add(label);
    /// <summary>
    /// When the service is unusable, native flow continues; otherwise RPC_Damage proceeds only
    /// while this participant owns the target, with proceeding as the gate's fallback.
    /// </summary>
    private static bool ContinueRouted(Character target) =>
        !Api.IsUsable("health") || ServiceGate.Run("health", "returning to routed damage", () => Owned(target), true);

    // Incoming damage first waits for NetView ownership, then enters the
    // rules before native resistance.
    private static IEnumerable<CodeInstruction> EarlyIL(IEnumerable<CodeInstruction> instructions, ILGenerator generator) =>
        Rewrite(instructions, HealthDependencies.RpcDamage, code => RewriteRouted(code, generator));
    /// <summary>
    /// Two insertions. Right after the only Apply call, this is passed to ContinueRouted and the
    /// method returns on false. Before the resistance-modifier operands, this and the hit argument
    /// go to Early with the same return on false. The second anchor is searched after the first
    /// insert, so its index already includes those instructions.
    /// </summary>
    private static List<CodeInstruction> RewriteRouted(List<CodeInstruction> code, ILGenerator generator) {
        var owned = Anchor(code, HealthDependencies.Apply) + 1;
        var integrated = generator.DefineLabel();
        var ownership = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[owned]);
        AddLabel(code[owned], integrated);
        code.InsertRange(owned, [
            ownership, CodeInstruction.Call(typeof(Health), nameof(ContinueRouted)),
            new(OpCodes.Brtrue, integrated),
            new(OpCodes.Ret)]);
        // Steps back over the two operands that the check expects: the instance load and the local
        // holding the hit's modifiers input.
        var continuation = Anchor(code, HealthDependencies.Modifiers) - 2;
        if (code[continuation].opcode != OpCodes.Ldarg_0 || code[continuation + 1].opcode != OpCodes.Ldloc_2)
            throw new InvalidOperationException("health.rpcdamage: unexpected resistance operands.");
        var proceed = generator.DefineLabel();
        var enter = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[continuation]);
        AddLabel(code[continuation], proceed);
        code.InsertRange(continuation, [
            enter, new(OpCodes.Ldarg_2), CodeInstruction.Call(typeof(Health), nameof(Early)),
            new(OpCodes.Brtrue, proceed),
            new(OpCodes.Ret)]);
        return code;
    }

    private static IEnumerable<CodeInstruction> FinalIL(IEnumerable<CodeInstruction> instructions, ILGenerator generator) =>
        Rewrite(instructions, HealthDependencies.Apply, code => RewriteApply(code, generator));
    /// <summary>
    /// Edits a cloned list so that an exception partway through returns the untouched original, and
    /// faults the health service with the target's id; nothing is rewritten while the service is
    /// unusable.
    /// </summary>
    private static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> instructions, MethodDependency target,
        Func<List<CodeInstruction>, List<CodeInstruction>> rewrite) {
        var original = instructions.ToList();
        if (!Api.IsUsable("health")) return original;
        try { return rewrite([.. original.Select(i => new CodeInstruction(i))]); } catch (Exception exception) {
            ServiceStates.Fault("health", $"matching {target.Id} IL", exception);
            return original;
        }
    }
    /// <summary>
    /// SetHealth receives the proposed HP on the stack. It is duplicated for CouldKill before the
    /// call, and the saved flag goes to RecordDeath after it. The final-rule block is inserted at
    /// the later text-gate index before the Scaled call is inserted at the earlier index, so the
    /// earlier index stays valid.
    /// </summary>
    private static List<CodeInstruction> RewriteApply(List<CodeInstruction> code, ILGenerator generator) {
        var bouncedTest = Anchor(code, HealthDependencies.SetHealth);
        var kill = generator.DeclareLocal(typeof(bool));
        code.InsertRange(bouncedTest + 1, [
            new(OpCodes.Ldloc, kill), new(OpCodes.Ldarg_0), new(OpCodes.Ldarg_1),
            CodeInstruction.Call(typeof(Health), nameof(RecordDeath))]);
        // Capture death before SetHealth mutates HP.
        code.InsertRange(bouncedTest, [
            new(OpCodes.Dup),
            new(OpCodes.Ldarg_0), CodeInstruction.Call(typeof(Health), nameof(CouldKill)),
            new(OpCodes.Stloc, kill)]);
        var totalMethod = Bind.Resolved<MethodInfo>(HealthDependencies.Total);
        // Locates the scaled damage total from the Total call and the store into local 1; a
        // negative result is treated as not found.
        var scaledTotal = HealthAnchors.ScaledTotal(code.Count,
            i => code[i].Calls(totalMethod), i => code[i].opcode == OpCodes.Stloc_1);

        var health = Anchor(code, HealthDependencies.HealthValue) - 1;
        if (scaledTotal < 0 || health <= scaledTotal || code[health].opcode != OpCodes.Ldarg_0)
            throw new InvalidOperationException("health.apply: unexpected scaled damage or current-health operand.");
        // Searches only between the scaled total and the current-health load for a load of the
        // first bool parameter that directly follows a ret.
        var textGate = code.FindIndex(scaledTotal + 2, health - scaledTotal - 2,
            i => i.opcode == OpCodes.Ldarg_2);
        if (textGate < 1 || code[textGate - 1].opcode != OpCodes.Ret)
            throw new InvalidOperationException("health.apply: missing post-threshold damage text gate.");
        var healthValue = new CodeInstruction(OpCodes.Ldloc_1).MoveLabelsFrom(code[textGate]);
        var applyFinal = generator.DeclareLocal(typeof(float));
        var done = generator.DefineLabel();
        AddLabel(code[textGate], done);
        // Loads local 1 and calls Final. If the result differs, it is stored in both locals 0 and
        // 1, and the method returns unless it is above zero. For example, 30 changed to 12
        // continues with 12, while 0 or NaN returns before text and health change.
        code.InsertRange(textGate, [
            healthValue,
            new(OpCodes.Ldarg_0), new(OpCodes.Ldarg_1), CodeInstruction.Call(typeof(Health), nameof(Final)),
            new(OpCodes.Stloc, applyFinal),
            new(OpCodes.Ldloc, applyFinal), new(OpCodes.Ldloc_1), new(OpCodes.Beq, done),
            new(OpCodes.Ldloc, applyFinal), new(OpCodes.Dup), new(OpCodes.Stloc_1), new(OpCodes.Stloc_0),
            new(OpCodes.Ldloc_1), new(OpCodes.Ldc_R4, 0f), new(OpCodes.Bgt, done),
            new(OpCodes.Ret)]);
        // Passes the freshly stored scaled total to Scaled two instructions past the anchor.
        code.InsertRange(scaledTotal + 2, [
            new(OpCodes.Ldloc_1), new(OpCodes.Ldarg_0), new(OpCodes.Ldarg_1),
            CodeInstruction.Call(typeof(Health), nameof(Scaled))]);
        return code;
    }
    /// <summary>
    /// Only totals of 0.1 or less reach the delivery, including zero and negative values; NaN fails
    /// the comparison and is ignored.
    /// </summary>
    private static void Scaled(float amount, Character c, HitData hit) {
        if (amount <= 0.1f && Installed)
            ServiceGate.TryRun("health", "settling absorbed fall damage", () => {
                if (Ready(c)) Delivery(c, hit).Scaled(amount);
            });
    }
    /// <summary>
    /// True only when the write would leave HP at or below zero while the target is still ready,
    /// meaning this write is the lethal one.
    /// </summary>
    private static bool CouldKill(float proposed, Character target) =>
        proposed <= 0 && ServiceGate.Run("health", "checking lethal damage", () => Ready(target), false);
    /// <summary>
    /// Marks the delivery applied in every case. When flagged, it rechecks ownership and HP after
    /// SetHealth, then stores one invariant-culture line separated by '|': delivery id, hit type,
    /// the formatted source id from the hit, tier, and marker, which is empty when null.
    /// </summary>
    private static void RecordDeath(bool alive, Character c, HitData hit) {
        var delivery = Delivery(c, hit);
        delivery.Applied = true;
        if (alive) ServiceGate.TryRun("health", "recording lethal damage", () => {
                if (!Owned(c) || Hp.Call(c) > 0) return;
                var id = delivery.Id;
                var attacker = AttackerId.Get(hit);
                var record = FormattableString.Invariant(
                    $"{id:N}|{Kind.Get(hit)}|{IdText.Call(ref attacker)}|{Tier.Get(hit)}|{delivery.Marker}");
                Write.Call(Zdo.Call(View.Get(c)), DeathKey, record);
            });
    }
    /// <summary>
    /// ZDO string key that holds the lethal record; an empty value means no record.
    /// </summary>
    private const string DeathKey = "volund.health.death.v1";
    /// <summary>
    /// Yields an empty string for a destroyed or invalid view, or when the gate fails.
    /// </summary>
    private static string? DeathRecord(ZNetView view) => ServiceGate.Run("health", "reading lethal damage", () =>
        (bool)view && Valid.Call(view) ? Read.Call(Zdo.Call(view), DeathKey, "") : "", "");
    /// <summary>Reads the durable lethal record without duplicating Valheim's combat data.</summary>
    public static bool TryReadDeath(ZNetView view, out LethalHit hit) =>
        LethalHit.TryRead(DeathRecord(view), out hit);
    /// <summary>
    /// A destroyed target resolves to a null view, which DeathRecord turns into an empty record.
    /// </summary>
    public static bool TryReadDeath(Character target, out LethalHit hit) =>
        TryReadDeath(ServiceGate.Run("health", "reading the victim view", () => target ? View.Get(target) : null, (ZNetView?)null), out hit);
    /// <summary>
    /// Postfix on SetHealth. Once the owned character has positive HP again, a stored record is
    /// erased, and only when one exists, so ordinary health updates do not write.
    /// </summary>
    private static void ClearOnRecovery(Character __instance, float health) {
        if (health > 0)
            ServiceGate.TryRun("health", "clearing an earlier death", () => {
                if (Owned(__instance) && !(Hp.Call(__instance) <= 0)) {
                    var view = View.Get(__instance);
                    if (DeathRecord(view)!.Length > 0) Write.Call(Zdo.Call(view), DeathKey, "");
                }
            });
    }
    /// <summary>
    /// The victim's current record, possibly empty, is written to the corpse only when both the
    /// victim and the corpse's ZNetView are owned here.
    /// </summary>
    private static void CopyCorpse(Component? corpse, Character victim) =>
        ServiceGate.TryRun("health", "copying lethal damage", () => {
            // Never write a corpse record this participant does not own.
            if (corpse && Owned(victim) && corpse.GetComponent<ZNetView>() is { } destination && Owned(destination))
                Write.Call(Zdo.Call(destination), DeathKey, DeathRecord(View.Get(victim))!);
        });

    private static void RagdollCreated(Character __instance, Ragdoll ragdoll) =>
        CopyCorpse(ragdoll, __instance);

    /// <summary>
    /// Swaps the SetupTomb call for the static SetupTomb below and loads the patched method's
    /// instance just before it, so that instance arrives as the extra player argument; the call's
    /// labels move to that load.
    /// </summary>
    private static IEnumerable<CodeInstruction> TombIL(IEnumerable<CodeInstruction> instructions) =>
        Rewrite(instructions, HealthDependencies.Tomb, code => {
            var setup = Anchor(code, HealthDependencies.SetupTomb);
            var instruction = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[setup]);
            code[setup] = CodeInstruction.Call(typeof(Health), nameof(SetupTomb));
            code.Insert(setup, instruction);
            return code;
        });

    /// <summary>
    /// Runs the native setup first, then copies the player's lethal record onto the tombstone's
    /// ZDO.
    /// </summary>
    private static void SetupTomb(TombStone tomb, string name, long id, Player player) {
        TombSetup.Call(tomb, name, id);
        CopyCorpse(tomb, player);
    }

    /// <summary>
    /// One heal command in flight; Used lets AdmitHeal accept it once.
    /// </summary>
    private sealed class HealRequest {
        internal Character? Target;
        internal Source Cause;
        internal float Amount;
        internal HealScaling Scaling;
        internal bool Used;
        internal ConsumerFunc<float, Source, bool>? Payment;
    }

    /// <summary>
    /// Takes the id by ref, which is why RecordDeath copies it into a local first.
    /// </summary>
    private delegate string FormatId(ref ZDOID id);
    private delegate bool IsCinematicPlaying();
    /// <summary>
    /// By-ref struct signatures let Total and Multiply read and scale the hit's damage channels in
    /// place through Channels.Ref.
    /// </summary>
    private delegate void Scale(ref HitData.DamageTypes damage, float factor);
    private delegate float TypedTotal(ref HitData.DamageTypes damage);
}
