/*
 * Lets the game's own spell book check run only for a non-clone player whose ID indexes a present
 * spell book; in every other case the check reports true.
 */
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    [HarmonyPatch(typeof(PlayerRoomUI), "IsUsingSpellBook")]
    internal static class SpellBookContact
    {
        private static bool Prefix(Player __0, SpellBookUI[] ___spellBooks, ref bool __result)
        {
            if (__0 != null && !TimeClone.IsClone(__0) &&
                ___spellBooks != null && __0.playerID >= 0 &&
                __0.playerID < ___spellBooks.Length && ___spellBooks[__0.playerID] != null)
                return true;
            __result = true;
            return false;
        }
    }
}
