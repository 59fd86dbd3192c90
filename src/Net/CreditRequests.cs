/*
 * Checks peer requests to credit a hit to a player and applies those that pass. A payload is a
 * credit tag followed by raw hit bytes. Apply decodes both, checks the hit layout with InspectHit
 * and runs each registered gate whose plugin GUID matches the tag's source; only then does it hand
 * the hit to ICreditHits. Gates are added and removed through the CallbackGuard's deferral calls,
 * and Apply walks a snapshot of them. Encode writes the format that DecodeRequest reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Volund.Contracts;
using Volund.Control;

namespace Volund.Net {
    internal sealed class CreditRequests : IOwnerOperation {
        internal const string CreditTooLarge = "CreditTooLarge";
        internal static readonly Source Key = new Source("volund", "requested-hit.v1", 0);
        readonly ICreditHits hits; readonly CallbackGuard guard; readonly RankedSet<Gate> gates = new RankedSet<Gate>();
        internal CreditRequests(ICreditHits hits, CallbackGuard guard) { this.hits = hits; this.guard = guard; }

        /// <summary>
        /// Adding the gate is deferred through the guard. A second gate for a source that is
        /// already registered is not added and only logs a warning.
        /// </summary>
        internal IDisposable Accept(Source owner, Func<CreditRequest, string> gate) {
            if (!owner.IsValid) throw new ArgumentException("Credit gates need a source.", nameof(owner));
            Gate registration = new Gate { Owner = this, Check = ConsumerFunc<CreditRequest, object, string>.Narrowed(gate) };
            guard.DeferRegistration(() => {
                if (!gates.Add(owner, registration)) hits.Warn("Duplicate credit gate " + owner);
            });
            return registration;
        }

        public OwnerVerdict Apply(OwnerRequest request) {
            if (gates.Count == 0) return OwnerVerdict.Refuse("No credit gate");
            CreditTag credit; byte[] bytes; ObjectKey attacker;
            // The payload must decode, the hit must pass the layout check and the target must be
            // live before any gate runs. Liveness is checked again just before applying.
            if (!DecodeRequest(request.Payload, out credit, out bytes) || !InspectHit(bytes, out attacker) || !hits.Live(request))
                return OwnerVerdict.Refuse("Invalid hit");

            bool eligible = false;
            foreach (RankedSet<Gate>.Entry entry in gates.Snapshot) {
                // Gates match on plugin GUID alone, so every gate of that plugin must pass. The
                // first refusal or fault ends the request.
                if (!string.Equals(entry.Source.PluginGuid, credit.Source.PluginGuid, StringComparison.Ordinal)) continue;
                eligible = true;
                object attacking = hits.Decode(bytes, attacker);
                if (attacking == null) return OwnerVerdict.Refuse("Invalid attacker or hit");
                CreditRequest finished = new CreditRequest(request, attacking, credit);
                string reason; string fault;
                bool completed = entry.Value.Check.Call<OwnerRequest>(guard, finished, null, hits.Live, request, out reason, out fault);
                if (fault != null) hits.Warn(fault);
                if (!completed || fault != null) return OwnerVerdict.Refuse("Credit gate failed or target changed");
                // A reason that OwnerWire.Fits rejects at 512 is replaced by a generic one.
                if (reason != null) return OwnerVerdict.Refuse(OwnerWire.Fits(reason, 512) ? reason : "Credit refused");
            }
            if (!eligible) return OwnerVerdict.Refuse("No credit gate");
            return hits.Live(request) && hits.Apply(request, bytes, attacker, credit) ? OwnerVerdict.Admit() : OwnerVerdict.Refuse("Hit unavailable");
        }

        internal static byte[] Encode(CreditTag credit, byte[] hit) {
            ObjectKey attacker;
            // The layout is version byte 1, player, plugin GUID, name, priority and marker, then
            // the hit with no length prefix; the reader takes the hit as the rest of the buffer. A
            // result over 512 bytes gives null.
            if (!credit.Fits || !InspectHit(hit, out attacker)) return null;
            using (MemoryStream bytes = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(bytes, OwnerWire.Utf8)) {
                writer.Write((byte)1); writer.Write(credit.PlayerId); writer.Write(credit.Source.PluginGuid);
                writer.Write(credit.Source.Name); writer.Write(credit.Source.Priority); writer.Write(credit.Marker);
                writer.Write(hit); return bytes.Length <= 512 ? bytes.ToArray() : null;
            }
        }
        /// <summary>
        /// BinaryWriter prefixes strings with a 7-bit length, which is a single byte equal to the
        /// length for strings under 128 bytes, so this reads that byte directly. A length over 64,
        /// or one that runs past the end of the stream, throws FormatException.
        /// </summary>
        internal static string ReadText(BinaryReader r) { int n = r.ReadByte(); if (n > 64 || n > r.BaseStream.Length - r.BaseStream.Position) throw new FormatException(); return OwnerWire.Utf8.GetString(r.ReadBytes(n)); }
        static bool DecodeRequest(byte[] payload, out CreditTag credit, out byte[] hit) {
            credit = new CreditTag(); hit = null;
            if (payload == null || payload.Length > 512) return false;
            try {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(payload, false), OwnerWire.Utf8)) {
                    if (reader.ReadByte() != 1) return false;
                    long player = reader.ReadInt64();
                    Source source = new Source(ReadText(reader), ReadText(reader), reader.ReadInt32());
                    credit = new CreditTag(player, source, ReadText(reader));
                    // A short read at any earlier step throws EndOfStreamException, which is an
                    // IOException, and the filter turns it into false.
                    hit = reader.ReadBytes(checked((int)(reader.BaseStream.Length - reader.BaseStream.Position)));
                    return credit.Fits;
                }
            } catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is FormatException) { return false; }
        }
        /// <summary>
        /// Walks a fixed hit layout of at most 192 bytes and keeps only the attacker key. It
        /// succeeds only if every float is finite and the last field ends the input exactly.
        /// </summary>
        internal static bool InspectHit(byte[] bytes, out ObjectKey attacker) {
            attacker = new ObjectKey();
            if (bytes == null || bytes.Length > 192) return false;
            try {
                using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false), OwnerWire.Utf8)) {
                    const uint present = 131071u;
                    float Number() { float v = r.ReadSingle(); if (float.IsInfinity(v) || float.IsNaN(v)) throw new FormatException(); return v; }
                    // This is a presence mask: only bits 0 to 16 may be set, and each set bit adds
                    // one optional field further on.
                    uint m = r.ReadUInt32(); if ((m & ~present) != 0) return false;
                    // Bits 0 to 10 and bit 16 each add a float to a sum. The sum is checked again
                    // because finite parts can overflow, e.g. 3e38 + 3e38 is infinity.
                    float damage = 0f; for (int i = 0; i <= 10; i++) if ((m & (1u << i)) != 0) damage += Number();
                    if ((m & 65536u) != 0) damage += Number();
                    if (float.IsInfinity(damage) || float.IsNaN(damage)) return false;
                    r.ReadInt16(); for (int i = 11; i <= 13; i++) if ((m & (1u << i)) != 0) Number();
                    if (r.ReadByte() > 15) return false;
                    for (int i = 0; i < 6; i++) Number(); r.ReadInt32();
                    // Without bit 14 the attacker stays the default key.
                    if ((m & 16384u) != 0) attacker = new ObjectKey(r.ReadInt64(), r.ReadUInt32());
                    r.ReadInt16(); if ((m & 32768u) != 0) Number();
                    r.ReadChar(); Number(); r.ReadInt16(); r.ReadByte(); r.ReadByte();
                    Number(); Number(); Number(); r.ReadInt16();
                    return r.BaseStream.Position == r.BaseStream.Length;
                }
            } catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is FormatException) { return false; }
        }
        sealed class Gate : IDisposable {
            internal CreditRequests Owner; internal ConsumerFunc<CreditRequest, object, string> Check;
            public void Dispose() => Owner.guard.Defer(() => Owner.gates.Remove(this));
        }
    }
}
