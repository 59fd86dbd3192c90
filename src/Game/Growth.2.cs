using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund.Game
{
    // Per-creature growth acceleration. The credit is seconds of growth stored
    // on the creature's ZDO; the engine gate stays the original comparison, with
    // the credit added at the reads. The one ZDO write sits behind an owner check.
    public static class Growth
    {
        /// <summary>
        /// Credit is stored on the ZDO under this key; renaming it leaves credits already saved
        /// under the old key unread.
        /// </summary>
        private const string CreditKey = "volund.growth.seconds";

        public static bool Installed { get; private set; }

        internal static void Install()
        {
            var service = ServiceCatalog.Growth;
            // This is true only when both hooks took. If only the postfix takes, it stays patched
            // but TrySetCredit refuses, so no new credit is written.
            Installed =
                Hooks.Postfix(service, GrowthDependencies.PlantAge,
                    AccessTools.Method(typeof(Growth), nameof(AfterPlantAge))) != null &&
                Hooks.Transpiler(service, GrowthDependencies.GrowUpdate,
                    AccessTools.Method(typeof(Growth), nameof(AnimalComparison))) != null;
        }

        // ------------------------------------------------------------------
        // The credit itself. It is added where the engine reads a plant's
        // age, and the animal gate compares against the grow time less the
        // credit.
        // ------------------------------------------------------------------

        static readonly GameMethod<Func<ZNetView, ZDO>> Data =
            Bind.Method<Func<ZNetView, ZDO>>(BodyDependencies.ViewData);

        static readonly GameMethod<Func<ZNetView, bool>> Owned =
            Bind.Method<Func<ZNetView, bool>>(MotionDependencies.ZNetViewIsOwner);

        static readonly GameMethod<Func<ZDO, string, float, float>> Read =
            Bind.Method<Func<ZDO, string, float, float>>(GrowthDependencies.Read);

        static readonly GameMethod<Action<ZDO, string, float>> Write =
            Bind.Method<Action<ZDO, string, float>>(GrowthDependencies.Write);

        static readonly GameMethod<Func<Plant, float>> PlantTime =
            Bind.Method<Func<Plant, float>>(GrowthDependencies.PlantDuration);

        static readonly GameField<Growup, float> Duration =
            Bind.Field<Growup, float>(GrowthDependencies.GrowTime);

        // Seconds of growth credited to the creature: a pure ZDO read, zero
        // when there is no data or the growth service is not usable.
        public static float Credit(ZDO data)
        {
            // Not gated on Installed, so stored credit is still readable when the hooks failed.
            return data == null || !Api.IsUsable("growth")
                ? 0f
                : Read.Call(data, CreditKey, 0f);
        }

        // The plant's grow duration as the engine reports it; zero when the
        // growth hooks are not installed or the service is not usable.
        public static float PlantDuration(Plant plant)
        {
            // Unity's bool test treats a destroyed plant as absent.
            return plant && Installed && Api.IsUsable("growth")
                ? PlantTime.Call(plant)
                : 0f;
        }

        // Owner-only, and bigger only: only the owner holds the ZDO and a credit
        // must never shorten a clock. An infinite total is refused.
        public static bool TrySetCredit(ZNetView view, float total)
        {
            if (!Installed || !Api.IsUsable("growth") || !view ||
                !Owned.Call(view) || !view.GetComponent<Plant>() && !view.GetComponent<Growup>())
            {
                return false;
            }
            var data = Data.Call(view);
            // This rejects NaN and any total not above the stored one. With 120 stored, 120 fails
            // and 150 writes 150, which is the new total rather than an increment.
            if (data == null || !(total > Credit(data)) || float.IsInfinity(total))
            {
                return false;
            }
            Write.Call(data, CreditKey, total);
            return true;
        }

        static float Seconds(Component target)
        {
            var view = target.GetComponent<ZNetView>();
            return view ? Credit(Data.Call(view)) : 0f;
        }

        private static void AfterPlantAge(Plant __instance, ref double __result)
        {
            // An age of 300 with 120 credited reads as 420.
            __result += Seconds(__instance);
        }

        private static float Remaining(Growup young)
        {
            // A GrowTime of 600 with 200 credited gives 400; a credit above GrowTime gives a
            // negative value.
            return Duration.Get(young) - Seconds(young);
        }

        private static IEnumerable<CodeInstruction> AnimalComparison(IEnumerable<CodeInstruction> instructions)
        {
            var duration = Bind.Resolved<FieldInfo>(GrowthDependencies.GrowTime);
            var matches = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.LoadsField(duration))
                {
                    matches++;
                    // `grow total >= GrowTime` becomes `grow total >= GrowTime -
                    // credit`: the engine's comparison now passes sooner by the
                    // credit.
                    instruction.opcode = OpCodes.Call;
                    // The ldfld popped the Growup and pushed a float; the static Remaining(Growup)
                    // call does the same, so the stack stays balanced.
                    instruction.operand = AccessTools.Method(typeof(Growth), nameof(Remaining));
                }
                yield return instruction;
            }
            // This runs only once Harmony has enumerated every instruction. The throw fails the
            // patch, which Install reports as a fault or a warning.
            if (matches != 1)
            {
                throw new InvalidOperationException(
                    "Expected one animal maturity comparison, found " + matches);
            }
        }
    }
}
