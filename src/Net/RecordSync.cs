/*
 * Defines what record syncing needs from its host, namely peers, the record book, scopes, a
 * callback guard and identities, plus the vehicle objects that carry record data in the world.
 */
using System;
using System.Collections.Generic;

namespace Volund.Net;

internal interface IRecordEndpoint
{
    PeerProtocol Peers { get; }

    RecordBook Book { get; }

    IEnumerable<RecordScope> Scopes { get; }

    Control.CallbackGuard Guard { get; }

    long World { get; }

    double Now { get; }

    IEnumerable<PeerIdentity> ConnectedCharacters { get; }

    bool Identify(long peer, out PeerIdentity identity);

    void Warn(string message);
}

internal interface IRecordVehicles
{
    event Action SaveStarted;

    /// <summary>
    /// Each scanned entry pairs a handle with its scope, player, latch and data bytes, the same
    /// fields Write takes.
    /// </summary>
    IEnumerable<(object Handle, string Scope, long Player, string Latch, byte[] Data)> Scan();

    void Sweep(HashSet<object> owned, HashSet<object> quarantine);

    bool Exists(object handle);

    object Create();

    void Write(object handle, string scope, long player, string latch, byte[] data);

    void ClearFields(object handle);

    void Reown(object handle);

    object Stamp(object handle);
}
