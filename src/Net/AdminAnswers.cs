using UnityEngine;
using Volund.Contracts;

namespace Volund.Net;

/// <summary>Decides an admin call.</summary>
internal static class AdminAnswers
{
    /// <summary>The host always answers itself; anyone else is admitted only to a guarded entry
    /// and only when the host listed them.</summary>
    internal static bool Decide(bool hostItself, bool guarded, bool listed) => hostItself || (guarded && listed);
}
