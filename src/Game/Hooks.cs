/*
 * Installs Harmony patches on game methods, with one Harmony instance per service id, so a single
 * service's hooks can be removed together without touching those of other services or other mods.
 * Install rejects a target that does not declare the service as a need, and it skips unusable
 * services and unresolved targets with a warning. Otherwise it patches, and it returns a Hook
 * handle that can remove just that patch. On failure it unpatches the partial patch and routes the
 * error to the failure callback, to a service fault for required needs, or to a warning, then
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Volund.Registry;

namespace Volund.Game;

internal static class Hooks
{
    /// <summary>
    /// Created lazily on first use and keyed by service id. The id also forms part of the Harmony
    /// id.
    /// </summary>
    private static readonly Dictionary<string, Harmony> s_harmony = new Dictionary<string, Harmony>();

    /// <summary>
    /// 400 is Harmony's normal priority.
    /// </summary>
    internal static Hook? Prefix(Service service, MethodDependency target, MethodInfo patch, int priority = 400)
    {
        return Install(service, target, patch, priority, true);
    }

    internal static Hook? Postfix(Service service, MethodDependency target, MethodInfo patch,
        int priority = 400, Action<Exception>? failure = null)
    {
        return Install(service, target, patch, priority, false, failure: failure);
    }

    internal static Hook? Transpiler(Service service, MethodDependency target, MethodInfo patch)
    {
        return Install(service, target, patch, 400, false, true);
    }

    /// <summary>Installs a transpiler whose failure is an autonomous feature's local fault.</summary>
    internal static Hook? Transpiler(Service service, MethodDependency target, MethodInfo patch,
        Action<Exception> failure)
    {
        return Install(service, target, patch, 400, false, true, failure: failure);
    }

    internal static Hook? Finalizer(Service service, MethodDependency target, MethodInfo patch,
        int priority = 400, Action<Exception>? failure = null)
    {
        return Install(service, target, patch, priority, false, false, true, failure);
    }

    /// <summary>Resolves a method on the current game and installs a patch on it.</summary>
    /// <remarks>
    ///     Patch failure never rethrows: it goes to the failure callback, faults the service
    ///     when the hook is required, and is otherwise only warned about.
    /// </remarks>
    private static Hook? Install(Service service, MethodDependency target, MethodInfo patch,
        int priority, bool isPrefix, bool transpiler = false, bool finalizer = false,
        Action<Exception>? failure = null)
    {
        // A missing declaration is a programming error, so this throws instead of returning null
        // like the other checks.
        if (!target.Needs.Any(n => n.Service == service))
        {
            throw new InvalidOperationException($"Hook on {target.Id} for {service.Id}: the entry does not " +
                                                "list that service. Declare the need first.");
        }

        if (!Api.IsUsable(service.Id))
        {
            VolundPlugin.Warn($"Volund: not hooking {target.Id}; service {service.Id} is {Api.GetState(service.Id)}.");
            return null;
        }

        // Any target that did not resolve to a MethodInfo, including null, is skipped.
        if (target.Resolved is not MethodInfo method)
        {
            VolundPlugin.Warn($"Volund: not hooking {target.Id}; it did not pass the self-check.");
            return null;
        }

        Harmony? harmony = null;
        try
        {
            harmony = HarmonyFor(service);
            var wrapped = new HarmonyMethod(patch) { priority = priority };
            // Exactly one slot receives the patch. Prefix wins when isPrefix is set, then
            // transpiler, then finalizer, and otherwise it is a postfix.
            harmony.Patch(method,
                prefix: isPrefix ? wrapped : null,
                postfix: isPrefix || transpiler || finalizer ? null : wrapped,
                transpiler: transpiler ? wrapped : null,
                finalizer: finalizer ? wrapped : null);
            return new Hook(harmony, method, patch, target);
        }
        catch (Exception exception)
        {
            // Removes only this patch in case Patch partly applied it. harmony is still null if
            // HarmonyFor threw.
            Forget(harmony, method, patch, target);
            if (failure != null)
            {
                failure(exception);
            }
            else if (target.Needs.Any(n => n.Service == service && n.Kind == NeedKind.Required))
            {
                ServiceStates.Fault(service.Id, $"installing the hook on {target.Id}", exception);
            }
            else
            {
                VolundPlugin.Warn($"Volund: optional hook {target.Id} unavailable: {exception.Message}");
            }

            return null;
        }
    }

    private static void Forget(Harmony? harmony, MethodInfo method, MethodInfo patch,
        MethodDependency target)
    {
        if (harmony == null)
        {
            return;
        }

        try
        {
            harmony.Unpatch(method, patch);
        }
        catch (Exception exception)
        {
            VolundPlugin.Warn($"Volund: removing the failed hook on {target.Id} failed: {exception.Message}");
        }
    }

    private static Harmony HarmonyFor(Service service)
    {
        if (!s_harmony.TryGetValue(service.Id, out var harmony))
        {
            s_harmony[service.Id] = harmony = new Harmony("fennetec.volund." + service.Id);
        }

        return harmony;
    }

    /// <summary>Removes one service's game hooks without touching any other's.</summary>
    internal static void Remove(Service service)
    {
        if (!s_harmony.TryGetValue(service.Id, out var harmony))
        {
            return;
        }

        // UnpatchAll with the instance id removes only this instance's patches. The entry is then dropped, so a later
        // hook for the service gets a fresh instance.
        harmony.UnpatchAll(harmony.Id);
        s_harmony.Remove(service.Id);
    }

    /// <summary>Removes every Volund service's game hooks.</summary>
    internal static void UnpatchAll()
    {
        foreach (var harmony in s_harmony.Values)
        {
            try
            {
                // Only this harmony's own patches: an unscoped unpatch would also strip
                // patches other mods placed on the same methods.
                harmony.UnpatchAll(harmony.Id);
            }
            catch (Exception exception)
            {
                VolundPlugin.Warn($"Volund: unpatching {harmony.Id} failed: {exception.Message}");
            }
        }

        // Cleared after every instance has been tried, including any whose unpatching failed.
        s_harmony.Clear();
    }
}

/// <summary>
/// Handle for one installed patch; disposing it removes only that patch from its target.
/// </summary>
internal sealed class Hook : IDisposable
{
    private readonly MethodBase _target;

    private readonly MethodInfo _patch;

    /// <summary>
    /// Nulled once disposed, so a second Dispose does nothing.
    /// </summary>
    private Harmony? _harmony;

    internal Hook(Harmony harmony, MethodBase target, MethodInfo patch, MethodDependency entry)
    {
        _harmony = harmony;
        _target = target;
        _patch = patch;
        Entry = entry;
    }

    /// <summary>The vetted dependency this hook was installed against.</summary>
    internal MethodDependency Entry { get; }

    public void Dispose()
    {
        if (_harmony == null)
        {
            return;
        }

        try
        {
            // Unpatches by patch method, leaving other patches on the same target in place.
            _harmony.Unpatch(_target, _patch);
        }
        catch (Exception exception)
        {
            VolundPlugin.Warn($"Volund: removing the hook on {Entry.Id} failed: {exception.Message}");
        }

        _harmony = null;
    }
}
