/*
 * Limits two card ids to the signature slot, slot 3. Spellbook lists lose them outside signature
 * equipping, and assignments to other slots either become signature assignments or are redirected
 * to a fitting card. Loadouts are repaired when equip slots load, these cards are blocked from
 * being demoted out of the signature slot, and picking one up puts it straight into slot 3.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

internal static class SignatureCards
{
    internal static bool Only(string id) => id == "PersonalSpaceGenesis" || id == "PersonalTimeD4C";

    /// <summary>
    /// Slot 3 takes any card with an unlocked signature variant; slots 0, 1 and 2 take basic, dash
    /// and other cards, and never the restricted ids.
    /// </summary>
    private static bool Fits(Player.SkillState s, int slot)
    {
        if (s == null || !s.isUnlocked) return false;
        if (slot == 3) return s.hasSignatureVariant && s.signatureUnlocked;
        if (Only(s.skillID)) return false;
        return slot == 0 ? s.isBasic : slot == 1 ? s.isDash : !s.isBasic && !s.isDash;
    }

    private static Player.SkillState Replacement(Player player, int slot, Player.SkillState exclude = null)
    {
        Player.SkillState[] equipped = player.assignedSkills;
        Player.SkillState current = equipped[slot];
        // The current card is kept only if it fits and appears once in the loadout; otherwise the
        // first unequipped fitting card in the dictionary's enumeration order is used, or null if
        // there is none.
        if (current != exclude && Fits(current, slot) && System.Array.LastIndexOf(equipped, current) == System.Array.IndexOf(equipped, current)) return current;
        foreach (Player.SkillState candidate in player.skillsDict.Values)
            if (candidate != exclude && Fits(candidate, slot) && System.Array.IndexOf(equipped, candidate) < 0) return candidate;
        return null;
    }

    [HarmonyPatch(typeof(SpellBookUI), "LoadEleSkillDict")]
    private static class Catalog
    {
        private static void Postfix(Dictionary<ElementType, List<Player.SkillState>> ___eleSpellDict)
        {
            if (___eleSpellDict != null)
                foreach (List<Player.SkillState> list in ___eleSpellDict.Values)
                    list.RemoveAll(s => s != null && Only(s.skillID));
        }
    }

    [HarmonyPatch(typeof(SpellBookUI), "LoadInfoSkills")]
    private static class EquipList
    {
        private static void Postfix(SpellBookUI.SkillEquipType skillType, List<Player.SkillState> ___infoSkillList, List<Tuple<ElementType, List<Player.SkillState>>> ___infoEleSkillTupleList)
        {
            // The signature list keeps the restricted cards; every other list drops them.
            if (skillType == SpellBookUI.SkillEquipType.Signature) return;
            if (___infoSkillList != null) ___infoSkillList.RemoveAll(s => s != null && Only(s.skillID));
            if (___infoEleSkillTupleList != null)
                foreach (Tuple<ElementType, List<Player.SkillState>> group in ___infoEleSkillTupleList)
                    group.Second.RemoveAll(s => s != null && Only(s.skillID));
        }
    }

    [HarmonyPatch(typeof(Player), "AssignSkillSlot")]
    private static class Assignment
    {
        private static bool Prefix(Player __instance, int skillSlotNum, ref string skillID, ref bool setSignature, ref bool signatureStatus)
        {
            // Calls for clones and for unrestricted ids run unchanged.
            if (!Only(skillID) || TimeClone.IsClone(__instance)) return true;
            if (skillSlotNum == 3)
            {
                // A restricted card sent to slot 3 is always stored as a signature.
                setSignature = signatureStatus = true;
                return true;
            }
            // For other slots, out of range or 4 and above, the call is cancelled; below 4 the
            // slot's current or next fitting card is assigned instead, as a non-signature.
            if (skillSlotNum < 0 || skillSlotNum >= __instance.assignedSkills.Length) return false;
            if (skillSlotNum >= 4) return false;

            Player.SkillState replacement = Replacement(__instance, skillSlotNum);
            if (replacement == null) return false;
            skillID = replacement.skillID;
            setSignature = true;
            signatureStatus = false;
            return true;
        }
    }

    [HarmonyPatch(typeof(SpellBookUI), "SetEquipSlots")]
    private static class RepairOldLoadout
    {
        private static void Prefix(Player __0)
        {
            if (__0 == null || __0.assignedSkills == null || __0.assignedSkills.Length < 4 || __0.skillsDict == null) return;
            for (int slot = 0; slot < 4; slot++)
            {
                Player.SkillState state = __0.assignedSkills[slot];
                // A slot is refilled when it is empty, or when one of slots 0 to 2 holds a
                // restricted card or the same card as slot 3; slot 3 itself is refilled only when
                // empty. These calls also pass through the Assignment prefix.
                if (state == null || slot != 3 && Only(state.skillID) || slot != 3 && state == __0.assignedSkills[3])
                {
                    Player.SkillState replacement = Replacement(__0, slot);
                    if (replacement != null) __0.AssignSkillSlot(slot, replacement.skillID, true, slot == 3);
                }
            }
        }
    }

    [HarmonyPatch(typeof(SpellBookUI), "AssignPlayerSkill")]
    private static class Demote
    {
        private static bool Prefix(SpellBookUI.SBFocus __0, Player ___player, Player.SkillState ___currentSkill, SpellBookUI.SkillEquipType ___playerInfoSelectedType, ref bool __result)
        {
            Player player = ___player; Player.SkillState selected = ___currentSkill;
            // Only a move of the current slot-3 signature card, by SWAP focus or by INFO focus
            // with the UP type selected, is intercepted.
            if (player == null || selected == null || player.assignedSkills.Length < 4 || !selected.isSignature || player.assignedSkills[3] != selected ||
                __0 != SpellBookUI.SBFocus.SWAP && (__0 != SpellBookUI.SBFocus.INFO || ___playerInfoSelectedType != SpellBookUI.SkillEquipType.UP))
                return true;
            // Restricted cards cannot leave slot 3, so the original is skipped and reports
            // failure.
            if (Only(selected.skillID)) { __result = false; return false; }
            Player.SkillState moved = player.assignedSkills[2];
            // Slot 2's card moves up if it can be a signature; otherwise another fitting card
            // other than the selected one is used, and with none the swap is refused.
            if (!Fits(moved, 3)) moved = Replacement(player, 3, selected);
            if (moved == null) { __result = false; return false; }
            player.AssignSkillSlot(3, moved.skillID, true, true);
            player.AssignSkillSlot(2, selected.skillID, true, false);
            // The slots are already swapped when the original method runs.
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "PickUpSkill")]
    private static class Pickup
    {
        /// <summary>
        /// Reflection handle to Player's private drop routine, used to discard the old signature
        /// card.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Drop = AccessTools.Method(typeof(Player), "HandleSkillDrop");

        private static void Prefix(Player __instance, string givenID, ref bool isSignature)
        {
            if (!Only(givenID)) return;
            isSignature = true;
            var skills = __instance.assignedSkills;
            // The card is forced into the signature slot only if the player already has it in
            // skillsDict and the slots array reaches index 3.
            if (skills == null || skills.Length <= 3 || __instance.skillsDict == null || !__instance.skillsDict.ContainsKey(givenID)) return;

            Player.SkillState old = skills[3];
            if (old != null && old.skillID == givenID) return;
            // A different existing signature card is dropped before the new one takes slot 3, all
            // before the original pickup runs.
            if (old != null) Drop.Invoke(__instance, new object[] { old });
            __instance.AssignSkillSlot(3, givenID, true, true);
        }
    }
}
