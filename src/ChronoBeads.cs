/*
 * Keeps one ChronoBeads entry per inventory and tracks pieces on it: pickup merges into the owned
 * set, drop removes one piece until one remains, and ground prompts ignore ownership of the set.
 */
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Rewired;

namespace TelveNia {
public sealed class ChronoBeads:Item {
 internal int Pieces=1;
 public ChronoBeads(){ID="TimeChronoBeads";notForSale=true;}
 internal static string SetLabel=>TextManager.currentLanguage==ChaosLang.Chinese?"时碾星环套装":"Chrono Astral Ring Set";
 protected override string ExtraInfo=>TextManager.currentLanguage==ChaosLang.Chinese
  ?"时碾星环套装 ×"+Pieces+" · 每次攻击额外发射"+Pieces+"颗球"
  :"Chrono Astral Ring Set x"+Pieces+" · Fires +"+Pieces+(Pieces==1?" extra orb":" extra orbs");
 /// <summary>
 /// Gives 0 for a null player or inventory, or when the entry under that ID is not a ChronoBeads.
 /// </summary>
 internal static int Count(Player p){Item i;return p!=null&&p.inventory!=null&&p.inventory.itemDict.TryGetValue("TimeChronoBeads",out i)&&i is ChronoBeads b?b.Pieces:0;}
}
[HarmonyPatch(typeof(Inventory),"DropItem")]
static class DropBeadPiece {
 static readonly System.Reflection.FieldInfo selected=AccessTools.Field(typeof(Inventory),"currentItem");
 static bool Detach(Inventory inventory,string id,bool force,bool notice){
  // Above one piece, the set stays owned and a new one-piece set becomes currentItem for the drop
  // while Pieces falls, e.g. 3 to 2.
  if(id=="TimeChronoBeads"&&inventory.GetItem(id) is ChronoBeads b&&b.Pieces>1){selected.SetValue(inventory,new ChronoBeads());b.Pieces--;return true;}
  return inventory.RemoveItem(id,force,notice);
 }
 /// <summary>
 /// Detach takes the same stack arguments as RemoveItem, with the instance first; Call replaces
 /// callvirt since Detach is static.
 /// </summary>
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code){foreach(var c in code){if(c.Calls(AccessTools.Method(typeof(Inventory),"RemoveItem"))){c.opcode=System.Reflection.Emit.OpCodes.Call;c.operand=AccessTools.Method(typeof(DropBeadPiece),"Detach");}yield return c;}}
}
[HarmonyPatch(typeof(ItemDrop),"OnTriggerStay2D")]
static class GroundBeadPrompt {
 /// <summary>
 /// Returning false for the set lets the pickup prompt show even when it is owned.
 /// </summary>
 static bool Duplicate(Inventory inventory,string id)=>id!="TimeChronoBeads"&&inventory.ContainsItem(id);
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code){foreach(var c in code){if(c.Calls(AccessTools.Method(typeof(Inventory),"ContainsItem"))){c.opcode=System.Reflection.Emit.OpCodes.Call;c.operand=AccessTools.Method(typeof(GroundBeadPrompt),"Duplicate");}yield return c;}}
}
[HarmonyPatch(typeof(Inventory),"AddItem",typeof(Item),typeof(bool),typeof(bool))]
static class CollectBeadPiece {
 static bool Prefix(Inventory __instance,Item givenItem,ref bool __result){
  // Other items, or a first set, run the original AddItem.
  if(!(givenItem is ChronoBeads extra)||!(__instance.GetItem("TimeChronoBeads") is ChronoBeads set))return true;
  // Owned 2 plus picked 1 gives 3; the original is skipped so no second entry appears.
  set.Pieces+=extra.Pieces;__result=true;return false;
 }
}
sealed class TimeCardPurchase : MonoBehaviour {
 internal bool Busy;
}
sealed class BeadShelf : MonoBehaviour {
 internal bool Sold,Busy;
}
}
