/*
 * Declares two contracts for kill credit: one checks, decodes and applies hit data for a request,
 * and the other maps connections to players and supplies time.
 */
using Volund.Bodies;
using Volund.Contracts;
using Volund.Registry;

namespace Volund.Net;

internal interface ICreditHits
{
    bool Live(OwnerRequest request);
    object Decode(byte[] data, ObjectKey attacker);
    bool Apply(OwnerRequest request, byte[] data, ObjectKey attacker, CreditTag credit);
    void Warn(string message);
}

internal interface IKillWorld
{
    long Player(PeerConnection connection);
    double Now { get; }
    void Warn(string error);
}
