/*
 * Three Harmony patches hook the game's player reset, skill-data load and spellbook build. The
 * reset prefix tears down every custom effect a player may own, either through components on the
 * player or through static helpers keyed by the player. The skill-data postfix unlocks the
 * plugin's spells for all active players once the game has pulled its data. The spellbook postfix
 * reorders the Chaos element lists so the plugin's spells come first. The patches share no state of
 * their own; they only call TelveNiaPlugin's lookups.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace TelveNia;

[HarmonyPatch(typeof(Player), "ResetPlayer")]
internal static class ResetWardPatch
{
    /// <summary>
    /// As a prefix this runs before the game's own ResetPlayer body, while the player's effect
    /// components are still attached. Each lookup is null-checked because a player only carries the
    /// components for spells they have actually used.
    /// </summary>
    static void Prefix(Player __instance)
    {
        FlameWard ward = __instance.GetComponent<FlameWard>();
        if (ward != null) ward.Stop();
        ArmorMotion motion = __instance.GetComponent<ArmorMotion>();
        if (motion != null) motion.Stop();
        BloodLink.ClearOwner(__instance);
        BloodRitual.StopFor(__instance);
        ForesightDecoy.ClearAllFor(__instance);
        ForesightSpeedBuff spd = __instance.GetComponent<ForesightSpeedBuff>();
        if (spd != null) spd.Clear();
        D4CController d4c = __instance.GetComponent<D4CController>();
        if (d4c != null) UnityEngine.Object.Destroy(d4c);
        MirrorDomainHostRef mirrorRef = __instance.GetComponent<MirrorDomainHostRef>();
        // Destroying the active host object and then nulling Active leaves the ref component in
        // place but marks it as having no live instance.
        if (mirrorRef != null && mirrorRef.Active != null)
        {
            UnityEngine.Object.Destroy(mirrorRef.Active.gameObject);
            mirrorRef.Active = null;
        }
        GenesisTracker genesis = __instance.GetComponent<GenesisTracker>();
        if (genesis != null) genesis.ResetProgress();
        PlayerCoreFreeze.ForceReleaseAll(__instance);
        FoldGateHostRef foldRef = __instance.GetComponent<FoldGateHostRef>();
        if (foldRef != null && foldRef.Active != null)
        {
            UnityEngine.Object.Destroy(foldRef.Active.gameObject);
            foldRef.Active = null;
        }
        FourDController fourD = __instance.GetComponent<FourDController>();
        if (fourD != null) fourD.StopAllAndClean();
        BorrowedTimeRefundTracker borrowed = __instance.GetComponent<BorrowedTimeRefundTracker>();
        if (borrowed != null) borrowed.ClearAll();
    }
}
[HarmonyPatch(typeof(GameData), "PullSkillData")]
internal static class UnlockArcanaPatch
{
    /// <summary>
    /// Runs after PullSkillData, so the flags are set on the skill states that pull produced. An
    /// IndexOf result of 0 or more marks an ID as one of the plugin's spells.
    /// </summary>
    static void Postfix()
    {
        foreach (Player player in GameController.activePlayers)
        {
            if (player == null) continue;
            foreach (Player.SkillState skill in player.skillsDict.Values)
            {
                if (TelveNiaPlugin.IndexOf(skill.skillID) >= 0) skill.isUnlocked = true;
                if (TelveNiaPlugin.IsSignatureUnlockedId(skill.skillID)) skill.signatureUnlocked = true;
            }
        }
    }
}
[HarmonyPatch(typeof(SpellBookUI), "LoadEleSkillDict")]
internal static class SpellBookOrderPatch
{
    static void Postfix(Dictionary<ElementType, List<Player.SkillState>> ___eleSpellDict, Dictionary<ElementType, List<Player.SkillState>> ___eleOverdriveDict)
    {
        List<Player.SkillState> spells = ___eleSpellDict[ElementType.Chaos];
        // Stable move-to-front: destination counts the plugin spells already moved and is never
        // larger than i. For example, [A, X, B, Y] with X and Y from the plugin becomes [X, A, B,
        // Y] at i = 1 and then [X, Y, A, B] at i = 3.
        int destination = 0;
        for (int i = 0; i < spells.Count; i++)
        {
            if (TelveNiaPlugin.IndexOf(spells[i].skillID) >= 0)
            {
                Player.SkillState skill = spells[i];
                // Removing at i and inserting at destination, which is at most i, shifts the
                // skipped entries right by one. Entries after i keep their positions, so the loop
                // can continue from i + 1 without missing any.
                spells.RemoveAt(i);
                spells.Insert(destination++, skill);
            }
        }
        List<Player.SkillState> overdrives = ___eleOverdriveDict[ElementType.Chaos];
        int ultimate = overdrives.FindIndex(skill => skill.skillID == "PersonalChaosBloodlust");
        // A check of greater than zero skips both the not-found case (-1) and the case where the
        // overdrive is already first (0).
        if (ultimate > 0)
        {
            Player.SkillState skill = overdrives[ultimate];
            overdrives.RemoveAt(ultimate);
            overdrives.Insert(0, skill);
        }
    }
}
