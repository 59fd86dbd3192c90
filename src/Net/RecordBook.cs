/*
 * Rebuilds record rows and latches from saved objects at load, owns the accepted ones, and
 * rewrites them when a save starts. The constructor scans every object through IRecordVehicles and
 * adopts one keeper. It validates each record with Check, resolves duplicate copies with Choose,
 * and files the winners in per-scope Ledgers. Rejected objects go to quarantine and are described
 * in a size-bounded load log. Save, hooked to SaveStarted until Dispose, first passes owned and
 * quarantined handles to Sweep. It then rewrites any record whose fields changed or whose object
 * no longer carries the stamp recorded when it was last owned or written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Volund.Net
{
    internal sealed class RecordBook : IDisposable
    {
        private readonly IRecordVehicles vehicles;

        internal readonly long World;
        internal readonly long Session;

        internal const string KeeperScope = "volund.keeper";

        /// <summary>
        /// The single object under KeeperScope with player 0, no latch and empty data; Save
        /// recreates it whenever it is not intact.
        /// </summary>
        private object keeper;

        /// <summary>
        /// Limits for the load report: each set-aside object shows at most ReportBytesPerObject
        /// bytes of data, and LoadLog stops after ReportBytesPerLoad characters or
        /// ReportLinesPerLoad lines.
        /// </summary>
        internal const int ReportBytesPerObject = 65536;
        internal const int ReportBytesPerLoad = 1048576;
        internal const int ReportLinesPerLoad = 1000;

        private readonly Dictionary<string, Ledger> scopes = new Dictionary<string, Ledger>();

        /// <summary>
        /// Handles this book has taken ownership of; Sweep receives them together with quarantine
        /// at each save.
        /// </summary>
        private readonly HashSet<object> owned = new HashSet<object>();

        /// <summary>
        /// Handles to drop at the next save: rejected copies, extra keeper objects, and vehicles of
        /// removed rows.
        /// </summary>
        private readonly HashSet<object> quarantine = new HashSet<object>();

        /// <summary>
        /// The stamp taken when each handle was last reowned or written; Intact compares it with
        /// the current stamp to detect outside changes.
        /// </summary>
        private readonly Dictionary<object, object> stamps = new Dictionary<object, object>();

        /// <summary>
        /// A shared buffer for Row.Matches, so comparing rows during a save allocates nothing per
        /// row.
        /// </summary>
        private readonly Scratch scratch = new Scratch();

        private RecordBook(IRecordVehicles vehicles, long world, long session, Action<string> warn)
        {
            this.vehicles = vehicles;
            World = world;
            Session = session;
            // Rejected objects with their reasons; they are quarantined and reported only after
            // every group has been processed.
            List<(object Handle, string Scope, long Player, string Latch, byte[] Data, string Reason)> aside
                = new List<(object, string, long, string, byte[], string)>();
            List<string> swept = new List<string>();
            List<(object Handle, string Scope, long Player, string Latch, byte[] Data)> held
                = vehicles.Scan().ToList();
            // The first keeper-scope object with player 0, an empty latch and zero-length data
            // becomes the keeper; any later or differing one is quarantined.
            foreach ((object handle, string scope, long player, string latch, byte[] data) in held)
            {
                if (scope != KeeperScope) { continue; }
                if (keeper == null && player == 0 && latch == "" && data != null && data.Length == 0)
                {
                    keeper = handle;
                    owned.Add(keeper);
                    vehicles.Reown(keeper);
                    stamps[keeper] = vehicles.Stamp(keeper);
                }
                else { quarantine.Add(handle); }
            }
            // Rows are grouped by scope and player. Latches are grouped by scope and key with the
            // player zeroed, so copies naming different holders land in one group for Choose to
            // judge. The fixed ordering makes processing and report order independent of scan
            // order.
            foreach (IGrouping<(string Scope, long Player, string Latch), (object Handle, string Scope, long Player, string Latch, byte[] Data)> group
                in held.Where(v => v.Scope != KeeperScope).GroupBy(v => (v.Scope, v.Latch == "" ? v.Player : 0L, v.Latch)).OrderBy(g => g.Key.Scope, StringComparer.Ordinal)
                    .ThenBy(g => g.Key.Item2).ThenBy(g => g.Key.Latch, StringComparer.Ordinal))
            {
                (string scope, long player, string latch) = group.Key;
                List<(object Handle, long Player, byte[] Data, Row Row)> valid
                    = new List<(object, long, byte[], Row)>();
                foreach ((object handle, _, long subject, _, byte[] data) in group)
                {
                    string reason = Check(scope, latch, subject, data, handle, out Row row);
                    if (reason == null) { valid.Add((handle, subject, data, row)); }
                    else { aside.Add((handle, scope, subject, latch, data, reason)); }
                }
                // A group with no valid copy has already been set aside in full.
                if (valid.Count == 0) { continue; }
                // When copies conflict, Choose returns -1. Every valid copy then passes i !=
                // winner and is set aside as a duplicate, so nothing from that group loads.
                int winner = Choose(latch, valid, out string outcome);
                if (valid.Count > 1) { swept.Add($"server-records: {valid.Count} copies of {Describe(latch, player)} in scope {Quote(scope)}; {outcome}."); }
                for (int i = 0; i < valid.Count; i++)
                {
                    if (i != winner) { aside.Add((valid[i].Handle, scope, valid[i].Player, latch, valid[i].Data, "duplicate")); }
                }
                if (winner < 0) { continue; }
                (object Handle, long Player, byte[] Data, Row Row) chosen = valid[winner];
                Ledger book = For(scope);
                // Each scope accepts at most 4096 rows and 4096 latches; once a count is reached,
                // later groups in the ordered walk are set aside.
                bool full = latch == "" ? book.Rows.Count >= RecordScope.MaxLatches : book.Latches.Count >= RecordScope.MaxLatches;
                if (full) { aside.Add((chosen.Handle, scope, chosen.Player, latch, chosen.Data, "over the scope limit")); continue; }
                if (latch == "") { book.Rows.Add(player, chosen.Row); }
                else { book.Latches.Add(latch, (chosen.Player, chosen.Handle)); }
                // Reowning and stamping here makes the object count as intact at the next save,
                // unless something else alters it first.
                owned.Add(chosen.Handle);
                vehicles.Reown(chosen.Handle);
                stamps[chosen.Handle] = vehicles.Stamp(chosen.Handle);
            }
            foreach ((object handle, _, _, _, _, _) in aside) { quarantine.Add(handle); }
            // The report is written only when a warn callback was given; quarantine happens either
            // way.
            if (aside.Count > 0 && warn != null)
            {
                LoadLog log = new LoadLog(warn);
                log.Write($"server-records: set aside {aside.Count} saved objects for removal at the next save. Their contents follow.");
                foreach (string line in swept) { log.Write(line); }
                Report(aside, log);
                log.Close();
            }
            // Subscribed only after the ledgers are built; Dispose unsubscribes.
            vehicles.SaveStarted += Save;
        }

        internal object Keeper { get { return keeper; } }

        /// <summary>
        /// Returns null when protected replication is off, so callers must handle a missing book.
        /// </summary>
        internal static RecordBook Open(bool protectedReplication, IRecordVehicles vehicles, long world, long session, Action<string> warn = null)
        {
            return protectedReplication ? new RecordBook(vehicles, world, session, warn) : null;
        }

        /// <summary>
        /// True inside a 64-by-64 square on x and z, from 16288 inclusive to 16352 exclusive.
        /// </summary>
        internal static bool InStorage(float x, float z)
        {
            return x >= 16288f && x < 16352f && z >= 16288f && z < 16352f;
        }

        /// <summary>
        /// A scope is digits, a slash and a tail. The number has no leading zero or sign, is
        /// positive, and must be less than the tail's length. "3/abcde" passes: slash 1, rebase 3,
        /// tail 5. "10/abc" fails because 10 is not below 3, and "0/x" and "/x" fail outright.
        /// </summary>
        private static bool ValidScope(string value)
        {
            int slash = value?.IndexOf('/') ?? -1;
            return slash > 0 && value[0] != '0' && int.TryParse(value.Substring(0, slash), NumberStyles.None, CultureInfo.InvariantCulture, out int rebase) && rebase > 0 && rebase < value.Length - slash - 1;
        }

        internal Ledger For(string scope)
        {
            // Creates the ledger on first use; Find returns null instead of creating one.
            if (!scopes.TryGetValue(scope, out Ledger ledger)) { scopes.Add(scope, ledger = new Ledger()); }
            return ledger;
        }

        internal Ledger Find(string scope)
        {
            return scopes.TryGetValue(scope, out Ledger ledger) ? ledger : null;
        }

        /// <summary>
        /// Removes a character row and moves its object from owned to quarantine, so the next Save
        /// sweeps it rather than rewriting it.
        /// </summary>
        internal bool Remove(string scope, long player, out Row row)
        {
            if (!For(scope).Rows.Remove(player, out row)) { return false; }
            if (row.Vehicle != null)
            {
                owned.Remove(row.Vehicle);
                stamps.Remove(row.Vehicle);
                quarantine.Add(row.Vehicle);
            }
            return true;
        }

        public void Dispose()
        {
            vehicles.SaveStarted -= Save;
        }

        private bool Intact(object handle)
        {
            // A null or unknown handle is never intact, and neither is one whose current stamp
            // differs from the recorded one.
            return handle != null && vehicles.Exists(handle) && stamps.TryGetValue(handle, out object stamp) && object.Equals(stamp, vehicles.Stamp(handle));
        }

        // Reuses the vehicle while it still exists, otherwise creates a new one in its place.
        private object Rewrite(object handle, string scope, long player, string latch, byte[] data)
        {
            if (handle == null || !vehicles.Exists(handle))
            {
                if (handle != null)
                {
                    owned.Remove(handle);
                    stamps.Remove(handle);
                }
                handle = vehicles.Create();
                owned.Add(handle);
            }
            else { vehicles.ClearFields(handle); }
            // Both paths end reowned, rewritten and restamped, so the handle counts as intact
            // afterwards.
            vehicles.Reown(handle);
            vehicles.Write(handle, scope, player, latch, data);
            stamps[handle] = vehicles.Stamp(handle);
            return handle;
        }

        private void Save()
        {
            // Sweep runs before quarantine is cleared, so a handle stays set aside for exactly one
            // save.
            vehicles.Sweep(owned, quarantine);
            quarantine.Clear();
            if (!Intact(keeper)) { keeper = Rewrite(keeper, KeeperScope, 0L, "", Array.Empty<byte>()); }
            foreach (KeyValuePair<string, Ledger> scope in scopes)
            {
                foreach (KeyValuePair<long, Row> entry in scope.Value.Rows)
                {
                    Row row = entry.Value;
                    // An unchanged row with an intact object is skipped. An unchanged row whose
                    // object was altered or lost is rewritten from the same image. Only a changed
                    // row is re-encoded first.
                    bool current = row.Matches(row.Image, scratch);
                    if (current && Intact(row.Vehicle)) { continue; }
                    if (!current) { row.Encode(); }
                    row.Vehicle = Rewrite(row.Vehicle, scope.Key, entry.Key, "", row.Image);
                }
                // Iterates a copy, because the loop writes replacement handles back into Latches.
                foreach (KeyValuePair<string, (long Holder, object Handle)> latch in scope.Value.Latches.ToArray())
                {
                    if (Intact(latch.Value.Handle)) { continue; }
                    scope.Value.Latches[latch.Key] = (latch.Value.Holder, Rewrite(latch.Value.Handle, scope.Key, latch.Value.Holder, latch.Key, Array.Empty<byte>()));
                }
            }
        }

        /// <summary>
        /// Checks run in order, and the first failure gives the reason; null means valid. A latch
        /// needs a holder and no data. A row carries a platform exactly when it belongs to a
        /// character: the world record, player 0, has an empty Platform.
        /// </summary>
        private static string Check(string scope, string latch, long player, byte[] data, object handle, out Row row)
        {
            row = null;

            if (scope == null) { return "misplaced or not persistent"; }
            if (!ValidScope(scope)) { return "invalid scope"; }
            if (data == null) { return "no data"; }
            if (latch != "")
            {
                if (!RecordScope.ValidKey(latch)) { return "invalid latch key"; }
                if (player == 0) { return "latch without holder"; }
                return data.Length == 0 ? null : "latch with data";
            }
            // Running past the end surfaces as EndOfStreamException, an IOException, and a short
            // GUID read as ArgumentException; both are reported as undecodable like explicit
            // format errors.
            try { row = Row.Decode(handle, data); }
            catch (Exception error) when (error is InvalidDataException || error is IOException || error is ArgumentException || error is FormatException) { return "undecodable"; }
            return (row.Platform.Length == 0) == (player == 0) ? null : "binding does not match subject";
        }

        internal sealed class Row
        {
            internal object Vehicle;

            /// <summary>
            /// Layout: version byte 1, a length-prefixed Platform string, an Int64 Revision, an
            /// Int32 grant count, 16 bytes per grant, then at most 16384 payload bytes.
            /// </summary>
            internal static Row Decode(object handle, byte[] data)
            {
                using (MemoryStream stream = new MemoryStream(data, false))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (reader.ReadByte() != 1) { throw new InvalidDataException("Unknown record version."); }
                    Row row = new Row { Vehicle = handle, Platform = reader.ReadString(), Revision = reader.ReadInt64() };
                    int count = reader.ReadInt32();
                    if (count < 0 || count > 1024 || row.Revision < 1) { throw new InvalidDataException("Invalid record history."); }
                    for (int i = 0; i < count; i++) { row.Grants.Enqueue(new Guid(reader.ReadBytes(16))); }
                    // The history holds one distinct id per revision, capped at 1024: revision 5
                    // needs exactly 5 ids, revision 3000 exactly 1024.
                    if (count != Math.Min(1024L, row.Revision) || row.Grants.Distinct().Count() != count) { throw new InvalidDataException("Inconsistent grant history."); }
                    long left = stream.Length - stream.Position;
                    if (left > 16384) { throw new InvalidDataException("Invalid record size."); }
                    row.Bytes = reader.ReadBytes((int)left);
                    // Image keeps the bytes as read, so Save can tell whether the fields changed
                    // since load.
                    row.Image = data;
                    return row;
                }
            }

            /// <summary>
            /// Writes the same prefix Decode reads, so Encode and Matches stay in the format Decode
            /// accepts.
            /// </summary>
            private byte[] Header()
            {
                using (MemoryStream stream = new MemoryStream(32))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write((byte)1);
                    writer.Write(Platform);
                    writer.Write(Revision);
                    writer.Write(Grants.Count);
                    return stream.ToArray();
                }
            }

            /// <summary>
            /// Writes grants in queue order; the result also becomes the new Image.
            /// </summary>
            internal byte[] Encode()
            {
                byte[] head = Header();
                byte[] bytes = new byte[head.Length + Grants.Count * 16 + Bytes.Length];
                head.CopyTo(bytes, 0);
                int at = head.Length;
                foreach (Guid grant in Grants) { grant.TryWriteBytes(System.MemoryExtensions.AsSpan(bytes, at, 16)); at += 16; }
                Bytes.CopyTo(bytes, at);
                return Image = bytes;
            }

            /// <summary>
            /// Compares image with what Encode would produce, without building it: length first,
            /// then header, then grant bytes through the scratch buffers, then payload.
            /// </summary>
            internal bool Matches(byte[] image, Scratch scratch)
            {
                byte[] head = Header();
                int ids = Grants.Count * 16;
                if (image == null || image.Length != head.Length + ids + Bytes.Length || !System.MemoryExtensions.SequenceEqual<byte>(System.MemoryExtensions.AsSpan(image, 0, head.Length), head)) { return false; }
                Grants.CopyTo(scratch.Ids, 0);
                for (int i = 0; i < Grants.Count; i++) { scratch.Ids[i].TryWriteBytes(System.MemoryExtensions.AsSpan(scratch.Bytes, i * 16, 16)); }
                return System.MemoryExtensions.SequenceEqual<byte>(System.MemoryExtensions.AsSpan(image, head.Length, ids), System.MemoryExtensions.AsSpan(scratch.Bytes, 0, ids))
                    && System.MemoryExtensions.SequenceEqual<byte>(System.MemoryExtensions.AsSpan(image, head.Length + ids), Bytes);
            }

            internal string Platform = "";
            internal long Revision;
            internal byte[] Bytes = Array.Empty<byte>();
            internal byte[] Image;
            internal readonly Queue<Guid> Grants = new Queue<Guid>();
        }

        internal sealed class Scratch
        {
            /// <summary>
            /// Sized for the 1024 grants Decode allows.
            /// </summary>
            internal readonly Guid[] Ids = new Guid[1024];
            internal readonly byte[] Bytes = new byte[16 * 1024];
        }
        internal sealed class Ledger
        {
            internal readonly Dictionary<long, Row> Rows = new Dictionary<long, Row>();
            internal readonly Dictionary<string, (long Holder, object Handle)> Latches = new Dictionary<string, (long, object)>();
        }

        private sealed class LoadLog
        {
            private const int Closing = 256;
            private readonly Action<string> warn;
            private int written;
            private int lines;
            private int omitted;

            internal LoadLog(Action<string> warn)
            {
                this.warn = warn;
            }

            /// <summary>
            /// Zero once 999 lines are written; otherwise the characters left after reserving
            /// Closing for the final notice.
            /// </summary>
            internal int Room { get { return lines + 1 >= ReportLinesPerLoad ? 0 : Math.Max(0, ReportBytesPerLoad - Closing - written); } }

            internal void Write(string line)
            {
                // A line that does not fit is counted, not cut, and the count is reported by
                // Close.
                if (line.Length > Room) { omitted++; return; }
                warn(line);
                written += line.Length;
                lines++;
            }

            internal void Close()
            {
                if (omitted > 0) { warn($"server-records: the log limit of {ReportBytesPerLoad} bytes and {ReportLinesPerLoad} lines per world load was reached. {omitted} further lines were not written."); }
            }
        }

        private static string Quote(string value)
        {
            if (value == null) { return "unknown"; }
            StringBuilder builder = new StringBuilder("\"");
            string shown = value.Length > 256 ? value.Substring(0, 256) : value;
            for (int i = 0; i < shown.Length; i++)
            {
                char character = shown[i];
                if (character >= ' ' && character <= '~' && character != '"' && character != '\\') { builder.Append(character); }
                else { builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture)); }
            }
            builder.Append('"');
            if (value.Length > 256) { builder.Append(" (cut at 256 of ").Append(value.Length).Append(" characters)"); }
            return builder.ToString();
        }

        /// <summary>
        /// For latches, copies are used only if all name the same holder. For rows, the highest
        /// Revision wins, and a tie is kept only when all tied copies are byte-identical. Revisions
        /// 4, 7, 7 with equal data keep index 1; with different data the result is -1.
        /// </summary>
        private static int Choose(string latch, List<(object Handle, long Player, byte[] Data, Row Row)> copies, out string outcome)
        {
            if (latch != "")
            {
                bool agreed = copies.All(c => c.Player == copies[0].Player);
                outcome = agreed ? $"kept holder {copies[0].Player}" : "the holders differ, so none is used";
                return agreed ? 0 : -1;
            }
            long top = copies.Max(c => c.Row.Revision);
            List<int> best = Enumerable.Range(0, copies.Count).Where(i => copies[i].Row.Revision == top).ToList();
            if (best.Count == 1) { outcome = $"kept revision {top}"; return best[0]; }
            if (best.All(i => System.MemoryExtensions.AsSpan(copies[i].Data).SequenceEqual(copies[best[0]].Data))) { outcome = $"kept one of {best.Count} identical copies at revision {top}"; return best[0]; }
            outcome = $"{best.Count} differing copies share revision {top}, so none is used";
            return -1;
        }

        private static string Describe(string latch, long player)
        {
            if (latch != "") { return "latch " + Quote(latch); }
            return player == 0 ? "the world record" : $"character {player}";
        }

        private static void Report(List<(object Handle, string Scope, long Player, string Latch, byte[] Data, string Reason)> aside, LoadLog log)
        {
            for (int i = 0; i < aside.Count; i++)
            {
                (_, string scope, long player, string latch, byte[] data, string reason) = aside[i];
                data ??= Array.Empty<byte>();
                string head = $"server-records: set-aside object {i + 1} of {aside.Count} ({reason}): scope {Quote(scope)} " +
                    $"player {player} latch {Quote(latch)} data {data.Length} bytes, base64 ";
                int keep = Math.Min(data.Length, ReportBytesPerObject);
                string note = keep == data.Length ? "" : $" Cut at the per-object limit of {ReportBytesPerObject} bytes.";
                // If the line would overflow, keep shrinks to a multiple of three bytes so its
                // base64 fits with the period and note. With Room 1000 and a 120-character head,
                // (1000 - 120 - 1 - 27) / 4 * 3 gives 639 bytes, 852 characters, totalling exactly
                // 1000. A line that still does not fit is omitted by Write.
                if (head.Length + (keep + 2) / 3 * 4 + 1 + note.Length > log.Room) { keep = Math.Max(0, Math.Min(keep, (log.Room - head.Length - 1 - " Cut at the per-load limit.".Length) / 4 * 3)); note = keep == data.Length ? "" : " Cut at the per-load limit."; }
                log.Write(head + Convert.ToBase64String(data, 0, keep) + "." + note);
            }
        }
    }
}
