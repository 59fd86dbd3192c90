using System;

namespace Volund.Control
{
    /// <summary>The shared callback guard; its warnings go to <see cref="Warn"/>.</summary>
    internal static class Callbacks
    {
        internal static Action<string> Warn;

        /// <summary>
        /// Warn is read at each warning, so it may be set after the guard exists; while it is null,
        /// warnings are dropped.
        /// </summary>
        internal static readonly CallbackGuard Guard = new CallbackGuard(m => Warn?.Invoke(m));
    }
}
