/*
 * Wraps three health hooks in ServiceGate.Run under the "health" service, each with its own label
 * and, as the last argument, true or the incoming amount.
 */
namespace Volund;

using System;

internal static class HealthBoundary {
    internal static bool BeforeResistance(Func<bool> apply) =>
        ServiceGate.Run("health", "before resistance", apply, true);

    internal static float Final(float incoming, Func<float> apply) =>
        ServiceGate.Run("health", "final damage", apply, incoming);

    internal static float AdmitHeal(float scaled, Func<float> apply) =>
        ServiceGate.Run("health", "admitting heal payment", apply, scaled);
}
