/*
 * Each frame it expires the queries of the protocol handed over by PeerNetwork.Stop, and destroys
 * its own GameObject once none remain. Protocol must be set before the first Update.
 */
using UnityEngine;
using Volund.Net;

namespace Volund.Game;

/// <summary>Keeps expiring the outstanding queries of a protocol that has been replaced. It destroys itself once no
/// queries remain.</summary>
internal sealed class PeerQueryCancellation : MonoBehaviour
{
    internal PeerProtocol Protocol;

    private void Update()
    {
        Protocol.ExpireQueries();
        if (!Protocol.HasQueries) Destroy(gameObject);
    }
}
