/*
 * Installs Harmony patches for a service onto a game method named by a dependency entry. Prefix,
 * Postfix, Transpiler and Finalizer all go through Install, which checks in order that the entry
 * declares the service as a need, that the service is usable, and that the entry resolved to a
 * method, and only then patches. Patches are grouped under one cached Harmony instance per service
 * id, so Remove can undo all of a service's patches at once, while a returned Hook undoes a single
 * patch. Install returns null, not an exception, when the service is unusable, the target is
 * unresolved, or patching fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Volund.Registry;

namespace Volund.Game
{
    // Wires Volund's patch methods to the game's, under the service's own
    // Harmony id. Every hook needs a declared need for the boundary.
    internal static class Hooks
    {
        internal static Hook Prefix(Service service, MethodDependency target, MethodInfo patch, int priority = 400)
        {
            return Install(service, target, patch, priority, true);
        }

        internal static Hook Postfix(Service service, MethodDependency target, MethodInfo patch, int priority = 400)
        {
            return Install(service, target, patch, priority, false);
        }

        /// <summary>
        /// Transpilers take no priority argument and are always installed at 400, Harmony's normal
        /// priority.
        /// </summary>
        internal static Hook Transpiler(Service service, MethodDependency target,
            MethodInfo patch)
        {
            return Install(service, target, patch, 400, false, transpiler: true);
        }

        internal static Hook Finalizer(Service service, MethodDependency target,
            MethodInfo patch, int priority = 400)
        {
            return Install(service, target, patch, priority, false, finalizer: true);
        }

        private static Hook Install(Service service, MethodDependency target,
            MethodInfo patch, int priority, bool isPrefix, bool transpiler = false,
            bool finalizer = false)
        {
            // This check runs before the usability check, so a missing declaration throws whatever
            // state the service is in, while every later failure returns null instead.
            if (!target.Needs.Any(n => n.Service == service))
            {
                throw new InvalidOperationException(
                    "Hook on " + target.Id + " for " + service.Id
                    + ": the entry does not list that service. Declare the need first.");
            }
            // A null return is how callers learn the hook is absent; Growth.Install, for example,
            // reads a null from either of its hooks as not installed.
            if (!Api.IsUsable(service.Id))
            {
                VolundPlugin.Warn($"Volund: not hooking {target.Id}; service {service.Id} is {Api.GetState(service.Id)}.");
                return null;
            }
            // A null Resolved, or one that is not a MethodInfo such as a constructor, means the
            // entry cannot be patched here, so it is skipped with a warning.
            var reflectionTarget = target.Resolved as MethodInfo;
            if (reflectionTarget == null)
            {
                VolundPlugin.Warn("Volund: not hooking " + target.Id + "; it did not pass the self-check.");
                return null;
            }
            try
            {
                var harmony = HarmonyFor(service);
                // The priority orders this patch among other prefixes, postfixes or finalizers on
                // the same method; Harmony runs higher values first.
                var hookMethod = new HarmonyMethod(patch) { priority = priority };
                // Exactly one slot receives the patch: prefix when isPrefix is set, transpiler or
                // finalizer by their flags, and postfix only when none of the three is set.
                harmony.Patch(
                    reflectionTarget,
                    prefix: isPrefix ? hookMethod : null,
                    postfix: !isPrefix && !transpiler && !finalizer ? hookMethod : null,
                    transpiler: transpiler ? hookMethod : null,
                    finalizer: finalizer ? hookMethod : null);
                return new Hook(harmony, reflectionTarget, patch, target);
            }
            catch (Exception exception)
            {
                // A hook this call requires is a failed installation, not
                // absence.
                if (target.Needs.Any(n => n.Service == service && n.Kind == NeedKind.Required))
                {
                    // Faulting changes the service's state, so later Api.IsUsable checks for it
                    // fail; an optional need only warns and leaves the state alone.
                    ServiceStates.Fault(service.Id,
                        "installing the hook on " + target.Id, exception);
                }
                else
                {
                    VolundPlugin.Warn("Volund: optional hook " + target.Id
                                      + " unavailable: " + exception.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Instances are created on first use and kept, so every hook for one service shares a
        /// Harmony id built from a fixed prefix and the service id.
        /// </summary>
        static Harmony HarmonyFor(Service service)
        {
            if (!s_harmony.TryGetValue(service.Id, out var harmony))
            {
                s_harmony[service.Id] = harmony =
                    new Harmony("fennetec.volund." + service.Id);
            }
            return harmony;
        }

        internal static void Remove(Service service)
        {
            if (!s_harmony.TryGetValue(service.Id, out var harmony))
            {
                return;
            }
            // UnpatchSelf removes every patch applied under this id, not just one hook's; the
            // entry is then dropped so a later install creates a fresh instance.
            harmony.UnpatchSelf();
            s_harmony.Remove(service.Id);
        }

        internal static void UnpatchAll()
        {
            foreach (var harmony in s_harmony.Values)
            {
                // Each instance is unpatched in its own try, so one failure does not stop the
                // others from being removed.
                try
                {
                    harmony.UnpatchSelf();
                }
                catch (Exception exception)
                {
                    VolundPlugin.Warn("Volund: unpatching " + harmony.Id + " failed: " + exception.Message);
                }
            }
            // The cache is cleared even if some unpatching failed.
            s_harmony.Clear();
        }

        private static readonly Dictionary<string, Harmony> s_harmony = new Dictionary<string, Harmony>();
    }

    // Disposable handle that removes one installed patch.
    internal sealed class Hook : IDisposable
    {
        /// <summary>
        /// Not readonly, because Dispose nulls it to mark the handle as used.
        /// </summary>
        private Harmony _harmony;
        private readonly MethodBase _target;
        private readonly MethodInfo _patch;

        internal Hook(Harmony harmony, MethodBase target, MethodInfo patch, MethodDependency entry)
        {
            _harmony = harmony;
            _target = target;
            _patch = patch;
            Entry = entry;
        }

        internal MethodDependency Entry { get; }

        public void Dispose()
        {
            if (_harmony == null)
            {
                return;
            }
            try
            {
                // Unpatch with the patch method removes only this patch from the target and leaves
                // other patches on it in place.
                _harmony.Unpatch(_target, _patch);
            }
            catch (Exception exception)
            {
                VolundPlugin.Warn("Volund: removing the hook on " + Entry.Id + " failed: "
                                  + exception.Message);
            }
            // Cleared even when Unpatch threw, so a second Dispose returns at once instead of
            // retrying.
            _harmony = null;
        }
    }
}
