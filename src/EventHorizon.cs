/*
 * A TakeDamage prefix skips player damage while the player is frozen or, for non-clones, while the
 * invincibility flag or a rewind is on. TemporalAfterimage attaches to an enemy and records its
 * sprite poses about 24 times a second for 3.2 s. Through the AnnounceTakeDamageActual postfix, it
 * also records each hit that enemy lands on a non-clone player. After that window, echoes start
 * 0.52 s apart and replay the poses. Each echo re-deals every recorded hit, scaled by its own
 * multiplier, to players standing near the original point.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    [HarmonyPatch(typeof(Health), "TakeDamage")]
    internal static class EventHorizonProtection
    {
        [HarmonyPriority(810)]
        private static bool Prefix(Health __instance)
        {
            var player = __instance.entityScript as Player;
            // Returning false skips the original TakeDamage. Clones still take damage during
            // invincibility or rewind, but not while frozen.
            return player == null || (!PlayerCoreFreeze.IsFrozen(player) &&
                (TimeClone.IsClone(player) || (!ArcanaTestPanel.Invincible && !ClockElderTrial.Rewinding)));
        }
    }

    internal sealed class TemporalAfterimage : MonoBehaviour
    {
        private struct Pose { internal Vector3 position; internal Sprite sprite; internal bool flipped; }
        private struct Strike { internal float time; internal Vector2 point; internal AttackInfo info; }
        private readonly List<Pose> poses = new List<Pose>();
        private readonly List<Strike> hits = new List<Strike>();
        /// <summary>
        /// Each echo has its own sprite and its own count of strikes already replayed.
        /// </summary>
        private readonly SpriteRenderer[] echoes = new SpriteRenderer[TimeSpaceConfig.FourDDamageMultipliers.Length];
        private readonly int[] played = new int[TimeSpaceConfig.FourDDamageMultipliers.Length];
        private Entity actor;
        private float elapsed;
        private const float Duration = 3.2f;

        internal static void Record(Entity e)
        {
            if (e == null || e.spriteRenderer == null || e.GetComponent<TemporalAfterimage>() != null) return;
            e.gameObject.AddComponent<TemporalAfterimage>().actor = e;
        }

        internal void Note(AttackInfo info, Vector2 point)
        {
            // Hits landed after the window, hits without damage and the echoes' own hits are not
            // recorded, so echoes never record their own replays.
            if (elapsed >= Duration || info == null || info.damage <= 0 || info.skillID == "TemporalAfterimage") return;
            hits.Add(new Strike { time = elapsed, point = point, info = new AttackInfo(info) });
        }

        private void LateUpdate()
        {
            if (actor == null || actor.health == null || actor.health.CurrentHealthValue <= 0)
            { Destroy(this); return; }
            if (ChaosTimeStop.Active || Time.deltaTime <= 0f) return;
            elapsed += Time.deltaTime;
            var body = actor.spriteRenderer;
            // Adding a pose only while the count is at most elapsed × 24 keeps about 24 poses per
            // second, at most one per frame. At elapsed 1.0, for example, up to 25 poses exist.
            if (elapsed < Duration && body != null && body.sprite != null && poses.Count <= elapsed * 24f)
                poses.Add(new Pose { position = body.transform.position, sprite = body.sprite, flipped = body.flipX });
            if (poses.Count == 0) return;
            for (int i = 0; i < echoes.Length; i++)
            {
                // Echo i replays from elapsed 3.2 + 0.52i, so echo 0 starts at 3.2 s and echo 1 at
                // 3.72 s. Later echoes start later still, so the loop can stop at the first one
                // not yet started.
                float play = elapsed - Duration - i * 0.52f;
                if (play < 0f) break;
                if (play > Duration) { if (echoes[i] != null) echoes[i].enabled = false; continue; }
                // The pose index is clamped so that a short recording holds its last pose.
                var pose = poses[Mathf.Min(poses.Count - 1, Mathf.FloorToInt(play * 24f))];
                if (echoes[i] == null)
                {
                    echoes[i] = TimeSkillIds.Art("After time", pose.position, pose.sprite,
                        new Color(.73f, .55f, .94f, .46f - i * .06f), 1f);
                    // The echo copies the body's material and property block, so it renders with
                    // the same material and properties, then draws one order behind it.
                    echoes[i].sharedMaterial = body.sharedMaterial;
                    var block = new MaterialPropertyBlock(); body.GetPropertyBlock(block);
                    echoes[i].SetPropertyBlock(block);
                    echoes[i].transform.localScale = body.transform.lossyScale;
                    echoes[i].sortingLayerID = body.sortingLayerID;
                    echoes[i].sortingOrder = body.sortingOrder - 1;
                }
                echoes[i].sprite = pose.sprite; echoes[i].flipX = pose.flipped;
                echoes[i].transform.position = pose.position;
                // Strikes are appended in time order, so each echo walks them once with its own
                // index and replays each strike once.
                while (played[i] < hits.Count && hits[played[i]].time <= play)
                {
                    var strike = hits[played[i]++];
                    foreach (var target in GameController.activePlayers)
                    {
                        // Only living players within 1.05 of the recorded hit point are struck.
                        if (target == null || target.IsDead || Vector2.Distance(target.transform.position, strike.point) > 1.05f) continue;
                        var echo = new AttackInfo(strike.info)
                        {
                            skillID = "TemporalAfterimage", isDamageOverride = true, odProgMultiplier = 0f,
                            damage = Mathf.Max(1, Mathf.RoundToInt(strike.info.damage * TimeSpaceConfig.FourDDamageMultipliers[i]))
                        };
                        target.health.TakeDamage(echo, actor, true);
                    }
                }
            }
            // The last echo ends at 6.4 + 0.52 × (echoes − 1) s, so this removes the component
            // just after every echo has played.
            if (elapsed > Duration * 2f + echoes.Length * .52f) Destroy(this);
        }

        private void OnDisable()
        {
            // Echo sprites are destroyed along with the component.
            foreach (var echo in echoes) if (echo != null) Destroy(echo.gameObject);
        }
    }

    [HarmonyPatch(typeof(Health), "AnnounceTakeDamageActual")]
    internal static class EchoStrikeRecorder
    {
        private static void Postfix(Health __instance, AttackInfo givenAtkInfo, Entity attackEntity)
        {
            if (attackEntity == null || !(__instance.entityScript is Player actor) || TimeClone.IsClone(actor)) return;
            // The player's position at hit time becomes the replay point.
            attackEntity.GetComponent<TemporalAfterimage>()?.Note(givenAtkInfo, actor.transform.position);
        }
    }
}
