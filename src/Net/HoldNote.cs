/*
 * Packs body holds into fixed-size notes and renewal batches and reads them back with checks.
 * HoldNote writes a 72-byte little-endian record tagged with a hashed scope. It accepts the record
 * only for the same world, session and scope, and only before its deadline. HoldRenewals packs up
 * to four renewal entries behind one header and passes each valid entry to a callback as a new
 * HoldFrame.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using Volund.Contracts;

namespace Volund.Net {
    internal static class HoldNote {
        internal const string Name = "hold-note.v1";
        internal const int Size = 72;
        /// <summary>
        /// Computes 64-bit FNV-1a over the key's UTF-8 bytes, giving a stable number to compare
        /// instead of the text.
        /// </summary>
        internal static ulong Scope(string key) { ulong value = 14695981039346656037UL; foreach (byte b in Encoding.UTF8.GetBytes(key)) value = (value ^ b) * 1099511628211UL; return value; }
        internal static byte[] Encode(HoldFrame frame, ulong scope) {
            // The offsets are 0 id, 16 scope, 24 world, 32 session, 40 player, 48 start, 56
            // deadline and 64 revision; times are stored as raw double bits.
            byte[] bytes = new byte[Size]; frame.Id.TryWriteBytes(bytes);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(16), scope); Write(bytes, 24, frame.WorldUid); Write(bytes, 32, frame.Session); Write(bytes, 40, frame.Player);
            Write(bytes, 48, BitConverter.DoubleToInt64Bits(frame.Start)); Write(bytes, 56, BitConverter.DoubleToInt64Bits(frame.Deadline)); Write(bytes, 64, frame.Revision);
            return bytes;
        }
        static void Write(byte[] bytes, int offset, long value) => BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(offset), value);
        static long Long(byte[] bytes, int offset) => BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(offset));
        internal static Guid Id(byte[] bytes) => bytes != null && bytes.Length == Size ? new Guid(bytes.AsSpan(0, 16)) : Guid.Empty;
        internal static bool Live(byte[] bytes, long world, long server, double now) {
            if (bytes == null || bytes.Length != Size || Long(bytes, 24) != world || Long(bytes, 32) != server) return false;
            double start = BitConverter.Int64BitsToDouble(Long(bytes, 48)), deadline = BitConverter.Int64BitsToDouble(Long(bytes, 56));
            // A hold may span at most 60 seconds and is live strictly before its deadline. For
            // example, start 100 with deadline 130 is live at 129.9 but not at 130, and deadline
            // 161 is refused outright.
            return double.IsFinite(start) && double.IsFinite(deadline) && deadline >= start && deadline <= start + 60.0 && now < deadline;
        }
        internal static bool Read(byte[] bytes, ObjectKey target, ulong scope, long world, long server, double now, out HoldObservation note) {
            note = new HoldObservation();
            if (!Live(bytes, world, server, now) || BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(16)) != scope) return false;
            note = new HoldObservation(target, Id(bytes), Long(bytes, 40), BitConverter.Int64BitsToDouble(Long(bytes, 48)), BitConverter.Int64BitsToDouble(Long(bytes, 56)), Long(bytes, 64));
            return note.HoldId != Guid.Empty;
        }
    }

    internal static class HoldRenewals {
        /// <summary>
        /// The header is version, count, session, world, probe epoch and probe time: 1+1+8+8+16+8 =
        /// 42 bytes. Each entry is scope, target user and id, hold id, revision and seconds:
        /// 8+8+4+16+8+8 = 52 bytes. A full batch is therefore 42 + 4 × 52 = 250 bytes.
        /// </summary>
        internal const int BatchSize = 4, HeaderBytes = 42, EntryBytes = 52, MaxBytes = HeaderBytes + BatchSize * EntryBytes;
        internal static byte[] Encode(long session, long world, System.Collections.Generic.List<(ulong Scope, HoldFrame Frame)> entries) {
            using (System.IO.MemoryStream buffer = new System.IO.MemoryStream()) using (System.IO.BinaryWriter w = new System.IO.BinaryWriter(buffer)) {
                // entries needs at least one item, because the epoch and probe come from the first
                // one. The count is written as a single byte.
                w.Write((byte)1); w.Write((byte)entries.Count);
                // World and session let the peer reject an old cross-world UID
                // without interpreting its body hold with the adjacent key.
                w.Write(session); w.Write(world); w.Write(entries[0].Frame.ProbeEpoch.ToByteArray()); w.Write(entries[0].Frame.Probe);
                foreach ((ulong scope, HoldFrame frame) in entries) {
                    ObjectKey key = frame.Target; Guid holdId = frame.Id; long revision = frame.Revision; double seconds = frame.ConfirmFor;
                    w.Write(scope); w.Write(key.User); w.Write(key.Id); w.Write(holdId.ToByteArray()); w.Write(revision); w.Write(seconds);
                }
                return buffer.ToArray();
            }
        }
        internal static void Read(byte[] bytes, long session, long world, System.Action<ulong, HoldFrame> receive) {
            // The length must equal the header plus exactly count entries, with count from 1 to
            // BatchSize. Otherwise nothing is delivered.
            if (bytes == null || bytes.Length < HeaderBytes || bytes[0] != 1 || bytes[1] < 1 || bytes[1] > BatchSize || bytes.Length != HeaderBytes + bytes[1] * EntryBytes) return;
            using (System.IO.MemoryStream source = new System.IO.MemoryStream(bytes, false)) using (System.IO.BinaryReader r = new System.IO.BinaryReader(source)) {
                source.Position = 2; if (r.ReadInt64() != session || r.ReadInt64() != world) return;
                Guid epoch = new Guid(r.ReadBytes(16)); double probe = r.ReadDouble();
            if (!double.IsFinite(probe)) return;
                for (int i = 0; i < bytes[1]; i++) {
                    ulong scope = r.ReadUInt64();
                    HoldFrame frame = new HoldFrame { WorldUid = world, Session = session, Target = new ObjectKey(r.ReadInt64(), r.ReadUInt32()), Id = new Guid(r.ReadBytes(16)), Revision = r.ReadInt64(), ProbeEpoch = epoch, Probe = probe, ConfirmFor = r.ReadDouble() };
                    // Entries with a non-finite or non-positive confirm time are skipped one by
                    // one, and the rest are still delivered. Each delivered frame gets the
                    // header's world, session, epoch and probe.
                    if (double.IsFinite(frame.ConfirmFor) && frame.ConfirmFor > 0.0) receive(scope, frame);
                }
            }
        }
    }
}
