/*
 * Installs a Harmony prefix on the game's admin list handler. A prefix returning false skips the
 * original method, so on the server the incoming list is dropped and on a client it is processed.
 * If the check fails inside ServiceGate, the fallback of true lets the vanilla handler run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Volund.Control;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game;

/// <summary>Guard for admin transport. On the server, the incoming admin list is denied before the vanilla handler
/// processes it. On a client, the vanilla handler runs unchanged.</summary>
internal static class AdminListGuard
{
    private static readonly GameMethod<Func<ZNet, bool>> Server = Bind.Method<Func<ZNet, bool>>(NetDependencies.Server);

    internal static void Install()
    {
        Hooks.Prefix(ServiceCatalog.AdminListGuard, NetDependencies.AdminList, typeof(AdminListGuard).GetMethod(
            nameof(AllowList), BindingFlags.NonPublic | BindingFlags.Static), 400);
    }

    /// <summary>
    /// Example: on the server Server.Call is true, the prefix returns false and the list is
    /// ignored.
    /// </summary>
    private static bool AllowList(ZNet __instance)
        => ServiceGate.Run("admin-list-guard", "checking incoming admin list", () => !Server.Call(__instance), true);
}
