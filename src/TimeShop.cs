/*
 * Gates and reprices shop stock through Harmony patches on the store classes. Every loot draw a
 * shelf makes while stocking itself goes through FilterDraw, which refuses locked time content and
 * puts back any pool entries a refused draw took. A separate prefix may turn an item shelf into a
 * bead offer. Price and Buy patches charge time cards a flat 25 from the platinum wallet and beads
 * a gold price that doubles per purchase, halved while the medal is worn. Register must be called
 * so the purchase counter `bought` resets at every run start and reset.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TelveNia
{
    internal static class TimeShop
    {
        /// <summary>
        /// Beads bought this run. Price reads it, and only a completed bead sale in BuyRelic raises
        /// it.
        /// </summary>
        private static int bought;
        private const int TimeCardCost = 25;
        /// <summary>
        /// Doubles from 25 with each bead bought: 0 gives 25, 1 gives 50, 3 gives 200. The cap at
        /// 27 keeps the shift in range, since 25 &lt;&lt; 26 is 1,677,721,600 but 25 &lt;&lt; 27
        /// would pass int.MaxValue.
        /// </summary>
        internal static int Price => bought >= 27 ? int.MaxValue : TimeCardCost << bought;

        /// <summary>
        /// Hooks Reset to both run events so bead prices start again at 25 each run; without this
        /// call `bought` carries across runs.
        /// </summary>
        internal static void Register()
        {
            RunData.runResetEventHandlers += Reset;
            RunData.runStartEventHandlers += Reset;
        }

        private static void Reset() => bought = 0;

        /// <summary>
        /// With crush false this checks whether the player wears the medal. With crush true it
        /// checks instead for PersonalChaosChronoCrushBasic among the assigned skills, and a null
        /// player or skill list counts as not equipped.
        /// </summary>
        internal static bool Equipped(Player p, bool crush = false)
        {
            if (!crush) return TimeMedal.Has(p);
            if (p == null || p.assignedSkills == null) return false;
            foreach (var s in p.assignedSkills)
                if (s != null && s.skillID == "PersonalChaosChronoCrushBasic") return true;
            return false;
        }

        /// <summary>
        /// True when any active player passes Equipped with the same flag; a null player list means
        /// no one does.
        /// </summary>
        internal static bool Party(bool crush = false)
        {
            if (GameController.activePlayers == null) return false;
            foreach (Player player in GameController.activePlayers)
                if (Equipped(player, crush)) return true;
            return false;
        }

        /// <summary>
        /// TimeElderMedal is never allowed. Other ids pass if they are neither time skills nor time
        /// relics, or if a party member wears the medal and TimeRewards reports the id available,
        /// because &amp;&amp; binds tighter than ||.
        /// </summary>
        internal static bool Allowed(string id)
        {
            return id != "TimeElderMedal"
                && (!TimeBook.IsTimeSkill(id) && !TimeRewards.IsRelic(id)
                    || Party() && TimeRewards.Available(id));
        }

        /// <summary>
        /// Chance that a shelf rolls beads: 45% when someone has the crush basic skill, otherwise
        /// 4%.
        /// </summary>
        internal static float BeadChance(bool chrono) => chrono ? 0.45f : 0.04f;

        /// <summary>
        /// Groups shelves by shop: the owning NPC, else the enclosing Room, else the shelf's
        /// transform parent.
        /// </summary>
        private static Component ShopOwner(ItemStoreItem shelf)
        {
            if (shelf.parentNpc != null) return shelf.parentNpc;
            Room room = shelf.GetComponentInParent<Room>();
            return room != null ? (Component)room : shelf.transform.parent;
        }

        /// <summary>
        /// Counts other active, unsold bead shelves in the same scene and shop, stopping at two.
        /// The shelf being rolled is skipped, so it never counts itself.
        /// </summary>
        private static bool HasTwoOffers(ItemStoreItem shelf)
        {
            Component shelfOwner = ShopOwner(shelf);
            int beads = 0;
            foreach (ItemStoreItem other in ItemStoreItem.currentItems)
            {
                if (other == null || other == shelf || other.ID != "TimeChronoBeads"
                    || !other.isActiveAndEnabled || other.gameObject.scene != shelf.gameObject.scene
                    || ShopOwner(other) != shelfOwner) continue;
                var otherBead = other.GetComponent<BeadShelf>();
                // Shelves without a BeadShelf component are not counted; RelicDisplay adds that
                // component when the spawn is announced.
                if (otherBead != null && !otherBead.Sold && ++beads == 2)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// These three match LootManager's draw signatures so the Stock transpiler can swap the
        /// calls one for one.
        /// </summary>
        private static string RollItem(float curse, bool hub) =>
            FilterDraw(() => LootManager.GetAvailableItemID(curse, hub));

        private static string RollLocked() => FilterDraw(LootManager.GetLockedItemID);
        private static string RollSkill(bool locked, bool signature) =>
            FilterDraw(() => LootManager.GetSkillID(locked, signature), signature);

        /// <summary>
        /// Draws until an id passes. Each pool is copied first so that a refused id the draw took
        /// out of a live pool can be put back.
        /// </summary>
        private static string FilterDraw(Func<string> draw, bool allowSignatureOnly = true)
        {
            var spares = new List<KeyValuePair<List<string>, string>>();
            var snapshots = new List<List<string>>();
            try
            {
                foreach (var field in pools)
                {
                    var list = field?.GetValue(null) as List<string>;
                    snapshots.Add(list == null ? new List<string>() : new List<string>(list));
                }
                // One try per pooled id plus one bounds the loop. For example, pools of 3, 0, 2, 5
                // and 0 entries allow 11 draws before it gives up with an empty string.
                int budget = 1;
                foreach (var cards in snapshots) budget += cards.Count;

                while (budget-- > 0)
                {
                    string id = draw();
                    // An empty id is returned as is. Beads are always refused here because
                    // BeadOffer places them, and signature-only cards are refused unless the draw
                    // asked for signature cards.
                    if (string.IsNullOrEmpty(id) || id != "TimeChronoBeads"
                        && Allowed(id) && (allowSignatureOnly || !SignatureCards.Only(id))) return id;
                    for (int i = 0; i < pools.Length; i++)
                    {
                        var list = pools[i]?.GetValue(null) as List<string>;
                        // Records the id for each pool that held it before drawing and lacks it
                        // now.
                        if (list != null && snapshots[i].Contains(id) && !list.Contains(id))
                            spares.Add(new KeyValuePair<List<string>, string>(list, id));
                    }
                }
                return string.Empty;
            }
            finally
            {
                // Runs on return and on exceptions alike, re-adding each recorded id at most once,
                // so refused items stay available to later draws.
                foreach (var spare in spares)
                    if (!spare.Key.Contains(spare.Value)) spare.Key.Add(spare.Value);
            }
        }

        /// <summary>
        /// Time cards on a normal shelf; shuffler cards keep native pricing.
        /// </summary>
        private static bool GemCard(SkillStoreItem card) =>
            !card.isShufflerItem && TimeBook.IsTimeSkill(card.skillID);

        /// <summary>
        /// The fields are looked up by name once. A name that is not found gives null, which
        /// FilterDraw treats as an empty pool.
        /// </summary>
        private static readonly System.Reflection.FieldInfo[] pools = Array.ConvertAll(
            new[] { "availableItemIDList", "lockedItemIDList", "lockedSkillList", "availableSkillList", "lockedSigList" },
            n => AccessTools.Field(typeof(LootManager), n));

        [HarmonyPatch(typeof(ItemStoreItem), "GetCombinedID")]
        private static class BeadOffer
        {
            /// <summary>
            /// Returning true lets the game choose normally. Beads are forced only on a gold,
            /// non-cursed shelf while the medal is worn and beads are available, when this shop has
            /// fewer than two other bead offers and the roll falls below BeadChance.
            /// </summary>
            private static bool Prefix(ItemStoreItem __instance, bool findCursed, ref string __result)
            {
                if (findCursed || __instance.usePlatinumCost || __instance.cursedOnly || !Party()
                    || !TimeRewards.Available("TimeChronoBeads") || HasTwoOffers(__instance)
                    || UnityEngine.Random.value >= BeadChance(Party(true))) return true;
                __result = "TimeChronoBeads";
                return false;
            }
        }

        [HarmonyPatch]
        private static class Stock
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(ItemStoreItem), "Start");
                yield return AccessTools.Method(typeof(SkillStoreItem), "SetSkillIDFromList");
            }

            /// <summary>
            /// Rewrites calls to the three LootManager draws into the matching Roll method and
            /// leaves other LootManager calls untouched.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                foreach (CodeInstruction instruction in code)
                {
                    var method = instruction.operand as System.Reflection.MethodInfo;
                    if (method != null && method.DeclaringType == typeof(LootManager))
                    {
                        string draw = method.Name == "GetAvailableItemID" ? "RollItem"
                            : method.Name == "GetLockedItemID" ? "RollLocked"
                            : method.Name == "GetSkillID" ? "RollSkill" : null;
                        if (draw != null)
                            instruction.operand = AccessTools.Method(typeof(TimeShop), draw);
                    }
                    yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(SkillStoreItem), "SetSkillIDFromList")]
        private static class GuaranteedBasicUpgrade
        {
            /// <summary>
            /// Reserves an empowered gold shelf for a medal wearer's unupgraded crush basic skill,
            /// so an upgrade for it is on offer.
            /// </summary>
            private static bool Prefix(SkillStoreItem __instance,
                List<SkillStoreItem> ___currentSkills, List<string> ___currentSkillIDs,
                ref bool ___isOwnedEmpowered, ref bool __result)
            {
                if (!__instance.isEmpowered || __instance.usePlatinumCost || __instance.isShufflerItem
                    || __instance.signatureOnly) return true;

                // One such card per shelf group is enough. If a sibling under the same parent
                // already shows it, this card is filled normally.
                foreach (SkillStoreItem skill in ___currentSkills)
                    if (skill != null && skill.isEmpowered
                        && skill.skillID == "PersonalChaosChronoCrushBasic"
                        && skill.transform.parent == __instance.transform.parent
                        && !skill.isShufflerItem) return true;

                // The first qualifying player decides. The card takes the skill, is marked
                // owned-empowered and gets its id recorded so other cards skip it, and the
                // original method is skipped with success.
                foreach (Player player in GameController.activePlayers)
                {
                    Player.SkillState basic = player?.GetBasicSkill();
                    if (!TimeMedal.Has(player) || basic == null
                        || basic.skillID != "PersonalChaosChronoCrushBasic" || basic.IsEmpowered) continue;
                    __instance.skillID = basic.skillID;
                    ___isOwnedEmpowered = true;
                    if (!___currentSkillIDs.Contains(basic.skillID)) ___currentSkillIDs.Add(basic.skillID);
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(SkillStoreItem), "Initialize")]
        private static class SkillPrice
        {
            /// <summary>
            /// Runs before Initialize so these flags are set before the card sets itself up. Gem
            /// cards are taken off sale and show the platinum marker.
            /// </summary>
            private static void Prefix(SkillStoreItem __instance)
            {
                if (SignatureCards.Only(__instance.skillID)) __instance.signatureOnly = true;
                if (!GemCard(__instance)) return;
                __instance.isOnSale = false;
                if (__instance.priceMarker != null) __instance.priceMarker.PlatinumMarker = true;
            }
        }

        [HarmonyPatch(typeof(StoreItem), "Cost", MethodType.Getter)]
        private static class DisplayedPrice
        {
            /// <summary>
            /// Gem cards always show 25. Bead shelves show Price, and any non-cursed item shelf is
            /// halved, rounding up, while the medal is worn: 25 becomes 12 + 1 = 13 and 50 becomes
            /// 25.
            /// </summary>
            private static void Postfix(StoreItem __instance, ref int __result)
            {
                if (__instance is SkillStoreItem card && GemCard(card))
                {
                    __result = TimeCardCost;
                    return;
                }
                if (__instance is ItemStoreItem shelf)
                {
                    if (shelf.GetComponent<BeadShelf>() != null) __result = Price;
                    if (__result > 0 && !shelf.cursedOnly && Party()) __result = __result / 2 + __result % 2;
                }
            }
        }

        [HarmonyPatch(typeof(ItemStoreItem), "AnnounceSpawnEvent")]
        private static class RelicDisplay
        {
            /// <summary>
            /// Before the spawn is announced, attaches BeadShelf state to a gold bead shelf and
            /// refreshes its price label.
            /// </summary>
            private static void Prefix(ItemStoreItem __instance, string ___itemID)
            {
                if (___itemID != "TimeChronoBeads" || __instance.usePlatinumCost) return;
                if (__instance.GetComponent<BeadShelf>() == null) __instance.gameObject.AddComponent<BeadShelf>();
                __instance.UpdatePrice(ChronoBeads.SetLabel);
            }
        }

        [HarmonyPatch(typeof(SkillStoreItem), "Buy")]
        private static class BuySkill
        {
            /// <summary>
            /// Non-time cards and shuffler time cards for medal wearers run the native Buy. The buy
            /// is refused with an error sound if the buyer lacks the medal, if the card is neither
            /// available nor an upgrade of an owned skill, if a purchase on it is in progress, or
            /// if fewer than 25 gems are held. Otherwise the card is marked busy and the marker
            /// passes to Postfix.
            /// </summary>
            private static bool Prefix(SkillStoreItem __instance, Player player, ref bool __result, out TimeCardPurchase __state)
            {
                __state = null;
                if (!TimeBook.IsTimeSkill(__instance.skillID)) return true;
                bool timeCard = TimeShop.Equipped(player) && (TimeRewards.Available(__instance.skillID)
                    || __instance.isEmpowered && player.HasSkill(__instance.skillID));
                if (timeCard && !GemCard(__instance)) return true;
                TimeCardPurchase guard = __instance.GetComponent<TimeCardPurchase>();
                if (!timeCard || guard != null && guard.Busy || Player.platWallet.balance < TimeCardCost)
                {
                    __result = false;
                    SoundManager.PlayAudio("MenuError");
                    return false;
                }
                __state = guard ?? __instance.gameObject.AddComponent<TimeCardPurchase>();
                __state.Busy = true;
                return true;
            }

            /// <summary>
            /// Clears the busy mark only when the purchase failed; after a success it stays set.
            /// </summary>
            private static void Postfix(bool __result, TimeCardPurchase __state)
            {
                if (__state != null && !__result) __state.Busy = false;
            }

            /// <summary>
            /// Replaces the base StoreItem.Buy call inside SkillStoreItem.Buy. Gem cards withdraw
            /// 25 from the platinum wallet and show the price as sold, and every other card goes
            /// through the native checkout.
            /// </summary>
            private static bool Pay(SkillStoreItem card, Player player)
            {
                if (!GemCard(card)) return TimeShop.NativeCheckout.Pay(card, player);
                if (!Player.platWallet.Withdraw(TimeCardCost)) return false;
                SoundManager.PlayAudio("MenuBuy");
                card.priceMarker.SetText("x");
                card.AnnounceBuyEvent(player, card);
                return true;
            }

            /// <summary>
            /// Swaps each call to StoreItem.Buy in the method body for Pay.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                var buy = AccessTools.Method(typeof(StoreItem), "Buy");
                foreach (CodeInstruction instruction in code)
                {
                    if (instruction.Calls(buy))
                        instruction.operand = AccessTools.Method(typeof(BuySkill), "Pay");
                    yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(StoreItem), "Buy")]
        private static class NativeCheckout
        {
            /// <summary>
            /// Harmony replaces this body with a copy of the original StoreItem.Buy, giving the
            /// gold checkout as a callable method.
            /// </summary>
            [HarmonyReversePatch]
            internal static bool Pay(StoreItem instance, Player givenPlayer) => false;
        }

        [HarmonyPatch(typeof(ItemStoreItem), "Buy")]
        private static class BuyRelic
        {
            /// <summary>
            /// Every time relic ends with __result false unless a bead sale completes. Relics are
            /// refused for buyers without the medal or when unavailable; other relics and platinum
            /// shelves then use the native Buy.
            /// </summary>
            private static bool Prefix(ItemStoreItem __instance, Player player, string ___itemID, ref bool __result)
            {
                if (!TimeRewards.IsRelic(___itemID)) return true;
                __result = false;
                if (!TimeShop.Equipped(player) || !TimeRewards.Available(___itemID))
                {
                    __instance.PlayDenyBuyEffects(); return false;
                }
                if (___itemID != "TimeChronoBeads" || __instance.usePlatinumCost) return true;

                BeadShelf shelf = __instance.GetComponent<BeadShelf>();
                // A shelf already sold or in mid-purchase is ignored without effects.
                if (shelf == null || shelf.Sold || shelf.Busy) return false;
                ChronoBeads owned = player.inventory.GetItem(___itemID) as ChronoBeads;
                // A new bead relic needs a free slot, but stacking onto owned beads does not.
                if (owned == null && player.inventory.IsFull) { __instance.PlayDenyBuyEffects(); return false; }
                shelf.Busy = true;
                try
                {
                    // The gold balance is taken first so that a failed add can refund exactly what
                    // the checkout took.
                    int before = Player.goldWallet.balance;
                    if (!TimeShop.NativeCheckout.Pay(__instance, player)) return false;
                    if (owned != null) owned.Pieces++;
                    else if (!player.inventory.AddItem(new ChronoBeads(), true, true))
                    { Player.goldWallet.Deposit(Math.Max(0, before - Player.goldWallet.balance)); __instance.UpdatePrice(null); return false; }
                    // After a sale, `bought` rises so Price doubles, and every remaining bead
                    // shelf relabels to the new price before this shelf is destroyed.
                    shelf.Sold = true;
                    TimeShop.bought++; __result = true;
                    RunData.reqItemStoreFound = true;
                    foreach (BeadShelf other in UnityEngine.Object.FindObjectsOfType<BeadShelf>())
                        if (!other.Sold) other.GetComponent<ItemStoreItem>().UpdatePrice(ChronoBeads.SetLabel);
                    UnityEngine.Object.Destroy(__instance.gameObject);
                }
                finally { shelf.Busy = false; }
                return false;
            }
        }
    }
}
