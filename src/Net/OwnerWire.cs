/*
 * Turns one ownership-transfer message into a byte array and parses it back, returning null
 * instead of throwing on bad input. Encode writes a version byte, then fixed-size fields and
 * length-prefixed UTF-8 strings in a fixed order, and Decode must read them back in exactly that
 * order. On a Final operation two slots are reused to carry the answering generation and the
 * answering peer. Decode rejects a version other than 1, oversized strings or payload, an empty
 * Id, a Remaining value outside 0 to 10, and trailing bytes.
 */
using System;
using System.IO;
using System.Text;

namespace Volund.Net;

/// <summary>One owner-transfer datagram, both directions, with a hand-written codec.
/// Strings carry their own short length prefix.</summary>
internal sealed class OwnerWire
{
    internal OwnerOp Op;
    internal Guid Id, Token;

    internal Source Key;
    internal Volund.Contracts.ObjectKey Target;
    internal double Remaining;

    internal PeerIdentity From;
    internal OwnerAnswerKind Kind;
    internal string Reason = "";
    internal byte[] Payload = Array.Empty<byte>();

    internal long Seen;
    internal long OwnerGeneration;
    internal long AnsweringPeer;
    internal PeerConnection Requester;

    /// <summary>
    /// No byte-order mark is written, and invalid data throws instead of being replaced: a bad
    /// surrogate fails when encoding, and bad bytes raise DecoderFallbackException when decoding,
    /// which Decode catches.
    /// </summary>
    internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>A field fits when it is null or within the bound both in characters and in
    /// UTF-8 bytes; a malformed character fails the check instead of being encoded.</summary>
    internal static bool Fits(string value, int maximum) { try { return value == null || value.Length <= maximum && !(Utf8.GetByteCount(value) > maximum); } catch (EncoderFallbackException) { return false; } }

    /// <summary>
    /// Null is written as an empty string, so after decoding it cannot be told apart from "". The
    /// prefix is a two-byte byte count.
    /// </summary>
    private static void Write(BinaryWriter w, string s) { var b = Utf8.GetBytes(s ?? ""); w.Write((ushort)b.Length); w.Write(b); }
    /// <summary>
    /// BinaryReader.ReadBytes quietly returns a short array at end of stream, so checking the
    /// remaining length first makes truncated input throw instead.
    /// </summary>
    private static byte[] Read(BinaryReader r, int size) { if (size > r.BaseStream.Length - r.BaseStream.Position) throw new EndOfStreamException(); return r.ReadBytes(size); }
    /// <summary>
    /// The bound applies to the byte count and is checked before any bytes are read.
    /// </summary>
    private static string String(BinaryReader r, int maximum) { int n = r.ReadUInt16(); if (n > maximum) throw new InvalidDataException(); return Utf8.GetString(Read(r, n)); }

    internal byte[] Encode()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((byte)1);
        w.Write((byte)Op);
        w.Write(Id.ToByteArray());
        w.Write(Token.ToByteArray());
        w.Write(Remaining);
        w.Write((byte)Kind);
        w.Write(Seen);
        Write(w, Reason);
        // On a Final the answering generation and the answering peer id travel in the slots
        // otherwise used by the target's user and the sender's peer.
        w.Write(Op == OwnerOp.Final ? OwnerGeneration : Target.User);
        w.Write(Target.Id);
        Write(w, Key.PluginGuid);
        Write(w, Key.Name);
        w.Write(Op == OwnerOp.Final ? AnsweringPeer : From.Peer);
        Write(w, From.PlatformUser);
        Write(w, From.ReportedPlatformUser);
        w.Write((byte)From.Backend);
        w.Write(From.ReportedPlayerId);
        w.Write(From.ReportedCharacter.User);
        w.Write(From.ReportedCharacter.Id);
        w.Write((ushort)Payload.Length);
        w.Write(Payload);
        return ms.ToArray();
    }

    internal static OwnerWire Decode(byte[] data)
    {
        try
        {
            using var r = new BinaryReader(new MemoryStream(data, false));
            // The version byte must match the 1 that Encode writes.
            if (r.ReadByte() != 1) return null;
            var m = new OwnerWire
            {
                Op = (OwnerOp)r.ReadByte(), Id = new Guid(Read(r, 16)), Token = new Guid(Read(r, 16)),
                Remaining = r.ReadDouble(), Kind = (OwnerAnswerKind)r.ReadByte(),
                Seen = r.ReadInt64(), Reason = String(r, 512),
                Target = new Volund.Contracts.ObjectKey(r.ReadInt64(), r.ReadUInt32()),
            };
            // On a Final the target's user slot carries the answering generation.
            if (m.Op == OwnerOp.Final) m.OwnerGeneration = m.Target.User;
            string pluginGuid = String(r, 512), name = String(r, 512);
            // If either string is empty, Key stays at its default value.
            if (pluginGuid.Length > 0 && name.Length > 0) m.Key = new Source(pluginGuid, name, 0);
            m.From = new PeerIdentity(r.ReadInt64(), String(r, 2048), String(r, 2048),
                (PeerBackend)r.ReadByte(), r.ReadInt64(), new Volund.Contracts.ObjectKey(r.ReadInt64(), r.ReadUInt32()));
            if (m.Op == OwnerOp.Final) m.AnsweringPeer = m.From.Peer;
            // The length is checked before the payload is read, so a forged length is refused.
            int n = r.ReadUInt16();
            // The negated comparison also rejects NaN, because NaN >= 0.0 is false. For example,
            // Remaining of -0.5, NaN or 10.5 all return null.
            if (n > 512 || m.Id == System.Guid.Empty
                || !(m.Remaining >= 0.0) || m.Remaining > 10.0) return null;
            m.Payload = Read(r, n);
            // Any bytes left after the payload make the whole message invalid.
            return r.BaseStream.Position == r.BaseStream.Length ? m : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or DecoderFallbackException) { return null; }
    }
}
