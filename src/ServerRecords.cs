/*
 * Gates server-side records. Register requires server-records and then peer-channel before
 * creating a record scope on RecordService.Current. WorldKeys.Protect requires only server-records
 * and reserves a key prefix for an owner through that service's Keys.
 */
using System;
using Volund.Contracts;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// Connected-server records.
public static class ServerRecords
{
    /// Register a scope for the source.
    public static RecordScope Register(Source scope, RecordOptions options = null)
    {
        Api.Require("server-records"); Api.Require("peer-channel");
        return RecordService.Current.Register(scope, options);
    }
}

/// Prefix reservations for server-owned mutation of other namespaces.
public static class WorldKeys
{
    /// Reserve a key prefix for <paramref name="owner"/>.
    public static IDisposable Protect(Source owner, string prefix)
    {
        Api.Require("server-records");
        return RecordService.Current.Keys.Protect(owner, prefix);
    }
}
