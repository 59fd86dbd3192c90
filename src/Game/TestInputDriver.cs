/*
 * Keeps s_usable in step with the test-input service state through a change handler. Unless
 * running headless or already unusable, it installs a postfix on the game's control setup at
 * priority 400. Set and Get store one direction per source key in a ranked set. The postfix writes
 * the first snapshot entry's direction to the player.
 */
using HarmonyLib;
using UnityEngine;
using Volund.Control;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game
{
  // Replaces the local player's movement direction after the game has set its controls. The direction set first in rank wins; with
  // nothing set, the hook returns at once.
  internal static class TestInputDriver
  {
    private static readonly GameStaticField<Player> s_localPlayer = Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
    private static readonly GameField<Character, Vector3> s_moveDir = Bind.Field<Character, Vector3>(MotionDependencies.MoveDir);

    private static readonly RankedSet<Slot> s_slots = new RankedSet<Slot>();

    private static volatile bool s_usable;
    private static bool s_installed;

    internal static void Install(bool headless)
    {
      // The handler is registered before the headless check, so s_usable stays current even when
      // no hook is installed.
      ServiceStates.Changed += s => { if (s.Service == "test-input") s_usable = s.IsUsable; };
      s_usable = Api.IsUsable("test-input");

      if (headless || !s_usable) return;

      s_installed = Hooks.Postfix(ServiceCatalog.TestInput, TestInputDependencies.SetControls,
        AccessTools.Method(typeof(TestInputDriver), nameof(SetControlsPostfix)), 400) != null;
    }

    private sealed class Slot { internal Vector3 Direction; }

    internal static bool Set(Source source, Vector3? direction)
    {
      if (!source.IsValid) return false;

      foreach (RankedSet<Slot>.Entry e in s_slots.Snapshot)
        if (e.Source.SameKey(source))
        {
          // A known source keeps its place in the ranking: a value updates its direction, and null
          // removes its slot.
          if (direction.HasValue) e.Value.Direction = direction.Value; else s_slots.Remove(e.Value);
          return s_usable && s_installed;
        }

      // Clearing a source that has no slot changes nothing. The return value, like the others,
      // reports whether a direction can currently be applied.
      if (!direction.HasValue) return s_usable && s_installed;
      s_slots.Add(source, new Slot { Direction = direction.Value });
      return s_usable && s_installed;
    }

    internal static Vector3? Get(Source source)
    {
      foreach (RankedSet<Slot>.Entry e in s_slots.Snapshot)
        if (e.Source.SameKey(source)) return e.Value.Direction;
      return null;
    }

    // A fault here is reported and the driver disables itself.
    private static void SetControlsPostfix(Player __instance)
    {
      RankedSet<Slot>.Entry[] snapshot = s_slots.Snapshot;
      // The snapshot is read once, so a Set during this call cannot change which entry is used.
      if (snapshot.Length == 0 || !s_usable) return;

      try
      {
        if (!MotionDriver.Writable(__instance)) return;
        s_moveDir.Set(__instance, snapshot[0].Value.Direction);
      }
      catch (System.Exception e)
      {
        // Clearing s_usable stops further writes until a test-input state change sets it again.
        s_usable = false;
        ServiceStates.Fault("test-input", "replacing the movement input", e);
      }
    }
  }
}
