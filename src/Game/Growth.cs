/*
 * Adds stored bonus seconds of growth, held under one fixed key in a body's network data, to the
 * game's own growth checks. A postfix adds the credit to a plant's computed age. A transpiler
 * makes the animal growth update read the grow time minus the credit. Installed is true only when
 * both patches went in, and the public entry points return zero or false without it. Credit is
 * raised only through TrySetCredit, only on the peer that owns the body, and only to a larger
 * finite value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Volund.Registry;
using UnityEngine;
using static Volund.Registry.Dependencies.GrowthDependencies;
using static Volund.Registry.Dependencies.BodyDependencies;
using static Volund.Registry.Dependencies.MotionDependencies;
using Volund.Registry.Dependencies;

namespace Volund.Game;

public static class Growth
{
    /// <summary>
    /// Every peer reads and writes this same key, so credit written by the owner is seen wherever
    /// the data is.
    /// </summary>
    private const string CreditKey = "volund.growth.seconds";

    private static readonly GameMethod<Func<ZNetView, ZDO?>> Data = Bind.Method<Func<ZNetView, ZDO?>>(ViewData);

    private static readonly GameMethod<Func<ZNetView, bool>> Owned = Bind.Method<Func<ZNetView, bool>>(ZNetViewIsOwner);

    private static readonly GameMethod<Func<ZDO, string, float, float>> Read =
        Bind.Method<Func<ZDO, string, float, float>>(GrowthDependencies.Read);

    private static readonly GameMethod<Action<ZDO, string, float>> Write =
        Bind.Method<Action<ZDO, string, float>>(GrowthDependencies.Write);

    private static readonly GameMethod<Func<Plant, float>> PlantTime =
        Bind.Method<Func<Plant, float>>(GrowthDependencies.PlantDuration);

    private static readonly GameField<Growup, float> Duration =
        Bind.Field<Growup, float>(GrowTime);

    public static bool Installed { get; private set; }

    internal static void Install()
    {
        var service = ServiceCatalog.Growth;

        // Both hooks must succeed for Installed to be true. Because && short-circuits, a failed
        // postfix means the transpiler is never tried, while a failed transpiler leaves the
        // postfix installed.
        Installed = Hooks.Postfix(service, PlantAge, AccessTools.Method(typeof(Growth), nameof(AfterPlantAge))) != null
                    && Hooks.Transpiler(service, GrowUpdate,
                        AccessTools.Method(typeof(Growth), nameof(AnimalComparison))) != null;
    }

    /// <summary>A plant's growth duration, or zero while growth is unavailable.</summary>
    public static float PlantDuration(Plant plant)
    {
        return plant && Installed && Api.IsUsable(ServiceNames.Growth)
            ? PlantTime.Call(plant)
            : 0;
    }

    /// <summary>Returns durable elapsed growth held on a creature or plant.</summary>
    /// <remarks>Unknown and invalid forms are zero, so absent state cannot accelerate a body.</remarks>
    public static float Credit(ZDO? data)
    {
        if (data == null || !Api.IsUsable(ServiceNames.Growth))
        {
            return 0;
        }

        // Bodies that never received credit read back the default of 0.
        return Read.Call(data, CreditKey, 0);
    }

    /// <summary>Adopts strictly greater elapsed growth credit on a body currently owned by this peer.</summary>
    public static bool TrySetCredit(ZNetView view, float total)
    {
        // Writing is limited to the owning peer and to bodies with a Plant or Growup component,
        // which are the only bodies the two patches read credit from.
        if (!Installed ||
            !Api.IsUsable(ServiceNames.Growth) ||
            !view ||
            !Owned.Call(view) ||
            (!view.GetComponent<Plant>() && !view.GetComponent<Growup>()))
        {
            return false;
        }

        var data = Data.Call(view);
        // !(total > stored) also rejects NaN, because comparisons with NaN are false. With 120
        // stored, a total of 90 or 120 is refused and 150 is written. Infinity passes the
        // comparison, so it is refused explicitly.
        if (data == null || !(total > Credit(data)) || float.IsInfinity(total))
        {
            return false;
        }

        Write.Call(data, CreditKey, total);
        return true;
    }

    private static float Seconds(Component target)
    {
        var view = target.GetComponent<ZNetView>();
        // A body without a ZNetView gets no credit.
        return view ? Credit(Data.Call(view)) : 0;
    }

    private static void AfterPlantAge(Plant __instance, ref double __result)
    {
        // Example: a computed age of 100 seconds with 30 seconds of credit reports 130.
        __result += Seconds(__instance);
    }

    private static float Remaining(Growup young)
    {
        // Example: a 3000-second grow time with 500 seconds of credit gives 2500, so the patched
        // method sees 2500 where it would have read 3000.
        return Duration.Get(young) - Seconds(young);
    }

    private static IEnumerable<CodeInstruction> AnimalComparison(
        IEnumerable<CodeInstruction> instructions)
    {
        var duration = Bind.Resolved<FieldInfo>(GrowTime);
        var helper = AccessTools.Method(typeof(Growth), nameof(Remaining));
        var matches = 0;
        foreach (var instruction in instructions)
        {
            // The field load consumes the Growup instance already on the stack, and Remaining
            // takes that same instance as its single argument and returns a float. Swapping the
            // ldfld for this call therefore keeps the stack balanced and keeps the instruction's
            // labels.
            if (instruction.LoadsField(duration))
            {
                matches++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = helper;
            }

            yield return instruction;
        }

        // This check runs only after every instruction has been yielded. Throwing here makes the
        // transpiler fail instead of patching zero or several reads of the field.
        if (matches != 1)
        {
            throw new InvalidOperationException($"Expected one animal maturity comparison, found {matches}.");
        }
    }
}
