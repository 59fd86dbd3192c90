/*
 * Runs at most once per second of unscaled time, so game pause or time scale does not slow it.
 * Each pass first checks that diagnostics are usable, then runs three probes in turn: animator
 * parameters, prefabs and environments. Each probe takes the pending dependencies of its kind from
 * the shared SelfCheck and checks them inside ServiceGate.TryRun. It then passes the results to
 * ApplyProbe and calls Log. If the live object a probe needs is absent, it returns early without
 * applying or logging anything, and the next pass tries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Volund.Checking;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game
{
  // Some dependencies can only be checked once the game is running. Once a second, while diagnostics are usable, this class asks whether
  // anything still waiting can now be checked against the live game, and does nothing if nothing is waiting.
  internal sealed class Probes
  {
    private static readonly GameStaticField<Player> s_localPlayer = Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
    private static readonly GameField<Character, Animator> s_animator = Bind.Field<Character, Animator>(DiagnosticsDependencies.Animator);
    private static readonly GameProperty<AnimatorControllerParameter[]> s_parameters = Bind.Property<AnimatorControllerParameter[]>(DiagnosticsDependencies.AnimatorParameters);
    private static readonly GameProperty<ZNetScene> s_scene = Bind.Property<ZNetScene>(DiagnosticsDependencies.SceneInstance);
    private static readonly GameMethod<Func<ZNetScene, string, GameObject>> s_getPrefab = Bind.Method<Func<ZNetScene, string, GameObject>>(DiagnosticsDependencies.GetPrefab);
    private static readonly GameProperty<EnvMan> s_env = Bind.Property<EnvMan>(DiagnosticsDependencies.EnvInstance);
    private static readonly GameField<EnvMan, List<EnvSetup>> s_environments = Bind.Field<EnvMan, List<EnvSetup>>(DiagnosticsDependencies.Environments);
    private static readonly GameField<EnvSetup, string> s_envName = Bind.Field<EnvSetup, string>(DiagnosticsDependencies.EnvName);

    private readonly SelfCheck _check;

    private float _next;

    internal Probes(SelfCheck check) { _check = check; }

    internal void Tick()
    {
      if (Time.unscaledTime < _next) return;
      // _next starts at zero, so the first call runs. It is advanced before the usability check,
      // so an unusable service is also asked again only once per second.
      _next = Time.unscaledTime + 1f;

      if (!Api.IsUsable("diagnostics")) return;

      ProbeAnimator();
      ProbeWorld(DependencyKind.Prefab, ProbePrefabs);
      ProbeWorld(DependencyKind.Environment, ProbeEnvironments);
    }

    private void ProbeAnimator()
    {
      List<NamedKeyDependency> pending = _check.Deferred(DependencyKind.AnimatorParameter);
      if (pending.Count == 0) return;

      ServiceGate.TryRun("diagnostics", "the animator probe", () =>
      {
        Player player = s_localPlayer.Get();
        if (player == null) return;

        Animator animator = s_animator.Get(player);
        if (animator == null) return;

        AnimatorControllerParameter[] actual = s_parameters.Get(animator);
        // With no local player, no animator or no parameters there is nothing to compare against,
        // so this pass is skipped.
        if (actual == null || actual.Length == 0) return;

        List<EntryResult> results = new List<EntryResult>();
        foreach (NamedKeyDependency d in pending)
        {
          // Parameters are matched by name. The found parameter's type goes to Judge as a string,
          // or null when no name matches, along with the total parameter count.
          AnimatorControllerParameter hit = actual.FirstOrDefault(p => p.name == d.Key);
          results.Add(AnimatorProbeRules.Judge(d, hit != null ? hit.type.ToString() : null, actual.Length));
        }

        _check.ApplyProbe(results);
        _check.Log();
      });
    }

    /// <summary>
    /// probe returns null to mean the world is not ready yet; a non-null list, even an empty one,
    /// is applied and logged. The label is built from the kind, e.g. Prefab gives "the prefab
    /// probe".
    /// </summary>
    private void ProbeWorld(DependencyKind kind, Func<List<NamedKeyDependency>, List<EntryResult>> probe)
    {
      List<NamedKeyDependency> pending = _check.Deferred(kind);
      if (pending.Count == 0) return;

      ServiceGate.TryRun("diagnostics", "the " + kind.ToString().ToLowerInvariant() + " probe", () =>
      {
        List<EntryResult> results = probe(pending);
        if (results == null) return;

        _check.ApplyProbe(results);
        _check.Log();
      });
    }

    private static List<EntryResult> ProbePrefabs(List<NamedKeyDependency> pending)
    {
      ZNetScene scene = s_scene.Get();
      if (scene == null) return null;

      // Each key is looked up on the scene: a non-null prefab counts as Ok, anything else as
      // Missing.
      return pending.Select(d => s_getPrefab.Call(scene, d.Key) != null
        ? new EntryResult(d, EntryOutcome.Ok, "\"" + d.Key + "\" exists")
        : new EntryResult(d, EntryOutcome.Missing, null,
            "No prefab named \"" + d.Key + "\" is registered with the scene.")).ToList();
    }

    private static List<EntryResult> ProbeEnvironments(List<NamedKeyDependency> pending)
    {
      EnvMan env = s_env.Get();
      if (env == null) return null;

      List<EnvSetup> available = s_environments.Get(env);
      if (available == null || available.Count == 0) return null;

      // Null setups are skipped and repeated names collapse, so the count in the message is of
      // distinct names.
      HashSet<string> names = new HashSet<string>(available.Where(e => e != null).Select(e => s_envName.Get(e)));
      return pending.Select(d => names.Contains(d.Key)
        ? new EntryResult(d, EntryOutcome.Ok, "\"" + d.Key + "\" exists")
        : new EntryResult(d, EntryOutcome.Missing, null,
            "No environment named \"" + d.Key + "\" (" + names.Count + " known)."))
       .ToList();
    }
  }
}
