/*
 * Tracks, for each target object, the body hold granted to one peer connection. A conflicting
 * request is refused and starts revocation of the existing grant instead of replacing it. Confirm
 * creates or extends a grant, Update resends its revocation while the grant is withdrawing, and
 * Acknowledge drops it once the holder answers with the same id and revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volund.Contracts;

namespace Volund.Net {
    internal sealed class HoldAuthority {
        sealed class Grant { internal BodyHoldScope Scope; internal PeerConnection Connection; internal HoldFrame Revocation; internal double Until, Next; internal bool Withdrawing; }
        readonly PeerProtocol peers;
        readonly Dictionary<ObjectKey, Grant> grants = new Dictionary<ObjectKey, Grant>();
        internal HoldAuthority(PeerProtocol peers) { this.peers = peers; }
        /// <summary>
        /// Expired grants, and grants whose connection is no longer current, are removed here, so 0
        /// always means there is no live grant.
        /// </summary>
        internal double Wait(ObjectKey key, double now) {
            Grant grant; if (!grants.TryGetValue(key, out grant)) return 0.0;
            if (peers.IsCurrent(grant.Connection) && grant.Until > now) return grant.Until - now;
            grants.Remove(key); return 0.0;
        }
        internal bool Allows(BodyHoldScope scope, HoldFrame terms, PeerConnection to, double now) {
            if (Wait(terms.Target, now) == 0.0) return true;
            Grant grant = grants[terms.Target];
            if (!grant.Withdrawing && grant.Scope == scope && grant.Connection == to && grant.Revocation.Id == terms.Id && grant.Revocation.Revision == terms.Revision) return true;
            // A mismatch refuses the request and marks the existing grant for withdrawal.
            grant.Withdrawing = true; return false;
        }
        internal void Confirm(BodyHoldScope scope, HoldFrame terms, PeerConnection to, double now) {
            Grant grant;
            if (!grants.TryGetValue(terms.Target, out grant)) {
                // Copy is shallow, so the arrays are replaced rather than cleared; this leaves the
                // confirmed frame's data intact.
                HoldFrame revoke = terms.Copy(HoldOp.Revoke);
                revoke.Payload = revoke.Data = Array.Empty<byte>();
                grant = new Grant { Scope = scope, Revocation = revoke, Connection = to };
                grants.Add(terms.Target, grant);
            }
            // Later confirms only push Until to now plus ConfirmFor; scope and connection stay as
            // first set.
            grant.Until = now + terms.ConfirmFor;
        }
        internal void Withdraw(BodyHoldScope scope, HoldFrame terms) { Grant grant; if (grants.TryGetValue(terms.Target, out grant) && grant.Scope == scope && grant.Revocation.Id == terms.Id) grant.Withdrawing = true; }
        internal void Acknowledge(BodyHoldScope scope, HoldFrame ack, PeerConnection from) {
            Grant grant; if (grants.TryGetValue(ack.Target, out grant) && grant.Withdrawing && grant.Scope == scope && grant.Connection == from && grant.Revocation.Revision == ack.Revision && grant.Revocation.Id == ack.Id) grants.Remove(ack.Target);
        }
        internal void Update(double now) {
            if (grants.Count == 0) return;
            // Iterates a copy because Wait may remove grants. Revocations repeat at most every 0.2
            // seconds, and a grant with no scope sends nothing.
            foreach (KeyValuePair<ObjectKey, Grant> pair in grants.ToArray()) {
                Grant grant = pair.Value;
                if (Wait(pair.Key, now) == 0.0 || !grant.Withdrawing || now < grant.Next) continue;
                grant.Next = now + 0.2; grant.Scope?.SendRevocation(grant.Connection, grant.Revocation);
            }
        }
        internal void Clear() => grants.Clear();
        /// <summary>
        /// Inherited grants come without a scope and are already withdrawing, so they refuse new
        /// holds on their targets until they lapse.
        /// </summary>
        internal void Adopt(HoldAuthority previous) { foreach (KeyValuePair<ObjectKey, Grant> pair in previous.grants) grants[pair.Key] = new Grant { Connection = pair.Value.Connection, Revocation = pair.Value.Revocation, Until = pair.Value.Until, Withdrawing = true }; }
    }
}
