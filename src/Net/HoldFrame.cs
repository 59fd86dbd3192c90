/*
 * Holds the fields of one body-hold message and converts it to and from a versioned binary form.
 * Probe frames carry only world, session, probe epoch and probe time. Every other op carries the
 * full field set plus three length-prefixed byte blocks. Decode returns null instead of throwing
 * on malformed, truncated or over-long input.
 */
using System;
using System.IO;
using Volund.Contracts;

namespace Volund.Net {
    internal sealed class HoldFrame {
        internal HoldOp Op;
        internal Guid Id, Receipt, ProbeEpoch;
        internal ObjectKey Target;
        internal long WorldUid, Session, Player, Requester, Revision, Sequence;
        internal double Seconds, Start, Deadline, Probe, ConfirmFor;
        internal byte[] Payload = Array.Empty<byte>(), Data = Array.Empty<byte>();
        internal string Reason = "";
        internal const int ProbeBytes = 42;
        /// <summary>
        /// A reason that OwnerWire.Fits rejects at 256 is sent as a generic refusal. A null reason
        /// that passes becomes empty.
        /// </summary>
        internal static string ReplyReason(string reason) => OwnerWire.Fits(reason, 256) ? reason ?? "" : "Refused";
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares its Payload and Data arrays with the
        /// source.
        /// </summary>
        internal HoldFrame Copy(HoldOp op) { HoldFrame copy = (HoldFrame)MemberwiseClone(); copy.Op = op; return copy; }
        /// <summary>
        /// Changes this frame in place and returns it for chaining.
        /// </summary>
        internal HoldFrame WithoutData() { Payload = Data = Array.Empty<byte>(); return this; }

        internal byte[] Encode() {
            using (MemoryStream buffer = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(buffer)) {
                w.Write((byte)1); w.Write((byte)Op);
                // A probe is 1 + 1 + 8 + 8 + 16 + 8 = 42 bytes, which matches ProbeBytes.
                if (Op == HoldOp.Probe) { w.Write(WorldUid); w.Write(Session); w.Write(ProbeEpoch.ToByteArray()); w.Write(Probe); return buffer.ToArray(); }
                w.Write(Id.ToByteArray()); w.Write(Receipt.ToByteArray()); w.Write(ProbeEpoch.ToByteArray());
                w.Write(Target.User); w.Write(Target.Id); w.Write(WorldUid); w.Write(Session); w.Write(Player); w.Write(Requester); w.Write(Sequence); w.Write(Revision);
                w.Write(Seconds); w.Write(Start); w.Write(Deadline); w.Write(Probe); w.Write(ConfirmFor);
                Write(w, Payload); Write(w, Data); Write(w, OwnerWire.Utf8.GetBytes(ReplyReason(Reason))); return buffer.ToArray();
            }
        }
        static void Write(BinaryWriter w, byte[] bytes) { w.Write((ushort)bytes.Length); w.Write(bytes); }
        /// <summary>
        /// Each block is a ushort length followed by the bytes. Read refuses lengths over its cap
        /// or beyond the remaining input.
        /// </summary>
        static byte[] Read(BinaryReader r, int max) { int n = r.ReadUInt16(); if (n > max || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException(); return r.ReadBytes(n); }
        internal static HoldFrame Decode(byte[] bytes) {
            try {
                using (MemoryStream source = new MemoryStream(bytes, false)) using (BinaryReader r = new BinaryReader(source)) {
                    if (r.ReadByte() != 1) return null;
                    HoldOp op = (HoldOp)r.ReadByte();
                    if (op == HoldOp.Probe) {
                        HoldFrame probe = new HoldFrame { Op = op, WorldUid = r.ReadInt64(), Session = r.ReadInt64(), ProbeEpoch = new Guid(r.ReadBytes(16)), Probe = r.ReadDouble() };
                        return source.Position == source.Length && double.IsFinite(probe.Probe) ? probe : null;
                    }
                    // A short ReadBytes makes the Guid constructor throw ArgumentException, and a
                    // short fixed-size read throws EndOfStreamException; both are caught and give
                    // null.
                    HoldFrame f = new HoldFrame { Op = op, Id = new Guid(r.ReadBytes(16)), Receipt = new Guid(r.ReadBytes(16)), ProbeEpoch = new Guid(r.ReadBytes(16)), Target = new ObjectKey(r.ReadInt64(), r.ReadUInt32()),
                        WorldUid = r.ReadInt64(), Session = r.ReadInt64(), Player = r.ReadInt64(), Requester = r.ReadInt64(), Sequence = r.ReadInt64(), Revision = r.ReadInt64(),
                        Seconds = r.ReadDouble(), Start = r.ReadDouble(), Deadline = r.ReadDouble(), Probe = r.ReadDouble(), ConfirmFor = r.ReadDouble(),
                        Payload = Read(r, 1024), Data = Read(r, 1024), Reason = OwnerWire.Utf8.GetString(Read(r, 256)) };
                    // Trailing bytes, an op byte above 22 or any non-finite time field also reject
                    // the frame.
                    return source.Position == source.Length && (byte)f.Op <= 22 && double.IsFinite(f.Probe) && double.IsFinite(f.ConfirmFor)
                        && double.IsFinite(f.Start) && double.IsFinite(f.Deadline) && double.IsFinite(f.Seconds) ? f : null;
                }
            } catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is ArgumentException) { return null; }
        }
    }
}
