/*
 * Keeps two kinds of persistent player bonus. BloodGrowth stores a cast count per playerID in a
 * static dictionary and turns it into a max-health percent mod of 1.02^count − 1. The count is
 * cleared at run start, reset and end, and reapplied when Player.Start rebuilds the component.
 * BloodRobe is created or updated through the EquipOutfit patch and applies kill-scaled stat mods
 * while the robe is worn. It stores the kill count bit by bit in the save's npcDataDictionary,
 * regenerates health in Update, heals on critical hits in OnHit and turns overflow healing into
 * shield. BloodRobePalette swaps in a recolored copy of the player's palette texture while the
 * robe is equipped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

internal sealed class BloodGrowth : MonoBehaviour
{
    /// <summary>
    /// Static and keyed by playerID, so a count outlives the component being destroyed and rebuilt
    /// within a run.
    /// </summary>
    static readonly Dictionary<int, int> casts = new();

    Player owner;
    readonly NumVarStatMod growth = new("PersonalChaosBloodlustDrain", 0f, 20, VarStatModType.PercentAdd);

    internal static void Register()
    {
        RunData.runStartEventHandlers += Clear;
        RunData.runResetEventHandlers += Clear;
    }

    /// <summary>
    /// The components are left in place and only lose their mod; because the dictionary is empty,
    /// the next Increase starts again at count 1.
    /// </summary>
    internal static void Clear()
    {
        casts.Clear();
        foreach(var growth in UnityEngine.Object.FindObjectsOfType<BloodGrowth>())
        {
            if(growth.owner != null && growth.owner.health != null)
            {
                growth.owner.health.healthStat.RemoveMod(growth.growth);
            }
        }
    }

    internal static BloodGrowth For(Player player)
    {
        var growth = player.GetComponent<BloodGrowth>();
        if(growth != null)
        {
            return growth;
        }
        growth = player.gameObject.AddComponent<BloodGrowth>();
        growth.owner = player;
        // A new component reapplies any stored count, so a rebuilt player keeps its bonus; clones
        // never read or write counts.
        if(!TimeClone.IsClone(player) && casts.TryGetValue(player.playerID, out int existing))
        {
            growth.Apply(existing);
        }
        return growth;
    }

    internal void Increase()
    {
        if(TimeClone.IsClone(owner))
        {
            return;
        }
        // TryGetValue leaves count at 0 when the player has no entry, so the first cast stores 1.
        casts.TryGetValue(owner.playerID, out int count);
        casts[owner.playerID] = ++count;
        Apply(count);
    }

    void Apply(int count)
    {
        var stat = owner.health.healthStat;
        // If the growth mod is already on the stat, its factor is divided out to recover the
        // health without it, so the cap below is based on unboosted health.
        double original = stat.ModifiedValue / (stat.GetModIndex(growth.ID) >= 0 ? 1d + growth.modValue : 1d);
        // Factor 1.02^count, capped so that health times the factor stays at about 2e9 or below:
        // 10 casts give 1.02^10 ≈ 1.219, a 21.9% bonus, and with base health 100 the cap of 2e7
        // never binds.
        growth.modValue = (float)(Math.Min(Math.Pow(1.02, count),
            2e9 / Math.Max(1d, original)) - 1);
        stat.AddMod(growth);
    }
}

[HarmonyPatch(typeof(RunData), "EndRun")]
internal static class EndBloodGrowth
{
    static void Postfix() => BloodGrowth.Clear();
}

[HarmonyPatch(typeof(Player), "Start")]
internal static class RestoreBloodGrowthPatch
{
    /// <summary>
    /// Players without health are skipped; for the others For rebuilds the component and restores
    /// the stored count.
    /// </summary>
    static void Postfix(Player __instance)
    {
        if(__instance.health != null)
        {
            BloodGrowth.For(__instance);
        }
    }
}

internal sealed class BloodRobe : MonoBehaviour
{
    internal const string Id = "PersonalBloodlustRobe";
    internal const string NameZh = "嗜血法袍";
    internal const string NameEn = "Bloodlust Robe";
    const string DescZh = "基础生命上限30。穿着时每击杀一个敌人，法袍永久增加0.05%生命上限、0.03%特殊充能率、0.01%伤害、0.05%受到的治疗、0.05个百分点暴击率，以及每秒0.05%最大生命的自然回复。暴击吸取实际伤害的5%。过量治疗等量转为护盾，护盾上限为当前最大生命值的300%。";
    const string DescEn = "Starts with 30 max health. Each enemy defeated while wearing this outfit permanently adds 0.05% max health, 0.03% signature charge rate, 0.01% damage, 0.05% healing received, 0.05 percentage points of critical chance, and health regeneration equal to 0.05% of max health per second. Critical hits heal you for 5% of damage dealt. Excess healing becomes a shield capped at 300% of max health.";
    /// <summary>
    /// The shield ceiling is three times modified max health.
    /// </summary>
    const float ShieldCapMultiplier = 3f;

    Player owner;
    readonly StartingHealth startingHealth = new();
    readonly NumVarStatMod healthBonus = new(Id, 0f, 12, VarStatModType.PercentMultiplication);
    readonly NumVarStatMod healingBonus = new(Id, 0f, 12, VarStatModType.PercentMultiplication);
    readonly NumVarStatMod odRateBonus = new(Id + ".ODRate", 0f, 12, VarStatModType.PercentMultiplication);
    readonly DamageGrowthMod damageBonus = new();
    readonly BoolVarStatMod overheal = new(Id, true, 10);
    readonly ShieldCapacity shieldCapacity = new();
    readonly NumVarStatMod critBonus = new(Id + ".Crit", 0f, 10, VarStatModType.Additive);
    /// <summary>
    /// Rebuilt from saved flag bits each time the robe is put on.
    /// </summary>
    int kills;
    /// <summary>
    /// Crit damage below 20 left over from earlier crits, carried into the next heal.
    /// </summary>
    int drainRemainder;
    /// <summary>
    /// Fractional regeneration carried between seconds.
    /// </summary>
    float regenFraction;
    float regenClock;
    string saveKey;
    bool wearing;

    /// <summary>
    /// Floored: a max health of 47 gives a ceiling of 141.
    /// </summary>
    int ShieldCeiling => Mathf.FloorToInt(owner.health.healthStat.ModifiedValue * ShieldCapMultiplier);

    internal static void Register()
    {
        // The outfit carries one custom mod entry, and the BloodRobe component supplies its
        // effects; the description is picked by the current language each time it is requested.
        LegendAPI.OutfitInfo outfit = new()
        {
            name = NameEn,
            outfit = new Outfit(Id, 0,
                new List<OutfitModStat> { new(LegendAPI.Outfits.CustomModType, 0f, 0, 0f) },
                true),
            customDesc = (extra, mods) => TextManager.currentLanguage == ChaosLang.Chinese ?
                DescZh : DescEn
        };
        LegendAPI.Outfits.Register(outfit);
    }

    internal static BloodRobe For(Player player)
    {
        var robe = player.GetComponent<BloodRobe>();
        if(robe == null)
        {
            robe = player.gameObject.AddComponent<BloodRobe>();
            robe.owner = player;
        }
        // Wearing is recomputed on every call, so calling For after any outfit change switches the
        // bonuses on or off.
        robe.SetWearing(player.outfitID == Id);
        return robe;
    }

    void SetWearing(bool value)
    {
        // Leaving early when the state is unchanged keeps the mods and the heal handler from being
        // added twice.
        if(wearing == value || owner.health == null)
        {
            return;
        }
        wearing = value;
        var health = owner.health;

        health.allowOverheal.Modify(overheal, value);
        if(value)
        {
            saveKey = Id + ".P" + owner.playerID + ".Kills.";
            kills = 0;
            var game = GameDataManager.gameData;
            var flags = game == null ? null : game.npcDataDictionary;
            if(flags != null)
            {
                // 2^31-1 must survive the bit probe: it contains exactly 31 bits.
                for(int bit = 0; bit < 31; bit++)
                {
                    // Each saved flag holds one bit of the kill count; a missing or false flag
                    // leaves its bit at 0, so a fresh save starts at 0 kills.
                    if(flags.TryGetValue(saveKey + bit, out bool killed) && killed)
                    {
                        kills |= 1 << bit;
                    }
                }
            }
            health.healthStat.AddMod(startingHealth);
            ApplyGrowth();
            health.healEventHandlers += OnHeal;
        }
        else
        {
            // Takes off everything the wearing branch and ApplyGrowth added, including the shield
            // cap, and resets the carried fractions so the next wear starts clean.
            health.healEventHandlers -= OnHeal;
            health.healthStat.RemoveMod(healthBonus);
            health.healthStat.RemoveMod(startingHealth);
            health.healModifierStat.RemoveMod(healingBonus);
            health.shieldStat.RemoveMod(shieldCapacity);
            StatManager.ModifyAllStatData(critBonus, owner.skillCategory, StatData.critChStr,
                CombatSkill, false);
            StatManager.ModifyAllStatData(odRateBonus, owner.skillCategory, StatData.odProgStr,
                CombatSkill, false);
            StatManager.ModifyAllStatData(damageBonus, owner.skillCategory, StatData.damageStr,
                CombatSkill, false);
            regenFraction = regenClock = 0f;
            drainRemainder = 0;
        }
    }

    void ApplyGrowth()
    {
        // Every bonus is linear in kills: 200 kills give 0.10 health and healing, 0.06 charge
        // rate, 0.02 damage and 0.10 flat crit chance.
        healthBonus.modValue = kills * 0.0005f;
        healingBonus.modValue = kills * 0.0005f;
        odRateBonus.modValue = kills * 0.0003f;
        damageBonus.modValue = kills * 0.0001f;
        critBonus.modValue = kills * 0.0005f;
        StatManager.ModifyAllStatData(critBonus, owner.skillCategory, StatData.critChStr, CombatSkill);
        StatManager.ModifyAllStatData(odRateBonus, owner.skillCategory, StatData.odProgStr, CombatSkill);
        StatManager.ModifyAllStatData(damageBonus, owner.skillCategory, StatData.damageStr, CombatSkill);
        owner.health.healthStat.AddMod(healthBonus);
        owner.health.healModifierStat.AddMod(healingBonus);
        // The shield mod is refreshed only after OnHeal has first added it, so the ceiling keeps
        // up with growing max health.
        if(owner.health.shieldStat.GetModIndex(Id) >= 0)
        {
            shieldCapacity.modValue = ShieldCeiling;
            owner.health.shieldStat.AddMod(shieldCapacity);
        }
    }

    static bool CombatSkill(StatData data)
    {
        // Passes only stat data whose isStat value is false.
        return !data.GetValue<bool>(StatData.isStatStr);
    }

    void Update()
    {
        // Regeneration does nothing until the first kill.
        if(!wearing || kills == 0 || owner == null || owner.IsDead)
        {
            return;
        }
        regenClock += Time.deltaTime;
        if(regenClock < 1f)
        {
            return;
        }
        // Whole seconds are used up and the rest stays on the clock: a 2.3-second frame
        // regenerates for 2 seconds and keeps 0.3.
        int seconds = Mathf.FloorToInt(regenClock);
        regenClock -= seconds;
        var health = owner.health;
        // Regeneration pauses only when health is full and the shield is at its ceiling.
        if(health.HealthPercentage >= 1f && health.CurrentShieldValue >= ShieldCeiling)
        {
            regenFraction = 0f;  // full healing does not preload future regeneration
            return;
        }
        // Max health × kills × 0.0005 per second: 100 max health and 30 kills give 1.5, so 1 and 2
        // health are restored on alternate seconds through the carried fraction.
        regenFraction += health.healthStat.ModifiedValue * kills * 0.0005f * seconds;
        int restore = Mathf.FloorToInt(regenFraction);
        if(restore > 0)
        {
            regenFraction -= restore;
            health.RestoreHealth(restore, true, false, false, true);
        }
    }

    internal void OnHit(int damage, bool critical, bool killed)
    {
        if(!wearing)
        {
            return;
        }
        // The count stops at int.MaxValue, whose 31 bits fit the saved flags. A kill is counted
        // only while save data exists.
        if(killed && kills < int.MaxValue)
        {
            var flags = GameDataManager.gameData?.npcDataDictionary;
            if(flags != null)
            {
                // previous keeps the old count, and XOR marks only the bits that changed: going from 7
                // to 8 rewrites four flags, and most kills rewrite one.
                int previous = kills++, changed = previous ^ kills;
                for(int bit = 0; changed != 0; bit++, changed >>= 1)
                {
                    if((changed & 1) != 0)
                    {
                        flags[saveKey + bit] = (kills & (1 << bit)) != 0;
                    }
                }
                ApplyGrowth();
            }
        }
        if(!critical || owner.health.CurrentHealthValue <= 0)
        {
            return;
        }
        // Heals 5% of the damage, with the remainder carried over: 37 damage plus 5 carried makes
        // 42, which heals 2 and keeps 2. The long sum cannot overflow.
        long total = damage + (long)drainRemainder;
        drainRemainder = (int)(total % 20);
        BloodLink.Heal(owner, (int)(total / 20));
    }

    /// <summary>
    /// Overflow healing becomes shield one for one, up to the ceiling: with a ceiling of 300, a
    /// shield of 280 and overflow of 50, the shield grows by 20.
    /// </summary>
    void OnHeal(int restored, int overflow)
    {
        if(overflow <= 0 || owner.health.CurrentHealthValue <= 0)
        {
            return;
        }
        var health = owner.health;
        int ceiling = ShieldCeiling;
        int shield = Mathf.Min(overflow, ceiling - health.CurrentShieldValue);
        if(shield <= 0)
        {
            return;
        }
        // Shield capacity is raised to the current ceiling before the shield value is increased.
        if(shieldCapacity.modValue != ceiling || health.shieldStat.GetModIndex(Id) < 0)
        {
            shieldCapacity.modValue = ceiling;
            health.shieldStat.AddMod(shieldCapacity);
        }
        health.CurrentShieldValue += shield;
    }

    void OnDestroy()
    {
        if(owner != null && owner.health != null)
        {
            SetWearing(false);
        }
    }

    sealed class StartingHealth : NumVarStatMod
    {
        internal StartingHealth() : base(Id + ".Base", 0f, int.MinValue, VarStatModType.PercentMultiplication)
        {
        }

        /// <summary>
        /// Rescales health to a base of 30: a base of 100 with a modified value of 120 becomes 36.
        /// The Max guards against a base below 1.
        /// </summary>
        public override void Apply(VarStat<float> stat)
        {
            stat.ModifiedValue *= 30f / Mathf.Max(1f, stat.BaseValue);
        }
    }

    sealed class DamageGrowthMod : NumVarStatMod
    {
        internal DamageGrowthMod() : base(Id + ".Damage", 0f, 12, VarStatModType.PercentAdd)
        {
        }

        /// <summary>
        /// Whole-number damage stays whole: 10 with a bonus of 0.02 grows to 10.2 and rounds back
        /// to 10, while 7.5 becomes 7.65.
        /// </summary>
        public override void Apply(VarStat<float> stat)
        {
            if(modValue <= 0f)
            {
                return;
            }
            float original = stat.ModifiedValue;
            float grown = original * (1f + modValue);
            stat.ModifiedValue = Mathf.Approximately(original, Mathf.Round(original)) ? Mathf.Round(grown) : grown;
        }
    }

    sealed class ShieldCapacity : NumVarStatMod
    {
        internal ShieldCapacity() : base(Id, 0f, 20, VarStatModType.FixedHighest)
        {
        }

        /// <summary>
        /// Raises the stat to at least modValue and never lowers it.
        /// </summary>
        public override void Apply(VarStat<float> stat)
        {
            stat.ModifiedValue = Mathf.Max(stat.ModifiedValue, modValue);
        }
    }
}

[HarmonyPatch(typeof(Player), "SetPlayerOutfitColor")]
internal static class BloodRobePalette
{
    /// <summary>
    /// A single source palette and its recolored copy are cached and shared by every player.
    /// </summary>
    static Texture2D original;
    static Texture2D crimson;

    static void Prefix(Player __instance)
    {
        var renderer = __instance.spriteRenderer;
        if(renderer == null)
        {
            return;
        }
        var material = renderer.material;
        if(material.GetTexture("_Palette") is not Texture2D palette)
        {
            return;
        }
        if(__instance.outfitID != BloodRobe.Id)
        {
            if(palette == crimson)  // only restore our copy
            {
                material.SetTexture("_Palette", original);
            }
            return;
        }
        if(palette != crimson)
        {
            // The copy is rebuilt only when the palette in use differs from the cached source.
            if(palette != original || crimson == null)
            {
                original = palette;
                crimson = UnityEngine.Object.Instantiate(palette);
                crimson.name = "Bloodlust Crimson";
                // Row compared against row 0, clamped to the range 1 to height − 1.
                int select = Mathf.Clamp(
                    Mathf.RoundToInt(11 * palette.height / material.GetFloat("_PaletteCount")),
                    1, palette.height - 1);
                var pixels = palette.GetPixels32();
                // Only row 0 is recolored: an opaque pixel whose summed RGB difference from the
                // selector row is 20 or more becomes a red tone scaled by its brightness v, with
                // alpha kept.
                for(int x = 0; x < palette.width; x++)
                {
                    var color = pixels[x];
                    var selector = pixels[select * palette.width + x];
                    if(color.a != 0 && Mathf.Abs(color.r - selector.r) + Mathf.Abs(color.g - selector.g) +
                        Mathf.Abs(color.b - selector.b) >= 20)
                    {
                        float v = Mathf.Max(color.r, color.g, color.b) / 255f;
                        pixels[x] = new Color(0.84f * v, 0.018f * v + 0.09f * v * v * v,
                            0.035f * v + 0.11f * v * v * v, color.a / 255f);
                    }
                }
                crimson.SetPixels32(pixels);
                // Pixel data is left readable.
                crimson.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }
            material.SetTexture("_Palette", crimson);
        }
    }
}

[HarmonyPatch(typeof(Player), "EquipOutfit")]
internal static class EquipBloodRobe
{
    static void Postfix(Player __instance, bool __result)
    {
        // Failed equips and clones are ignored.
        if(!__result || TimeClone.IsClone(__instance))
        {
            return;
        }
        // the component check also runs when another outfit replaces the robe,
        // so the robe's bonuses are taken off
        if(__instance.outfitID == BloodRobe.Id ||
            __instance.GetComponent<BloodRobe>() != null)
        {
            BloodRobe.For(__instance);
        }
    }
}
