/*
 * Accumulates per-life damage credit and effect appliers for one victim, freezes them at death
 * into a byte-bounded record, and keeps a separate small, expiring summary for display.
 * CreditLedger merges contributions and trims the oldest until its entry and byte budgets hold.
 * Freeze must come before Report or Encode, and after it Add and AppliedEffect do nothing. Decode
 * accepts a record only when every field validates, and otherwise returns an empty ledger.
 * CreditSummary keeps at most five damage rows and four effect appliers, publishes on a one-second
 * throttle unless a change is urgent, and can hand its rows and appliers to a ledger through
 * Inherit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using Volund.Contracts;

namespace Volund.Control
{
    // Authority-only in-memory accounting. The replicated credit summary is a lossy editorial view and
    // is never an input to death-history finality.
    internal sealed class CreditLedger
    {
        internal const string Key = "volund.health.credit.v1";
        /// <summary>
        /// Byte budget for the encoded entries; Add counts one reserved byte on top of the rows, so
        /// the rows themselves get at most 1023 bytes.
        /// </summary>
        internal const int LedgerBytes = 1024;
        internal const int MaxEntries = 16;
        /// <summary>
        /// Level (int), max health (float) and tamed flag (one byte) make 9 bytes, present only in
        /// version 2 records.
        /// </summary>
        private const int VictimFactsBytes = sizeof(int) + sizeof(float) + 1;
        /// <summary>
        /// Header 1+16+12+4+8+8+12, the 9 fact bytes, the count byte, 1023 entry bytes and the
        /// terminator total 1095 bytes, the largest record Decode accepts.
        /// </summary>
        internal const int MaxBytes = 1 + 16 + 12 + 4 + 8 + 8 + 12 + VictimFactsBytes + 1 + (LedgerBytes - 1) + 1;
        /// <summary>
        /// Throws on invalid text instead of substituting, so Fits rejects lone surrogates and
        /// Decode rejects malformed bytes through the caught ArgumentException.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        internal Guid DeathId;
        internal ObjectKey Victim;
        internal int Prefab;
        internal long VictimPlayer;
        internal double At;
        internal Vector3 Position;
        /// <summary>
        /// Victim level, finite max health and tamed flag captured by Freeze and written right
        /// after the position.
        /// </summary>
        private (int, float, bool) facts;
        /// <summary>
        /// Ordered from least to most recently touched; Add moves a merged row to the end and
        /// evicts from the front.
        /// </summary>
        private readonly List<Contribution> entries = new List<Contribution>();
        /// <summary>
        /// Latest applier per effect hash, most recent last; Freeze clears it.
        /// </summary>
        private readonly List<(int Hash, long Player, double At)> effects = new List<(int, long, double)>();

        internal static bool Fits(string value, int limit)
        {
            // UTF-8 never yields fewer bytes than there are UTF-16 chars, so a string longer than
            // the limit in chars is rejected before any bytes are counted.
            if (value == null || value.Length > limit) return false;
            try { return Utf8.GetByteCount(value) <= limit; } catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// Zero means no applier is recorded for the hash.
        /// </summary>
        internal long Applier(int hash)
        {
            int at = effects.FindIndex(e => e.Hash == hash);
            return at < 0 ? 0 : effects[at].Player;
        }
        internal bool AppliersFull => effects.Count == MaxEntries;

        /// <summary>
        /// Drops appliers whose hash the predicate no longer reports as active.
        /// </summary>
        internal void ForgetInactive(Predicate<int> active) => effects.RemoveAll(e => !active(e.Hash));

        internal void AppliedEffect(int hash, long player, double at)
        {
            // Appliers are fixed once the life is frozen.
            if (DeathId != Guid.Empty) return;
            int existing = effects.FindIndex(e => e.Hash == hash);
            // Re-reporting the newest entry unchanged is a no-op, avoiding a remove and re-add.
            if (existing >= 0 && existing == effects.Count - 1 && effects[existing].Player == player && effects[existing].At == at) return;
            // A known hash is removed either way and player 0 leaves it cleared; an unknown hash
            // with player 0 has nothing to do.
            if (existing >= 0) effects.RemoveAt(existing);
            else if (player == 0) return;
            if (player != 0)
            {
                // At 16 appliers the oldest, at index 0, gives way to the new one.
                if (effects.Count == MaxEntries) effects.RemoveAt(0);
                effects.Add((hash, player, at));
            }
        }

        /// <summary>
        /// 48 fixed bytes per encoded row: player 8, contributor 12, kind 1, three one-byte length
        /// prefixes, two timestamps 16, damage 4 and count 4, plus the UTF-8 text.
        /// </summary>
        private static int Size(Contribution entry) => 48 +
            Utf8.GetByteCount(entry.SourceKey) + Utf8.GetByteCount(entry.Marker) + Utf8.GetByteCount(entry.Skill);
        /// <summary>
        /// Appends as given, without the frozen check, merging or trimming that Add applies.
        /// </summary>
        internal void Inherit(Contribution row) => entries.Add(row);

        internal void Add(long player, ObjectKey key, ContributionKind kind, string source, string marker, string skill, double now, float removed)
        {
            if (DeathId != Guid.Empty) return;
            // Rows merge on player, contributor, kind and source; summary-only rows never match,
            // so inherited summary credit stays a separate row.
            int at = entries.FindIndex(e => !e.SummaryOnly && e.PlayerId == player && e.Contributor.Equals(key) && e.Kind == kind && e.SourceKey == source);
            Contribution old = at < 0 ? default : entries[at];
            if (at >= 0) entries.RemoveAt(at);
            // The merged row goes to the end, keeps its first time, takes the new marker and
            // skill, and adds damage and one hit; e.g. 12 damage over 2 hits plus 8 becomes 20
            // over 3.
            entries.Add(new Contribution(
                player, key, kind, source, marker, skill, at < 0 ? now : old.FirstAt, now,
                old.Damage + removed, old.Count + 1, false));
            // Starts at 1 for the reserved byte.
            int bytes = 1;
            foreach (Contribution entry in entries) bytes += Size(entry);
            // Evicts least recently touched rows until at most 16 remain and the total fits 1024;
            // e.g. rows carrying 208 text bytes weigh 256 each, so a fourth gives 1 + 4×256 = 1025
            // and the oldest goes. A single row over the budget is dropped too.
            while (entries.Count > MaxEntries || bytes > LedgerBytes)
            {
                bytes -= Size(entries[0]);
                entries.RemoveAt(0);
            }
        }

        // Death-only accounting remains memory-only. It still never touches live creatures, saves,
        // player state, or far records, and an ingress failure cannot retain a partial death fact set.
        internal void Freeze(Guid id, ObjectKey victim, int prefab, long player, double now,
            Vector3 position, (int Level, float MaxHealth, bool Tamed) facts = default)
        {
            // Freezing happens once per life; later calls keep the first death's facts.
            if (DeathId != Guid.Empty) return;
            // Setting DeathId is what turns Add and AppliedEffect off and lets Report and Encode
            // proceed.
            DeathId = id; Victim = victim; Prefab = prefab; VictimPlayer = player; At = now; Position = position;
            // The local wire ceilings are finite; untrusted event input must not enter finality or drafts.
            this.facts = (facts.Level, Finite(facts.MaxHealth) ? facts.MaxHealth : 0f, facts.Tamed);
            effects.Clear(); // no further state-transition application can arrive after this life's freeze
        }

        internal void Recover()
        {
            // Nothing to roll back when unfrozen and empty. Only DeathId and the two lists reset;
            // Victim, Position, facts and the other victim fields keep their last values.
            if (DeathId == Guid.Empty && entries.Count == 0 && effects.Count == 0) return;
            // A failed spawn/save has no accepted victim. Roll back its whole aggregate, including
            // ceiling partials, and never emit durable resolution state for a non-finalized life.
            DeathId = Guid.Empty; entries.Clear(); effects.Clear();
        }

        /// <summary>
        /// Rebuilds a ledger from a report and encodes it; contributions are copied as they stand,
        /// without Add's merging or byte trimming.
        /// </summary>
        internal static byte[] EncodeFrozen(KillReport report)
        {
            CreditLedger ledger = new CreditLedger();
            ledger.entries.AddRange(report.Contributions);
            ledger.Freeze(report.KillId, report.Victim, report.VictimPrefab,
                report.VictimPlayerId, report.At, report.Position,
                (report.VictimLevel, report.VictimMaxHealth, report.VictimTamed));
            return ledger.Encode();
        }

        // Pure, bounded slice; summary-only rows and effect suffixes are excluded from finality.
        internal KillReport Report(LethalHit lethal, bool complete = true, PeerConnection reporter = default)
        {
            // Only the frozen life whose DeathId equals the lethal hit's id can report; any other
            // hit yields null. Entries are copied into a new array.
            if (lethal.HitId == Guid.Empty || DeathId != lethal.HitId) return null;
            return new KillReport(Victim, Prefab, VictimPlayer, At, Position, lethal, entries.ToArray(),
                complete, reporter, facts);
        }
        /// <summary>
        /// Appends entries in ledger order and returns how many were added.
        /// </summary>
        internal int Read(List<Contribution> into) { into.AddRange(entries); return entries.Count; }

        internal byte[] Encode()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(stream, Utf8, true))
            {
                if (DeathId == Guid.Empty) throw new InvalidOperationException("Only a frozen ledger can be encoded.");
                // Version 2 layout: guid, victim key as 8-byte user and 4-byte id, prefab, victim
                // player, time, position, then the 9 fact bytes; Decode reads fields in exactly
                // this order.
                w.Write((byte)2); w.Write(DeathId.ToByteArray()); w.Write(Victim.User); w.Write(Victim.Id);
                w.Write(Prefab); w.Write(VictimPlayer); w.Write(At);
                w.Write(Position.X); w.Write(Position.Y); w.Write(Position.Z);
                w.Write(facts.Item1); w.Write(facts.Item2); w.Write(facts.Item3);
                // Count is one byte; Decode rejects more than 16.
                w.Write((byte)entries.Count);
                foreach (Contribution e in entries)
                {
                    w.Write(e.PlayerId); w.Write(e.Contributor.User); w.Write(e.Contributor.Id);
                    // Kind takes the low seven bits and the summary-only flag the top bit.
                    w.Write((byte)((int)e.Kind | (e.SummaryOnly ? 0x80 : 0)));
                    // BinaryWriter prefixes each string with its length, a single byte below 128,
                    // which ReadText reads back as one byte.
                    w.Write(e.SourceKey); w.Write(e.Marker); w.Write(e.Skill);
                    w.Write(e.FirstAt); w.Write(e.LastAt); w.Write(e.Damage); w.Write(e.Count);
                }
                // Zero terminator; Decode requires it to be the final byte.
                w.Write((byte)0); return stream.ToArray();
            }
        }
        private static string ReadText(BinaryReader r, int limit)
        {
            // Limits of 64 or 32 keep lengths under 128, where the writer's prefix is one byte. A
            // short read throws EndOfStreamException and invalid UTF-8 a decoder exception, both
            // caught by Decode.
            int n = r.ReadByte(); if (n > limit) throw new FormatException("Oversized credit field.");
            byte[] bytes = r.ReadBytes(n); if (bytes.Length != n) throw new EndOfStreamException();
            return Utf8.GetString(bytes);
        }
        // A valid prefix until a terminator/trailing byte is proven; invalid durable data yields no assists.
        internal static CreditLedger Decode(byte[] data)
        {
            // Every rejection returns this empty, unfrozen ledger, so bad data contributes no
            // entries.
            CreditLedger ledger = new CreditLedger();
            if (data == null || data.Length > MaxBytes) return ledger;
            try { using (MemoryStream stream = new MemoryStream(data, false)) using (BinaryReader r = new BinaryReader(stream, Utf8))
            {
                // Fields fill a separate ledger that is returned only after the terminator and
                // length checks pass.
                CreditLedger decoded = new CreditLedger();
                byte version = r.ReadByte();
                // Version 1 lacks the 9 fact bytes, so its ceiling is 1086 bytes.
                if (version < 1 || version > 2 || version == 1 && data.Length > MaxBytes - VictimFactsBytes) return ledger;
                // Fewer than 16 bytes makes the Guid constructor throw ArgumentException, which is
                // caught below.
                decoded.DeathId = new Guid(r.ReadBytes(16));
                decoded.Victim = new ObjectKey(r.ReadInt64(), r.ReadUInt32());
                decoded.Prefab = r.ReadInt32(); decoded.VictimPlayer = r.ReadInt64(); decoded.At = r.ReadDouble();
                decoded.Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (version == 2)
                {
                    int level = r.ReadInt32();
                    float maxHealth = r.ReadSingle();
                    // Tamed must be exactly 0 or 1.
                    byte tamed = r.ReadByte(); if (!Finite(maxHealth) || tamed > 1) return ledger;
                    decoded.facts = (level, maxHealth, tamed == 1);
                }
                if (decoded.DeathId == Guid.Empty || !decoded.Victim.IsValid || !Finite(decoded.At) ||
                    !Finite(decoded.Position.X) || !Finite(decoded.Position.Y) || !Finite(decoded.Position.Z)) return ledger;
                // At most 16 rows, matching MaxEntries.
                int count = r.ReadByte(); if (count > MaxEntries) return ledger;
                for (int i = 0; i < count; i++)
                {
                    long player = r.ReadInt64(); ObjectKey key = new ObjectKey(r.ReadInt64(), r.ReadUInt32());
                    byte raw = r.ReadByte();
                    // Arguments evaluate left to right, so the reads follow the written order of
                    // strings, times, damage and count.
                    Contribution entry = new Contribution(player, key, (ContributionKind)(raw & 0x7f),
                        ReadText(r, 64), ReadText(r, 64), ReadText(r, 32), r.ReadDouble(), r.ReadDouble(),
                        r.ReadSingle(), r.ReadInt32(), (raw & 0x80) != 0);
                    // Rejects unknown kinds, negative, NaN or infinite damage and non-finite
                    // times. Summary-only rows need zero count, an invalid contributor, empty
                    // texts and equal times; other rows need a count of at least 1. A second row
                    // with the same flag, player, contributor, kind and source is a duplicate.
                    if (!Enum.IsDefined(typeof(ContributionKind), entry.Kind) || !(entry.Damage >= 0) || float.IsInfinity(entry.Damage) ||
                        !Finite(entry.FirstAt) || !Finite(entry.LastAt) ||
                        (entry.SummaryOnly ? entry.Count != 0 || key.IsValid || entry.SourceKey.Length + entry.Marker.Length + entry.Skill.Length != 0 || entry.FirstAt != entry.LastAt : entry.Count < 1) ||
                        decoded.entries.Exists(p => p.SummaryOnly == entry.SummaryOnly && p.PlayerId == player && p.Contributor.Equals(key) && p.Kind == entry.Kind && p.SourceKey == entry.SourceKey)) return ledger;
                    decoded.entries.Add(entry);
                }
                // The terminator must be zero and the final byte; trailing data rejects the whole
                // record.
                if (r.ReadByte() != 0) return ledger; return stream.Position == stream.Length ? decoded : ledger;
            } } catch (IOException) { return ledger; } catch (FormatException) { return ledger; } catch (ArgumentException) { return ledger; }
        }
        /// <summary>
        /// Rejects NaN and both infinities; floats widen to double here.
        /// </summary>
        private static bool Finite(double x) => !double.IsInfinity(x) && !double.IsNaN(x);
    }

    // The volatile editorial surface. Its chunks are central-owned when a holder forgets them directly,
    // are dropped on migration rather than served as resurrected content, and expire after 60 seconds.
    internal sealed class CreditSummary
    {
        internal const string Key = "volund.health.summary.v1";
        /// <summary>
        /// Largest encoding: 6 header bytes plus 9 players × 8, 5 rows × 4 and 4 effects × 6 gives
        /// 122.
        /// </summary>
        internal const int Maximum = 122;
        /// <summary>
        /// Seconds an entry stays after its last update.
        /// </summary>
        internal const int Lifetime = 60;
        /// <summary>
        /// One row per player and kind, with the second of its last update and damage capped at
        /// 65535.
        /// </summary>
        private readonly List<(long Player, ContributionKind Kind, uint Second, float Damage)> rows = new List<(long, ContributionKind, uint, float)>();
        private readonly List<(int Hash, long Player, uint Second)> effects = new List<(int, long, uint)>();
        /// <summary>
        /// Forces the next publish; nextWrite is the elapsed time before which non-urgent changes
        /// wait.
        /// </summary>
        private bool urgent;
        private double nextWrite;
        internal bool Empty => rows.Count == 0 && effects.Count == 0;
        internal double Expires
        {
            // Latest update second plus 60; an empty summary gives 60.
            get { uint expires = 0; foreach (var row in rows) expires = Math.Max(expires, row.Second); foreach (var effect in effects) expires = Math.Max(expires, effect.Second); return expires + Lifetime; }
        }
        internal bool Dirty { get; private set; }
        /// <summary>
        /// Floors to whole seconds, clamped to the uint range.
        /// </summary>
        private static uint Second(double now) => (uint)Math.Min(uint.MaxValue, Math.Max(0, Math.Floor(now)));
        /// <summary>
        /// Age in seconds capped at 255, and zero for a future time; e.g. now 130 and at 100 give
        /// 30.
        /// </summary>
        private static int Age(uint now, uint at) => (int)Math.Min((uint)byte.MaxValue, now > at ? now - at : 0u);

        internal void Add(long player, ContributionKind kind, double now, float damage)
        {
            // Dropping expired rows first keeps their damage out of a merge.
            Expire(now);
            int at = rows.FindIndex(r => r.Player == player && r.Kind == kind);
            // Merging adds the old damage and moves the row to the end; only a new player and kind
            // pair makes the change urgent.
            if (at >= 0) { damage += rows[at].Damage; rows.RemoveAt(at); } else urgent = true;
            // Damage caps at 65535 so it fits the ushort encoding; e.g. 65000 plus 1000 stores
            // 65535.
            rows.Add((player, kind, Second(now), Math.Min(ushort.MaxValue, damage)));
            // Over five rows, the first row whose player also has a later row is removed, keeping
            // players distinct; if every player is distinct the oldest row goes. E.g. A, B, A, C,
            // D, E drops the first A.
            if (rows.Count > 5)
            {
                int oldest = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    long candidate = rows[i].Player;
                    if (rows.FindLastIndex(r => r.Player == candidate) > i) { oldest = i; break; }
                }
                rows.RemoveAt(oldest);
            }
            Dirty = true;
        }
        internal void Effect(int hash, long player, double now)
        {
            Expire(now);
            int at = effects.FindIndex(e => e.Hash == hash);
            // Clearing an unknown hash changes nothing.
            if (at < 0 && player == 0) return;
            // Only a new hash or a different applier is urgent; refreshing the same applier waits
            // for the throttle.
            bool changed = at < 0 || effects[at].Player != player;
            if (at >= 0) effects.RemoveAt(at);
            if (player != 0)
            {
                // Four appliers at most; the oldest goes first.
                if (effects.Count == 4) effects.RemoveAt(0);
                effects.Add((hash, player, Second(now)));
            }
            Dirty = true; urgent |= changed;
        }
        // Residency ceilings govern only summaries and never death history.
        internal void ForgetMissingAppliers(CreditLedger ledger)
        {
            // Removes effects with no applier left in the ledger; nothing is marked when none are
            // removed.
            if (effects.RemoveAll(e => ledger.Applier(e.Hash) == 0) == 0) return;
            Dirty = urgent = true;
        }
        internal void Expire(double now)
        {
            uint second = Second(now);
            // Entries 60 or more seconds old expire, and any removal calls for prompt publishing.
            bool changed = rows.RemoveAll(r => Age(second, r.Second) >= Lifetime) != 0;
            changed |= effects.RemoveAll(e => Age(second, e.Second) >= Lifetime) != 0;
            Dirty |= changed; urgent |= changed;
        }
        internal void Clear()
        {
            // An empty summary stays clean, so clearing it publishes nothing.
            if (Empty) return;
            rows.Clear(); effects.Clear(); Dirty = urgent = true;
        }
        /// <summary>
        /// Urgent changes publish at once, others at most once per elapsed second.
        /// </summary>
        internal bool Due(double elapsed) => Dirty && (urgent || elapsed >= nextWrite);
        internal void Published(double elapsed) { Dirty = urgent = false; nextWrite = elapsed + 1.0; }
        internal int Read(List<Contribution> into)
        {
            // Rows become summary-only contributions with a default contributor key, empty texts,
            // count 0, both times set to the update second and rounded damage, matching the count,
            // text and time rules Decode sets for summary-only rows.
            foreach (var row in rows) into.Add(new Contribution(
                row.Player, new ObjectKey(), row.Kind, string.Empty, string.Empty, string.Empty, row.Second, row.Second,
                (float)Math.Round(row.Damage, MidpointRounding.AwayFromZero), 0, true));
            return rows.Count;
        }
        // Historical credit belongs to the resident despite the display expiry.
        internal void Inherit(CreditLedger ledger)
        {
            // Rows enter the ledger as summary-only entries and appliers replay with their update
            // second as time; a frozen ledger ignores the appliers but still takes the rows.
            List<Contribution> rows = new List<Contribution>(); Read(rows);
            foreach (Contribution row in rows) ledger.Inherit(row);
            foreach (var effect in effects) ledger.AppliedEffect(effect.Hash, effect.Player, effect.Second);
        }

        internal byte[] Encode(double now)
        {
            // Expiring first means a summary whose entries all aged out encodes as null.
            Expire(now);
            if (Empty) return null;
            // Player table of distinct non-zero ids, at most 5 + 4 = 9; rows and effects refer to
            // it by index plus one.
            List<long> players = new List<long>(9);
            void Include(long player) { if (player != 0 && !players.Contains(player)) players.Add(player); }
            foreach (var row in rows) Include(row.Player);
            foreach (var effect in effects) Include(effect.Player);
            uint second = Second(now);
            using (MemoryStream stream = new MemoryStream(Maximum))
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                // Header: current second, row count in the low nibble and effect count in the high
                // nibble, then the player count.
                w.Write(second); w.Write((byte)(rows.Count | effects.Count << 4)); w.Write((byte)players.Count);
                foreach (long player in players) w.Write(player);
                foreach (var row in rows)
                {
                    // Index plus one in the low nibble and kind in the high nibble; a row for
                    // player 0 is absent from the table and writes index 0.
                    w.Write((byte)(players.IndexOf(row.Player) + 1 | (int)row.Kind << 4));
                    w.Write((byte)Age(second, row.Second));
                    w.Write((ushort)Math.Round(row.Damage, MidpointRounding.AwayFromZero)); // exact: the value guard clamps first
                }
                foreach (var effect in effects)
                {
                    // Effects never hold player 0, so their index is at least 1.
                    w.Write((byte)(players.IndexOf(effect.Player) + 1)); w.Write((byte)Age(second, effect.Second));
                    w.Write(effect.Hash);
                }
                return stream.ToArray();
            }
        }
        internal static CreditSummary Decode(byte[] bytes, double now)
        {
            CreditSummary summary = new CreditSummary();
            // Any malformed input returns an empty summary.
            if (bytes == null || bytes.Length < 6 || bytes.Length > Maximum) return summary;
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false)))
            {
                uint second = r.ReadUInt32(); byte counts = r.ReadByte(); int rows = counts & 15, effectCount = counts >> 4;
                int playerCount = r.ReadByte();
                // Exact length is checked against the counts before reading, so no read runs past
                // the end; e.g. 2 rows, 1 effect and 2 players need 6 + 16 + 8 + 6 = 36 bytes.
                if (rows > 5 || effectCount > 4 || playerCount > rows + effectCount ||
                    bytes.Length != 6 + playerCount * 8 + rows * 4 + effectCount * 6) return summary;
                // Slot 0 stands for player 0, so stored indices are used directly.
                List<long> players = new List<long> { 0 };
                for (int i = 0; i < playerCount; i++)
                {
                    long player = r.ReadInt64(); if (players.Contains(player)) return summary; players.Add(player);
                }
                CreditSummary decoded = new CreditSummary();
                for (int i = 0; i < rows; i++)
                {
                    byte reference = r.ReadByte(); int player = reference & 15; ContributionKind kind = (ContributionKind)(reference >> 4);
                    byte age = r.ReadByte(); ushort damage = r.ReadUInt16();
                    // Rejects indices past the table, undefined kinds, expired ages, ages that
                    // would underflow the second, and repeated player and kind pairs.
                    if (player > playerCount || !Enum.IsDefined(typeof(ContributionKind), kind) ||
                        age >= Lifetime || age > second || decoded.rows.Exists(row => row.Player == players[player] && row.Kind == kind)) return summary;
                    // The update second is rebuilt as the header second minus the age.
                    decoded.rows.Add((players[player], kind, second - age, damage));
                }
                for (int i = 0; i < effectCount; i++)
                {
                    int player = r.ReadByte(); byte age = r.ReadByte(); int hash = r.ReadInt32();
                    // Effects must reference a real player and a distinct hash.
                    if (player == 0 || player > playerCount || age >= Lifetime || age > second || decoded.effects.Exists(e => e.Hash == hash)) return summary;
                    decoded.effects.Add((hash, players[player], second - age));
                }
                // Ages are relative to the sender's second, so expiring against the local time
                // drops entries already stale here.
                decoded.Expire(now); return decoded;
            }
        }
    }
}
