/*
 * Hooks the game's damage, healing and death paths so mods can register damage rules,
 * minimum-health floors and heal admission, submit hits, and read victim credit and kill reports.
 * A hit passes a fall prefix, rules before resistance and a status-damage split in the remote
 * damage handler, then final rules and floor clamping in the apply method. These stages share one
 * DamageDelivery per character and hit through a weak table. Credit lives in a VictimState per
 * network record, is mirrored as a summary on that record and is swept every 0.2 realtime seconds.
 * Thread-static fields carry routed credit, status context and heal requests from a submitting
 * call into the hooks that call reaches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Volund.Game;
using Volund.Contracts;
using Volund.Control;
using Volund.Checking;
using Volund.Registry;
using Volund.Registry.Dependencies;
using Volund.Net;

namespace Volund;

public static class Health
{
    /// <summary>
    /// Record key for the full encoded ledger. Only CopyCredit writes it, onto a corpse's record,
    /// and ReceivedLedger prefers it over the summary when both exist.
    /// </summary>
    private const string CreditKey = "volund.health.credit.v1";
    /// <summary>
    /// Record key for the live credit summary that Publish writes. Removals go through summaryHash
    /// rather than this text, so InstallCredit must compute the hash before any removal runs.
    /// </summary>
    private const string SummaryKey = "volund.health.summary.v1";
    /// <summary>
    /// Hash of SummaryKey, computed once in InstallCredit. It is passed to RemoveSummary and
    /// registered through SessionHash.
    /// </summary>
    private static int summaryHash;
    private const string CreditService = "damage-credit";
    private static readonly GameMethod<Func<string, int>> KeyHash = Bind.Method<Func<string, int>>(
        CreditDependencies.KeyHash);
    private static readonly GameMethod<Func<ZDO, int, bool>> RemoveSummary =
        Bind.Method<Func<ZDO, int, bool>>(CreditDependencies.Remove);
    private static readonly GameMethod<Action<ZDO>> DataChanged = Bind.Method<Action<ZDO>>(CreditDependencies.Changed);
    private static readonly GameMethod<Action<int>> SessionHash = Bind.Method<Action<int>>(CreditDependencies.SessionHash);
    private static readonly HealthFloors Floors = new HealthFloors(Callbacks.Guard, Game.VolundPlugin.Warn);
    /// <summary>
    /// Wall-clock timer that paces Publish and FlushCredit. It is separate from the network clock
    /// Now, which stamps ledger entries and drives summary expiry.
    /// </summary>
    private static readonly Stopwatch Realtime = Stopwatch.StartNew();
    private static readonly GameField<HitData, Skills.SkillType> SkillField = Bind.Field<HitData, Skills.SkillType>(
        CreditDependencies.Skill);
    /// <summary>
    /// Reads the hit's skill and returns an empty string for None, so skill-less entries store ""
    /// rather than the enum name. SubmitCredit and RequestedHits.Encode size-check this same string
    /// with CreditLedger.Fits(..., 32).
    /// </summary>
    private static string HitSkill(HitData hit)
    {
        Skills.SkillType raw = SkillField.Get(hit);
        return raw == Skills.SkillType.None ? string.Empty : raw.ToString();
    }
    private static readonly GameMethod<Func<ZDO, int>> Prefab = Bind.Method<Func<ZDO, int>>(CreditDependencies.Prefab);
    private static readonly GameMethod<Func<Character, int>> Level = Bind.Method<Func<Character, int>>(
        CreditDependencies.Level);
    private static readonly GameMethod<Func<Character, bool>> Tamed = Bind.Method<Func<Character, bool>>(
        CreditDependencies.Tamed);
    private static readonly GameAccessor<ZDO, ushort> Revision = Bind.Accessor<ZDO, ushort>(CreditDependencies.Revision);
    private static readonly GameStaticGetter<ZDOMan> Records = Bind.StaticGetter<ZDOMan>(BodyDependencies.Data);
    private static readonly GameMethod<Func<ZDOMan, ZDOID, ZDO>> FindRecord =
        Bind.Method<Func<ZDOMan, ZDOID, ZDO>>(BodyDependencies.Lookup);
    private static readonly GameMethod<Func<ZDO, string, long, long>> PlayerId =
        Bind.Method<Func<ZDO, string, long, long>>(BodyDependencies.PlayerId);
    private static readonly GameMethod<Func<ZDO, string, byte[], byte[]>> ReadBytes =
        Bind.Method<Func<ZDO, string, byte[], byte[]>>(BodyDependencies.Record);
    private static readonly GameMethod<Action<ZDO, string, byte[]>> WriteBytes =
        Bind.Method<Action<ZDO, string, byte[]>>(BodyDependencies.Publish);
    private static readonly GameStaticGetter<ZNet> Net = Bind.StaticGetter<ZNet>(PresentationDependencies.Net);
    private static readonly GameMethod<Func<ZNet, double>> Clock = Bind.Method<Func<ZNet, double>>(
        PresentationDependencies.Time);
    private static double Now => Clock.Call(Net.Get());
    private static readonly GameMethod<Func<StatusEffect, int>> NameHash = Bind.Method<Func<StatusEffect, int>>(CreditDependencies.Hash);
    private static readonly GameField<StatusEffect, Character> Subject = Bind.Field<StatusEffect, Character>(
        CreditDependencies.Subject);
    private static readonly GameField<Character, SEMan> Effects = Bind.Field<Character, SEMan>(CreditDependencies.Manager);
    private static readonly GameMethod<Func<SEMan, int, StatusEffect>> Lookup = Bind.Method<Func<SEMan, int, StatusEffect>>(
        CreditDependencies.Lookup);
    private static readonly GameField<SE_Poison, float> Remaining = Bind.Field<SE_Poison, float>(CreditDependencies.Remaining);
    private static readonly GameStaticField<int>[] SplitHashes =
    {
        Bind.StaticField<int>(CreditDependencies.FireHash),
        Bind.StaticField<int>(CreditDependencies.SpiritHash),
        Bind.StaticField<int>(CreditDependencies.PoisonHash),
    };
    private static readonly GameField<ZDO, ZDOID> RecordId = Bind.Field<ZDO, ZDOID>(LooseDependencies.Identity);
    private static readonly GameMethod<Func<ZDO, long>> OwnerId = Bind.Method<Func<ZDO, long>>(BodyDependencies.Owner);
    private static readonly GameMethod<Func<long>> LocalPeer = Bind.Method<Func<long>>(BodyDependencies.LocalPeer);
    /// <summary>
    /// Returns the "playerID" stored on a player's network record. Non-players, destroyed objects
    /// and characters without a view or record give 0.
    /// </summary>
    internal static long LocalIdentity(Character c)
    {
        if (c is not Player || !c) return 0;
        ZNetView view = View.Get(c);
        ZDO data = view ? Zdo.Call(view) : null;
        return data != null ? PlayerId.Call(data, "playerID", 0L) : 0;
    }
    /// <summary>
    /// Chooses who gets credit for a hit. An explicit credit tag wins, then the applier stored for
    /// a status tick, then the playerID on the attacker's record. A hit without an attacker, or
    /// whose attacker record is not found, gives 0.
    /// </summary>
    private static long CreditPlayer(HitData hit, DamageDelivery delivery)
    {
        if (delivery.Credit.HasValue) return delivery.Credit.Value.PlayerId;
        if (delivery.StatusTick) return delivery.TickPlayer;
        if (!HaveAttacker.Call(hit)) return 0;
        ZDOMan records = Records.Get();
        ZDO data = records == null ? null : FindRecord.Call(records, AttackerId.Get(hit));
        return data != null ? PlayerId.Call(data, "playerID", 0L) : 0;
    }
    /// <summary>
    /// Per-record credit state, keyed weakly so it goes away with the record. It is not readonly
    /// because ResetCredit replaces the whole table to drop every state at once.
    /// </summary>
    private static ConditionalWeakTable<ZDO, VictimState> states = new();
    /// <summary>
    /// State rebuilds the ledger and summary whenever Key, World or Revision no longer match the
    /// record. This keeps credit from a reused or reloaded record out of a new life.
    /// </summary>
    private sealed class VictimState
    {
        internal ZDO Data;
        internal ObjectKey Key;
        internal ZNet World;
        internal ushort Revision;
        internal CreditLedger Ledger;
        internal CreditSummary Summary;
    }
    /// <summary>
    /// States whose summary still holds data and must be republished by FlushCredit. Publish adds
    /// or removes a state according to whether its summary is empty.
    /// </summary>
    private static readonly HashSet<VictimState> Pending = new();
    /// <summary>
    /// Records owned by other peers whose summary arrived from the network, with the victim key at
    /// arrival and the network-time expiry. FlushCredit strips expired summaries. State drops an
    /// entry once this peer handles the record itself.
    /// </summary>
    private static readonly Dictionary<ZDO, (ObjectKey Victim, double Expires)> received = new();
    /// <summary>
    /// Realtime second before which FlushCredit returns at once.
    /// </summary>
    private static double nextSweep;
    private static readonly GameMethod<Func<List<Character>>> LoadedCharacters = Bind.Method<Func<List<Character>>>(
        HealthDependencies.LoadedCharacters);
    private static readonly DamageRules Rules = new DamageRules(Callbacks.Guard, Game.VolundPlugin.Warn);
    /// <summary>
    /// The ZNet instance the credit state belongs to. Seeing any other instance clears all credit
    /// state through ResetCredit.
    /// </summary>
    private static ZNet creditWorld;
    private static readonly GameField<Character, ZNetView> View = Bind.Field<Character, ZNetView>(MotionDependencies.NView);
    private static readonly GameMethod<Func<ZNetView, bool>> Valid = Bind.Method<Func<ZNetView, bool>>(
        MotionDependencies.ZNetViewIsValid);
    private static readonly GameMethod<Func<ZNetView, bool>> Owner = Bind.Method<Func<ZNetView, bool>>(
        MotionDependencies.ZNetViewIsOwner);
    private static readonly GameMethod<Func<Character, bool>> Dead = Bind.Method<Func<Character, bool>>(
        MotionDependencies.IsDead);
    private static readonly GameMethod<Func<Character, float>> Hp = Bind.Method<Func<Character, float>>(
        HealthDependencies.HealthValue);
    private static readonly GameMethod<Action<Character, float, bool>> Heal = Bind.Method<Action<Character, float, bool>>(
        HealthDependencies.Heal);
    private static readonly GameMethod<Action<Character, HitData, bool, bool, HitData.DamageModifier>> Apply =
        Bind.Method<Action<Character, HitData, bool, bool, HitData.DamageModifier>>(HealthDependencies.Apply);
    private static readonly GameField<HitData, HitData.HitType> Kind = Bind.Field<HitData, HitData.HitType>(
        HealthDependencies.Kind);
    private static readonly GameField<HitData, short> Tier = Bind.Field<HitData, short>(HealthDependencies.Tier);
    private static readonly GameField<HitData, ZDOID> AttackerId = Bind.Field<HitData, ZDOID>(HealthDependencies.AttackerId);
    private static readonly GameMethod<Func<HitData, Character>> Attacker = Bind.Method<Func<HitData, Character>>(
        HealthDependencies.Attacker);
    private static readonly GameMethod<Func<HitData, bool>> HaveAttacker = Bind.Method<Func<HitData, bool>>(
        HealthDependencies.HaveAttacker);
    private static readonly GameField<HitData, HitData.DamageTypes> Channels = Bind.Field<HitData, HitData.DamageTypes>(
        HealthDependencies.Channels);
    /// <summary>
    /// Ref delegates let the bound game methods work on the ZDOID and DamageTypes structs in place
    /// instead of on copies.
    /// </summary>
    private delegate string FormatId(ref ZDOID id);
    private static readonly GameMethod<FormatId> IdText = Bind.Method<FormatId>(HealthDependencies.FormatId);
    private delegate float TypedTotal(ref HitData.DamageTypes damage);
    private static readonly GameMethod<TypedTotal> Total = Bind.Method<TypedTotal>(HealthDependencies.TypedTotal);
    private delegate void Scale(ref HitData.DamageTypes damage, float factor);
    private static readonly GameMethod<Scale> Multiply = Bind.Method<Scale>(HealthDependencies.Scale);
    private static readonly GameMethod<Func<ZNetView, ZDO>> Zdo = Bind.Method<Func<ZNetView, ZDO>>(HealthDependencies.GetZdo);
    private static readonly GameMethod<Action<ZDO, string, string>> Write = Bind.Method<Action<ZDO, string, string>>(
        HealthDependencies.Write);
    private static readonly GameMethod<Func<ZDO, string, string, string>> Read =
        Bind.Method<Func<ZDO, string, string, string>>(HealthDependencies.Read);
    /// <summary>
    /// One DamageDelivery per character and hit object, created on first use by Delivery. Weak keys
    /// let entries go away with their characters and hits, and the delivery carries the marker,
    /// credit, floor, tick and payment state between hooks.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, ConditionalWeakTable<HitData, DamageDelivery>> Deliveries = new();
    private static readonly GameMethod<Action<Character, HitData>> RoutedHit = Bind.Method<Action<Character, HitData>>(
        HealthDependencies.Damage);
    private static readonly GameMethod<Func<Character, float>> MaxHp = Bind.Method<Func<Character, float>>(
        HealthDependencies.MaxHp);
    private static readonly GameMethod<Func<Character, bool>> DebugFlying = Bind.Method<Func<Character, bool>>(
        MotionDependencies.IsDebugFlying);
    private static readonly GameMethod<Func<Character, bool>> Teleporting = Bind.Method<Func<Character, bool>>(
        MotionDependencies.IsTeleporting);
    private static readonly GameMethod<Func<Character, bool>> Cutscene = Bind.Method<Func<Character, bool>>(
        MotionDependencies.InCutscene);
    private delegate bool IsCinematicPlaying();
    private static readonly GameMethod<IsCinematicPlaying> Cinematic = Bind.Method<IsCinematicPlaying>(
        HealthDependencies.Cinematic);
    private static readonly GameMethod<Action<TombStone, string, long>> TombSetup = Bind.Method<Action<TombStone, string, long>>(
        HealthDependencies.SetupTomb);
    private static readonly GameStaticField<List<long>> KnownUsers = Bind.StaticField<List<long>>(OwnerDependencies.Users);
    private static readonly GameMethod<Func<ZNet, bool>> ServerRole = Bind.Method<Func<ZNet, bool>>(NetDependencies.Server);
    private static readonly GameStaticField<float> TakenRate = Bind.StaticField<float>(HealthDependencies.TakenRate);
    private static readonly GameStaticField<float> PlayerDamageRate = Bind.StaticField<float>(
        HealthDependencies.PlayerDamageRate);
    private static readonly GameStaticGetter<global::Game> GameInstance = Bind.StaticGetter<global::Game>(HealthDependencies.GameInstance);
    private static readonly GameMethod<Func<global::Game, Vector3, float>> EnemyDifficulty = Bind.Method<Func<global::Game, Vector3, float>>(
        HealthDependencies.EnemyDifficulty);
    private static readonly GameStaticField<int> PoisonHash = Bind.StaticField<int>(CreditDependencies.PoisonHash);
    /// <summary>
    /// Set by Install only when the loaded-characters list resolved and the character awake postfix
    /// installed. Floors stay off without both.
    /// </summary>
    private static bool s_floorsInstalled;
    /// <summary>
    /// Reason floors were switched off after a fault. Once set it stays set until the type is
    /// reloaded, because Shutdown does not clear it.
    /// </summary>
    private static string s_floorsFault;
    /// <summary>
    /// Registers a minimum-health floor for subjects matching the predicate and returns the handle
    /// that removes it. Registration needs the health hooks installed, no pending shutdown and
    /// floors not switched off. Floors.Add receives RememberLoadedCharacters so it can select
    /// characters that are already loaded.
    /// </summary>
    public static IDisposable Floor(Source owner, Predicate<object> applies, float minimum)
    {
        Api.Require("health");
        if (!Installed || Callbacks.Guard.ShutdownPending)
            throw new InvalidOperationException("Owner health hooks are unavailable.");
        if (FloorsOff != null)
            throw new InvalidOperationException("Health floors are unavailable: " + FloorsOff);
        IDisposable floor = Floors.Add(owner, applies, minimum, RememberLoadedCharacters);
        Api.Require("health");
        return floor;
    }
    /// <summary>
    /// Null means floors work. Otherwise it is the recorded fault or, before installation
    /// succeeded, a text naming the unresolved dependencies.
    /// </summary>
    private static string FloorsOff => s_floorsFault ?? (s_floorsInstalled ? null : FloorEntriesMissing());
    /// <summary>
    /// Lists the ids of the two floor dependencies that failed to resolve. When both resolved, the
    /// missing piece is the hook itself.
    /// </summary>
    private static string FloorEntriesMissing()
    {
        string[] missing = new MethodDependency[]
            { HealthDependencies.LoadedCharacters, HealthDependencies.CharacterAwake }
            .Where(d => d.Resolved == null).Select(d => d.Id).ToArray();
        return missing.Length == 0
            ? "the floor hook was not installed."
            : string.Join(" and ", missing) + " did not pass the start-up self-check.";
    }
    /// <summary>
    /// Runs a floor action only while floors are on and the health service is usable, and returns
    /// whether it finished. The first exception switches floors off for good instead of rethrowing
    /// into game code.
    /// </summary>
    private static bool FloorRun(string what, Action action)
    {
        if (FloorsOff != null || !Api.IsUsable("health")) return false;
        try
        {
            action();
            return true;
        }
        catch (Exception e)
        {
            SwitchFloorsOff(what, e);
            return false;
        }
    }
    /// <summary>
    /// Only the first fault is recorded. Clearing every floor means no stale minimum keeps limiting
    /// damage after floors are switched off, and the health service is reported as degraded under
    /// the floor part.
    /// </summary>
    private static void SwitchFloorsOff(string what, Exception e)
    {
        if (s_floorsFault != null) return;
        s_floorsFault = "switched off after a fault in " + what + " (" + e.GetType().Name + ": " + e.Message + ").";
        Floors.Clear();
        ServiceStates.Degrade("health", "health.floor", what, e);
    }
    /// <summary>
    /// Lets new floors pick up characters that were loaded before they were added. It iterates a
    /// copy of the loaded list and skips destroyed entries.
    /// </summary>
    private static bool RememberLoadedCharacters(HealthFloors floors)
    {
        return FloorRun("selecting floors for loaded characters", () =>
        {
            foreach (Character c in LoadedCharacters.Call().ToArray())
                if (c) floors.Remember(c, LoadedCharacter);
        });
    }
    private static bool LoadedCharacter(object subject) => subject is Character c && c;
    /// <summary>
    /// Postfix on the character awake method, installed at priority 400. Floors see each character
    /// as it loads, but only while they are tracking.
    /// </summary>
    private static void CharacterLoaded(Character __instance)
    {
        if (Floors.Tracking)
            FloorRun("selecting floors on a loaded character", () => Floors.Observe(__instance, LoadedCharacter));
    }
    internal static void RetryFloorSelections()
    {
        if (Floors.Any) FloorRun("retrying floor selections", Floors.RetryPending);
    }
    /// <summary>
    /// Makes floors select for a live owned character. The minimum itself is discarded here and
    /// read again when damage is limited.
    /// </summary>
    private static void ObserveFloors(Character c)
    {
        if (!Floors.Any) return;
        FloorRun("selecting owner health floors", () =>
        {
            if (Ready(c)) Floors.Minimum(c, Ready);
        });
    }
    /// <summary>
    /// Reads the floor for a hit. A fault switches floors off and returns 0, which LimitDamage
    /// treats as no cap for this hit.
    /// </summary>
    private static float FloorMinimum(Character c)
    {
        try
        {
            return Floors.Minimum(c, Ready);
        }
        catch (Exception e)
        {
            SwitchFloorsOff("reading the floor for a hit", e);
            return 0;
        }
    }
    /// <summary>
    /// Caps damage so that health stays at or above the floor, and records the effective floor on
    /// the delivery for ClampWrite. Example: with 30 HP, a minimum of 10 and 25 damage, the floor
    /// is 10 and the damage becomes min(25, 30 - 10) = 20. With 8 HP and the same minimum, the
    /// floor becomes 8 and the damage 0.
    /// </summary>
    private static float LimitDamage(Character c, DamageDelivery delivery, float amount)
    {
        if (!Floors.Any || !(amount > 0)) return amount;
        float minimum = FloorMinimum(c);
        // The floor callbacks may have changed the character, so a victim that is no longer ready
        // takes no damage at all.
        if (!Ready(c)) return 0;
        delivery.Floor = Math.Min(Hp.Call(c), minimum);
        // A zero minimum still records a floor of 0 on the delivery, but leaves the amount
        // uncapped.
        if (minimum == 0) return amount;
        return Math.Min(amount, Math.Max(0, Hp.Call(c) - delivery.Floor));
    }
    /// <summary>
    /// Called from the rewritten apply method with the health value about to be written. It raises
    /// that value to the recorded floor, so later changes to the amount cannot push health under
    /// it.
    /// </summary>
    private static float ClampWrite(float proposed, Character c, HitData hit)
    {
        if (!Floors.Any) return proposed;
        float floor = Delivery(c, hit).Floor;
        return floor > 0 ? Math.Max(proposed, floor) : proposed;
    }
    /// <summary>
    /// Applies a hit directly to the target with a marker and explicit credit, after the credit
    /// checks in SubmitCredit.
    /// </summary>
    public static bool TryDamage(Character target, HitData hit, string marker, CreditTag credit,
        out HealthSubmission status)
    {
        return SubmitCredit(target, hit, marker, credit, false, out status);
    }
    /// <summary>
    /// Sends a hit with explicit credit through the routed damage method instead of applying it
    /// directly.
    /// </summary>
    public static bool TryHit(Character target, HitData hit, CreditTag credit,
        out HealthSubmission status)
    {
        return SubmitCredit(target, hit, null, credit, true, out status);
    }

    /// <summary>
    /// Checks the credit before submitting. An invalid source or null hit is Refused, and an
    /// unusable credit service is Unavailable. When the size check fails, usability is read again,
    /// because a fault inside the check can make the credit service unusable and then the status is
    /// Unavailable rather than CreditTooLarge.
    /// </summary>
    private static bool SubmitCredit(Character target, HitData hit, string marker, CreditTag credit,
        bool routed, out HealthSubmission status)
    {
        status = HealthSubmission.Refused;
        if (hit == null || !credit.Source.IsValid) return false;
        if (!Api.IsUsable(CreditService))
        {
            status = HealthSubmission.Unavailable;
            return false;
        }
        bool possible = ServiceGate.Run<bool>(CreditService, "checking credit size",
            () => credit.Fits && CreditLedger.Fits(HitSkill(hit), 32), false);
        if (!possible)
        {
            status = Api.IsUsable(CreditService)
                ? HealthSubmission.CreditTooLarge
                : HealthSubmission.Unavailable;
            return false;
        }
        return Submit(target, hit, marker, routed, out status, credit);
    }
    /// <summary>
    /// Records a displacement contribution from a player without a contributing object key.
    /// </summary>
    public static bool RecordContribution(Character victim, CreditTag credit,
        ContributionKind kind = ContributionKind.Displacement)
    {
        return RecordContribution(victim, credit, default, kind);
    }
    /// <summary>
    /// Adds a zero-amount contribution to the victim's ledger and summary and publishes it. Only
    /// the Displacement kind is accepted. Other kinds, callbacks in progress, pending shutdown,
    /// oversized credit and victims that are not ready all return false.
    /// </summary>
    public static bool RecordContribution(Character victim, CreditTag credit,
        ObjectKey contributor, ContributionKind kind)
    {
        return ServiceGate.Run<bool>(CreditService, "recording displacement", () =>
        {
            if (Callbacks.Guard.InCallback || Callbacks.Guard.ShutdownPending ||
                !Ready(victim) || !credit.Fits || kind != ContributionKind.Displacement) return false;
            VictimState state = State(victim);
            double now = Now;
            state.Ledger.Add(credit.PlayerId, contributor, kind, credit.Key, credit.Marker,
                        "", now, 0);
            state.Summary.Add(credit.PlayerId, kind, now, 0);
            Publish(victim);
            return true;
        }, false);
    }
    /// <summary>
    /// Copies the victim's contributions into the list and returns the count from the ledger. A
    /// destroyed victim, a null list or a missing ledger give 0.
    /// </summary>
    public static int ReadContributions(Character victim, List<Contribution> into)
    {
        return ServiceGate.Run<int>(CreditService, "reading contributions", () =>
        {
            if (!victim || into == null) return 0;
            var ledger = Ledger(View.Get(victim), victim);
            return ledger != null ? ledger.Read(into) : 0;
        }, 0);
    }
    /// <summary>
    /// The owner reads its live ledger. Any other peer rebuilds a ledger from the record's stored
    /// bytes, and an invalid view gives null.
    /// </summary>
    private static CreditLedger Ledger(ZNetView view, Character c)
    {
        if (!view || !Valid.Call(view)) return null;
        if (c && Owned(view)) return State(c).Ledger;
        return ReceivedLedger(Zdo.Call(view));
    }
    /// <summary>
    /// Prefers the full ledger copied onto a corpse. Otherwise it builds an empty ledger and lets
    /// the decoded summary seed it, so non-owners still see summarized credit.
    /// </summary>
    private static CreditLedger ReceivedLedger(ZDO data)
    {
        byte[] bytes = ReadBytes.Call(data, CreditKey, null);
        if (bytes != null) return CreditLedger.Decode(bytes);
        var ledger = new CreditLedger();
        CreditSummary summary = CreditSummary.Decode(ReadBytes.Call(data, SummaryKey, null), Now);
        summary.Inherit(ledger);
        return ledger;
    }
    /// <summary>
    /// A kill report exists only when the record holds a lethal-hit entry. The report is then built
    /// from the live or received ledger, and a fault inside the service gate yields no report.
    /// </summary>
    public static bool TryReadKill(ZNetView victimOrCorpse, out KillReport report)
    {
        report = ServiceGate.Run<KillReport>(CreditService, "reading a kill report", () => victimOrCorpse &&
            Valid.Call(victimOrCorpse) && ReadLethal(Zdo.Call(victimOrCorpse), out LethalHit lethal)
                ? Ledger(victimOrCorpse, victimOrCorpse.GetComponent<Character>())?.Report(
                    lethal, true)
                : null, null);
        return report != null;
    }
    private static bool ReadLethal(ZDO data, out LethalHit lethal)
    {
        return LethalHit.TryRead(Read.Call(data, DeathKey, ""), out lethal);
    }
    /// <summary>
    /// Returns this peer's VictimState for an owned character. A new ZNet instance first drops all
    /// credit state. The state is rebuilt from the record's stored summary when it is new or its
    /// record, world, revision or key changed.
    /// </summary>
    private static VictimState State(Character c)
    {
        ZNet world = Net.Get();
        if (!ReferenceEquals(world, creditWorld))
        {
            ResetCredit();
            creditWorld = world;
        }
        ZDO data = Zdo.Call(View.Get(c));
        // This peer now handles the record as owner, so its summary no longer counts as received
        // from a peer.
        received.Remove(data);
        VictimState state = states.GetOrCreateValue(data);
        ushort revision = Revision.Get(data);
        ObjectKey key = PeerNetwork.Key(RecordId.Get(data));
        if (state.Ledger == null || !ReferenceEquals(world, state.World) || state.Revision != revision ||
            !key.Equals(state.Key))
        {
            Pending.Remove(state);
            state.Key = key;
            state.World = world;
            state.Data = data;
            state.Revision = revision;
            byte[] bytes = ReadBytes.Call(data, SummaryKey, null);
            state.Summary = CreditSummary.Decode(bytes, Now);
            state.Ledger = new CreditLedger();
            state.Summary.Inherit(state.Ledger);
            // A rebuilt state that inherited stored summary bytes joins Pending, so FlushCredit
            // republishes or expires that summary even if no new damage arrives.
            if (bytes != null) Pending.Add(state);
        }
        return state;
    }
    private static void Publish(Character c) => Publish(State(c));
    /// <summary>
    /// Expires old summary entries, then writes the summary at most as often as Summary.Due allows
    /// in realtime. Pending membership follows whether anything is left to publish.
    /// </summary>
    private static void Publish(VictimState state)
    {
        double realtime = Realtime.Elapsed.TotalSeconds;
        double now = Now;
        state.Summary.Expire(now);
        if (state.Summary.Due(realtime))
        {
            byte[] bytes = state.Summary.Encode(now);
            if (bytes != null)
            {
                // The bytes are written only when they differ from the stored ones, which avoids a
                // record change for identical data.
                if (!bytes.AsSpan().SequenceEqual(ReadBytes.Call(state.Data, SummaryKey, null)))
                    WriteBytes.Call(state.Data, SummaryKey, bytes);
            }
            else if (RemoveSummary.Call(state.Data, summaryHash))
                DataChanged.Call(state.Data);
            state.Summary.Published(realtime);
        }
        if (state.Summary.Empty) Pending.Remove(state);
        else Pending.Add(state);
    }
    /// <summary>
    /// Per-frame upkeep for credit. It returns early when there is no work or the 0.2 second
    /// realtime sweep interval has not passed, and clears everything if the world instance went
    /// away or changed.
    /// </summary>
    internal static void FlushCredit()
    {
        if (Pending.Count == 0 && received.Count == 0) return;
        double realtime = Realtime.Elapsed.TotalSeconds;
        if (realtime < nextSweep) return;
        nextSweep = realtime + .2;
        ZNet world = Net.Get();
        if (!world || !ReferenceEquals(creditWorld, world))
        {
            ResetCredit();
            return;
        }
        double now = Now;
        foreach (var item in received.ToArray())
        {
            // A received summary is stripped only once it expires and the record still belongs to
            // the same victim. The change is signalled only when this peer owns the record.
            if (item.Value.Expires > now) continue;
            received.Remove(item.Key);
            if (PeerNetwork.Key(RecordId.Get(item.Key)).Equals(item.Value.Victim) &&
                RemoveSummary.Call(item.Key, summaryHash) && OwnerId.Call(item.Key) == LocalPeer.Call())
                DataChanged.Call(item.Key);
        }
        // A pending state is republished only while its record keeps the same world, revision and
        // key and is owned locally. Otherwise it is dropped without publishing.
        foreach (VictimState state in Pending.ToArray())
        {
            if (world && ReferenceEquals(state.World, world) && Revision.Get(state.Data) == state.Revision &&
                PeerNetwork.Key(RecordId.Get(state.Data)).Equals(state.Key) &&
                OwnerId.Call(state.Data) == LocalPeer.Call())
                Publish(state);
            else Pending.Remove(state);
        }
    }
    /// <summary>
    /// Drops all credit state. Replacing the weak table discards every VictimState, and zeroing
    /// nextSweep lets the next flush run immediately.
    /// </summary>
    private static void ResetCredit()
    {
        creditWorld = null;
        Pending.Clear();
        received.Clear();
        nextSweep = 0;
        states = new ConditionalWeakTable<ZDO, VictimState>();
    }
    /// <summary>
    /// Called when a character with a death record gets positive health again. The ledger recovers
    /// for the new life, the summary is emptied and publishing removes the stored summary.
    /// </summary>
    private static void RecoverCredit(Character c)
    {
        ServiceGate.TryRun(CreditService, "clearing the previous life", () =>
        {
            VictimState state = State(c);
            state.Ledger.Recover();
            state.Summary.Clear();
            Publish(c);
        });
    }
    /// <summary>
    /// Captures health before the apply method's health write. Non-owners get 0, which makes
    /// RecordDecrease skip the hit.
    /// </summary>
    private static float BeforeDecrease(Character c)
    {
        return ServiceGate.Run<float>(CreditService, "measuring owner health", () => Owned(c) ? Hp.Call(c) : 0, 0f);
    }
    /// <summary>
    /// Runs after the health write. A drop from the captured value is credited to CreditPlayer with
    /// a kind chosen from tick, fall, attacker and tag. Example: 50 HP before and 38 after records
    /// 12. A rise, an unchanged value or a NaN reading records nothing.
    /// </summary>
    private static void RecordDecrease(float before, Character c, HitData hit)
    {
        if (!(before > 0)) return;
        ServiceGate.TryRun(CreditService, "recording an observed HP decrease", () =>
        {
            if (!Owned(c)) return;
            float after = Hp.Call(c);
            if (!(after < before)) return;
            DamageDelivery delivery = Delivery(c, hit);
            CreditTag? tag = delivery.Credit;
            ContributionKind kind = StatusCredit.Kind(delivery.StatusTick,
                Kind.Get(hit) == HitData.HitType.Fall, HaveAttacker.Call(hit), tag.HasValue);
            VictimState state = State(c);
            double now = Now;
            long player = CreditPlayer(hit, delivery);
            state.Ledger.Add(player, PeerNetwork.Key(AttackerId.Get(hit)), kind, tag?.Key ?? "",
                tag?.Marker ?? "", HitSkill(hit), now, before - after);
            state.Summary.Add(player, kind, now, before - after);
            // The kill is finalized only when this hit's delivery id matches the lethal record
            // RecordDeath wrote. The ledger then freezes with the victim's identity, position,
            // level, max HP and tame state, a report is submitted, and the summary is cleared.
            if (after <= 0 && ReadLethal(state.Data, out LethalHit lethal) &&
                lethal.HitId == delivery.Id)
            {
                Vector3 p = c.transform.position;
                state.Ledger.Freeze(lethal.HitId, PeerNetwork.KeyOf(c), Prefab.Call(state.Data),
                    LocalIdentity(c), now, new System.Numerics.Vector3(p.x, p.y, p.z),
                    (Level.Call(c), MaxHp.Call(c), Tamed.Call(c)));
                Kills.Delivery?.Submit(state.Ledger.Report(lethal, true, default));
                state.Summary.Clear();
            }
            Publish(c);
        });
    }
    /// <summary>
    /// Copies the frozen ledger onto the corpse's record under CreditKey. It does nothing until the
    /// ledger has a death id, and skips the write when the bytes already match.
    /// </summary>
    private static void CopyCredit(Character c, ZNetView corpse)
    {
        ServiceGate.TryRun(CreditService, "copying the kill report", () =>
        {
            var ledger = State(c).Ledger;
            if (ledger.DeathId == Guid.Empty) return;
            ZDO data = Zdo.Call(corpse);
            byte[] bytes = ledger.Encode();
            if (!bytes.AsSpan().SequenceEqual(ReadBytes.Call(data, CreditKey, null)))
                WriteBytes.Call(data, CreditKey, bytes);
        });
    }
    /// <summary>
    /// Flags the hit as a status tick so credit goes to the effect's stored applier, looked up by
    /// the effect's name hash. Non-owners and destroyed effects get applier 0.
    /// </summary>
    private static void MarkTick(Character c, HitData hit, StatusEffect effect)
    {
        DamageDelivery delivery = Delivery(c, hit);
        delivery.StatusTick = true;
        delivery.TickPlayer = ServiceGate.Run<long>(CreditService, "reading the tick applier",
            () => Owned(c) && effect ? State(c).Ledger.Applier(NameHash.Call(effect)) : 0, 0L);
    }
    /// <summary>
    /// Requires the health hooks first, because credit relies on their deliveries and apply
    /// rewrite. The summary hash is computed before it is registered or used, and it is registered
    /// again after every Init call.
    /// </summary>
    internal static void InstallCredit()
    {
        if (!Installed) throw new InvalidOperationException("Damage credit requires owner health.");
        var s = ServiceCatalog.DamageCredit;
        Hooks.Transpiler(s, HealthDependencies.RpcDamage, Patch(nameof(StatusApplications)));
        Hooks.Postfix(s, CreditDependencies.NewEffect, Patch(nameof(NewEffect)), 400);
        summaryHash = KeyHash.Call(SummaryKey);
        RegisterSummaryHash();
        Hooks.Postfix(s, CreditDependencies.Init, Patch(nameof(RegisterSummaryHash)), 400);
        Hooks.Prefix(s, CreditDependencies.Receive, Patch(nameof(BeforeReceive)), 400);
        Hooks.Postfix(s, CreditDependencies.Receive, Patch(nameof(AfterReceive)), 400);
    }
    private static void RegisterSummaryHash()
    {
        // Registers the summary hash with the game's session-only key set so that live credit is
        // not saved.
        ServiceGate.TryRun(CreditService, "excluding live credit from saves", () => SessionHash.Call(summaryHash));
    }
    /// <summary>
    /// Before the game applies incoming record data, the old summary and its expiry tracking are
    /// dropped. Whatever arrives then fully replaces them.
    /// </summary>
    private static void BeforeReceive(ZDO __instance)
    {
        ServiceGate.TryRun<ZDO>(CreditService, "replacing the received summary", ClearReceivedSummary, __instance);
    }
    private static void ClearReceivedSummary(ZDO __instance)
    {
        received.Remove(__instance);
        RemoveSummary.Call(__instance, summaryHash);
    }
    private static void AfterReceive(ZDO __instance)
    {
        ServiceGate.TryRun<ZDO>(CreditService, "expiring received summaries", TrackReceivedSummary, __instance);
    }
    /// <summary>
    /// After the data arrives, an empty summary is removed at once. A non-empty one is tracked
    /// until its expiry for FlushCredit. The world check matches State's, so tracking never mixes
    /// worlds.
    /// </summary>
    private static void TrackReceivedSummary(ZDO __instance)
    {
        byte[] bytes = ReadBytes.Call(__instance, SummaryKey, null);
        if (bytes == null) return;
        ZNet world = Net.Get();
        if (!world) return;
        if (!ReferenceEquals(world, creditWorld))
        {
            ResetCredit();
            creditWorld = world;
        }
        CreditSummary summary = CreditSummary.Decode(bytes, Now);
        if (summary.Empty) RemoveSummary.Call(__instance, summaryHash);
        else received[__instance] = (PeerNetwork.Key(RecordId.Get(__instance)), summary.Expires);
    }
    /// <summary>
    /// Effect types that deal periodic damage and therefore need an applier for tick credit.
    /// </summary>
    private static bool HasTick(StatusEffect effect) => effect is SE_Stats or SE_Poison or SE_Burning or SE_Smoke;
    /// <summary>
    /// Postfix on effect creation. A new tick-effect instance on an owned character reports
    /// FreshInstance to StatusCredit, which decides whether the previous applier is replaced.
    /// </summary>
    private static void NewEffect(StatusEffect __result)
    {
        if (!HasTick(__result)) return;
        ServiceGate.TryRun(CreditService, "forgetting a previous effect instance", () =>
        {
            Character c = Subject.Get(__result);
            if (Owned(c)) ObserveEffect(c, NameHash.Call(__result), CreditEffectChange.FreshInstance, true, 0);
        });
    }
    /// <summary>
    /// Stores which player applied an effect. When the applier table is full and a real player is
    /// being added, appliers whose effects the character no longer carries are forgotten first, and
    /// the summary follows.
    /// </summary>
    private static void SetApplier(Character c, int hash, long player)
    {
        VictimState state = State(c);
        CreditLedger ledger = state.Ledger;
        if (player != 0 && ledger.AppliersFull)
        {
            SEMan manager = Effects.Get(c);
            ledger.ForgetInactive(active => Lookup.Call(manager, active));
            state.Summary.ForgetMissingAppliers(ledger);
        }
        double time = Now;
        ledger.AppliedEffect(hash, player, time);
        state.Summary.Effect(hash, player, time);
        Publish(state);
    }
    /// <summary>
    /// StatusCredit.Applier turns the observed change into a new applier, or null to leave the
    /// current one. Only a non-null answer is stored.
    /// </summary>
    private static void ObserveEffect(Character c, int hash, CreditEffectChange change,
        bool present, long player, float dose = 0, float remaining = 0)
    {
        long? applier = StatusCredit.Applier(change, present, player, dose, remaining);
        if (applier != null) SetApplier(c, hash, applier.Value);
    }
    /// <summary>
    /// Called from the rewritten damage handler when an effect is added or reset by the hit. The
    /// effect's applier becomes the hit's credited player.
    /// </summary>
    private static void ExplicitEffect(StatusEffect effect, Character c, HitData hit, CreditEffectChange change)
    {
        if (!HasTick(effect)) return;
        ServiceGate.TryRun(CreditService, "attributing an explicit effect", () =>
        {
            if (Owned(c)) ObserveEffect(c, NameHash.Call(effect), change, true, CreditPlayer(hit, Delivery(c, hit)));
        });
    }
    /// <summary>
    /// Called after each split-damage call in the damage handler with the amount that call
    /// received. Channels 0, 1 and 2 are fire, spirit and poison, and poison counts as present only
    /// when the found effect really is SE_Poison, whose remaining damage is passed on.
    /// </summary>
    private static void AfterSplit(float amount, Character c, HitData hit, int channel)
    {
        if (!(amount > 0)) return;
        ServiceGate.TryRun(CreditService, "observing accepted status damage", () =>
        {
            if (!Owned(c)) return;
            int hash = SplitHashes[channel].Get();
            StatusEffect effect = Lookup.Call(Effects.Get(c), hash);
            var change = channel == 0 ? CreditEffectChange.Fire
                : channel == 1 ? CreditEffectChange.Spirit
                : CreditEffectChange.Poison;
            ObserveEffect(c, hash, change, effect && (channel != 2 || effect is SE_Poison),
                CreditPlayer(hit, Delivery(c, hit)), amount,
                effect is SE_Poison p ? Remaining.Get(p) : 0);
        });
    }
    /// <summary>
    /// Transpiler on the remote damage handler. It inserts ExplicitEffect calls around effect add
    /// and reset, and AfterSplit after the three split calls. Any failure returns the untouched
    /// instructions through ServiceGate.
    /// </summary>
    private static IEnumerable<CodeInstruction> StatusApplications(IEnumerable<CodeInstruction> instructions,
        ILGenerator generator)
    {
        var original = instructions.ToList();
        return ServiceGate.Run<List<CodeInstruction>>(CreditService, "matching accepted status applications", () =>
        {
            var code = original.Select(i => new CodeInstruction(i)).ToList();
            int add = Anchor(code, CreditDependencies.Add);
            // The inserted Dup copies the added effect returned by the call, and ExplicitEffect
            // consumes that copy with this, the hit argument and HitAdd.
            code.InsertRange(add + 1, new[]
            {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Ldc_I4, (int)CreditEffectChange.HitAdd),
                new CodeInstruction(OpCodes.Call, Patch(nameof(ExplicitEffect))),
            });
            int remove = Anchor(code, CreditDependencies.Reset);
            // The Dup goes before the reset call and takes over its labels, so jumps still land on
            // the new first instruction. The copied operand stays on the stack under the call and
            // becomes ExplicitEffect's effect argument.
            code.Insert(remove, new CodeInstruction(OpCodes.Dup).MoveLabelsFrom(code[remove]));
            code.InsertRange(remove + 2, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Ldc_I4, (int)CreditEffectChange.HitReset),
                new CodeInstruction(OpCodes.Call, Patch(nameof(ExplicitEffect))),
            });
            // Scratch locals: one holds the split call's last short argument while the float under
            // it is copied into the other.
            var lastArgument = generator.DeclareLocal(typeof(short));
            var split = generator.DeclareLocal(typeof(float));
            var splitters = new[]
            {
                CreditDependencies.Fire,
                CreditDependencies.Spirit,
                CreditDependencies.Poison,
            };
            for (int part = 0; part < splitters.Length; part++)
            {
                int absorbed = Anchor(code, splitters[part]);
                // The code after the call is inserted first. Inserting before it next leaves the
                // anchor index valid, and the stored float is then passed to AfterSplit with this,
                // the hit and the channel number.
                code.InsertRange(absorbed + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldloc, split),
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_2),
                    new CodeInstruction(OpCodes.Ldc_I4, part),
                    new CodeInstruction(OpCodes.Call, Patch(nameof(AfterSplit))),
                });
                // Pops the trailing short, duplicates the float beneath it into the split local,
                // then pushes the short back, so the original call sees the same arguments.
                code.InsertRange(absorbed, new[]
                {
                    new CodeInstruction(OpCodes.Stloc, lastArgument).MoveLabelsFrom(code[absorbed]),
                    new CodeInstruction(OpCodes.Dup),
                    new CodeInstruction(OpCodes.Stloc, split),
                    new CodeInstruction(OpCodes.Ldloc, lastArgument),
                });
            }
            return code;
        }, original);
    }
    /// <summary>
    /// True only after Install succeeded and while the health service stays usable.
    /// </summary>
    public static bool Installed => _installed && Api.IsUsable("health");
    private static bool Owned(ZNetView view) =>
        view && Valid.Call(view) && Owner.Call(view);
    private static bool Owned(object subject) =>
        subject is Character c && c && Owned(View.Get(c));
    /// <summary>
    /// Owned, not dead and above 0 HP. Every rule stage re-checks this, because rules and floors
    /// run mod code that can kill or release the character.
    /// </summary>
    private static bool Ready(object subject) =>
        Owned(subject) && !Dead.Call((Character)subject) && Hp.Call((Character)subject) > 0;
    /// <summary>
    /// Returns the shared delivery for this character and hit, creating both table levels on first
    /// use.
    /// </summary>
    private static DamageDelivery Delivery(Character c, HitData hit)
    {
        return Deliveries.GetOrCreateValue(c)
            .GetValue(hit, _ => new DamageDelivery());
    }
    /// <summary>
    /// The fallback cause is built without skill or credit. If reading those through the credit
    /// service fails, rules still get a cause and damage is not blocked.
    /// </summary>
    private static DamageCause Cause(Character c, HitData hit, DamageDelivery delivery)
    {
        Character attacker = Attacker.Call(hit);
        var fallback = new DamageCause(c, attacker,
            Kind.Get(hit).ToString(), Tier.Get(hit), HaveAttacker.Call(hit),
            delivery.Id, delivery.Marker, delivery.StatusTick);
        return ServiceGate.Run<DamageCause>(CreditService, "reading the hit skill and credit", () => new DamageCause(
            c, attacker, fallback.Kind, fallback.ToolTier, fallback.HasAttacker,
            delivery.Id, delivery.Marker, delivery.StatusTick,
            HitSkill(hit), CreditPlayer(hit, delivery)), fallback);
    }
    /// <summary>
    /// Registers a damage rule for one stage. The rule gets the cause and current amount and
    /// returns a change, and disposing the handle removes it.
    /// </summary>
    public static IDisposable Intercept(
        Source source, DamageStage stage,
        Func<DamageCause, float, DamageChange> rule) => Rules.Add(source, stage, rule);
    public static bool TryHit(Character target, HitData hit) => TryHit(target, hit, out _);
    public static bool TryHit(Character target, HitData hit, out HealthSubmission status)
        => Submit(target, hit, null, true, out status);
    public static bool TryDamage(Character target, HitData hit, string marker = null)
        => TryDamage(target, hit, marker, out _);
    public static bool TryDamage(Character target, HitData hit, string marker,
        out HealthSubmission status)
        => Submit(target, hit, marker, false, out status);
    /// <summary>
    /// Credit for the next routed hit on Target. DecodeStatus consumes it, and Submit restores the
    /// previous value afterwards, so nested submissions do not leak credit.
    /// </summary>
    [ThreadStatic] private static (Character Target, CreditTag? Credit) routedCredit;
    /// <summary>
    /// Shared submission path. Routed hits go through the game's damage method with credit parked
    /// in routedCredit. Direct hits put the marker and credit on the delivery and call the apply
    /// method with normal modifiers and no text or effects. Refused covers null hits, callbacks in
    /// progress, pending shutdown and targets that are not ready.
    /// </summary>
    private static bool Submit(Character target, HitData hit, string marker, bool routed,
        out HealthSubmission status, CreditTag? credit = null)
    {
        var outcome = HealthSubmission.Unavailable;
        bool accepted = Installed && ServiceGate.Run<bool>("health", "submitting owned damage", () =>
        {
            if (hit == null || Callbacks.Guard.InCallback ||
                Callbacks.Guard.ShutdownPending || !Ready(target))
            {
                outcome = HealthSubmission.Refused;
                return false;
            }
            if (routed)
            {
                // The delegate is fetched before the outcome becomes Submitted, so if fetching it
                // throws, the status does not claim a submission.
                var method = RoutedHit.Call;
                outcome = HealthSubmission.Submitted;
                var previous = routedCredit;
                routedCredit = credit.HasValue ? (target, credit) : default;
                try { method(target, hit); }
                finally { routedCredit = previous; }
            }
            else
            {
                var method = Apply.Call;
                Delivery(target, hit).Marker = marker;
                Delivery(target, hit).Credit = credit;
                outcome = HealthSubmission.Submitted;
                method(target, hit, false, false, HitData.DamageModifier.Normal);
            }
            return true;
        }, false);
        status = outcome;
        return accepted;
    }
    /// <summary>
    /// One heal request from TryHeal. Used makes AdmitHeal honour it once, and Payment is the
    /// optional caller charge narrowed to the float-and-source form.
    /// </summary>
    private sealed class HealRequest
    {
        internal Character Target;
        internal Source Cause;
        internal float Amount;
        internal HealScaling Scaling;
        internal bool Used;
        internal ConsumerFunc<float, Source, bool> Payment;
    }
    /// <summary>
    /// Set by TryHeal only around its Heal call. BeginHeal moves it into currentHeal.
    /// </summary>
    [ThreadStatic] private static HealRequest pendingHeal;
    /// <summary>
    /// The request active inside the current Heal call. BeginHeal and EndHeal save and restore it
    /// around each call, so nested heals keep their own request.
    /// </summary>
    [ThreadStatic] private static HealRequest currentHeal;
    /// <summary>
    /// Source of the heal being admitted right now, or default outside TryHeal's heal.
    /// </summary>
    public static Source HealingCause => currentHeal?.Cause ?? default;
    /// <summary>
    /// Heals without reporting status and returns the health actually gained.
    /// </summary>
    public static float TryHeal(Character target, float amount, Source cause,
        HealScaling scaling = HealScaling.Respect, bool showText = false,
        Func<float, bool> tryPay = null)
    {
        return TryHeal(target, amount, cause, out _, scaling, showText, tryPay);
    }
    /// <summary>
    /// Heals an owned, ready character and returns how much health actually rose. A missing,
    /// non-positive, infinite or NaN amount, an invalid cause, callbacks in progress or pending
    /// shutdown give Refused and 0. If ownership is lost during the heal, the result is 0.
    /// </summary>
    public static float TryHeal(Character target, float amount, Source cause,
        out HealthSubmission status, HealScaling scaling = HealScaling.Respect,
        bool showText = false, Func<float, bool> tryPay = null)
    {
        status = HealthSubmission.Unavailable;
        if (!Installed) return 0;
        var outcome = HealthSubmission.Unavailable;
        var payment = tryPay == null ? null :
            ConsumerFunc<float, Source, bool>.Narrowed(tryPay);
        float applied = ServiceGate.Run<float>("health", "healing an owned character", () =>
        {
            if (!cause.IsValid || !(amount > 0) || float.IsInfinity(amount) ||
                Callbacks.Guard.InCallback ||
                Callbacks.Guard.ShutdownPending || !Ready(target))
            {
                outcome = HealthSubmission.Refused;
                return 0;
            }
            var method = Heal.Call;
            float before = Hp.Call(target);
            HealRequest previous = pendingHeal;
            pendingHeal = new HealRequest { Target = target, Cause = cause,
                Amount = amount, Scaling = scaling, Payment = payment };
            try
            {
                outcome = HealthSubmission.Submitted;
                method(target, amount, showText);
            }
            finally { pendingHeal = previous; }
            if (!Owned(target)) return 0;
            // Measured rather than taken from the request, so scaling, max-HP caps and admission
            // are reflected. Example: 40 before and 55 after returns 15.
            return Math.Max(0, Hp.Call(target) - before);
        }, 0f);
        status = outcome;
        return applied;
    }
    /// <summary>
    /// Prefix at priority 800 on Heal. The pending request becomes current only when Heal runs for
    /// its own target. pendingHeal is cleared either way, so a nested heal cannot reuse it.
    /// </summary>
    private static void BeginHeal(Character __instance, out HealRequest __state)
    {
        __state = currentHeal;
        currentHeal = pendingHeal?.Target == __instance ? pendingHeal : null;
        pendingHeal = null;
    }
    /// <summary>
    /// Finalizer, so the previous request comes back even when Heal throws.
    /// </summary>
    private static void EndHeal(HealRequest __state) => currentHeal = __state;
    /// <summary>
    /// Prefix at priority 599 on the heal handler. It rewrites the incoming hp argument according
    /// to the request's scaling before the handler runs.
    /// </summary>
    private static void BeforeDiversion(Character __instance, ref float hp)
    {
        if (!Installed || currentHeal == null || !ReferenceEquals(currentHeal.Target, __instance)) return;
        hp = HealAdmission.BeforeDiversion(currentHeal.Scaling, currentHeal.Amount, hp);
    }
    /// <summary>
    /// Called from the rewritten heal handler with the scaled amount, the target and its current
    /// health. Heals outside TryHeal pass through unchanged. A TryHeal request is admitted only
    /// once and never during callbacks. Admission rechecks that the target is ready with unchanged
    /// health before paying.
    /// </summary>
    private static float AdmitHeal(float scaled, Character target, float before)
    {
        HealRequest request = currentHeal;
        if (request == null || !ReferenceEquals(request.Target, target)) return scaled;
        if (request.Used || Callbacks.Guard.InCallback) return 0;
        request.Used = true;
        return HealthBoundary.AdmitHeal(scaled, () => HealAdmission.Admit(before, MaxHp.Call(target),
            HealAdmission.Amount(request.Scaling, request.Amount, scaled), request.Payment,
            request.Cause, Callbacks.Guard, live => Ready(live) && Hp.Call((Character)live) == before,
            target, Game.VolundPlugin.Warn));
    }
    private static IEnumerable<CodeInstruction> HealIL(IEnumerable<CodeInstruction> instructions,
        ILGenerator generator) => Rewrite(instructions, HealthDependencies.RpcHeal,
            code => RewriteHeal(code, generator));
    /// <summary>
    /// Finds "current + amount" four instructions before the max-HP call. It inserts AdmitHeal,
    /// stores its result back into the amount argument and returns when the result is not above
    /// zero, so a refused or NaN admission leaves health untouched.
    /// </summary>
    private static List<CodeInstruction> RewriteHeal(List<CodeInstruction> code,
        ILGenerator generator)
    {
        int anchor = Anchor(code, HealthDependencies.MaxHp) - 4;
        if (code[anchor].opcode != OpCodes.Ldloc_0 ||
            code[anchor + 1].opcode != OpCodes.Ldarg_2 ||
            code[anchor + 2].opcode != OpCodes.Add)
            throw new InvalidOperationException(
                "health.rpcheal: expected current health plus the heal amount.");
        // The inserted first instruction takes over the anchor's labels, so branches into that
        // code also pass through admission. The original instruction gets the new label that the
        // accepted branch jumps to.
        CodeInstruction move = new CodeInstruction(OpCodes.Ldarg_2)
            .MoveLabelsFrom(code[anchor]);
        var admitted = generator.DefineLabel();
        AddLabel(code[anchor], admitted);
        code.InsertRange(anchor, new[]
        {
            move,
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldloc_0),
            CodeInstruction.Call(typeof(Health), nameof(AdmitHeal)),
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Starg_S, (byte)2),
            new CodeInstruction(OpCodes.Ldc_R4, 0f),
            new CodeInstruction(OpCodes.Bgt, admitted),
            new CodeInstruction(OpCodes.Ret),
        });
        return code;
    }
    private static MethodInfo Patch(string name) => typeof(Health).GetMethod(
        name, BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Reading the delegates up front makes unresolvable damage methods fail at install rather than
    /// on first use. The tombstone setup is bound and hooked only outside batch mode.
    /// </summary>
    internal static void Install()
    {
        _ = RoutedHit.Call;
        _ = Apply.Call;
        if (!Application.isBatchMode) { _ = TombSetup.Call; }
        Service s = ServiceCatalog.Health;
        // Floors count as installed only when the loaded-characters list resolved and the awake
        // postfix came back non-null. A hook failure also records a floor fault.
        s_floorsInstalled = HealthDependencies.LoadedCharacters.Resolved != null &&
            Hooks.Postfix(s, HealthDependencies.CharacterAwake, Patch(
                nameof(CharacterLoaded)), 400,
                error => SwitchFloorsOff("installing the character load hook", error)) != null;
        foreach (MethodDependency d in new[] { HealthDependencies.Stats, HealthDependencies.Wet })
            Hooks.Transpiler(s, d, Patch(nameof(RoutedStatusIL)));
        foreach (MethodDependency d in new[]
            { HealthDependencies.Poison, HealthDependencies.Burning,
                HealthDependencies.Smoke })
            Hooks.Transpiler(s, d, Patch(nameof(DirectStatusIL)));
        // Prefixes at 800 run before the 400 ones, so routed credit and tick marks reach the
        // delivery, and BeginApply starts it, before fall rules read them.
        Hooks.Prefix(s, HealthDependencies.RpcDamage, Patch(nameof(DecodeStatus)), 800);
        Hooks.Transpiler(s, HealthDependencies.RpcDamage, Patch(nameof(EarlyIL)));
        InstallSplit(s);
        Hooks.Prefix(s, HealthDependencies.Apply, Patch(nameof(BeginApply)), 800);
        Hooks.Prefix(s, HealthDependencies.Apply, Patch(nameof(FallPrefix)), 400);
        Hooks.Transpiler(s, HealthDependencies.Apply, Patch(nameof(FinalIL)));
        Hooks.Finalizer(s, HealthDependencies.Apply, Patch(nameof(EndApply)), 400);
        Hooks.Postfix(s, HealthDependencies.SetHealth, Patch(nameof(ClearOnRecovery)), 400);
        Hooks.Postfix(s, HealthDependencies.CharacterRagdoll,
            Patch(nameof(RagdollCreated)), 400);
        Hooks.Postfix(s, HealthDependencies.HumanoidRagdoll,
            Patch(nameof(RagdollCreated)), 400);
        if (!Application.isBatchMode)
            Hooks.Transpiler(s, HealthDependencies.Tomb, Patch(nameof(TombIL)));
        Hooks.Prefix(s, HealthDependencies.Heal, Patch(nameof(BeginHeal)), 800);
        Hooks.Finalizer(s, HealthDependencies.Heal, Patch(nameof(EndHeal)), 400);
        Hooks.Prefix(s, HealthDependencies.RpcHeal, Patch(nameof(BeforeDiversion)), 599);
        Hooks.Transpiler(s, HealthDependencies.RpcHeal, Patch(nameof(HealIL)));
        // Installed becomes true only if the health service is still usable after every hook
        // above.
        _installed = Api.IsUsable("health");
    }
    /// <summary>
    /// Only the split transpiler hook is disposed here. Rules, floors and credit are cleared and
    /// Installed becomes false. The split fault record stays.
    /// </summary>
    internal static void Shutdown()
    {
        RemoveSplitBeforeItsCheckpoint();
        _installed = false;
        s_floorsInstalled = false;
        Rules.Clear();
        Floors.Clear();
        ResetCredit();
    }
    /// <summary>
    /// Prefix at priority 800 on the apply method. It starts the hit's delivery and skips the
    /// original when the delivery refuses to begin. __state passes the delivery to EndApply, and
    /// null hits or an uninstalled module pass straight through.
    /// </summary>
    private static bool BeginApply(Character __instance, HitData hit,
        out DamageDelivery __state)
    {
        __state = null;
        if (!Installed || hit == null) return true;
        DamageDelivery delivery = Delivery(__instance, hit);
        if (!delivery.BeginApply()) return false;
        __state = delivery;
        ObserveFloors(__instance);
        return true;
    }
    /// <summary>
    /// Finalizer that settles the delivery's payment state even when the apply method threw.
    /// </summary>
    private static void EndApply(DamageDelivery __state)
    {
        __state?.Settle(Callbacks.Guard, Game.VolundPlugin.Warn);
    }
    /// <summary>
    /// Prefix at priority 400 that runs fall rules and floor limits on fall hits only,
    /// using the generic damage channel. It does nothing when an earlier prefix already skipped the
    /// original or there are no fall rules or floors. It returns false to skip the apply when the
    /// victim stops being ready, or is not ready while fall rules exist.
    /// </summary>
    private static bool FallPrefix(Character __instance, HitData hit, bool __runOriginal)
    {
        if (!__runOriginal || !Installed ||
            (!Rules.HasFallRules && !Floors.Any)) return true;
        return ServiceGate.Run<bool>("health", "applying fall protection before shields", () =>
        {
            if (hit == null || Kind.Get(hit) != HitData.HitType.Fall) return true;
            if (!Ready(__instance)) return !Rules.HasFallRules;
            // Debug flight, teleporting, cutscenes and cinematics leave fall damage to the game
            // without rules or floors.
            if (DebugFlying.Call(__instance) || Teleporting.Call(__instance) ||
                Cutscene.Call(__instance) || Cinematic.Call()) return true;
            DamageDelivery delivery = Delivery(__instance, hit);
            ref HitData.DamageTypes channels = ref Channels.Ref(hit);
            FieldInfo generic = Bind.Resolved<FieldInfo>(
                HealthDependencies.GenericDamage);
            // DamageTypes is a struct, so the generic channel is read and written through a boxed
            // copy. The box is then copied back into the hit by reference.
            object boxed = channels;
            float amount = (float)generic.GetValue(boxed);
            if (!(amount > 0)) return true;
            amount = Rules.Run(DamageStage.FallBeforeShields, Cause(__instance, hit, delivery),
                amount, Ready, delivery);
            if (!Ready(__instance)) return false;
            amount = LimitDamage(__instance, delivery, amount);
            if (!Ready(__instance)) return false;
            if (amount != (float)generic.GetValue(boxed))
            {
                boxed = channels;
                generic.SetValue(boxed, amount);
                channels = (HitData.DamageTypes)boxed;
            }
            return true;
        }, true);
    }
    /// <summary>
    /// Called from the rewritten damage handler before resistances. It returns false to end the
    /// handler when the victim is not ready or the rules reduce damage to zero or less. A changed
    /// total scales every channel by the same factor. Example: a total of 40 reduced to 10
    /// multiplies each channel by 0.25.
    /// </summary>
    private static bool Early(Character c, HitData hit)
    {
        return HealthBoundary.BeforeResistance(() =>
        {
            if (!Ready(c)) return false;
            if (Floors.Any)
            {
                ObserveFloors(c);
                if (!Ready(c)) return false;
            }
            DamageDelivery delivery = Delivery(c, hit);
            ref HitData.DamageTypes channels = ref Channels.Ref(hit);
            float proposed = Total.Call(ref channels);
            if (proposed > 0)
            {
                DamageCause cause = Cause(c, hit, delivery);
                float amount = Rules.Run(DamageStage.BeforeResistance, cause, proposed, Ready, delivery);
                if (!(amount > 0) || !Ready(c)) return false;
                if (proposed != amount) Multiply.Call(ref channels, amount / proposed);
            }
            return true;
        });
    }
    /// <summary>
    /// Called in the apply method with the damage left after armor. Final rules run, then the floor
    /// cap. A hit reduced to zero on a ready victim whose payment was accepted still counts as
    /// applied.
    /// </summary>
    private static float Final(float amount, Character c, HitData hit) =>
        HealthBoundary.Final(amount, () =>
    {
        if (!Ready(c)) return 0;
        DamageDelivery delivery = Delivery(c, hit);
        amount = Rules.Run(DamageStage.Final, Cause(c, hit, delivery), amount, Ready, delivery);
        amount = LimitDamage(c, delivery, amount);
        if (amount == 0 && Ready(c) && delivery.PaymentAccepted)
            delivery.Applied = true;
        return amount;
    });
    /// <summary>
    /// Finds the count-th call to a resolved game method. HealthRewrite.CallIndex decides what
    /// happens when the call is not found.
    /// </summary>
    private static int Anchor(List<CodeInstruction> code, MethodDependency method, int count = 1)
    {
        MethodInfo target = Bind.Resolved<MethodInfo>(method);
        return HealthRewrite.CallIndex(code, i => i.Calls(target), method, count);
    }
    /// <summary>
    /// Prefix at priority 800 on the damage handler. Routed credit meant for this character moves
    /// onto the hit's delivery and is consumed. A pending routed status tick for this character is
    /// marked on the hit.
    /// </summary>
    private static void DecodeStatus(Character __instance, HitData hit)
    {
        if (hit != null && ReferenceEquals(routedCredit.Target, __instance))
        {
            Delivery(__instance, hit).Credit = routedCredit.Credit;
            routedCredit = default;
        }
        if (!ReferenceEquals(routedStatusVictim, __instance) || hit == null) return;
        routedStatusVictim = null;
        MarkTick(__instance, hit, routedEffect);
    }
    [ThreadStatic] private static Character routedStatusVictim;
    [ThreadStatic] private static StatusEffect routedEffect;
    /// <summary>
    /// Stands in for the damage call inside routed status effects. The victim and effect are
    /// published in thread-statics for DecodeStatus and restored afterwards, even when the call
    /// throws.
    /// </summary>
    private static void RoutedStatus(Character victim, HitData hit, StatusEffect effect)
    {
        Character previousVictim = routedStatusVictim;
        StatusEffect previousEffect = routedEffect;
        routedEffect = effect;
        routedStatusVictim = victim;
        try { RoutedHit.Call(victim, hit); }
        finally
        {
            routedStatusVictim = previousVictim;
            routedEffect = previousEffect;
        }
    }
    /// <summary>
    /// Stands in for the apply call inside direct status effects. The tick is marked first, then
    /// the original apply runs with the original arguments.
    /// </summary>
    private static void DirectStatus(Character victim, HitData hit, bool text,
        bool effects, HitData.DamageModifier mod, StatusEffect effect)
    {
        MarkTick(victim, hit, effect);
        Apply.Call(victim, hit, text, effects, mod);
    }
    private static IEnumerable<CodeInstruction> RoutedStatusIL(IEnumerable<CodeInstruction> instructions)
        => ReplaceCall(instructions, HealthDependencies.Damage, nameof(RoutedStatus));
    private static IEnumerable<CodeInstruction> DirectStatusIL(IEnumerable<CodeInstruction> instructions)
        => ReplaceCall(instructions, HealthDependencies.Apply, nameof(DirectStatus));
    /// <summary>
    /// Replaces one call to the target with a static replacement. The inserted ldarg.0 makes the
    /// patched method's own this the replacement's last argument, and the labels move so branches
    /// still reach it.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceCall(IEnumerable<CodeInstruction> instructions,
        MethodDependency target, string replacement)
        => Rewrite(instructions, target, code =>
        {
            int invoke = Anchor(code, target);
            code.Insert(invoke, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[invoke]));
            code[invoke + 1] = new CodeInstruction(OpCodes.Call, Patch(replacement));
            return code;
        });
    /// <summary>
    /// Adds a label to an instruction's labels list through reflection on the field and its Add
    /// method.
    /// </summary>
    private static void AddLabel(CodeInstruction instruction, Label label) =>
        instruction.GetType().GetField("labels").GetValue(instruction).GetType()
            .GetMethod("Add").Invoke(instruction.GetType().GetField("labels").GetValue(instruction),
                new object[] { label });
    /// <summary>
    /// Checkpoint after the vanilla apply call in the damage handler. It returns false only while
    /// health is usable and the target is not owned, which ends the handler. Otherwise it marks the
    /// split payment as reached. A fault in the gate returns true.
    /// </summary>
    private static bool ContinueRouted(Character target, HitData hit)
    {
        return !Api.IsUsable("health") || ServiceGate.Run<bool>("health", "returning to routed damage", () =>
        {
            if (!Owned(target)) return false;
            SplitReached(target, hit);
            return true;
        }, true);
    }
    private static IEnumerable<CodeInstruction> EarlyIL(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        return Rewrite(instructions, HealthDependencies.RpcDamage, code => RewriteRouted(code, generator));
    }
    /// <summary>
    /// Two insertions: the routed checkpoint after the first apply call, then Early before the
    /// resistance-modifier operands, which must be ldarg.0 and ldloc.2 two instructions before the
    /// modifier call. Each returns from the handler when its helper returns false.
    /// </summary>
    private static List<CodeInstruction> RewriteRouted(List<CodeInstruction> code, ILGenerator generator)
    {
        int vanilla = Anchor(code, HealthDependencies.Apply) + 1;
        var routed = generator.DefineLabel();
        CodeInstruction start = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[vanilla]);
        AddLabel(code[vanilla], routed);
        code.InsertRange(vanilla, new[]
        {
            start,
            new CodeInstruction(OpCodes.Ldarg_2),
            CodeInstruction.Call(typeof(Health), nameof(ContinueRouted)),
            new CodeInstruction(OpCodes.Brtrue, routed),
            new CodeInstruction(OpCodes.Ret),
        });
        int early = Anchor(code, HealthDependencies.Modifiers) - 2;
        if (code[early].opcode != OpCodes.Ldarg_0 || code[early + 1].opcode != OpCodes.Ldloc_2)
            throw new InvalidOperationException("health.rpcdamage: unexpected resistance operands.");
        var accepted = generator.DefineLabel();
        CodeInstruction arguments = new CodeInstruction(OpCodes.Ldarg_0)
            .MoveLabelsFrom(code[early]);
        AddLabel(code[early], accepted);
        code.InsertRange(early, new[]
        {
            arguments,
            new CodeInstruction(OpCodes.Ldarg_2),
            CodeInstruction.Call(typeof(Health), nameof(Early)),
            new CodeInstruction(OpCodes.Brtrue, accepted),
            new CodeInstruction(OpCodes.Ret),
        });
        return code;
    }
    private static IEnumerable<CodeInstruction> FinalIL(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        return Rewrite(instructions, HealthDependencies.Apply, code => RewriteApply(code, generator));
    }
    /// <summary>
    /// Rewrites a copy of the instructions. HealthRewrite.Apply gets the untouched original list
    /// for whatever it does when the rewrite fails.
    /// </summary>
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
        MethodDependency target, Func<List<CodeInstruction>, List<CodeInstruction>> rewrite)
    {
        List<CodeInstruction> original = instructions.ToList();
        return HealthRewrite.Apply(target, original, () => rewrite(original.Select(
            i => new CodeInstruction(i)).ToList()));
    }
    /// <summary>
    /// Rewrites the apply method around its health write, its scaled-damage total and its
    /// damage-text gate. Insertions go from higher indices to lower, so anchors found earlier stay
    /// valid.
    /// </summary>
    private static List<CodeInstruction> RewriteApply(List<CodeInstruction> code, ILGenerator generator)
    {
        int apply = Anchor(code, HealthDependencies.SetHealth);
        LocalBuilder before = generator.DeclareLocal(typeof(float));
        LocalBuilder alive = generator.DeclareLocal(typeof(bool));
        // After the health write, RecordDeath runs first, so a lethal record exists before
        // RecordDecrease looks for it to freeze the kill.
        code.InsertRange(apply + 1, new[]
        {
            new CodeInstruction(OpCodes.Ldloc, alive),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            CodeInstruction.Call(typeof(Health), nameof(RecordDeath)),
            new CodeInstruction(OpCodes.Ldloc, before),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            CodeInstruction.Call(typeof(Health), nameof(RecordDecrease)),
        });
        // Before the write, the proposed health is clamped to the floor. Health before the write
        // is captured, and CouldKill stores whether this write can kill a live victim, using the
        // clamped value.
        code.InsertRange(apply, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            CodeInstruction.Call(typeof(Health), nameof(ClampWrite)),
            new CodeInstruction(OpCodes.Ldarg_0),
            CodeInstruction.Call(typeof(Health), nameof(BeforeDecrease)),
            new CodeInstruction(OpCodes.Stloc, before),
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Ldarg_0),
            CodeInstruction.Call(typeof(Health), nameof(CouldKill)),
            new CodeInstruction(OpCodes.Stloc, alive),
        });
        // The scaled-damage anchor is the total call stored into local 1, and it must come before
        // the ldarg.0 that loads this for the current-health read.
        MethodInfo totalMethod = Bind.Resolved<MethodInfo>(HealthDependencies.Total);
        int scale = HealthAnchors.ScaledTotal(code.Count,
            i => code[i].Calls(totalMethod), i => code[i].opcode == OpCodes.Stloc_1);
        int health = Anchor(code, HealthDependencies.HealthValue) - 1;
        if (scale < 0 || health <= scale || code[health].opcode != OpCodes.Ldarg_0)
            throw new InvalidOperationException(
                "health.apply: unexpected scaled damage or current-health operand.");
        // The damage-text gate is the first ldarg.2 after the scaled total that directly follows a
        // ret. Final runs there, after the method's early exits.
        int noise = code.FindIndex(scale + 2, health - scale - 2, i => i.opcode == OpCodes.Ldarg_2);
        if (noise < 1 || code[noise - 1].opcode != OpCodes.Ret)
            throw new InvalidOperationException("health.apply: missing post-threshold damage text gate.");
        CodeInstruction start = new CodeInstruction(OpCodes.Ldloc_1)
            .MoveLabelsFrom(code[noise]);
        var finalAmount = generator.DeclareLocal(typeof(float));
        var accepted = generator.DefineLabel();
        AddLabel(code[noise], accepted);
        // When Final changes the amount, locals 1 and 0 both get the new value, and the method
        // returns unless it is above zero. An unchanged amount branches straight to the original
        // code.
        code.InsertRange(noise, new[]
        {
            start,
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            CodeInstruction.Call(typeof(Health), nameof(Final)),
            new CodeInstruction(OpCodes.Stloc, finalAmount),
            new CodeInstruction(OpCodes.Ldloc, finalAmount),
            new CodeInstruction(OpCodes.Ldloc_1),
            new CodeInstruction(OpCodes.Beq, accepted),
            new CodeInstruction(OpCodes.Ldloc, finalAmount),
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Stloc_1),
            new CodeInstruction(OpCodes.Stloc_0),
            new CodeInstruction(OpCodes.Ldloc_1),
            new CodeInstruction(OpCodes.Ldc_R4, 0f),
            new CodeInstruction(OpCodes.Bgt, accepted),
            new CodeInstruction(OpCodes.Ret),
        });
        // Scaled receives the scaled total right after it is stored.
        code.InsertRange(scale + 2, new[]
        {
            new CodeInstruction(OpCodes.Ldloc_1),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            CodeInstruction.Call(typeof(Health), nameof(Scaled)),
        });
        return code;
    }
    /// <summary>
    /// Only scaled totals of at most 0.1 reach the delivery. For example 0.05 is settled and 3 is
    /// not, and NaN is skipped.
    /// </summary>
    private static void Scaled(float amount, Character c, HitData hit)
    {
        if (!(amount <= .1f) || !Installed) return;
        ServiceGate.TryRun("health", "settling absorbed fall damage", () =>
        {
            if (Ready(c)) Delivery(c, hit).Scaled(amount);
        });
    }
    /// <summary>
    /// True only when the clamped new health is zero or less and the target was ready before the
    /// write. RecordDeath uses it so that hits on an already dead character are not recorded as
    /// lethal.
    /// </summary>
    private static bool CouldKill(float proposed, Character target)
        => proposed <= 0 && ServiceGate.Run<bool>("health", "checking lethal damage",
            () => Ready(target), false);
    /// <summary>
    /// Marks the delivery applied after every health write. For a lethal write that left an owned
    /// character at zero or less, it stores the delivery id, hit kind, attacker id, tool tier and
    /// marker as the death record.
    /// </summary>
    private static void RecordDeath(bool alive, Character c, HitData hit)
    {
        Delivery(c, hit).Applied = true;
        if (alive) ServiceGate.TryRun("health", "recording lethal damage", () =>
        {
            if (!Owned(c) || Hp.Call(c) > 0) return;
            DamageDelivery d = Delivery(c, hit);
            ZDOID attacker = AttackerId.Get(hit);
            string marker = FormattableString.Invariant(
                $"{d.Id:N}|{Kind.Get(hit)}|{IdText.Call(ref attacker)}|{Tier.Get(hit)}|{d.Marker}");
            Write.Call(Zdo.Call(View.Get(c)), DeathKey, marker);
        });
    }

    private const string DeathKey = "volund.health.death.v1";
    /// <summary>
    /// Empty string for an invalid view, a missing entry or a failed gate.
    /// </summary>
    private static string DeathRecord(ZNetView view)
    {
        return ServiceGate.Run<string>("health", "reading lethal damage", () =>
            view && Valid.Call(view) ? Read.Call(Zdo.Call(view), DeathKey, "") : "", "");
    }
    public static bool TryReadDeath(ZNetView view, out LethalHit hit)
    {
        return LethalHit.TryRead(DeathRecord(view), out hit);
    }
    public static bool TryReadDeath(Character target, out LethalHit hit)
    {
        return TryReadDeath(ServiceGate.Run<ZNetView>("health", "reading the victim view",
            () => target ? View.Get(target) : null, null), out hit);
    }
    /// <summary>
    /// Postfix on the health setter. Positive health on an owned character that has a death record
    /// means a new life, so the record is erased and credit recovered.
    /// </summary>
    private static void ClearOnRecovery(Character __instance, float health)
    {
        if (!(health > 0)) return;
        ServiceGate.TryRun("health", "clearing an earlier death", () =>
        {
            if (!Owned(__instance) || Hp.Call(__instance) <= 0) return;
            ZNetView view = View.Get(__instance);
            if (DeathRecord(view).Length != 0)
            {
                Write.Call(Zdo.Call(view), DeathKey, "");
                RecoverCredit(__instance);
            }
        });
    }
    /// <summary>
    /// Copies the victim's death record and frozen ledger onto a corpse. Both the victim and the
    /// corpse must be owned here.
    /// </summary>
    private static void CopyCorpse(Component corpse, Character victim)
    {
        ServiceGate.TryRun("health", "copying lethal damage", () =>
        {
            if (!corpse || !Owned(victim)) return;
            ZNetView view = corpse.GetComponent<ZNetView>();
            if (Owned(view))
            {
                Write.Call(Zdo.Call(view), DeathKey, DeathRecord(View.Get(victim)));
                CopyCredit(victim, view);
            }
        });
    }
    private static void RagdollCreated(Character __instance, Ragdoll ragdoll)
    {
        CopyCorpse(ragdoll, __instance);
    }
    /// <summary>
    /// Replaces the tombstone setup call with SetupTomb, which also receives the dying player
    /// through the inserted ldarg.0.
    /// </summary>
    private static IEnumerable<CodeInstruction> TombIL(IEnumerable<CodeInstruction> instructions) =>
        Rewrite(instructions, HealthDependencies.Tomb, code =>
        {
            int setup = Anchor(code, HealthDependencies.SetupTomb);
            var move = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[setup]);
            code[setup] = new CodeInstruction(OpCodes.Call, Patch(nameof(SetupTomb)));
            code.Insert(setup, move);
            return code;
        });
    /// <summary>
    /// Runs the game's setup first, then copies lethal data to the tomb.
    /// </summary>
    private static void SetupTomb(TombStone tomb, string name, long id, Player player)
    {
        TombSetup.Call(tomb, name, id);
        CopyCorpse(tomb, player);
    }
    private static Func<long, uint, ZDOID> makeRecordId;
    /// <summary>
    /// Server-side lookup of a victim record by key. It works only on the server, for a valid key
    /// whose user is in the known-users list. The record-id constructor is bound on first use and
    /// cleared in CloseRequests.
    /// </summary>
    private static ZDO LookupCreditRecord(ObjectKey key)
    {
        ZNet world = Net.Get();
        if (world == null || !ServerRole.Call(world) || !key.IsValid ||
            !KnownUsers.Get().Contains(key.User)) return null;
        ZDOMan records = Records.Get();
        if (records == null) return null;
        makeRecordId ??= Bind.Constructor<long, uint, ZDOID>(OwnerDependencies.Key);
        return FindRecord.Call(records, makeRecordId(key.User, key.Id));
    }
    /// <summary>
    /// Uses the live ledger only when this server owns the record in the same world, key and
    /// revision. Otherwise the ledger is rebuilt from the record's bytes.
    /// </summary>
    private static CreditLedger ServerLedger(ZDO data, ObjectKey key)
    {
        if (states.TryGetValue(data, out VictimState state) &&
            ReferenceEquals(Net.Get(), state.World) && state.Key.Equals(key) &&
            state.Revision == Revision.Get(data) && OwnerId.Call(data) == LocalPeer.Call())
            return state.Ledger;
        return ReceivedLedger(data);
    }
    public static int ReadContributions(ObjectKey key, List<Contribution> into)
    {
        return ServiceGate.Run<int>(CreditService, "reading server contribution data", () =>
        {
            ZDO data = LookupCreditRecord(key);
            return data == null || into == null ? 0 : ServerLedger(data, key).Read(into);
        }, 0);
    }
    public static bool TryReadKill(ObjectKey key, out KillReport report)
    {
        report = ServiceGate.Run<KillReport>(CreditService, "reading server kill data", () =>
        {
            ZDO data = LookupCreditRecord(key);
            return data != null && ReadLethal(data, out LethalHit lethal)
                ? ServerLedger(data, key).Report(lethal, true) : null;
        }, null);
        return report != null;
    }
    /// <summary>
    /// Registers credit requests with the owner router if one exists. Without a router, requested
    /// hits stay inactive.
    /// </summary>
    internal static void OpenRequests()
    {
        if (OwnerNetwork.Router == null) return;
        requestedHits = new RequestedHits();
        creditRequests = new CreditRequests(requestedHits, Callbacks.Guard);
        OwnerNetwork.Router.Register(CreditRequests.Key, creditRequests);
    }
    /// <summary>
    /// Registers the existing credit-request handler with a new router. Nothing happens when
    /// requests were never opened.
    /// </summary>
    internal static void ReopenRequests(OwnerRouter router)
    {
        if (creditRequests != null) router.Register(CreditRequests.Key, creditRequests);
    }
    internal static void CloseRequests()
    {
        requestedHits = null;
        creditRequests = null;
        makeRecordId = null;
    }
    /// <summary>
    /// Serializes hits for owner requests and replays them on the owner. A weak spot is sent as an
    /// index because the hit's collider cannot travel between peers.
    /// </summary>
    private sealed class RequestedHits : ICreditHits
    {
        private readonly GameMethod<StreamHit> write = Bind.Method<StreamHit>(CreditDependencies.EncodeHit);
        private readonly GameMethod<StreamHit> read = Bind.Method<StreamHit>(CreditDependencies.DecodeHit);
        private readonly GameMethod<Func<ZPackage, byte[]>> bytes =
            Bind.Method<Func<ZPackage, byte[]>>(NetDependencies.Bytes);
        private readonly Func<byte[], ZPackage> package = Bind.Constructor<byte[], ZPackage>(
            NetDependencies.Package);
        private readonly Func<float, HitData> makeHit = Bind.Constructor<float, HitData>(
            CreditDependencies.MakeHit);
        private readonly GameMethod<Func<Character, Collider, short>> findWeakSpot =
            Bind.Method<Func<Character, Collider, short>>(CreditDependencies.FindWeakSpot);
        private readonly GameField<Character, WeakSpot[]> weakSpots =
            Bind.Field<Character, WeakSpot[]>(CreditDependencies.WeakSpots);
        private readonly GameField<WeakSpot, Collider> spotCollider =
            Bind.Field<WeakSpot, Collider>(CreditDependencies.WeakSpotCollider);
        private readonly GameField<HitData, Collider> hitCollider =
            Bind.Field<HitData, Collider>(CreditDependencies.HitCollider);
        private readonly GameField<HitData, short> weakSpot =
            Bind.Field<HitData, short>(CreditDependencies.HitWeakSpot);

        private delegate void StreamHit(HitData hit, ref ZPackage package);
        /// <summary>
        /// Index of the weak spot hit on the target's collider, or -1 when the target has no valid
        /// view.
        /// </summary>
        private short Resolve(Character target, HitData hit)
        {
            ZNetView view = target != null ? View.Get(target) : null;
            return view && Valid.Call(view) ? findWeakSpot.Call(target, hitCollider.Get(hit)) : (short)-1;
        }
        /// <summary>
        /// Turns the received weak-spot index back into that spot's collider on this peer. An index
        /// that finds no spot leaves the hit without a collider.
        /// </summary>
        private void Restore(Character body, HitData hit)
        {
            WeakSpot spot = WeakSpots.At(weakSpots.Get(body), weakSpot.Get(hit));
            hitCollider.Set(hit, spot != null ? spotCollider.Get(spot) : null);
        }
        /// <summary>
        /// Encodes a hit and its credit for sending. The hit's weak-spot field is swapped for the
        /// resolved index only while writing and restored afterwards. An invalid source, oversized
        /// credit or a text-encoding failure returns null with a refusal reason.
        /// </summary>
        internal byte[] Encode(Character target, HitData hit, CreditTag tag, out string refusal)
        {
            refusal = "Invalid hit or credit source";
            if (hit == null || !tag.Source.IsValid) return null;
            if (!tag.Fits || !CreditLedger.Fits(HitSkill(hit), 32))
            {
                refusal = "CreditTooLarge";
                return null;
            }
            ZPackage buffer = package(Array.Empty<byte>());
            short previous = weakSpot.Get(hit);
            weakSpot.Set(hit, Resolve(target, hit));
            try { write.Call(hit, ref buffer); }
            catch (EncoderFallbackException) { return null; }
            finally { weakSpot.Set(hit, previous); }
            return CreditRequests.Encode(tag, bytes.Call(buffer));
        }
        /// <summary>
        /// A request is live only for a ready character in a loaded scene whose record key equals
        /// the request target and which is the body loaded for that record.
        /// </summary>
        public bool Live(OwnerRequest request) => ServiceGate.Run<bool>(CreditService,
            "checking the requested hit target", () =>
            {
                if (!Installed || request.Body is not Character c || !Ready(c) || !BodyWorld.Scene.Get()) return false;
                ZDOID id = RecordId.Get(Zdo.Call(View.Get(c)));
                return PeerNetwork.Key(id).Equals(request.Target) && ReferenceEquals(BodyWorld.Loaded(id), c);
            }, false);
        /// <summary>
        /// Rebuilds a hit from the request bytes. A valid attacker key from an unknown user is
        /// rejected with null.
        /// </summary>
        public object Decode(byte[] data, ObjectKey attacker) => ServiceGate.Run<HitData>(
            CreditService, "decoding a requested hit", () =>
            {
                if (attacker.IsValid && !KnownUsers.Get().Contains(attacker.User)) return null;
                HitData hit = makeHit(0);
                ZPackage buffer = package(data);
                read.Call(hit, ref buffer);
                return hit;
            }, null);
        /// <summary>
        /// Replays a decoded hit on a live target with its restored weak spot, through TryHit with
        /// the sender's credit. Success means the hit was submitted, not that damage landed.
        /// </summary>
        public bool Apply(OwnerRequest request, byte[] data, ObjectKey attacker,
            CreditTag credit)
        {
            if (!(Decode(data, attacker) is HitData hit) || !Live(request)) return false;
            Character body = (Character)request.Body;
            if (!ServiceGate.Run<bool>(CreditService, "restoring a requested hit's weak spot", () =>
            {
                Restore(body, hit);
                return true;
            }, false)) return false;
            TryHit(body, hit, credit, out HealthSubmission result);
            return result == HealthSubmission.Submitted;
        }
        public void Warn(string message) => Game.VolundPlugin.Warn(message);
    }
    private static RequestedHits requestedHits;
    private static CreditRequests creditRequests;
    /// <summary>
    /// Opens the credit-request gate for a source. The gate function's string result is handled by
    /// CreditRequests. Requests must have been opened first.
    /// </summary>
    public static IDisposable AcceptCredit(Source owner,
        Func<CreditRequest, string> gate)
    {
        Api.Require("owner-requests");
        Api.Require(CreditService);
        if (creditRequests == null)
            throw new ServiceUnavailableException(new ServiceStatus(CreditService,
                ServiceState.Disabled, null, "Requested hits are inactive."));
        return creditRequests.Accept(owner, gate);
    }
    /// <summary>
    /// Encodes a requested hit and sends it to the victim's holder. A refusal found while encoding
    /// is answered locally when the service and network are live. Otherwise the payload is sent as
    /// encoded, even if it is null.
    /// </summary>
    public static OwnerRequestTicket RequestHit(Character target, HitData hit,
        CreditTag credit, Action<OwnerAnswer> answered)
    {
        string refusal = null;
        byte[] payload = ServiceGate.Run<byte[]>(CreditService, "encoding a requested hit",
            () => requestedHits?.Encode(target, hit, credit, out refusal), null);
        if (payload == null && refusal != null && Api.IsUsable(CreditService) &&
            OwnerNetwork.Live is { } network) return network.Refuse(refusal, answered);
        ObjectKey holder = ServiceGate.Run<ObjectKey>(CreditService, "identifying the requested victim",
            () => PeerNetwork.KeyOf(target), default);
        return OwnerRequests.Send(CreditRequests.Key, holder, payload, 5, answered);
    }
    private const string SplitPart = "health.split";
    private static string s_splitFault;
    private static Hook s_splitHook;
    /// <summary>
    /// Installs the status-damage split only when all eleven dependencies resolved. The transpiler
    /// goes on only if the finalizer that settles its payment was installed.
    /// </summary>
    private static void InstallSplit(Service s)
    {
        Dependency missing = new Dependency[]
        {
            HealthDependencies.SplitFire,
            HealthDependencies.SplitSpirit,
            HealthDependencies.SplitPoison,
            HealthDependencies.TakenRate,
            HealthDependencies.PlayerDamageRate,
            HealthDependencies.GameInstance,
            HealthDependencies.EnemyDifficulty,
            CreditDependencies.Manager,
            CreditDependencies.Lookup,
            CreditDependencies.Remaining,
            CreditDependencies.PoisonHash,
        }.FirstOrDefault(d => d.Resolved == null);
        if (missing != null)
        {
            SwitchSplitOff("installing the status-damage stage",
                new DependencyUnavailableException(missing, "it did not pass the start-up self-check."));
            return;
        }
        Action<Exception> failed = e => SwitchSplitOff("installing the status-damage stage", e);
        if (Hooks.Finalizer(s, HealthDependencies.RpcDamage, Patch(nameof(EndRouted)), 400, failed) != null)
            s_splitHook = Hooks.Transpiler(s, HealthDependencies.RpcDamage, Patch(nameof(SplitIL)), failed);
    }
    /// <summary>
    /// Disposes the split transpiler hook, which Shutdown does first.
    /// </summary>
    private static void RemoveSplitBeforeItsCheckpoint()
    {
        s_splitHook?.Dispose();
        s_splitHook = null;
    }
    /// <summary>
    /// Only the first fault is recorded, and it reports the health service as degraded under the
    /// split part. StatusDamage and SplitIL then stop doing anything.
    /// </summary>
    private static void SwitchSplitOff(string what, Exception e)
    {
        if (s_splitFault != null) return;
        s_splitFault = what;
        ServiceStates.Degrade("health", SplitPart, what, e);
    }
    /// <summary>
    /// The split depends on EarlyIL's routed checkpoint, which marks its payment as reached. If the
    /// instructions lack that call, or the rewrite throws, the split is switched off and the
    /// handler is left as it was.
    /// </summary>
    private static IEnumerable<CodeInstruction> SplitIL(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> original = instructions.ToList();
        if (s_splitFault != null || !ServiceStates.UsableWithoutTestOutages("health")) return original;
        MethodInfo checkpoint = Patch(nameof(ContinueRouted));
        if (!original.Any(i => i.Calls(checkpoint)))
        {
            SwitchSplitOff("rebuilding " + HealthDependencies.RpcDamage.Id +
                " without the routed checkpoint", new InvalidOperationException(
                "health.split: " + HealthDependencies.RpcDamage.Id +
                " was rebuilt without health's routed checkpoint, which marks and checks the stage's payment."));
            return original;
        }
        try
        {
            return RewriteSplit(original.Select(i => new CodeInstruction(i)).ToList());
        }
        catch (Exception error)
        {
            SwitchSplitOff("matching " + HealthDependencies.RpcDamage.Id + " IL for status damage", error);
            return original;
        }
    }
    /// <summary>
    /// Inserts StatusDamage right before the handler reads the hit's damage channels for the poison
    /// field. That read must be unique, be preceded by ldarg.2 and a channels load, and come before
    /// the apply call.
    /// </summary>
    private static List<CodeInstruction> RewriteSplit(List<CodeInstruction> code)
    {
        FieldInfo poison = Bind.Resolved<FieldInfo>(HealthDependencies.SplitPoison);
        FieldInfo channels = Bind.Resolved<FieldInfo>(HealthDependencies.Channels);
        List<int> reads = Enumerable.Range(0, code.Count)
            .Where(i => code[i].opcode == OpCodes.Ldfld && code[i].LoadsField(poison)).ToList();
        if (reads.Count != 1)
            throw new InvalidOperationException(
                $"{SplitPart}: expected one read of {HealthDependencies.SplitPoison.Id}, found {reads.Count}.");
        int start = reads[0] - 2;
        if (start < 0 || code[start].opcode != OpCodes.Ldarg_2 || !code[start + 1].LoadsField(channels, true) ||
            start > Anchor(code, HealthDependencies.Apply))
            throw new InvalidOperationException(
                "health.split: expected the hit's damage channels read before ApplyDamage.");
        code.InsertRange(start, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[start]),
            new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Call, Patch(nameof(StatusDamage))),
        });
        return code;
    }
    /// <summary>
    /// Runs split rules only when some exist. Any exception switches the split off rather than
    /// escaping into the damage handler.
    /// </summary>
    private static void StatusDamage(Character c, HitData hit)
    {
        if (!Rules.HasSplitRules || s_splitFault != null || !Installed || hit == null) return;
        try
        {
            RunStatusDamage(c, hit);
        }
        catch (Exception e)
        {
            SwitchSplitOff("running status-damage rules", e);
        }
    }
    /// <summary>
    /// Builds the fire, spirit and poison parts plus the remaining poison, all scaled by the damage
    /// rate, and asks the split rules for an accepted total. When it differs, each channel is
    /// rescaled by DamageSplit.Scale. Status ticks, a non-positive rate and a non-positive total
    /// are skipped.
    /// </summary>
    private static void RunStatusDamage(Character c, HitData hit)
    {
        if (!Ready(c)) return;
        DamageDelivery delivery = Delivery(c, hit);
        if (delivery.StatusTick) return;
        float rate = DamageRate(c);
        if (!(rate > 0)) return;
        FieldInfo[] parts =
        {
            Bind.Resolved<FieldInfo>(HealthDependencies.SplitFire),
            Bind.Resolved<FieldInfo>(HealthDependencies.SplitSpirit),
            Bind.Resolved<FieldInfo>(HealthDependencies.SplitPoison),
        };
        ref HitData.DamageTypes channels = ref Channels.Ref(hit);
        object boxed = channels;
        float Part(int p) => (float)parts[p].GetValue(boxed);
        var split = new DamageSplit(Part(0) * rate, Part(1) * rate, Part(2) * rate, PoisonLeft(c) * rate);
        float total = split.Total;
        if (!(total > 0)) return;
        // The split has its own payment delivery, separate from the hit's. It is created once per
        // hit and reused if the handler runs again for the same hit.
        DamageDelivery payment = delivery.SplitPayment ??= new DamageDelivery();
        float accepted = Rules.RunSplitTotal(Cause(c, hit, delivery), split, Ready, payment);
        if (accepted == 0 && Ready(c) && payment.PaymentAccepted)
            payment.Applied = true;
        if (accepted == total) return;
        boxed = channels;
        foreach (FieldInfo part in parts)
            part.SetValue(boxed, DamageSplit.Scale((float)part.GetValue(boxed), accepted, total));
        channels = (HitData.DamageTypes)boxed;
    }
    /// <summary>
    /// Players use the global damage-taken rate. Other characters use the enemy difficulty at their
    /// position times the player damage rate, or 0 without a game instance, which skips the split.
    /// </summary>
    private static float DamageRate(Character c)
    {
        if (c is Player) return TakenRate.Get();
        global::Game game = GameInstance.Get();
        return game ? EnemyDifficulty.Call(game, c.transform.position) * PlayerDamageRate.Get() : 0;
    }
    /// <summary>
    /// Remaining damage of the poison effect currently on the character, never negative. It is 0
    /// without one.
    /// </summary>
    private static float PoisonLeft(Character c)
    {
        return Lookup.Call(Effects.Get(c), PoisonHash.Get()) is SE_Poison poison
            ? Math.Max(0, Remaining.Get(poison)) : 0;
    }
    /// <summary>
    /// Reached through the routed checkpoint. It marks the split payment as applied when this hit
    /// has one.
    /// </summary>
    private static void SplitReached(Character c, HitData hit)
    {
        if (hit != null && Deliveries.TryGetValue(c, out var table) &&
            table.TryGetValue(hit, out DamageDelivery delivery) && delivery.SplitPayment != null)
            delivery.SplitPayment.Applied = true;
    }
    /// <summary>
    /// Finalizer on the damage handler. An exception withdraws the applied mark before the split
    /// payment settles, so a handler that threw is not treated as having delivered split damage.
    /// </summary>
    private static void EndRouted(Character __instance, HitData hit, Exception __exception)
    {
        if (hit == null || !Deliveries.TryGetValue(__instance, out var table) ||
            !table.TryGetValue(hit, out DamageDelivery delivery) || delivery.SplitPayment == null) return;
        if (__exception != null) delivery.SplitPayment.Applied = false;
        delivery.SplitPayment.Settle(Callbacks.Guard, Game.VolundPlugin.Warn);
    }
    /// <summary>
    /// Set by Install and cleared by Shutdown. Read only through Installed, which also requires a
    /// usable health service.
    /// </summary>
    private static bool _installed;
}
