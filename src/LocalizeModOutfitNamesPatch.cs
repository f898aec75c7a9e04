/*
 * Hooks the game's outfit-name lookup and overrides the result for three robe IDs, leaving all
 * other IDs untouched.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TelveNia
{
    // ═══════════════════════════════════════════════════════════════════
    //  本土化：服装名称（织影法袍 / 嗜血法袍 / 时间法袍）
    // ═══════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(TextManager), nameof(TextManager.GetOutfitName))]
    internal static class LocalizeModOutfitNamesPatch
    {
        /// <summary>
        /// Runs after the original lookup, and assigning the by-ref __result replaces the name the
        /// caller receives.
        /// </summary>
        private static void Postfix(string givenID, ref string __result)
        {
            // Read on every call, so a language switch applies to the next lookup.
            bool isChinese = TextManager.currentLanguage == ChaosLang.Chinese;
            if (givenID == "PersonalEchoWeaverRobe")
            {
                __result = isChinese ? "织影法袍" : "Echo Weaver";
                return;
            }
            if (givenID == "PersonalBloodlustRobe")
            {
                __result = isChinese ? "嗜血法袍" : "Bloodlust Robe";
                return;
            }
            if (givenID == "PersonalChronicleRobe")
            {
                // Unmatched IDs fall through and keep the original name.
                __result = isChinese ? "时间法袍" : "Chronicle Robe";
            }
        }
    }
}
