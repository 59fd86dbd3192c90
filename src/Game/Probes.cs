/*
 * Once a second, works out whether the local instance hosts the session, completes pending world
 * types once the scene exists, and then runs three read-only probes over deferred dependencies:
 * animator parameters on the local player, prefabs registered with the scene, and named
 * environments. Every game value is read through a static binding built from a dependency
 * descriptor. Probe results go to the self-check through ApplyProbe and are then logged. A probe
 * whose source is absent applies nothing that tick and runs again on a later one. Tick must be
 * called repeatedly for the throttle to work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Volund.Checking;
using Volund.Registry;
using Volund.Registry.Dependencies;
namespace Volund.Game
{
    /// <summary>
    /// The scene probes. Each tick, one read-only pass determines which resolved dependencies the scene
    /// has made present. The result goes through <see cref="SelfCheck.ApplyProbe"/>. Animator reads need a
    /// player, prefabs need the scene and environments need the environment manager.
    /// </summary>
    internal sealed class Probes
    {
        // Every probe reads through a resolved binding.
        private static readonly GameStaticField<Player> s_localPlayer =
            Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
        private static readonly GameField<Character, Animator> s_animator = Bind.Field<Character, Animator>(DiagnosticsDependencies.Animator);
        private static readonly GameProperty<AnimatorControllerParameter[]> s_parameters =
            Bind.Property<AnimatorControllerParameter[]>(DiagnosticsDependencies.AnimatorParameters);
        private static readonly GameProperty<ZNetScene> s_scene = Bind.Property<ZNetScene>(DiagnosticsDependencies.SceneInstance);
        private static readonly GameMethod<Func<ZNetScene, string, GameObject>> s_getPrefab =
            Bind.Method<Func<ZNetScene, string, GameObject>>(DiagnosticsDependencies.GetPrefab);
        private static readonly GameProperty<EnvMan> s_env = Bind.Property<EnvMan>(DiagnosticsDependencies.EnvInstance);
        private static readonly GameField<EnvMan, List<EnvSetup>> s_environments = Bind.Field<EnvMan, List<EnvSetup>>(DiagnosticsDependencies.Environments);
        private static readonly GameField<EnvSetup, string> s_envName = Bind.Field<EnvSetup, string>(DiagnosticsDependencies.EnvName);
        private static readonly GameProperty<ZNet> s_net = Bind.Property<ZNet>(PresentationDependencies.Net);
        private static readonly GameMethod<Func<ZNet, ZNetPeer>> s_serverPeer = Bind.Method<Func<ZNet, ZNetPeer>>(BodyDependencies.ServerPeer);
        /// <summary>
        /// The session object last classified. A different instance, meaning a new session, is
        /// classified again, and null clears it so the next session is classified.
        /// </summary>
        private ZNet _classifiedSession;
        private readonly SelfCheck _check;
        /// <summary>
        /// Unscaled time at which the next pass may run. It starts at 0, so the first Tick runs at
        /// once, and unscaled time keeps the interval at one real second even when the time scale
        /// is 0.
        /// </summary>
        private float _next;

        internal Probes(SelfCheck check)
        {
            _check = check;
        }

        /// <summary>
        /// Ensures the role warning is logged only once; later failures are swallowed silently.
        /// </summary>
        private bool _roleWarningLogged;

        internal void Tick()
        {
            if (Time.unscaledTime < _next) return;
            // For example, a pass at 10.3 s sets this to 11.3 s, and every Tick before that
            // returns immediately.
            _next = Time.unscaledTime + 1f;
            // Run before the probes, so the self-check report describes the role the probes observe.
            try
            {
                UpdateRole();
            }
            catch (Exception ex)
            {
                if (!_roleWarningLogged) VolundPlugin.Warn("Volund: could not update the self-check role: " + ex.Message);
                _roleWarningLogged = true;
            }
            // Pending types are completed only once the scene exists.
            if (_check.PendingTypes.Count > 0 && DiagnosticsDependencies.SceneInstance.Resolved != null &&
                s_scene.Get(null) != null)
                VolundPlugin.CompleteWorldTypes(false);
            // When diagnostics is unusable, the role and world-type steps above still ran, but no
            // probe does.
            if (!Api.IsUsable("diagnostics")) return;
            ProbeAnimator();
            ProbeWorld(DependencyKind.Prefab, ProbePrefabs);
            ProbeWorld(DependencyKind.Environment, ProbeEnvironments);
        }

        /// <summary>
        /// Reports whether the local instance hosts the session. It runs on every tick, so a leave
        /// withdraws the declaration and a return reports afresh.
        /// </summary>
        // The remote peer of a server-hosted connection is the server, so "we host" is exactly
        // "the local instance has no remote server peer". The classification waits for a local player.
        private void UpdateRole()
        {
            // A dedicated-server role is never overwritten by the host classification.
            if (_check.Report.Role == "dedicated server") return;
            // Gate on the bindings themselves: every read below must have resolved.
            if (PresentationDependencies.Net.Resolved == null || BodyDependencies.ServerPeer.Resolved == null ||
                MotionDependencies.LocalPlayer.Resolved == null) return;
            var net = s_net.Get(null);
            // With no session object there is nothing to host, so hosting is reported false.
            if (net == null)
            {
                _classifiedSession = null;
                _check.ReportHost(false);
                return;
            }
            // An instance that is already classified is skipped. Without a local player the
            // instance stays unclassified, so the next tick retries it.
            if (ReferenceEquals(net, _classifiedSession) || s_localPlayer.Get() == null) return;
            // No remote server peer means the local instance is the server, so a null result
            // reports hosting as true.
            _check.ReportHost(s_serverPeer.Call(net) == null);
            _classifiedSession = net;
        }

        private void ProbeAnimator()
        {
            var pending = _check.Deferred(DependencyKind.AnimatorParameter);
            // With nothing deferred of this kind, the player and animator are not read at all.
            if (pending.Count == 0) return;
            ServiceGate.TryRun("diagnostics", "the animator probe", () =>
            {
                // The animator lives on the player, which exists only in a session.
                var player = s_localPlayer.Get();
                if (player == null) return;
                var animator = s_animator.Get(player);
                if (animator == null) return;
                var parameters = s_parameters.Get(animator);
                // An animator whose parameter list has not loaded yields nothing.
                if (parameters == null || parameters.Length == 0) return;
                var results = new List<EntryResult>();
                foreach (var d in pending)
                {
                    // Parameters are matched by exact name, and the first one wins if names
                    // repeat. On no match, Judge receives a null type string.
                    var match = parameters.FirstOrDefault(x => x.name == d.Key);
                    results.Add(AnimatorProbeRules.Judge(d, match?.type.ToString(), parameters.Length));
                }
                _check.ApplyProbe(results);
                _check.Log();
            });
        }

        /// <summary>
        /// Shared wrapper for the prefab and environment probes. The probe delegate returns null to
        /// mean its source is not ready yet, which is different from an empty result.
        /// </summary>
        private void ProbeWorld(DependencyKind kind, Func<List<NamedKeyDependency>, List<EntryResult>> probe)
        {
            var pending = _check.Deferred(kind);
            if (pending.Count == 0) return;
            // Same gate as the animator probe; a declined read waits for the next tick.
            ServiceGate.TryRun("diagnostics", "the " + kind.ToString().ToLowerInvariant() + " probe", () =>
            {
                // The probe receives the same deferred list that produced the result entries.
                var results = probe(pending);
                if (results == null) return; // the scene or environment is not there yet
                _check.ApplyProbe(results);
                _check.Log();
            });
        }

        private static List<EntryResult> ProbePrefabs(List<NamedKeyDependency> pending)
        {
            var scene = s_scene.Get(null);
            if (scene == null) return null;
            // Each pending key gets the scene's prefab lookup; a non-null object is Ok, and null
            // is Missing.
            return pending.Select(d => s_getPrefab.Call(scene, d.Key) != null
                ? new EntryResult(d, EntryOutcome.Ok, $"\"{d.Key}\" exists")
                : new EntryResult(d, EntryOutcome.Missing,
                    detail: $"No prefab named \"{d.Key}\" is registered with the scene.")).ToList();
        }

        private static List<EntryResult> ProbeEnvironments(List<NamedKeyDependency> pending)
        {
            var env = s_env.Get(null);
            // Null here means no environment manager is available yet, so the whole probe waits.
            if (env == null) return null;
            var loaded = s_environments.Get(env);
            if (loaded == null || loaded.Count == 0) return null; // the list has not loaded yet
            // Null entries are skipped. The set collapses duplicate names, so the count in the
            // missing detail is of distinct names.
            var names = new HashSet<string>(loaded.Where(e => e != null).Select(e => s_envName.Get(e)));
            return pending.Select(d => names.Contains(d.Key)
                ? new EntryResult(d, EntryOutcome.Ok, $"\"{d.Key}\" exists")
                : new EntryResult(d, EntryOutcome.Missing,
                    detail: $"No environment named \"{d.Key}\" ({names.Count} known).")).ToList();
        }
    }
}
