/*
 * Registers the time medal and relics through LegendAPI, and Harmony hooks on TextManager keep
 * their Chinese or English names in step with the game language. After a non-final boss room, a
 * random time arcanum is dropped. After the third form of a super-mode final boss, the next
 * unearned entry of TimeRewards.Order is granted. Both rooms share one TimeRewardPaid marker, so
 * each room object pays only once. MedalEscort polls a medal owner and keeps two echo clones
 * beside them. TimeRelicEffect holds per-player state for the health floor, the mending heal and
 * the overdrive drain, which patches on Health.CurrentHealthValue, HandleOverdrive and
 * TransitionToSkill read and drive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    /// <summary>时间勋章 — Medal of Time. With four time arcana equipped it summons two echoes;
    /// its badge sprite is drawn at runtime.</summary>
    public sealed class TimeMedal : Item
    {
        /// <summary>
        /// Used as the item ID at registration, as the inventory lookup key and as the persisted
        /// unlock key, so all three must stay the same string.
        /// </summary>
        internal const string Id = "TimeElderMedal";
        private static Sprite badge;
        public TimeMedal() { ID = Id; notForSale = true; }
        // keyed off the persisted item data entry.
        internal static bool Earned => GameDataManager.gameData != null
            && GameDataManager.gameData.CheckItemDataEntry(Id);
        internal static bool Has(Player p) => p != null && p.inventory != null && p.inventory.ContainsItem(Id);
        /// <summary>
        /// A set counts as complete only when no filled slot holds a non-time skill and at least
        /// four slots are filled. For example, three time skills and one empty slot fail, and any
        /// foreign skill fails at once.
        /// </summary>
        internal static bool Complete(Player p)
        {
            int n = 0;
            foreach (Player.SkillState s in p.assignedSkills)
                if (s != null && !TimeBook.IsTimeSkill(s.skillID)) return false; else if (s != null) n++;
            return n >= 4;
        }
        internal static Sprite Icon()
        {
            // The sprite is built once and cached for every later call, including the icon lookup
            // at registration.
            if (badge != null) return badge;
            Texture2D t = new Texture2D(24, 24, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            Color32[] px = new Color32[24 * 24];
            for (int y = 0; y < 24; y++) for (int x = 0; x < 24; x++)
            {
                // The centre is at (11.5, 10.5), one pixel below the texture's middle. Texture
                // rows count up from the bottom, so the band with dy > 6 sits above the disc.
                float dx = x - 11.5f, dy = y - 10.5f, r = Mathf.Sqrt(dx * dx + dy * dy);
                Color32 c = default;
                // Later tests overwrite earlier ones, so the layers go from the top band, to the
                // outer disc (r < 10), to the ring (7 < r < 9), to the inner disc. Pixels that
                // match none stay transparent.
                if (dy > 6 && Mathf.Abs(dx) < 5) c = new Color32(114, 63, 151, 255);
                if (r < 10) c = new Color32(44, 30, 67, 255);
                if (r > 7 && r < 9) c = new Color32(201, 154, 99, 255);
                // deep purple disc.
                if (r < 7) c = new Color32(91, 53, 130, 255);
                // This draws an hourglass: the width |dy|*0.72+0.4 narrows to about 0.4 at the
                // centre row and widens toward |dy| = 5, and the rows with |dy| > 4 get full-width
                // caps up to |dx| < 5.
                if (Mathf.Abs(dy) <= 5 && (Mathf.Abs(dx) < Mathf.Abs(dy) * .72f + .4f || (Mathf.Abs(dy) > 4 && Mathf.Abs(dx) < 5)))
                    c = new Color32(233, 207, 246, 255);
                px[y * 24 + x] = c;
            }
            // Using 24 pixels per unit makes the sprite one world unit wide, with its pivot at the
            // centre.
            t.SetPixels32(px); t.Apply(); return badge = Sprite.Create(t, new Rect(0, 0, 24, 24), Vector2.one * .5f, 24);
        }
    }

    /// <summary>Keeps two echo clones beside a medal owner whose equipped arcana are all
    /// time arcana, and an aura while the time outfit is worn.</summary>
    internal sealed class MedalEscort : MonoBehaviour
    {
        /// <summary>
        /// Index 0 holds the left echo and index 1 the right one. A null entry means that side
        /// needs a new spawn.
        /// </summary>
        private NevesAura flame; private readonly TimeClone[] pair = new TimeClone[2];
        private Player owner; private float nextCheck;
        private void Awake() => owner = GetComponent<Player>();
        private void Update()
        {
            // The owner is checked every 0.4 s, not every frame, and never during loading screens.
            if (Time.time < nextCheck || LoadingScreen.loading) return; nextCheck = Time.time + .4f;
            // Destroying the component runs OnDisable, which despawns both echoes and the aura.
            if (owner == null || owner.IsDead || !TimeMedal.Has(owner)) { Destroy(this); return; }
            // The aura exists only while the time outfit is worn. It is created once and tinted
            // after creation, because NevesAura.Create is given the Lightning element.
            if (TimeWardrobe.Wearing(owner) && flame == null && owner.spriteRenderer != null)
            { flame = NevesAura.Create(owner, owner.spriteRenderer.transform, ElementType.Lightning); flame.SetStatus(true);
              foreach (SpriteRenderer vis in flame.GetComponentsInChildren<SpriteRenderer>()) vis.color = new Color(.79f, .51f, 1f, .82f); }
            else if (!TimeWardrobe.Wearing(owner) && flame != null) Destroy(flame.gameObject);
            // A broken set or an active rewind removes both echoes. They respawn on a later check
            // once the condition holds again.
            if (!TimeMedal.Complete(owner) || ClockElderTrial.Rewinding) { Clear(); return; }
            for (int i = 0; i < 2; i++) if (pair[i] == null)
            {
                // The echoes go one unit to each side and 0.45 up. If that spot is not walkable
                // floor, they fall back to the owner's own position.
                Vector2 pos = (Vector2)owner.transform.position + new Vector2(i == 0 ? -1f : 1f, .45f);
                if (!ChaosPlazaElders.IsWalkableFloor(pos)) pos = owner.transform.position;
                pair[i] = TimeClone.SpawnConfigured(owner, pos, false, 100, new TimeCloneOptions
                { Flank = i == 0 ? -1 : 1, SkipRelics = true, NoOverdrive = true, Untargetable = true,
                  IsD4C = true, DamageScale = .25f, CustomTint = new Color(.75f, .54f, 1f, .55f)});
            }
        }
        private void Clear()
        { for (int i = 0; i < pair.Length; i++) { if (pair[i] != null) pair[i].Despawn(); pair[i] = null; } }
        /// <summary>
        /// Destroy(this) in Update also ends here, so clones and aura never outlive the component.
        /// </summary>
        private void OnDisable() { Clear(); if (flame != null) Destroy(flame.gameObject); }
    }

    [HarmonyPatch(typeof(BossRoomEventHandler), "BossOutro")]
    internal static class CouncilGift
    {
        private static void Postfix(BossRoomEventHandler __instance, Boss ___boss, Vector3 ___bossSpawnPosition)
        {
            // Final-boss rooms are left to SuperSuraReward. The marker check stops a second outro
            // call on the same room object from dropping again.
            if (__instance is FinalBossRoomEventHandler || ___boss is FinalBoss || __instance.GetComponent<TimeRewardPaid>() != null || !TimeShop.Party(false)) return;
            // The marker is added before the empty check, so a room that had nothing to drop is
            // still marked as paid.
            __instance.gameObject.AddComponent<TimeRewardPaid>();
            // The pool is every plugin skill ID that TimeBook treats as a time skill, whether or
            // not the players own it.
            string[] pool = TelveNiaPlugin.SkillIds.Where(TimeBook.IsTimeSkill).ToArray();
            if (pool.Length == 0) return;
            // The drop lands 1.35 units right of the boss, or right of its spawn point when the
            // boss reference is gone.
            LootManager.DropSkill((___boss != null ? ___boss.transform.position : ___bossSpawnPosition) + Vector3.right * 1.35f, 1,
                pool[UnityEngine.Random.Range(0, pool.Length)]);
        }
    }

    /// <summary>
    /// The constants are the item IDs that lookups such as Has use. They must match the IDs set in
    /// the item constructors and the strings in TimeRewards.Order.
    /// </summary>
    internal static class TimeRelics
    {
        internal const string Gear = "TimeChippedGear", Pendulum = "TimePendulumBuckle", Spring = "TimeReverseSpring", Glass = "TimeTwinNeck", Debt = "TimeDawnDebt", Backward = "TimeBackwardHand", Leaky = "TimeLeakyGlass", Mend = "TimeMendingWatch", Bead = "TimeChronoBeads", Needleless = "TimeNeedlelessCompass";
        internal const string Hilt = "TimeLongHilt", Veil = "TimeStarVeil", Lens = "TimeParallaxLens", Spool = "TimeRiftSpool", Ember = "TimeStellarCinder", Knot = "TimePassageKnot";
        internal static bool Has(Player p, string id) => p != null && p.inventory != null && p.inventory.ContainsItem(id);
        /// <summary>
        /// Each Add builds texts for the language active at that moment. The forced sync at the end
        /// then writes every relic into the game's item table, even when the language has not
        /// changed.
        /// </summary>
        internal static void Register()
        {
            Add(new TimeMedal(), "时间勋章", "议员掉落时空奥术，商店开放时空货物。时间奥术冷却缩短，遗物半价。集齐时空奥术召来双影。", "Medal of Time", "Find Time and Space arcana in shops and after Council battles. Time cooldowns drop by 25%. Relics cost half as much. A full set summons two echoes.", "time_emblem");
            Add(new ChronoBeads(), "时碾星环", "混沌时碾多射一颗球。可叠加，每次购买后价格翻倍。", "Chrono Astral Ring", "Chaos Chrono Crush fires an extra orb. Stacks. Each purchase doubles the price.", "beads");
            Add(new ChippedGear(), "缺齿擒纵轮", "时碾回响会追击幸存者，时间罗盘的钟面扩大。", "Chipped Escapement", "Chrono echoes seek survivors. Clockwork Compass grows larger.", "gear");
            Add(new PendulumBuckle(), "摆锤鞋扣", "归零步回返时沿途挥出钟摆斩。", "Pendulum Buckle", "Slash along your return path with Zero Step.", "anchor");
            Add(new ReverseSpring(), "逆行游丝", "再次施放借来的三秒，提前放出捕获的飞弹。", "Reverse Hairspring", "Recast Three Borrowed Seconds to release captured shots early.", "spring");
            Add(new TwinNeck(), "双颈沙漏", "用基础奥术打碎砂中刻痕的沙漏，引爆时砂。", "Twin-Neck Hourglass", "Break Sand Inscription’s hourglass with a basic attack to detonate the sand.", "hourglass");
            Add(new DawnDebt(), "破晓欠条", "混沌时碾短暂蓄力后即可松手发动时停。", "Dawn Promissory Note", "Release Chrono Crush early to stop time after a short charge.", "debt");
            Add(new BackwardHand(), "倒置的分针", "昨日重演会朝反方向再施放一次。", "Inverted Minute Hand", "Yesterday Replayed also casts in the opposite direction.", "replay");
            Add(new LeakyGlass(), "漏底沙漏", "消耗满格特殊能量，停住时间，取代原有大招。", "Leaky Hourglass", "Spend a full signature meter to stop time instead of casting your signature.", "glass");
            Add(new MendingWatch(), "回春怀表", "受击后恢复一半损失的生命。需要时间重新上弦。", "Rejuvenating Pocket Watch", "Recover half the HP lost from a hit. Cooldown 8s.", "mend");
            Add(new NeedlelessCompass(), "无针罗盘", "濒危时暂时锁住生命，召出两名混沌分身。", "Handless Compass", "At low HP, prevent further health loss for 10s and summon two Chaos doubles.", "needleless");
            Add(new LongHilt(), "裂隙长柄", "裂空刃的攻击范围翻倍，蓄力变慢。", "Rift Longhilt", "Double Rift Blade’s reach at the cost of slower charging.", "long_hilt");
            Add(new StarVeil(), "遮星帷幕", "创世纪范围翻倍、伤害减半，不再伤及玩家。", "Stellar Veil", "Double Genesis’s reach and halve its damage. Players are unharmed.", "star_veil");
            Add(new ParallaxLens(), "回望棱镜", "预知过去的残影被飞弹击中时，定住发射者。", "Parallax Prism", "Foresight echoes freeze the source of incoming shots.", "parallax");
            Add(new RiftSpool(), "归刃线轴", "裂空刃突袭命中至少三人时，归位后追加一记环斩。", "Rift Spool", "Ambush at least three foes with Rift Blade to slash around you on return.", "rift_spool");
            Add(new StellarCinder(), "余烬星核", "超新星一次爆发击中至少三名敌人时，恢复生命。", "Stellar Cinder", "Heal when a single supernova blast hits three foes.", "stellar_cinder");
            Add(new PassageKnot(), "渡隙绳结", "与友方借位时治疗双方。短时间内无法再次触发。", "Passage Knot", "Swapping with an ally heals you both. Has a short cooldown.", "passage_knot");
            SyncAllRelicTexts(true);
        }
        /// <summary>
        /// Both language texts are kept, along with the registered ItemInfo, so a later sync can
        /// rewrite the same object LegendAPI holds.
        /// </summary>
        private struct RelicLocale { internal string NameZh, DescZh, NameEn, DescEn; internal LegendAPI.ItemInfo ApiInfo; }
        private static readonly Dictionary<string, RelicLocale> Locales = new Dictionary<string, RelicLocale>();
        /// <summary>
        /// Both fields are read by reflection. The sync returns early when the text field is
        /// missing, and skips the table write when the dictionary field cannot be read.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ItemInfoTextField = typeof(LegendAPI.ItemInfo).GetField("text");
        private static readonly System.Reflection.FieldInfo TextManagerItemDictField = AccessTools.Field(typeof(TextManager), "itemInfoDict");
        // texts are prepared at registration and swapped lazily behind TextManager.
        private static ChaosLang syncedLang = (ChaosLang)(-1);
        private static void Add(Item item, string nameZh, string descZh, string nameEn, string descEn, string icon)
        {
            bool zh = TextManager.currentLanguage == ChaosLang.Chinese;
            string displayName = zh ? nameZh : nameEn;
            string description = zh ? descZh : descEn;
            var info = new LegendAPI.ItemInfo
            {
                item = item, name = displayName, icon = item.ID == TimeMedal.Id ? TimeMedal.Icon() : TimeArt.Sprite(icon),
                tier = 2, unlockCondition = () => item.ID == TimeMedal.Id ? TimeMedal.Earned : TimeRewards.Available(item.ID)
            };
            // The text is set through reflection, in the same way the sync later rewrites it.
            ItemInfoTextField.SetValue(info, BuildNativeItemText(item.ID, displayName, description));
            Locales[item.ID] = new RelicLocale { NameZh = nameZh, DescZh = descZh, NameEn = nameEn, DescEn = descEn, ApiInfo = info };
            LegendAPI.Items.Register(info);
        }
        // Builds the game's native item text value through reflection.
        private static object BuildNativeItemText(string id, string displayName, string description)
        {
            object value = Activator.CreateInstance(ItemInfoTextField.FieldType);
            // Each field is set only if the text type has it, so a missing field is skipped
            // instead of throwing.
            AccessTools.Field(ItemInfoTextField.FieldType, "itemID")?.SetValue(value, id);
            AccessTools.Field(ItemInfoTextField.FieldType, "displayName")?.SetValue(value, displayName);
            AccessTools.Field(ItemInfoTextField.FieldType, "description")?.SetValue(value, description);
            return value;
        }
        // Texts are rewritten only when forced, when the language changes, or when
        // the game's item table no longer holds them.
        internal static void SyncAllRelicTexts(bool force = false)
        {
            if (Locales.Count == 0 || ItemInfoTextField == null) return;
            ChaosLang language = TextManager.currentLanguage;
            // This is read from a static field, so null is passed as the target. A null result
            // just means nothing is written into the game table.
            System.Collections.IDictionary dict = TextManagerItemDictField?.GetValue(null) as System.Collections.IDictionary;
            // The Gear key serves as a probe: if it is missing, the table was reloaded without
            // these entries. The initial syncedLang of -1 never equals a real language, so the
            // first call always runs.
            if (!force && syncedLang == language && (dict == null || dict.Contains(Gear))) return;
            // The outfit names are refreshed on the same triggers as the relic texts.
            TimeWardrobe.SyncNames();
            bool zh = language == ChaosLang.Chinese;
            foreach (var locale in Locales)
            {
                string key = locale.Key;
                string displayName = zh ? locale.Value.NameZh : locale.Value.NameEn;
                string description = zh ? locale.Value.DescZh : locale.Value.DescEn;
                object native = BuildNativeItemText(key, displayName, description);
                LegendAPI.ItemInfo info = locale.Value.ApiInfo;
                if (info != null)
                {
                    info.name = displayName;
                    ItemInfoTextField.SetValue(info, native);
                }
                // This overwrites any existing entry for the key, so a duplicate never throws.
                if (dict != null) dict[key] = native;
            }
            syncedLang = language;
        }
    }

    // Resync the texts before item lookups so language changes apply.
    [HarmonyPatch(typeof(TextManager), "GetItemName")]
    internal static class LocalizeTimeRelicNamePatch { private static void Prefix() => TimeRelics.SyncAllRelicTexts(); }
    [HarmonyPatch(typeof(TextManager), "GetItemDescription")]
    internal static class LocalizeTimeRelicDescPatch { private static void Prefix() => TimeRelics.SyncAllRelicTexts(); }
    // Reassert the texts after the item table is reloaded.
    [HarmonyPatch(typeof(TextManager), "LoadItemJSON")]
    internal static class ReloadTimeRelicJsonPatch { private static void Postfix() => TimeRelics.SyncAllRelicTexts(force: true); }
    /// <summary>
    /// These items carry only their IDs. Their effects are looked up by ID elsewhere, so each
    /// string must stay equal to its TimeRelics constant and its Order entry.
    /// </summary>
    public sealed class RiftSpool : Item { public RiftSpool() { ID = "TimeRiftSpool"; } }
    public sealed class StellarCinder : Item { public StellarCinder() { ID = "TimeStellarCinder"; } }
    public sealed class LongHilt : Item { public LongHilt() { ID = "TimeLongHilt"; } }
    public sealed class StarVeil : Item { public StarVeil() { ID = "TimeStarVeil"; } }
    public sealed class ParallaxLens : Item { public ParallaxLens() { ID = "TimeParallaxLens"; } }
    public sealed class PassageKnot : Item { public PassageKnot() { ID = "TimePassageKnot"; } }
    public sealed class MendingWatch : Item { public MendingWatch() { ID = "TimeMendingWatch"; } }
    public sealed class ChippedGear : Item { public ChippedGear() { ID = TimeRelics.Gear; } }
    public sealed class PendulumBuckle : Item { public PendulumBuckle() { ID = TimeRelics.Pendulum; } }
    public sealed class ReverseSpring : Item { public ReverseSpring() { ID = TimeRelics.Spring; } }
    public sealed class TwinNeck : Item { public TwinNeck() { ID = TimeRelics.Glass; } }
    public sealed class DawnDebt : Item { public DawnDebt() { ID = TimeRelics.Debt; } }
    public sealed class BackwardHand : Item { public BackwardHand() { ID = TimeRelics.Backward; } }
    public sealed class LeakyGlass : Item { public LeakyGlass() { ID = TimeRelics.Leaky; } }
    public sealed class NeedlelessCompass : Item { public NeedlelessCompass() { ID = TimeRelics.Needleless; } }

    /// <summary>
    /// One instance lives on each player who needs it. For creates it on first use, so a player
    /// without these relics never gets one.
    /// </summary>
    internal sealed class TimeRelicEffect : MonoBehaviour
    {
        /// <summary>
        /// armed allows one health lock per low-health episode. lockUntil ends both the lock and
        /// the summoned allies.
        /// </summary>
        private Player owner; private bool armed = true; private float lockUntil, drainStart, drainAmount, drainSeconds;
        private readonly List<TimeClone> allies = new List<TimeClone>();
        private float mendReady;
        internal void MendHit(int lost)
        {
            // Non-positive losses and calls inside the 8 s cooldown do nothing.
            if (lost <= 0 || owner == null || owner.health == null || Time.time < mendReady) return;
            // Half the loss is rounded up, so losing 7 HP restores 4. The cooldown starts only
            // when a heal actually happens.
            mendReady = Time.time + 8; owner.health.RestoreHealth(Mathf.CeilToInt(lost * .5f), true, true, false, true);
        }
        private int floor;
        private bool draining, waitRelease, summonAllies;
        /// <summary>
        /// The owner is reassigned on every call, so a newly added component is usable at once.
        /// </summary>
        internal static TimeRelicEffect For(Player p) { var e = p.GetComponent<TimeRelicEffect>() ?? p.gameObject.AddComponent<TimeRelicEffect>(); e.owner = p; return e; }
        /// <summary>
        /// Runs inside the health setter, before the new value is stored. Raising value here
        /// changes the health that gets written.
        /// </summary>
        internal void Protect(ref int value)
        {
            int current = owner.health.CurrentHealthValue;
            if (value >= current || current <= 0) return;
            // The threshold is a fifth of maximum health and never less than 1. A maximum of 47
            // gives floor(9.4) = 9.
            int threshold = Mathf.Max(1, Mathf.FloorToInt(owner.health.healthStat.ModifiedValue * .2f));
            if (armed && value <= threshold && Time.time >= lockUntil)
            {
                // The floor is the threshold, unless current health is already below it. For
                // example, going from 15 to 5 locks at 9, while going from 6 to 2 locks at 6.
                armed = false; floor = Math.Min(current, threshold); lockUntil = Time.time + 10f; summonAllies = true;
            }
            // While the lock lasts, every later hit is clamped to the floor as well, not just the
            // one that triggered it.
            if (Time.time < lockUntil) value = Math.Max(value, floor);
        }
        internal void StartDrain()
        {
            if (TimeClone.IsClone(owner)) return;
            // The current overdrive progress is saved so that Update can drain it down from that
            // level.
            drainStart = Time.time; drainAmount = owner.OverdriveProgress; draining = true; waitRelease = true;
            // Outfit wearers get a 5 s time stop and others get 4 s. The drain lasts exactly as
            // long.
            drainSeconds = TimeWardrobe.Wearing(owner) ? 5f : 4f; ChaosTimeStop.BeginFor(owner, drainSeconds);
        }
        /// <summary>
        /// waitRelease keeps blocking after the drain ends, until the signature button is let go,
        /// so a held button cannot cast the signature at once.
        /// </summary>
        internal bool BlockOverdrive => draining || waitRelease;
        /// <summary>
        /// Only the owner's signature slot is blocked. Other slots still transition as usual.
        /// </summary>
        internal bool BlocksSlot(Player p, int slot) => BlockOverdrive && p.GetSignatureSkill()?.skillSlot == slot;
        private void EndDrain()
        {
            draining = false;
            if (owner != null) owner.ForceOverdriveExpire();
        }
        private void Update()
        {
            if (owner == null || owner.health == null) return;
            // Allies are spawned here and not inside Protect, so the spawn happens outside the
            // health setter. Each ally gets the owner's maximum health, rounded and at least 1.
            if (summonAllies)
            {
                summonAllies = false;
                for (int i = 0; i < 2; i++)
                {
                    TimeClone clone = TimeClone.SpawnConfigured(owner, (Vector2)owner.transform.position + Vector2.right * (i == 0 ? -1 : 1), false, Mathf.Max(1, Mathf.RoundToInt(owner.health.healthStat.ModifiedValue)), new TimeCloneOptions { HideBar = true });
                    if (clone != null) allies.Add(clone);
                }
            }
            if (draining)
            {
                // left falls from 1 to 0 over the drain. With a saved amount of 1 and 5 s,
                // progress is capped at 0.6 after 2 s. Min makes sure the drain never raises
                // progress.
                float left = 1f - (Time.time - drainStart) / drainSeconds;
                // The drain ends early if the time stop stops or the owner reaches zero health.
                if (left <= 0f || !ChaosTimeStop.Active || owner.health.CurrentHealthValue <= 0) EndDrain();
                else owner.OverdriveProgress = Math.Min(owner.OverdriveProgress, Mathf.Lerp(0f, drainAmount, left));
            }
            Player.SkillState suppressed = owner.GetSignatureSkill();
            // The slot is released once no signature skill exists or its Skill button is up.
            if (waitRelease && (suppressed == null || !owner.inputDevice.GetButton("Skill" + suppressed.skillSlot))) waitRelease = false;
            // Once the lock expires, or the relic leaves the inventory, the allies are despawned
            // every frame. Rearming also requires health above 20%, so staying at low health
            // cannot trigger a second lock.
            if (Time.time >= lockUntil || !TimeRelics.Has(owner, TimeRelics.Needleless))
            {
                ClearAllies();
                if (owner.health.HealthPercentage > .2f) armed = true;
            }
        }
        private void ClearAllies()
        {
            foreach (TimeClone clone in allies) if (clone != null) clone.Despawn();
            allies.Clear();
        }
        /// <summary>
        /// Ending the drain here forces the overdrive to expire, so disabling the component cannot
        /// leave it half drained.
        /// </summary>
        private void OnDisable() { summonAllies = false; ClearAllies(); if (draining) EndDrain(); waitRelease = false; }
    }

    [HarmonyPatch(typeof(Health), "CurrentHealthValue", MethodType.Setter)]
    internal static class NeedlelessFloor
    {
        private static void Prefix(Health __instance, ref int value)
        {
            // Only decreases are checked, and only on non-clone players who hold the compass.
            // Heals and clones pass through unchanged.
            if (!(__instance.entityScript is Player p) || value >= __instance.CurrentHealthValue || TimeClone.IsClone(p) || !TimeRelics.Has(p, TimeRelics.Needleless)) return;
            TimeRelicEffect.For(p).Protect(ref value);
        }
    }

    [HarmonyPatch(typeof(Player), "HandleOverdrive")]
    internal static class LeakySignature
    {
        /// <summary>
        /// Returning false skips the whole original HandleOverdrive while a drain or button wait is
        /// active.
        /// </summary>
        private static bool Prefix(Player __instance) { var effect = __instance.GetComponent<TimeRelicEffect>(); return effect == null || !effect.BlockOverdrive; }
        // Called before the signature activation; returning true skips the normal cast.
        private static bool ReplaceCast(Player p)
        {
            // Returning false lets the normal signature cast run.
            if (!TimeRelics.Has(p, TimeRelics.Leaky) || TimeClone.IsClone(p)) return false;
            // Returning true skips the normal cast even when no drain starts, so the full meter is
            // spent into the existing time stop.
            if (!ChaosTimeStop.Active) TimeRelicEffect.For(p).StartDrain(); // existing Time Stop is joined, never replaced.
            return true;
        }
        /// <summary>
        /// The inserted check sits just before the first load of overdriveResetsCD. If ReplaceCast
        /// returns true, the method returns there.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator gen)
        {
            var code = new List<CodeInstruction>(instructions);
            var resetCd = AccessTools.Field(typeof(Player), "overdriveResetsCD");
            // The field load's instance comes from the ldarg.0 right before it, and the check goes
            // in front of that instruction.
            int at = code.FindIndex(c => c.opcode == OpCodes.Ldfld && c.operand.Equals(resetCd)) - 1;
            // If the pattern is not found, patching fails with an exception.
            if (at < 0 || code[at].opcode != OpCodes.Ldarg_0) throw new InvalidOperationException("Cannot find signature activation.");
            // Labels move from the original ldarg.0 to the new first instruction, so jumps into
            // this point run the check first.
            var load = new CodeInstruction(OpCodes.Ldarg_0); load.labels.AddRange(code[at].labels); code[at].labels.Clear();
            var normal = gen.DefineLabel(); code[at].labels.Add(normal);
            // The new sequence is: load the player, call ReplaceCast, branch back to the original
            // code on false, and return otherwise.
            code.InsertRange(at, new[] { load, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LeakySignature), nameof(ReplaceCast))), new CodeInstruction(OpCodes.Brfalse, normal), new CodeInstruction(OpCodes.Ret) });
            return code;
        }
    }
    [HarmonyPatch(typeof(Player), "TransitionToSkill")]
    internal static class LeakySlot
    {
        /// <summary>
        /// __0 is the slot being entered, which BlocksSlot compares with the signature slot.
        /// </summary>
        private static bool Prefix(Player __instance, int __0) { var effect = __instance.GetComponent<TimeRelicEffect>(); return effect == null || !effect.BlocksSlot(__instance, __0); }
    }

    /// <summary>
    /// Rewards are granted one per final-boss clear, in Order. Time skills and items are mixed in
    /// one list.
    /// </summary>
    internal static class TimeRewards
    {
        /// <summary>
        /// Earned flags are stored in npcDataDictionary under this prefix plus the reward ID.
        /// </summary>
        private const string Prefix = "TelveNia.SuperSura.";
        internal static readonly string[] Order = { "PersonalChaosChronoCrushBasic", "TimeChronoBeads", "TimeNeedlelessCompass",
            "PersonalTimeZeroStep", "TimePendulumBuckle", "PersonalTimeSand", "TimeTwinNeck", "PersonalTimeBorrow",
            "TimeReverseSpring", "PersonalTimeCompass", "TimeChippedGear", "PersonalTimeReplay", "TimeBackwardHand",
            "TimeMendingWatch", "TimeLeakyGlass", "TimeDawnDebt", "TimeRiftSpool", "TimeStellarCinder",
            "TimePassageKnot", "TimeLongHilt", "TimeStarVeil", "TimeParallaxLens" };
        /// <summary>
        /// An ID is a relic if it appears in Order and is not a time skill.
        /// </summary>
        internal static bool IsRelic(string id)
        { int i = Array.IndexOf(Order, id); return i >= 0 && !TimeBook.IsTimeSkill(id); }
        internal static bool Available(string id)
        {
            return true;
        }
        private static bool Earned(string id)
        {
            // A missing dictionary, a missing key or a false value all count as not yet earned.
            Dictionary<string, bool> flags = GameDataManager.gameData?.npcDataDictionary;
            return flags != null && flags.TryGetValue(Prefix + id, out bool earned) && earned;
        }
        // Grants the next reward in order that has not been earned yet.
        internal static void Award()
        {
            // Nothing is granted without game data or at least one active player, so no flag is
            // set while no one can receive the reward.
            GameData data = GameDataManager.gameData;
            if (data == null || GameController.activePlayers == null || GameController.activePlayers.Length == 0) return;
            foreach (string id in Order)
            {
                if (Earned(id)) continue;
                // The flag is set before granting, so the next call moves on to the next entry
                // even if granting fails for some player.
                data.npcDataDictionary[Prefix + id] = true;
                bool skill = TimeBook.IsTimeSkill(id);
                foreach (Player p in GameController.activePlayers)
                {
                    if (p == null) continue;
                    // Skills unlock through the player, with the variant taken from the skill.
                    // Items are marked unlocked and added to each inventory only if they are not
                    // already there.
                    if (skill) p.HandleSkillUnlock(id, p.GetSkill(id).hasSignatureVariant);
                    else { Item.IsUnlocked(id, true); if (!p.inventory.ContainsItem(id)) p.inventory.AddItem(id); }
                }
                GameDataManager.Save(true, false);
                string prefix = TextManager.currentLanguage == ChaosLang.Chinese ? "时间试炼 · " : "Time Trials · ";
                GameController.stageTitleUI?.Announce(prefix + (skill ? TextManager.GetSkillName(id) : TextManager.GetItemName(id)), 2f,
                    33, Color.white, new Color(.65f, .4f, 1f));
                // Only one reward is granted per call. Once all are earned, the loop ends without
                // doing anything.
                return;
            }
        }
    }

    [HarmonyPatch(typeof(FinalBossRoomEventHandler), "BossOutro")]
    internal static class SuperSuraReward
    {
        private static void Postfix(FinalBossRoomEventHandler __instance, bool ___thirdFormStarted, FinalBoss ___finalBoss)
        {
            // Only the third form of the boss in super mode pays the reward.
            if (!___thirdFormStarted || ___finalBoss == null || !___finalBoss.superMode || __instance.GetComponent<TimeRewardPaid>() != null) return;
            __instance.gameObject.AddComponent<TimeRewardPaid>(); TimeRewards.Award();
        }
    }
    /// <summary>
    /// This is an empty marker component whose presence on a room handler records that the room has
    /// paid.
    /// </summary>
    internal sealed class TimeRewardPaid : MonoBehaviour { }

    [HarmonyPatch(typeof(RelicChestUI), "LoadPlayerRelics")]
    internal static class UnlockTimeCabinet
    {
        /// <summary>
        /// Before the relic chest lists its items, every relic in Order is given a persisted item
        /// entry, whether or not it has been earned.
        /// </summary>
        private static void Prefix()
        {
            GameData data = GameDataManager.gameData; if (data == null) return;
            bool changed = false;
            foreach (string id in TimeRewards.Order)
            {
                if (!TimeRewards.IsRelic(id) || data.CheckItemDataEntry(id)) continue;
                data.UpdateItemDataEntry(id, true); changed = true;
            }
            // The game is saved only when at least one entry was added, so opening the chest again
            // does not save again.
            if (changed) GameDataManager.Save(false, false);
        }
    }
}
