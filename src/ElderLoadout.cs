/*
 * Snapshots each player's cards, signature and empowered flags, stock card, outfit, items, health,
 * shield, overdrive and bead count into ElderLoadout objects, and writes them back when asked.
 * ElderRun keeps these snapshots in static dictionaries keyed by player ID: one taken at run
 * start, one on entering the fight, and one carried home after victory. Rewind applies the
 * run-start snapshot and Restore applies the fight-entry one. TakeLast confiscates cards so that
 * later rewinds keep them removed, until ReturnSpells or RestoreCards give them back. Scene
 * changes clear the dictionaries, and Harmony patches block health pickups and player-data saves
 * during those states and stretch some damage-over-time effects. ElderLivery and ElderMotion draw
 * the elder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Rewired;

namespace TelveNia
{
    // The optional clock is not part of the skyline.
    [HarmonyPatch(typeof(HealthPowerup), "OnTriggerEnter2D")]
    internal static class NoInterludePickup
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original trigger handler, so touching
        /// the pickup does nothing while ClockElderTrial.Rewinding is true.
        /// </summary>
        private static bool Prefix() { return !ClockElderTrial.Rewinding; }
    }

    /// <summary>
    /// Hides an NPC's own body and head renderers and shows a single robe frame in their place,
    /// scaled to a fixed height and mirrored every frame to match the NPC's facing.
    /// </summary>
    internal sealed class ElderLivery : MonoBehaviour
    {
        private SpriteRenderer body;
        private Npc actor;
        internal void Initialize(Npc npc, bool atlas)
        {
            actor = npc;
            var sprite = npc.transform.Find("NpcSprite")?.GetComponent<SpriteRenderer>();
            var robe = new GameObject("Pact elder robe");
            robe.transform.SetParent(npc.transform, false);
            body = robe.AddComponent<SpriteRenderer>();
            // The atlas flag picks which of two sheets supplies the frame, and only the first
            // frame is used.
            body.sprite = ArcanaPixels.Frames(atlas ? "ElderAtlas_16x16" : "ElderHorde_16x16", 1)[0];
            const float stature = 2.05f;
            // Dividing the target height by the sprite's height makes the robe 2.05 units tall at
            // any source size; a sprite 0.5 units tall gets a scale of 4.1.
            var scale = stature / body.sprite.bounds.size.y;
            robe.transform.localScale = Vector3.one * scale;
            robe.transform.localPosition = new Vector3(0, stature / 2f - 0.05f, 0);
            if (sprite != null)
            {
                body.sortingLayerID = sprite.sortingLayerID;
                // One order above the hidden original, on the same layer, so it takes that
                // sprite's place in draw order.
                body.sortingOrder = sprite.sortingOrder + 1;
                sprite.enabled = false;
            }
            var head = npc.transform.Find("NpcHeadSprite");
            if (head != null && head.GetComponent<SpriteRenderer>() != null)
                head.GetComponent<SpriteRenderer>().enabled = false;
        }
        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so the flip reflects the facing set during this
            // frame's movement.
            if (body != null && actor != null) body.flipX = !actor.facingRight;
        }
    }

    /// <summary>
    /// Loads a 72-frame effect sheet on first use and treats it as rows of 12 frames picked by
    /// normalised time.
    /// </summary>
    internal static class ElderArt
    {
        private static Sprite[] fx;
        /// <summary>
        /// Maps t to one of 12 frames: 0.5 gives frame 6, while t of 1 or more clamps to 11 and
        /// negative t clamps to 0.
        /// </summary>
        private static int Frame(float t) { return Mathf.Clamp((int)(t * 12f), 0, 11); }
        internal static Sprite Fx(int row, float t)
        {
            if (fx == null) fx = ArcanaPixels.Frames("Trial_ElderFx", 72);
            // The index is row times 12 plus the frame, so row 3 at t 0.5 reads frame 42; row must
            // stay between 0 and 5 to stay inside 72 frames.
            return fx[row * 12 + Frame(t)];
        }
        internal static SpriteRenderer Part(Transform parent, string name, Sprite sprite, Vector2 pos,
            float width, int order, bool floor = false)
        {
            return ClockElderArt.Place(parent, name, sprite, pos, width, floor, order);
        }
    }

    /// <summary>
    /// Draws the elder through a KeeperRig plus a crown glass, a gold ward, a conjuration glow, a
    /// floor shadow and four trailing echoes that replay earlier positions sampled 30 times a
    /// second.
    /// </summary>
    internal sealed class ElderMotion
    {
        private struct Sample { internal Vector2 pos; internal bool flip; internal Sprite pose; }
        private readonly KeeperRig body;
        private readonly SpriteRenderer glass, ward, power, shadow;
        /// <summary>
        /// A ring buffer of 120 samples holds four seconds at 30 per second; head counts every
        /// sample ever written and is taken modulo the length.
        /// </summary>
        private readonly Sample[] record = new Sample[120];
        private readonly SpriteRenderer[] echoes = new SpriteRenderer[4];
        private int head;
        /// <summary>
        /// Age of the most recent sample; -1 means none yet, and Draw then seeds it.
        /// </summary>
        private float last;
        internal Vector2 Feet { get; private set; }
        internal ElderMotion(Transform parent, Vector2 at, SpriteRenderer reference)
        {
            body = new KeeperRig(parent, reference, 10);
            glass = ElderArt.Part(parent, "Crown glass", KeeperRig.Glass ?? ClockElderArt.Glass, at, 0.75f, 11);
            ward = ElderArt.Part(parent, "Gold guard", ElderArt.Fx(4, 0), at, 1.92f, 6);
            power = ElderArt.Part(parent, "Conjuration", ElderArt.Fx(3, 0), at, 2.2f, 9);
            shadow = ElderArt.Part(parent, "Footwork", ClockElderArt.Mark, at, 1.1f, 14, true);
            shadow.color = new Color(.13f, .07f, .17f, .57f);
            shadow.transform.localScale = new Vector3(1.1f, .46f, 1f);
            for (int i = 0; i < 4; i++)
            {
                // Echo sorting orders run from 5 down to 2, below the ward (6), glow (9) and glass
                // (11).
                echoes[i] = ElderArt.Part(parent, "Fourth dimension", KeeperRig.Stand, at, .75f, 5 - i);
                // Each echo is fainter than the one before: alpha 0.44, 0.365, 0.29, 0.215.
                echoes[i].color = new Color(.78f, .53f, 1f, .44f - i * .075f);
            }
            // Everything starts hidden until the first Draw call.
            Hide();
        }
        internal void ShowBreak(Vector2 foot, float elapsed)
        {
            glass.enabled = true;
            // Holds the glass about 2.93 units above the foot, bobbing by 0.055, and turns it one
            // full clockwise turn per second of elapsed time.
            glass.transform.position = foot + Vector2.up * (2.93f + .055f * Mathf.Sin(8f * elapsed));
            glass.transform.rotation = Quaternion.Euler(0, 0, -360f * elapsed);
            glass.color = Color.white;
            power.enabled = false;
        }
        internal void Hide()
        {
            body.Hide(); glass.enabled = ward.enabled = power.enabled = shadow.enabled = false;
            foreach (var e in echoes) e.enabled = false;
            // Resetting head and last restarts the trail, so a reappearing elder shows no echoes
            // from before it was hidden.
            head = 0; last = -1;
        }
        internal void Draw(Vector2 point, bool left, ElderPose pose, float t, float age, bool armored = false, bool recordTime = false, float spin = -1f)
        {
            Feet = point;
            shadow.enabled = true; shadow.transform.position = point;
            // While a spin is running, the Raise pose is drawn as Invoke.
            body.Draw(point, left, (spin >= 0f && pose == ElderPose.Raise) ? ElderPose.Invoke : pose, t);
            ward.enabled = armored;
            if (armored)
            {
                ward.transform.position = point + Vector2.up * .84f;
                ward.sprite = ElderArt.Fx(4, Mathf.Repeat(age * .74f, 1f));
                ward.color = new Color(1f, .82f, .41f, .46f);
            }
            glass.enabled = spin >= 0f;
            power.enabled = spin >= 0f;
            if (spin >= 0f)
            {
                // rise reaches 1 at spin 0.25, and fade runs from 0 to 1 between spin 0.81 and 1.
                // At spin 0.5, life is 1 and the glass sits 3.07 units up; at spin 1, life is
                // 0.18, so it drops back to 1.08 up and 0.62 to the side while fading out.
                var rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(spin * 4f));
                var fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((spin - .81f) / .19f));
                var life = rise - .82f * fade;
                glass.transform.position = point + new Vector2((left ? 1 : -1) * .76f * (1f - life), .64f + 2.43f * life);
                glass.color = new Color(1, 1, 1, 1f - fade);
                power.color = new Color(1, 1, 1, rise * (1f - fade));
                glass.transform.rotation = Quaternion.Euler(0, 0, 360f * Mathf.SmoothStep(0f, 1f, spin));
                power.transform.position = glass.transform.position;
                power.sprite = ElderArt.Fx(3, spin);
            }
            if (!recordTime) return;
            // The first recorded call backdates last by 0.034 s, just over one 1/30 s step, so one
            // sample is written at once.
            if (last < 0) last = age - .034f;
            // Writes one sample per elapsed 1/30 s; a long frame writes several copies of the
            // current point.
            while (age - last >= 1f / 30f)
            {
                record[head++ % record.Length] = new Sample { pos = point, pose = KeeperRig.Stand, flip = !left };
                last += 1f / 30f;
            }
            for (int i = 0; i < 4; i++)
            {
                // Echo i looks back int((1 + 0.52 i) × 30) samples, which is 30, 45, 61 and 76.
                // With head at 100, echo 2 reads sample 38. An echo stays hidden until enough
                // samples exist, and every look-back fits inside the 120-sample buffer.
                int old = head - 1 - (int)((1f + i * .52f) * 30);
                if (old < 0) continue;
                var s = record[old % record.Length];
                var spirit = echoes[i];
                spirit.enabled = true;
                spirit.transform.position = s.pos;
                spirit.sprite = s.pose;
                spirit.flipX = s.flip;
            }
        }
    }

    // The mirror also returns its cards, items, and variant state.
    internal sealed class ElderLoadout
    {
        /// <summary>
        /// Indexed like the player's slots, with an empty string for an empty slot so all three
        /// arrays stay aligned.
        /// </summary>
        private readonly string[] cards;
        private readonly bool[] empowered;
        private readonly bool[] signature;
        private readonly string outfit, stock;
        private readonly bool tailored;
        private readonly List<Item> items;
        private readonly int hp, beads;
        private readonly float baseHP, charge, shield;

        internal ElderLoadout(Player p)
        {
            cards = p.assignedSkills.Select(s => s?.skillID ?? "").ToArray();
            signature = p.assignedSkills.Select(s => s != null && s.isSignature).ToArray();
            empowered = p.assignedSkills.Select(s => s != null && s.IsEmpowered).ToArray();
            stock = p.stockSkill?.skillID;
            outfit = p.outfitID;
            tailored = p.outfitEnhanced;
            // Holds the inventory's item values as they stood when the snapshot was taken.
            items = p.inventory.itemDict.Values.ToList();
            hp = p.health.CurrentHealthValue;
            baseHP = p.health.healthStat.BaseValue;
            shield = p.health.shieldStat.CurrentValue;
            charge = p.OverdriveProgress;
            beads = ChronoBeads.Count(p);
        }
        /// <summary>
        /// The order matters: remove items absent from the snapshot, then set the outfit, then set
        /// the cards, then re-add missing items, then restore beads and vitals. With reuseItems the
        /// stored Item objects are added back; otherwise new ones are added by ID.
        /// </summary>
        internal void Apply(Player p, bool restoreVitals, bool reuseItems)
        {
            var keep = new HashSet<string>(items.Select(item => item.ID));
            foreach (var id in p.inventory.itemDict.Keys.ToArray()) if (!keep.Contains(id)) p.inventory.RemoveItem(id, true, false);
            if (!string.IsNullOrEmpty(outfit) && p.outfitID != outfit) p.EquipOutfit(outfit);
            p.outfitEnhanced = tailored;
            ApplyCards(p);
            foreach (var item in items)
                if (!p.inventory.ContainsItem(item.ID)) { if (reuseItems) p.inventory.AddItem(item, true, false); else p.inventory.AddItem(item.ID, true, false); }
            // The bead count is never set below 1, even when the snapshot held 0.
            if (p.inventory.GetItem("TimeChronoBeads") is ChronoBeads beadsNow) beadsNow.Pieces = Mathf.Max(1, beads);
            // Dead players get cards and items back but keep their current vitals.
            if (restoreVitals && !p.IsDead)
            {
                p.health.healthStat.BaseValue = baseHP;
                // Health is clamped after the base value is restored, so a snapshot of 0 health
                // comes back as 1, and any value above the modified maximum comes back as that
                // maximum.
                p.health.CurrentHealthValue = Mathf.Clamp(hp, 1, (int)p.health.healthStat.ModifiedValue);
                p.health.shieldStat.CurrentValue = shield;
                p.OverdriveProgress = charge;
            }
        }

        internal bool StartedWith(string id, bool practice)
        {
            // In practice only the first four slots count as starting cards.
            int count = practice ? Mathf.Min(4, cards.Length) : cards.Length;
            for (int i = 0; i < count; i++) if (cards[i] == id) return true;
            return false;
        }

        /// <summary>
        /// The first pass empties every slot whose card differs from the snapshot, and the second
        /// pass assigns cards. A card that moved between slots is therefore freed before it is
        /// placed again. A card missing from skillsDict leaves its slot empty.
        /// </summary>
        internal void ApplyCards(Player p)
        {
            int slots = Mathf.Min(cards.Length, p.assignedSkills.Length);
            for (int i = 0; i < slots; i++)
            {
                var state = p.assignedSkills[i];
                if (state != null && state.skillID != cards[i]) { state.skillSlot = -1; state.isSignature = false; p.AssignSkillSlot(i, "", false, false); }
            }
            for (int i = 0; i < slots; i++)
            {
                var id = cards[i];
                if (string.IsNullOrEmpty(id) || !p.skillsDict.ContainsKey(id)) continue;
                p.AssignSkillSlot(i, id, true, signature[i]);
                p.GetSkill(id).SetEmpowered(empowered[i], EmpowerStatMods.DefaultEmpowerMod);
            }
            // The stock card is cleared when the snapshot had none.
            p.stockSkill = string.IsNullOrEmpty(stock) ? null : p.GetSkill(stock);
        }
    }

    internal sealed partial class ElderRun : MonoBehaviour
    {
        /// <summary>
        /// Set by Rewind and cleared by Restore or by leaving the final boss scene; while true,
        /// player-data saves are skipped.
        /// </summary>
        internal static bool RolledBack { get; private set; }
        private float next;
        /// <summary>
        /// Run-start snapshots, and the target of Rewind.
        /// </summary>
        private static readonly Dictionary<int, ElderLoadout> opening = new Dictionary<int, ElderLoadout>();
        /// <summary>
        /// Fight-entry snapshots, used by Restore and for giving cards back.
        /// </summary>
        private static readonly Dictionary<int, ElderLoadout> battle = new Dictionary<int, ElderLoadout>();
        /// <summary>
        /// Victory snapshots, applied once at home and again at the next run start.
        /// </summary>
        private static readonly Dictionary<int, ElderLoadout> carry = new Dictionary<int, ElderLoadout>();
        /// <summary>
        /// Players whose carry snapshot has already been applied during this home visit.
        /// </summary>
        private static readonly HashSet<int> returned = new HashSet<int>();
        private static readonly string[] practiceCards = { "PersonalChaosChronoCrushBasic", "PersonalTimeZeroStep", "PersonalTimeSand", "PersonalTimeD4C", "PersonalTimeCompass", "PersonalTimeBorrow" };
        /// <summary>
        /// Non-empty means practice mode (Practicing); RestoreCards reapplies these cards and then
        /// empties the map.
        /// </summary>
        private static readonly Dictionary<int, ElderLoadout> originals = new Dictionary<int, ElderLoadout>();
        /// <summary>
        /// Confiscated card IDs per player; non-empty means Withheld.
        /// </summary>
        private static readonly Dictionary<int, HashSet<string>> taken = new Dictionary<int, HashSet<string>>();
        private void Awake()
        {
            RunData.runStartEventHandlers += StartRun;
            SceneManager.activeSceneChanged += SceneChanged;
        }
        private void OnDestroy() { RunData.runStartEventHandlers -= StartRun; SceneManager.activeSceneChanged -= SceneChanged; }
        private static void SceneChanged(Scene oldScene, Scene newScene)
        {
            // The title screen drops every snapshot, while entering the home room only resets the
            // run-start snapshots and the applied-once marks.
            if (newScene.name == "TitleScreen") { carry.Clear(); opening.Clear(); returned.Clear(); }
            if (newScene.name == "PlayerRoom") { returned.Clear(); opening.Clear(); }
            // Leaving the final boss scene ends the rollback, practice and confiscation state.
            if (oldScene.name == "FinalBossLevel") { RolledBack = false; battle.Clear(); originals.Clear(); taken.Clear(); }
        }
        private static void StartRun()
        {
            opening.Clear();
            foreach (var p in GameController.activePlayers)
            {
                if (p == null) continue;
                // The carried victory loadout is applied before the run-start snapshot is taken,
                // so the snapshot includes it.
                if (carry.TryGetValue(p.playerID, out var kept)) kept.Apply(p, false, false);
                opening[p.playerID] = new ElderLoadout(p);
            }
            carry.Clear(); returned.Clear();
        }
        internal static bool Withheld => taken.Count != 0;
        internal static string TakeLast(Player p)
        {
            if (!opening.TryGetValue(p.playerID, out var start)) return null;
            // Scans from the last slot down to slot 2 and skips slot 3 along with basic, dash,
            // signature and starting cards. It removes only the first eligible card and returns
            // its ID, or null when nothing qualifies or there is no run-start snapshot.
            for (int i = p.assignedSkills.Length - 1; i >= 2; i--)
            {
                var skill = p.assignedSkills[i];
                if (i == 3 || skill == null || skill.isBasic || skill.isDash || skill.isSignature || start.StartedWith(skill.skillID, Practicing)) continue;
                if (!taken.TryGetValue(p.playerID, out var set)) taken[p.playerID] = set = new HashSet<string>(); set.Add(skill.skillID);
                Remove(p, i); return skill.skillID;
            }
            return null;
        }
        private static void Remove(Player p, int i)
        {
            p.assignedSkills[i].skillSlot = -1;
            p.AssignSkillSlot(i, "", false, false);
        }
        private static void KeepTaken(Player p)
        {
            // Applying any snapshot can bring confiscated cards back, so callers run this
            // afterwards to remove them again, outside slots 0, 1 and 3.
            if (!taken.TryGetValue(p.playerID, out var set)) return;
            for (int i = 2; i < p.assignedSkills.Length; i++)
            {
                var skill = p.assignedSkills[i];
                if (i != 3 && skill != null && set.Contains(skill.skillID)) Remove(p, i);
            }
        }
        internal static bool Practicing => originals.Count != 0;
        internal static void RestoreCards()
        {
            // Outside practice, withheld cards come back by reapplying the fight-entry cards; in
            // practice, the original cards take over below instead.
            if (Withheld && !Practicing)
                foreach (var p in GameController.activePlayers)
                    if (p != null && battle.TryGetValue(p.playerID, out var fight)) fight.ApplyCards(p);
            taken.Clear();
            if (!Practicing) return;
            foreach (var p in GameController.activePlayers)
                if (p != null && originals.TryGetValue(p.playerID, out var own)) own.ApplyCards(p);
            originals.Clear();
        }
        internal static void Enter(bool practice)
        {
            taken.Clear(); battle.Clear();
            foreach (var p in GameController.activePlayers)
            {
                if (p == null) continue;
                // Binds an input device that has no player to this player.
                if (p.inputDevice != null && p.inputDevice.player == null) p.inputDevice.SetPlayer(p);
                if (practice) EquipPractice(p);
                battle[p.playerID] = new ElderLoadout(p);
                // A real fight keeps an existing run-start snapshot, so Rewind goes back to the
                // start of the run. Practice, or a missing run-start snapshot, uses the
                // fight-entry snapshot instead.
                if (practice || !opening.ContainsKey(p.playerID)) opening[p.playerID] = battle[p.playerID];
            }
        }
        internal static void Rewind()
        {
            RolledBack = true;
            foreach (var p in GameController.activePlayers)
            {
                // Dead players and players without a run-start snapshot are skipped.
                if (p == null || p.IsDead || !opening.TryGetValue(p.playerID, out var start)) continue;
                start.Apply(p, true, false);
                // In practice the fight-entry cards replace the run-start cards, and then
                // confiscated cards are pulled again.
                if (Practicing && battle.TryGetValue(p.playerID, out var fight)) fight.ApplyCards(p);
                KeepTaken(p);
            }
        }
        internal static IEnumerable<string> Confiscated(Player p)
        {
            if (p != null && taken.TryGetValue(p.playerID, out var set)) return set;
            // Returns an empty sequence rather than null when nothing was taken.
            return new string[0];
        }
        internal static void ReturnSpells()
        {
            if (!Withheld) return;
            foreach (var p in GameController.activePlayers)
                if (p != null && taken.ContainsKey(p.playerID) && battle.TryGetValue(p.playerID, out var fight)) fight.ApplyCards(p);
            taken.Clear();
        }
        internal static void Restore()
        {
            // Restore has an effect only after a Rewind.
            if (!RolledBack) return;
            foreach (var p in GameController.activePlayers)
            {
                if (p == null || !battle.TryGetValue(p.playerID, out var fight)) continue;
                // Vitals are restored only for living players, and the stored item objects are
                // reused.
                fight.Apply(p, !p.IsDead, true);
                KeepTaken(p);
            }
            RolledBack = false;
        }
        internal static void Victory()
        {
            // Undoes the rollback and returns cards before taking the carry snapshot, so the
            // loadout carried home is the winning one.
            Restore(); RestoreCards();
            carry.Clear(); returned.Clear();
            var data = GameDataManager.gameData;
            // Records the medal in game data only when TimeMedal.Earned is false.
            if (data != null && !TimeMedal.Earned) data.UpdateItemDataEntry("TimeElderMedal", true);
            foreach (var p in GameController.activePlayers)
            {
                if (p == null || p.inventory == null) continue;
                // The medal goes only to players who lack it and have inventory room.
                if (!TimeMedal.Has(p) && !p.inventory.IsFull) p.inventory.AddItem("TimeElderMedal", true, true);
                carry[p.playerID] = new ElderLoadout(p);
            }
            // Because RolledBack, Practicing and Withheld are all cleared by this point, the save
            // patch lets player data be written.
            if (data != null) GameDataManager.Save(false, false);
        }
        private void Update()
        {
            // Unscaled time keeps the quarter-second check running while the game's time scale is
            // zero.
            if (Time.unscaledTime < next || LoadingScreen.loading || GameController.activePlayers == null) return;
            next = Time.unscaledTime + .25f;
            var scene = SceneManager.GetActiveScene().name;
            foreach (var p in GameController.activePlayers)
            {
                if (p == null || p.inventory == null || p.health == null || p.IsDead || p.assignedSkills == null || p.assignedSkills.Length < 4) continue;
                // Applies the carried loadout once per home visit, after slot 0 has been given a
                // card.
                if (scene == "PlayerRoom" && carry.TryGetValue(p.playerID, out var kept) && !returned.Contains(p.playerID) && p.assignedSkills[0] != null)
                {
                    kept.Apply(p, false, false);
                    returned.Add(p.playerID);
                    TelveNiaPlugin.Log.LogInfo("Elder victory loadout restored at home.");
                }
                // Attaches a MedalEscort to any medal holder that lacks one.
                if (TimeMedal.Has(p) && p.GetComponent<MedalEscort>() == null) p.gameObject.AddComponent<MedalEscort>();
            }
        }
    }

    [HarmonyPatch(typeof(GameData), "SavePlayerData")]
    internal static class PreservePreRewindLoadout
    {
        /// <summary>
        /// Skips the save while a rollback, practice run or card confiscation is live.
        /// </summary>
        private static bool Prefix() { return !ElderRun.RolledBack && !ElderRun.Practicing && !ElderRun.Withheld; }
    }

    [HarmonyPatch(typeof(DoTManager), "AddDot")]
    internal static class SolarAilment
    {
        /// <summary>
        /// Only DoTs on this one manager are stretched; while it is null, nothing is.
        /// </summary>
        internal static DoTManager Target;
        private static void Postfix(DoTManager __instance, DoTEffect __0)
        {
            if (!ReferenceEquals(Target, __instance) || __0 == null || !(__0 is BurnDoTEffect || __0 is ShockDotEffect || __0 is ChaosDotEffect)) return;
            // Burn, shock and chaos effects are refreshed with 1.5 times the hit count, rounded
            // up, and 1.5 times the interval: 5 hits every 0.4 s become 8 hits every 0.6 s.
            if (__instance.dotDict.TryGetValue(__0.ID, out var dot) && dot != null)
                dot.Refresh(Mathf.CeilToInt(dot.hitCount * 1.5f), dot.damageInterval * 1.5f);
        }
    }
}
