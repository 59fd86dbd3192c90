/*
 * Keeps peer identity lookup apart from the transport, which sends frames, reports queued bytes
 * and answers admin checks.
 */

namespace Volund.Net;

internal interface IPeerIdentities
{
    bool Identify(long peer, out PeerIdentity who);
}

internal interface IPeerTransport
{
    double Now { get; }

    bool Available { get; }

    bool Transmit(long peer, byte[] frame);

    bool Admin(long peer);

    bool HostAdmin();

    int QueuedBytes(long peer);

    void Warn(string error);
}
