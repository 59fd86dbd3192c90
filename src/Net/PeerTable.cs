/*
 * Keeps a table of admitted connections keyed by peer number, reading readiness, number and
 * connection through injected delegates and announcing new entries through register. Reconcile
 * takes the full current peer list. It first drops and disconnects entries whose number and
 * connection object no longer appear together in that list. It then admits ready peers the
 * protocol accepts, registering and connecting each one. On a client only the server's number is
 * admitted.
 */
using System;
using System.Collections.Generic;

namespace Volund.Net
{
    // The operations are injected as delegates so the table has no opinion about peers, sockets or ownership.
    internal sealed class PeerTable<TPeer, TConnection> where TConnection : class
    {
        private readonly Func<TPeer, bool> ready;
        private readonly Func<TPeer, long> numberOf;
        private readonly Func<TPeer, TConnection> connectionOf;
        private readonly Action<long, TConnection> register;

        /// <summary>
        /// Maps each number to the connection object it was admitted with; Reconcile matches on
        /// that object's identity as well as the number.
        /// </summary>
        private readonly Dictionary<long, TConnection> connected = new Dictionary<long, TConnection>();

        // Reused rather than allocated per poll.
        private readonly List<long> departed = new List<long>();

        internal PeerTable(Func<TPeer, bool> ready, Func<TPeer, long> numberOf, Func<TPeer, TConnection> connectionOf, Action<long, TConnection> register)
        {
            this.ready = ready;
            this.numberOf = numberOf;
            this.connectionOf = connectionOf;
            this.register = register;
        }

        internal bool TryGet(long number, out TConnection connection)
        {
            return connected.TryGetValue(number, out connection);
        }

        internal void Clear()
        {
            connected.Clear();
        }

        internal void Reconcile(List<TPeer> list, bool isServer, PeerProtocol protocol)
        {
            departed.Clear();
            foreach (KeyValuePair<long, TConnection> pair in connected)
            {
                bool present = false;
                foreach (TPeer peer in list)
                {
                    // Reference equality means a peer that comes back under the same number with a
                    // new connection counts as departed. It is disconnected here and, if still
                    // ready and admitted, re-added by the second loop in the same call.
                    if (numberOf(peer) == pair.Key && ReferenceEquals(connectionOf(peer), pair.Value))
                    {
                        present = true;
                        break;
                    }
                }
                if (!present) { departed.Add(pair.Key); }
            }
            // Removal waits until the scan ends because the dictionary cannot change while it is
            // being enumerated.
            foreach (long number in departed)
            {
                connected.Remove(number);
                protocol.Disconnect(number);
            }
            foreach (TPeer peer in list)
            {
                if (!ready(peer)) { continue; }
                long number = numberOf(peer);
                if (!isServer && number != protocol.Server) { continue; }
                // Numbers that are already connected are skipped, so a peer listed twice is
                // registered and connected once.
                if (connected.ContainsKey(number) || !protocol.Admits(number)) { continue; }
                TConnection connection = connectionOf(peer);
                connected.Add(number, connection);
                register(number, connection);
                protocol.Connect(number);
            }
        }
    }
}
