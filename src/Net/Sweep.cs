/*
 * Drops map entries whose connection the protocol no longer reports as current. Keys are gathered
 * in the caller's scratch list first and removed afterwards, leaving scratch empty.
 */
using System.Collections.Generic;

namespace Volund.Net
{
    internal static class Sweep
    {
        internal static void Departed<TValue>(Dictionary<PeerConnection, TValue> map, PeerProtocol peers, List<PeerConnection> scratch)
        {
            if (map.Count == 0) { return; }
            scratch.Clear();
            foreach (PeerConnection candidate in map.Keys)
            {
                if (!peers.IsCurrent(candidate)) { scratch.Add(candidate); }
            }
            foreach (PeerConnection departed in scratch) { map.Remove(departed); }
            scratch.Clear();
        }
    }
}
