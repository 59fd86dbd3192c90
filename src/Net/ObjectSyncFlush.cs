/*
 * Runs a protocol's flush of kept frames ahead of a peer's object sync, doing nothing when no
 * frames are kept or after a failure. The first exception switches the flush off for good and is
 * passed to the fault callback, whose own exceptions are swallowed.
 */
using System;

namespace Volund.Net;

/// <summary>Flushes the frames kept for a peer before its object sync,
/// so nothing kept lands after it. A failure turns the flush off and is
/// reported to the fault handler.</summary>
internal sealed class ObjectSyncFlush(Action<string, Exception> fault)
{
    internal const string What = "flushing kept frames before the object sync";

    internal bool Off { get; private set; }

    internal void Before<T>(PeerProtocol protocol, Func<T, long> peerOf, T peer)
    {
        if (protocol is not { KeptCount: > 0 } || Off)
        {
            return;
        }
        try
        {
            protocol.FlushBeforeSync(peerOf(peer));
        }
        catch (Exception exception)
        {
            Off = true;
            try
            {
                fault?.Invoke(What, exception);
            }
            catch
            {
            }
        }
    }
}
