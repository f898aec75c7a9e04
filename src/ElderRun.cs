/*
 * The practice part of ElderRun: a practice duel lends every player the same six cards.
 */
using UnityEngine;

namespace TelveNia;

internal sealed partial class ElderRun
{
    /// <summary>
    /// Keeps the player's own loadout in originals (so Practicing turns true and RestoreCards
    /// gives it back), then puts practiceCards one to a slot, slot 3 as the signature. As in
    /// ApplyCards, differing slots are emptied first, and a card missing from skillsDict leaves
    /// its slot empty.
    /// </summary>
    private static void EquipPractice(Player p)
    {
        originals[p.playerID] = new ElderLoadout(p);
        int slots = Mathf.Min(practiceCards.Length, p.assignedSkills.Length);
        for (int i = 0; i < slots; i++)
        {
            var state = p.assignedSkills[i];
            if (state != null && state.skillID != practiceCards[i]) { state.skillSlot = -1; state.isSignature = false; p.AssignSkillSlot(i, "", false, false); }
        }
        for (int i = 0; i < slots; i++)
            if (p.skillsDict.ContainsKey(practiceCards[i])) p.AssignSkillSlot(i, practiceCards[i], true, i == 3);
    }
}
