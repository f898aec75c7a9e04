/*
 * Gathers hittable entities around a point and deals custom skill hits to them. It also draws a
 * short animated sprite over a player. CollectNearby runs each candidate through Target, which
 * decides who counts as an opponent. Hit then builds an AttackInfo with fixed damage and
 * skill-specific knockback, burn and overdrive rules. WardLight stands apart from the combat code:
 * Cast spawns an object that follows the player through twelve frames over the given duration, and
 * each style's frames are baked once and shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    internal static class TrialCombat
    {
        /// <summary>
        /// The dummy array is cached across calls; nextDummyScan holds the unscaled time after
        /// which it may be refreshed.
        /// </summary>
        static TrainingDummy[] dummies; static float nextDummyScan;
        internal static bool Target(Player source, Entity e)
        {
            if (e == null || e == source) return false;
            // Time clones get their own rule: they count only when TimeCloneHooks sees them as
            // opposing the source, and never while in a protected phase.
            if (TimeClone.For(e) != null) return TimeCloneHooks.Opponents(source, e) && !BossSafetyHelper.IsInProtectedPhaseOrState(e);
            // Enemies and training dummies qualify unless they are protected or listed among the
            // allies; everything else is rejected.
            if ((e is Enemy || e is TrainingDummy) && !BossSafetyHelper.IsInProtectedPhaseOrState(e) &&
                (GameController.allies == null || !GameController.allies.Contains(e.gameObject))) return true;
            return false;
        }
        internal static List<Entity> Nearby(Player owner, Vector2 pos, float radius) { var result = new List<Entity>(); CollectNearby(result, owner, pos, radius); return result; }
        internal static void CollectNearby(List<Entity> result, Player owner, Vector2 pos, float radius)
        {
            // The caller's list is cleared and refilled, so one list can be reused between calls
            // without leftover entries.
            result.Clear();
            var targets = TimeCloneHooks.EnemiesOf(owner);
            if (targets != null) foreach (var go in targets) if (go != null) Add(owner, Entity.GetEntityFromObject(go), pos, radius, result);
            string scene = SceneManager.GetActiveScene().name;
            if (scene == "PlayerRoom" || scene == "Hub")
            {
                // FindObjectsOfType runs at most once every 0.5s of unscaled time, so repeated
                // queries in the same moment reuse the last scan.
                if (dummies == null || Time.unscaledTime >= nextDummyScan) { dummies = UnityEngine.Object.FindObjectsOfType<TrainingDummy>(); nextDummyScan = Time.unscaledTime + 0.5f; }
                foreach (var d in dummies) Add(owner, d, pos, radius, result);
            }
        }
        /// <summary>
        /// Compares squared distances to avoid a square root, and skips entities already present so
        /// an enemy reached by both routes is added once.
        /// </summary>
        static void Add(Player owner, Entity e, Vector2 pos, float radius, List<Entity> result) { if (Target(owner, e) && (ChaosReturnOrb.Center(e) - pos).sqrMagnitude <= radius * radius && !result.Contains(e)) result.Add(e); }
        internal static void Hit(Player owner, Entity target, string id, int damage, Vector2 from, bool empowered, bool burn = false)
        {
            if (owner == null || target == null || target.health == null || target.health.invulnerable) return;
            // Empowered hits request level 2 of the skill's attack info; isDamageOverride makes
            // the given damage replace whatever that info computed.
            var info = new AttackInfo(AttackInfo.GetInfo(owner, owner.skillCategory, id, empowered ? 2 : 1, false)); info.entity = owner; info.gameObject = owner.gameObject; info.attackerPosition = from; info.targetPosition = ChaosReturnOrb.Center(target); info.damage = damage; info.isDamageOverride = true;
            if (burn) { info.burnChance = 1f; info.burnLevel = empowered ? 2 : 1; }
            // A Genesis hit on a player is reported under a separate self-damage skill ID.
            if (target is Player && id == TimeIds.Genesis) info.skillID = "PersonalSpaceGenesis.SelfDamage";
            bool rift = id == TimeIds.RiftBlade; info.canHitStun = rift; info.knockbackMultiplier = rift ? (empowered ? 5f : 4f) : 0f;
            // Knockback points from the source to the target; when they nearly overlap, the
            // owner's facing is used so normalizing never sees a zero vector.
            if (rift) { Vector2 kb = info.targetPosition - from; if (kb.sqrMagnitude < 0.001f) kb = Entity.GetFacingDirectionVector(owner.facingDirection); info.knockbackOverwrite = true; info.knockbackVector = kb.normalized * info.knockbackMultiplier; info.hitStunDurationModifier = empowered ? 1.25f : 1f; }
            // Hits on players and hits dealt by clones give no overdrive progress.
            if (target is Player || TimeClone.IsClone(owner)) info.odProgMultiplier = 0f;
            int before = target.health.CurrentHealthValue;
            target.health.TakeDamage(info, owner, true);
            // Lift applies only if this hit really lowered health and left the enemy alive, and
            // only to non-boss enemies that accept knockback.
            if (target.health.CurrentHealthValue < before && rift && target is Enemy && !BossSafetyHelper.IsBossOrMiniBoss(target) && target.health.CurrentHealthValue > 0 && !target.health.IgnoreKnockback) RiftLift.Apply(target);
        }
    }

    /// <summary>Procedural ward accent drawn over a player in one of three styles, baked once into sprite strips.</summary>
    internal sealed class WardLight : MonoBehaviour
    {
        const int Size = 56, Frames = 12;
        /// <summary>
        /// Indexed by style then frame; filled lazily by Bake, so a style costs nothing until first
        /// shown.
        /// </summary>
        static readonly Sprite[,] frames = new Sprite[3, Frames];
        static readonly Color32 edge = new Color32(40, 18, 64, 255), core = new Color32(255, 226, 252, 255);
        static readonly Color32[] light = { new Color32(235, 112, 240, 255), new Color32(133, 213, 250, 255), new Color32(255, 70, 120, 255) };
        static readonly Color32[] shade = { new Color32(130, 45, 187, 255), new Color32(100, 78, 196, 255), new Color32(145, 26, 81, 255) };
        int frame = -1; SpriteRenderer body; Player owner; int style; float age, duration;
        internal static void Cast(Player p, int kind, float seconds)
        {
            if (p == null || p.spriteRenderer == null) return;
            var go = new GameObject("Chaos ward accent"); var w = go.AddComponent<WardLight>(); w.owner = p; w.style = kind; w.duration = seconds;
            // Drawn two sorting orders above the player's sprite on the same layer so it stays in
            // front.
            w.body = go.AddComponent<SpriteRenderer>(); w.body.sortingLayerID = p.spriteRenderer.sortingLayerID; w.body.sortingOrder = p.spriteRenderer.sortingOrder + 2; w.Draw();
        }
        void LateUpdate()
        {
            // The effect destroys itself when its owner is gone, dead, disabled or captured by a
            // SingularityCapture component, or once its age reaches the duration.
            if (owner == null || owner.IsDead || !owner.isActiveAndEnabled || owner.GetComponent<SingularityCapture>() != null || (age += Time.deltaTime) >= duration) { Destroy(gameObject); return; }
            Draw();
        }
        void Draw()
        {
            transform.position = ChaosReturnOrb.Center(owner);
            // Maps elapsed time onto the twelve frames: with a 0.6s duration and age 0.3s, this
            // gives 6; the clamp keeps the last instant on frame 11.
            int f = Mathf.Min(Frames - 1, (int)(age / duration * Frames));
            // Sprite assignment only happens when the frame index changes.
            if (f == frame) return;
            frame = f; if (frames[style, frame] == null) Bake(style);
            body.sprite = frames[style, frame];
        }
        static void Bake(int k)
        {
            // All twelve frames sit side by side in one 672×56 strip, with point filtering for
            // crisp pixels.
            var tex = new Texture2D(Size * Frames, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[Size * Size * Frames];
            for (int f = 0; f < Frames; f++)
            {
                float t = f / (Frames - 1f);
                // Coordinates run from -27 to 27 around the centre, so the outermost row and
                // column of each frame stay transparent.
                for (int y = 1 - Size / 2; y < Size / 2; y++) for (int x = 1 - Size / 2; x < Size / 2; x++)
                {
                    // Index example: x = 0, y = 0 in frame 2 lands at row 28 × 672 + 2 × 56 + 28.
                    float r = Mathf.Abs(x), u = Mathf.Abs(y); int i = (y + Size / 2) * Size * Frames + f * Size + x + Size / 2;
                    if (k == 1) {
                        // Style 1 draws a mirrored outline whose half-width shrinks from 20 to 12
                        // in the first quarter, grows to 16 near the end, and narrows above seven
                        // rows from centre.
                        float v = r - (12f + 8f * Mathf.Pow(1 - Mathf.Min(1, t * 4), 2) + 4 * Mathf.Max(0f, t * 5 - 4) - Mathf.Max(0, u - 7) * 0.84f);
                        // Rows 6 and 7 from centre are skipped, and a bright band sweeps from y =
                        // 16 down to y = -16 across the frames.
                        if (u <= 16 && v >= -1 && v <= 4 && (u <= 5 || u >= 8)) px[i] = v < 0 || v > 3 ? edge : v < 1 ? shade[k] : Mathf.Abs(y - 16 + 32 * t) < 3 ? core : light[k];
                    } else { float a = Mathf.Atan2(y, x), q = Mathf.Sqrt(x * x + y * y), p = Mathf.Repeat((a / (Mathf.PI * 2) + (k == 0 ? -t : t) * .38f) * (k == 0 ? 3 : 5), 1f), ring = k == 0 ? 8 + 13 * t : 23 - 16 * t, v = q - ring + (k == 0 ? 1 : -1) * p * 7; if (p <= .78f && Mathf.Abs(v) <= 3.3f - p * 3) px[i] = Mathf.Abs(v) > 2.6f - p * 3 ? edge : p < .12f ? core : v > 0 ? light[k] : shade[k]; }
                }
            }
            // Passing true to Apply frees the CPU copy of the pixels once uploaded.
            tex.SetPixels32(px); tex.Apply(false, true);
            // Each frame is a 56-pixel slice of the strip, centred, at 24 pixels per unit.
            for (int f = 0; f < Frames; f++) frames[k, f] = Sprite.Create(tex, new Rect(f * Size, 0, Size, Size), new Vector2(.5f, .5f), 24);
        }
    }
}
