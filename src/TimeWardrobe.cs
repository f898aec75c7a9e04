/*
 * Registers two custom robes with LegendAPI and turns the Time robe's stated bonuses into real
 * numbers through Harmony patches. Register must run before SyncNames can rename anything, because
 * SyncNames only edits entries already in the outfit catalog. Cooldowns are scaled along two
 * routes. A prefix on StartCooldownTimer rewrites the override for ordinary skills, and a postfix
 * on the MaxTime getter scales charge skills. Both go through TimeRobeCooldown.Factor, so the two
 * routes always agree. A separate postfix makes the Time element's UI label follow the current
 * language.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    /// <summary>
    /// The Time robe. Worn, it shortens every Time arcana cooldown by 15% and lengthens every
    /// time-stop by 0.5s; after tailoring the bonuses become 20% and 1s. Also registers the
    /// Echo Weaver robe and keeps both robes' names in step with the in-game language.
    /// </summary>
    internal static class TimeWardrobe
    {
        /// <summary>
        /// Used both as the catalog key and as the value compared against Player.outfitID, so
        /// renaming it breaks detection of the worn robe.
        /// </summary>
        internal const string Id = "PersonalChronicleRobe";
        internal const string NameZh = "时间法袍", NameEn = "Chronicle Robe";
        private const string DescZh = "时间奥术冷却缩短15%，时停延长0.5秒。裁缝升级后冷却缩短20%，时停延长1秒。";
        private const string DescEn = "Reduce Time arcana cooldowns by 15% and extend time stops by 0.5s. Tailoring improves these bonuses to 20% and 1s.";
        internal const string EchoRobe = "PersonalEchoWeaverRobe";

        internal static bool Wearing(Player p) { return p != null && p.outfitID == Id; }

        // Bonus seconds this robe adds to a time-stop.
        internal static float TimeStopBonus(Player p)
        {
            // Anyone not wearing the robe, including a null player, gets no bonus; otherwise
            // tailoring picks 1s over 0.5s.
            if (!Wearing(p)) return 0f;
            return p.outfitEnhanced ? 1.0f : 0.5f;
        }

        // Multiplier applied to a time skill's cooldown (0.8 tailored / 0.85 plain, times 0.75 with the medal).
        internal static float CooldownFactor(Player p)
        {
            // The robe and medal factors multiply: a tailored robe plus the medal gives 0.8 × 0.75
            // = 0.6, so a 5s cooldown becomes 3s; with neither, the result is exactly 1.
            return (Wearing(p) ? (p.outfitEnhanced ? 0.8f : 0.85f) : 1f) * (TimeMedal.Has(p) ? 0.75f : 1f);
        }

        // Sets the catalog names of the Echo Weaver, Bloodlust and Time robes for the current language.
        internal static void SyncNames()
        {
            // Returns quietly while the catalog is null; entries missing from it are skipped one
            // by one instead of failing the whole sync.
            var cat = LegendAPI.Outfits.OutfitCatalog;
            if (cat == null) return;
            bool zh = TextManager.currentLanguage == ChaosLang.Chinese;
            LegendAPI.OutfitInfo echo;
            if (cat.TryGetValue(EchoRobe, out echo)) echo.name = zh ? "织影法袍" : "Echo Weaver";
            LegendAPI.OutfitInfo blood;
            if (cat.TryGetValue("PersonalBloodlustRobe", out blood)) blood.name = zh ? "嗜血法袍" : "Bloodlust Robe";
            LegendAPI.OutfitInfo robe;
            if (cat.TryGetValue(Id, out robe)) robe.name = zh ? NameZh : NameEn;
        }

        /// <summary>
        /// Each robe carries a single custom-type stat with all-zero values; its real effect lives
        /// in the patches. The description delegates read the language each time they run, so only
        /// the names need SyncNames to switch.
        /// </summary>
        internal static void Register()
        {
            // 织影法袍: echo clones deal 20% more damage, 35% after tailoring.
            LegendAPI.Outfits.Register(new LegendAPI.OutfitInfo {
                name = "Echo Weaver",
                outfit = new Outfit(EchoRobe, 16,
                    new List<OutfitModStat> { new OutfitModStat(LegendAPI.Outfits.CustomModType, 0f, 0f, 0f, false) },
                    true, false),
                customDesc = delegate (bool ctx, OutfitModStat m) {
                    return TextManager.currentLanguage == ChaosLang.Chinese
                        ? "镜像、时序回放和 D4C 分身的伤害提升20%。裁缝升级后提升35%。"
                        : "Echoes from Worlds Apart, Fourth Dimension and D4C deal 20% more damage, or 35% after tailoring.";
                }
            });
            // 时间法袍: the Time robe itself.
            LegendAPI.Outfits.Register(new LegendAPI.OutfitInfo {
                name = NameEn,
                outfit = new Outfit(Id, 23,
                    new List<OutfitModStat> { new OutfitModStat(LegendAPI.Outfits.CustomModType, 0f, 0f, 0f, false) }, true, false),
                customDesc = delegate (bool ctx, OutfitModStat m) {
                    return TextManager.currentLanguage == ChaosLang.Chinese ? DescZh : DescEn;
                }
            });
        }
    }

    [HarmonyPatch(typeof(TextManager), nameof(TextManager.GetUIText))]
    internal static class LocalizeTimeElementUITextPatch
    {
        private static void Postfix(string givenID, ref string __result)
        {
            // Only these three IDs are overridden; any other text, and null or empty IDs, keep the
            // game's own result.
            if (string.IsNullOrEmpty(givenID)) return;
            if (givenID == "时间" || givenID == "element-时间" || givenID == "element-time")
                __result = TextManager.currentLanguage == ChaosLang.Chinese ? "时间" : "Time";
        }
    }

    /// <summary>
    /// Cast-speed: scale a Time skill's cooldown by the equipped robe's factor before it starts.
    /// </summary>
    [HarmonyPatch(typeof(CooldownManager), nameof(CooldownManager.StartCooldownTimer))]
    internal static class TimeRobeCooldown
    {
        /// <summary>
        /// Non-Time skills still get the extra multiplier when ElderContrast.Hostile holds for the
        /// owner, so this can return a value below 1 even without the robe.
        /// </summary>
        internal static float Factor(Player.SkillState skill)
        {
            if (skill == null) return 1f;
            float factor = TimeBook.IsTimeSkill(skill.skillID) ? TimeWardrobe.CooldownFactor(skill.parent) : 1f;
            // For example, a plain robe under Hostile gives 0.85 × 0.60833335 ≈ 0.517.
            return ElderContrast.Hostile(skill.parent) ? factor * 0.60833335f : factor;
        }

        private static void Prefix(CooldownManager __instance, string cooldownID, ref float cooldownOverride)
        {
            Cooldown cool;
            if (!__instance.cooldowns.TryGetValue(cooldownID, out cool) || cool.skillState == null) return;
            float factor = Factor(cool.skillState);
            // An exact 1 means no robe, medal or Hostile effect applies, so the game's timer is
            // left untouched.
            if (factor == 1f) return;
            // Charge skills without an override are scaled instead by the MaxTime getter patch
            // below.
            if (cool.isChargeSkill && cooldownOverride <= 0f) return;     // charge skills without an override: left alone
            // A positive override is scaled directly; otherwise the base MaxTime is used. With
            // MaxTime 4s and factor 0.85, the override becomes 3.4s.
            cooldownOverride = factor * (cooldownOverride > 0f ? cooldownOverride : cool.MaxTime);
        }
    }

    /// <summary>
    /// Charge cooldowns read Cooldown.MaxTime; apply the same factor there.
    /// </summary>
    [HarmonyPatch(typeof(Cooldown), "MaxTime", MethodType.Getter)]
    internal static class TimeRobeChargeCooldown
    {
        private static void Postfix(Cooldown __instance, ref float __result)
        {
            // Only charge cooldowns with a skill state are scaled here, which keeps ordinary
            // skills on the prefix route alone.
            if (__instance == null || !__instance.isChargeSkill || __instance.skillState == null) return;
            __result = TimeRobeCooldown.Factor(__instance.skillState) * __result;
        }
    }
}
