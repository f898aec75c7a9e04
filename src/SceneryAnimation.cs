/*
 * Rewrites Destructible's Break and Reset so that each Animator.Play(string) call inside them goes
 * to PlayIfPresent instead. That method plays the named state only when the animator is active,
 * has a controller, and one of its layers holds a state with that name; otherwise the call does
 * nothing.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

[HarmonyPatch]
internal static class SceneryAnimation
{
    private static void PlayIfPresent(Animator animator, string name)
    {
        if (animator == null || animator.runtimeAnimatorController == null || !animator.isActiveAndEnabled) return;
        int hash = Animator.StringToHash(name);
        for (int i = 0; i < animator.layerCount; i++)
        {
            // The first layer holding the state is used, and the time argument matches the default
            // that the one-argument Play passes.
            if (!animator.HasState(i, hash)) continue;
            animator.Play(hash, i, float.NegativeInfinity);
            return;
        }
    }

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.DeclaredMethod(typeof(Destructible), "Break");
        yield return AccessTools.DeclaredMethod(typeof(Destructible), "Reset");
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        var play = AccessTools.Method(typeof(Animator), nameof(Animator.Play), new[] { typeof(string) });
        var guard = AccessTools.Method(typeof(SceneryAnimation), nameof(PlayIfPresent));
        foreach (CodeInstruction instruction in code)
        {
            // Only the single-string overload is matched, so Play calls with other arguments are
            // left alone.
            if (instruction.Calls(play))
            {
                // The instance call already has the animator and the name on the stack, which are
                // exactly PlayIfPresent's two parameters in that order, so a static call keeps the
                // stack balanced.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = guard;
            }
            yield return instruction;
        }
    }
}
