/*
 * Harmony prefix on Fall.TransitionToFall: the game's fall runs unless a parent BorrowPosReticle
 * exists and its Rescue call returns true.
 */
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    [HarmonyPatch(typeof(Fall), "TransitionToFall")]
    internal static class LedgeSwap
    {
        private static bool Prefix(Fall __instance)
        {
            var reticle = __instance.GetComponentInParent<BorrowPosReticle>();
            return reticle == null || !reticle.Rescue();
        }
    }
}
