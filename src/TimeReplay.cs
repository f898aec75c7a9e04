/*
 * Harmony patches let a player re-cast their last skill as a boosted replay, and shared helpers
 * support the other time and space powers. Input queries for the replay's skill slot are
 * redirected to the original button, and the replay's cooldown is pinned to a fixed length that
 * other effects cannot shorten or restart. Damage events are traced back to a casting player, and
 * hits of a matching skill are scaled while the replay window lasts. Targets struck by the
 * original cast are recorded so that replay hits on those same targets can be counted. Tuning
 * constants, recursion guards, enemy eligibility checks, afterimage trails and wall-aware pull and
 * push movement are also kept here for the rest of the mod.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Rewired;

namespace TelveNia
{
    /// <summary>
    /// Per-player marker for an active replay; the patches below read it to find the replayed
    /// record, the button it came from, the end of the damage window and the damage multiplier.
    /// </summary>
    internal sealed class TimeReplayOrigin : MonoBehaviour
    {
        internal TimeRecord Original;
        internal TimeSkillGrowth Progress;
        internal int Button;
        internal float Until;
        internal float Multiplier;
        /// <summary>
        /// A hit counts while Time.time is before Until and its skill ID equals the recorded ID or
        /// starts with it, so derived IDs such as the recorded ID plus a suffix also match.
        /// </summary>
        internal bool Matches(AttackInfo hit) => Original != null && Time.time < Until && (Original.Id == hit.skillID || (hit.skillID != null && hit.skillID.StartsWith(Original.Id)));
        /// <summary>
        /// Instance IDs of targets already credited during this replay, so each original target
        /// adds to Repeats at most once.
        /// </summary>
        internal readonly HashSet<int> MatchingHits = new HashSet<int>();
    }

    /// <summary>
    /// Prefix on GetButton, GetButtonUp and GetButtonDown that rewrites the queried button name
    /// before the device reads it.
    /// </summary>
    [HarmonyPatch]
    internal static class ReplayInput
    {
        static void Prefix(ChaosInputDevice __instance, ref string buttonName)
        {
            var player = __instance.player;
            if (player == null) return;
            var progress = player.GetComponent<TimeSkillGrowth>();
            var replay = progress == null ? null : progress.BuffReplay;
            // Only a query for the replay's own slot is changed; for example, with the replay in
            // slot 3 and Button 1, a query for "Skill3" reads the state of "Skill1".
            if (replay == null || buttonName != "Skill" + replay.skillSlot) return;
            var origin = player.GetComponent<TimeReplayOrigin>();
            if (origin != null) buttonName = "Skill" + origin.Button;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "GetButton", "GetButtonUp", "GetButtonDown" })
            {
                yield return AccessTools.Method(typeof(ChaosInputDevice), name);
            }
        }
    }

    /// <summary>
    /// Replaces the MaxTime getter for replay cooldowns; returning false skips the game's getter,
    /// so the shown maximum is always 3 times the player's cooldown factor (a factor of 0.8 gives
    /// 2.4).
    /// </summary>
    [HarmonyPatch(typeof(Cooldown), "MaxTime", MethodType.Getter)]
    internal static class ReplayClockDisplay
    {
        static bool Prefix(Cooldown __instance, ref float __result)
        {
            var replay = __instance.skillState as YesterdayState;
            if (replay == null) return true;
            __result = 3f * TimeWardrobe.CooldownFactor(replay.parent);
            return false;
        }
    }

    /// <summary>
    /// While a replay state reports Waiting, reductions and resets to its cooldown are skipped, so
    /// the fixed clock cannot be shortened or restarted; other cooldowns run their normal code.
    /// </summary>
    [HarmonyPatch]
    internal static class ReplayFixedClock
    {
        static bool Prefix(Cooldown __instance)
        {
            var replay = __instance.skillState as YesterdayState;
            return replay == null || !replay.Waiting;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Cooldown), "ReduceRemainingTime");
            yield return AccessTools.Method(typeof(Cooldown), "ReduceTimePercentage");
            yield return AccessTools.Method(typeof(Cooldown), "Reset");
        }
    }

    /// <summary>
    /// Stops the cooldown manager from starting a timer for whichever skill state the player
    /// currently holds as BuffReplay; unknown IDs and cooldowns without a state or owner fall
    /// through to the normal timer.
    /// </summary>
    [HarmonyPatch(typeof(CooldownManager), "StartCooldownTimer")]
    internal static class ReplayBuffCooldown
    {
        static bool Prefix(CooldownManager __instance, string cooldownID)
        {
            if (!__instance.cooldowns.TryGetValue(cooldownID, out var cooldown)) return true;
            if (cooldown.skillState == null || cooldown.skillState.parent == null) return true;
            var progress = cooldown.skillState.parent.GetComponent<TimeSkillGrowth>();
            return progress == null || progress.BuffReplay != cooldown.skillState;
        }
    }

    internal static class ReplayAttribution
    {
        /// <summary>
        /// Resolves the player behind a hit in order of confidence: a clone's actor by skill
        /// category, the damage source, the hit's entity, a projectile or player above the hit
        /// object, and finally any active player whose skill category matches. Returns null when
        /// none apply.
        /// </summary>
        internal static Player Caster(AttackInfo hit, Entity source)
        {
            if (TimeClone.TryCategory(hit.skillCategory, out var clone)) return clone.Actor;
            if (source is Player player) return player;
            if (hit.entity is Player direct) return direct;
            if (hit.gameObject != null)
            {
                var projectile = hit.gameObject.GetComponentInParent<Projectile>();
                if (projectile != null && projectile.parentEntity is Player projectilePlayer) return projectilePlayer;
                var actor = hit.gameObject.GetComponentInParent<Player>();
                if (actor != null) return actor;
            }
            if (GameController.activePlayers != null)
            {
                foreach (var active in GameController.activePlayers)
                {
                    if (active != null && active.skillCategory == hit.skillCategory) return active;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Prefix on the pre-shield damage announcement, so the scaled damage is what later shield and
    /// health logic receive.
    /// </summary>
    [HarmonyPatch(typeof(Health), "AnnouncePreShieldEvent")]
    internal static class ReplayPower
    {
        static void Prefix(AttackInfo __0, Entity __1)
        {
            // Hits raised while the mirror or 4D powers are running are left alone, and so are
            // hits by clones, which keeps replay scaling off those copies.
            if (ArcanaExecutionGuard.IsMirrorActive || ArcanaExecutionGuard.IsFourDActive) return;
            var owner = ReplayAttribution.Caster(__0, __1);
            if (owner == null || TimeClone.IsClone(owner)) return;
            var origin = owner.GetComponent<TimeReplayOrigin>();
            // The result is rounded and floored at 1, so a positive hit never drops to zero: 7 ×
            // 1.4 = 9.8 gives 10, and 1 × 0.3 gives 1.
            if (origin != null && origin.Matches(__0) && __0.damage > 0) __0.damage = Mathf.Max(1, Mathf.RoundToInt(__0.damage * origin.Multiplier));
        }
    }

    /// <summary>
    /// Postfix on the actual damage announcement, so only damage that landed is counted or
    /// recorded.
    /// </summary>
    [HarmonyPatch(typeof(Health), "AnnounceTakeDamageActual")]
    internal static class ReplayHits
    {
        static void Postfix(Health __instance, AttackInfo __0, Entity __1)
        {
            if (__0.damage <= 0 || __instance.entityScript == null) return;
            var owner = ReplayAttribution.Caster(__0, __1);
            if (owner == null) return;
            var origin = owner.GetComponent<TimeReplayOrigin>();
            var id = __instance.entityScript.GetInstanceID();
            // Replay hits never reach the recording step below, so a replay cannot add to its own
            // original's target list.
            if (origin != null && origin.Matches(__0))
            {
                // Repeats rises only for a target that the original cast also hit and that has not
                // already been counted in this replay.
                if (origin.Progress != null && origin.Original != null && origin.Original.OriginalHits.Contains(id) && origin.MatchingHits.Add(id)) origin.Progress.Repeats++;
                return;
            }
            var growth = owner.GetComponent<TimeSkillGrowth>();
            // Recording is skipped while casts are ignored or a replay is held, so the stored
            // targets always come from a normal cast.
            if (growth == null || growth.IgnoreCast || growth.BuffReplay != null) return;
            // A hit is filed under the latest record when its ID matches exactly, or else under
            // the previous one, which lets hits that arrive late from the earlier skill still be
            // stored.
            var record = growth.Latest != null && growth.Latest.Id == __0.skillID ? growth.Latest
                : growth.Previous != null && growth.Previous.Id == __0.skillID ? growth.Previous : null;
            if (record != null) record.OriginalHits.Add(id);
        }

    }
    

    /// <summary>
    /// Shared tuning values that the powers read; only the two mutable flags can change at run
    /// time.
    /// </summary>
    internal static class TimeSpaceConfig
    {
        internal const float ForesightDashRange         = 6.5f;
        internal const float ForesightDashDuration      = 0.14f;
        internal const float ForesightCooldownNormal    = 5.5f;
        internal const float ForesightCooldownEmpowered = 4.2f;
        internal const float ForesightSpeedBoost        = 0.3f;
        internal const float ForesightSpeedDuration     = 1.25f;
        internal const float ForesightDecoyLifetime     = 3.2f;
        internal const int   ForesightDecoyMaxHits      = 2;

        internal const float D4COverdriveChargeMultiplier = 0.45f;
        internal const int   D4CCloneCount                = 4;
        internal const float D4CDamageScaleNormal         = 0.30f;
        internal const float D4CDamageScaleEmpowered      = 0.40f;
        internal const float D4CFollowStartDist           = 3.2f;
        internal const float D4CMaxLeashDist              = 7.0f;
        internal const int   D4CUsesPerFloor              = 1;

        internal const float RiftBladeHoldThreshold     = 0.18f;
        internal const float RiftBladeChargeMaxTime     = 1.15f;
        internal const float RiftBladeMinRadius         = 1.6f;
        internal const float RiftBladeMaxRadiusNormal   = 4.8f;
        internal const float RiftBladeMaxRadiusEmpowered= 5.8f;
        internal const float RiftBladeTapRange          = 2.35f;

        internal const int   BorrowPosChargesNormal     = 2;
        internal const int   BorrowPosChargesEmpowered  = 2;
        internal const float BorrowPosCooldownNormal    = 4.0f;
        internal const float BorrowPosCooldownEmpowered = 3.0f;
        internal const float BorrowPosMaxRange          = 11.5f;
        internal const float BorrowPosAimConeDeg        = 32f;

        internal const float MirrorCooldownNormal          = 9.0f;
        internal const float MirrorCooldownEmpowered       = 7.0f;
        internal const float MirrorDurationNormal          = 5.5f;
        internal const float MirrorDurationEmpowered       = 7.0f;
        internal const float MirrorCircleRadiusNormal      = 4.16f;
        internal const float MirrorCircleRadiusEmpowered   = 4.94f;
        internal const float MirrorCenterOffsetFactor      = 1.15f;
        internal const float MirrorDamageScaleNormal       = 0.65f;
        internal const float MirrorDamageScaleEmpowered    = 0.80f;

        internal const float FoldGateCooldownNormal        = 9.0f;
        internal const float FoldGateCooldownEmpowered     = 7.5f;
        internal const float FoldGateDurationNormal        = 7.5f;
        internal const float FoldGateDurationEmpowered     = 9.5f;
        internal const float FoldGateWidth                 = 1.35f;
        internal const float FoldGateThickness             = 0.55f;
        internal const float FoldGateSeparation            = 5.2f;
        internal const float FoldGateTransferCooldown      = 0.18f;
        internal const int   FoldGateMaxNormalTransfers    = 2;
        internal const int   FoldGateCannonPasses          = 12;
        internal const float FoldGateCannonTotalTime       = 1.35f;
        internal const float FoldGateCannonAccelRatio      = 0.8f;
        internal const float FoldGateCannonWidth           = 1.45f;
        internal const float FoldGateCannonLength          = 18f;
        internal const float FoldGateBossMinHpPercent      = 0.05f;

        internal const float FourDCooldown          = 14.0f;
        internal const float FourDRecordDuration    = 3.2f;
        internal const float FourDSampleInterval    = 0.04f;
        internal const float FourDWaveStagger       = 0.55f;
        /// <summary>
        /// Each later wave deals half the multiplier of the one before it.
        /// </summary>
        internal static readonly float[] FourDDamageMultipliers = { 0.50f, 0.25f, 0.125f, 0.0625f };

        internal static bool EnableTimeStopDiagnostics;
        internal static bool FreezeOtherPlayers;
        internal static readonly bool EnableAtlasDiagnostics = false;
        internal const float BorrowedTimeRefundDelay = 2.0f;
        internal const float TimeStopCounterSlowScale = 0.25f;
    }

    /// <summary>
    /// Counters rather than bools let entries overlap: each state reads as active while its count
    /// stays above zero.
    /// </summary>
    internal static class ArcanaExecutionGuard
    {
        internal static int MirrorDepth;
        internal static int FourDDepth;
        internal static int YesterdayDepth;
        internal static int SuppressOverdriveDepth;

        internal static bool IsMirrorActive => MirrorDepth > 0;
        internal static bool IsFourDActive => FourDDepth > 0;
        internal static bool IsYesterdayActive => YesterdayDepth > 0;
        /// <summary>
        /// Overdrive is also treated as suppressed whenever the mirror or 4D power is active, even
        /// with a zero suppression count.
        /// </summary>
        internal static bool IsOverdriveSuppressed => SuppressOverdriveDepth > 0 || IsMirrorActive || IsFourDActive;

        internal static bool IsNonRecursiveForbiddenSkill(string skillId)
        {
            // A missing ID is treated as forbidden, so callers fail closed on it.
            if (String.IsNullOrEmpty(skillId)) return true;
            return skillId == "PersonalTimeD4C" ||
                   skillId == "PersonalSpaceMirrorDomain" ||
                   skillId == "PersonalSpaceFourD" ||
                   skillId == "PersonalTimeReplay" ||
                   skillId == "PersonalSpaceBorrowPosDash";
        }

        /// <summary>
        /// Returns true for null input, while the mirror or 4D power runs, or when the owner is a
        /// replay, D4C, mirror or 4D clone, so copies and nested casts never become a recorded
        /// skill.
        /// </summary>
        internal static bool ShouldSkipReplayRecording(Player owner, Player.SkillState skill)
        {
            if (owner == null || skill == null) return true;
            if (IsMirrorActive || IsFourDActive) return true;
            var clone = TimeClone.For(owner);
            if (clone != null && (clone.IsReplay || clone.IsD4C || clone.IsMirror || clone.IsFourD))
                return true;
            return false;
        }
    }

    internal static class BossSafetyHelper
    {
        /// <summary>
        /// Keepers from the clock elder trial count as bosses here, as do Boss and MiniBoss
        /// entities.
        /// </summary>
        internal static bool IsBossOrMiniBoss(Entity entity)
        {
            return entity is Boss || entity is MiniBoss || ClockElderTrial.IsKeeper(entity);
        }

        /// <summary>
        /// A stricter test than CanPullOrStun: bosses and minibosses are always rejected, and the
        /// entity must be a live, hittable Enemy that is not registered as an ally.
        /// </summary>
        internal static bool IsNormalEnemy(Player owner, Entity entity)
        {
            if (entity == null || entity == owner || !entity.gameObject.activeInHierarchy) return false;
            if (IsBossOrMiniBoss(entity) || entity is TrainingDummy || entity is Destructible || entity is Player) return false;
            if (!(entity is Enemy)) return false;
            if (entity.health == null || entity.health.CurrentHealthValue <= 0 || entity.health.invulnerable) return false;
            if (entity.hurtBoxCollider == null || !entity.hurtBoxCollider.isActiveAndEnabled) return false;
            if (GameController.allies != null && GameController.allies.Contains(entity.gameObject)) return false;
            return true;
        }

        /// <summary>
        /// Null, inactive, dead, invulnerable or missing-health entities count as protected. A
        /// state name is matched by case-insensitive substring, so for example "BossPhase2" or
        /// "idleTeleportOut" are protected.
        /// </summary>
        internal static bool IsInProtectedPhaseOrState(Entity entity)
        {
            if (entity == null || !entity.gameObject.activeInHierarchy || entity.health == null) return true;
            if (entity.health.CurrentHealthValue <= 0 || entity.health.invulnerable) return true;
            if (entity.fsm != null && !String.IsNullOrEmpty(entity.fsm.currentStateName))
            {
                string state = entity.fsm.currentStateName;
                for (int i = 0; i < TransitionTokens.Length; i++)
                {
                    if (state.IndexOf(TransitionTokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Bosses and minibosses pass only when empowered; every other Enemy must be outside a
        /// protected state, have an active hurtbox and not be an ally.
        /// </summary>
        internal static bool CanPullOrStun(Player owner, Entity entity, bool empowered)
        {
            if (entity == null || entity == owner || !entity.gameObject.activeInHierarchy) return false;
            if (entity is TrainingDummy || entity is Destructible || entity is Player) return false;
            if (!(entity is Enemy)) return false;
            if (IsInProtectedPhaseOrState(entity)) return false;
            if (entity.hurtBoxCollider == null || !entity.hurtBoxCollider.isActiveAndEnabled) return false;
            if (GameController.allies != null && GameController.allies.Contains(entity.gameObject)) return false;
            if (IsBossOrMiniBoss(entity)) return empowered;
            return true;
        }

        /// <summary>
        /// Unlike CanPullOrStun, this does not check the hurtbox or the ally list.
        /// </summary>
        internal static bool CanInstantKill(Entity entity)
        {
            if (entity == null || IsBossOrMiniBoss(entity) || entity is TrainingDummy || entity is Player || entity is Destructible) return false;
            return entity is Enemy && !IsInProtectedPhaseOrState(entity);
        }

        private static readonly string[] TransitionTokens = { "Dead", "Fall", "Intro", "Outro", "Phase", "Transform", "Cutscene", "Despawn", "Spawn", "Teleport" };
    }

    /// <summary>
    /// Spawns a trail of tinted, fading copies of a player's sprite while the player moves, and
    /// removes itself when the player dies, is disabled or the scene changes.
    /// </summary>
    internal sealed class RainbowTrailController : MonoBehaviour
    {
        internal static readonly Color[] Palette =
        {
            new Color(0.28f, 0.91f, 0.96f, 0.42f),
            new Color(0.32f, 0.93f, 0.60f, 0.42f),
            new Color(0.35f, 0.61f, 1.00f, 0.42f),
            new Color(0.73f, 0.41f, 1.00f, 0.42f)
        };

        private Player target;
        private float interval = 0.055f;
        private float ghostLifetime = 0.24f;
        private float nextEmit;
        private int colorIndex;
        private Vector2 lastPos;
        private bool emitting;
        private Scene activeScene;

        /// <summary>
        /// The controller lives on its own root object, not on the player, so its removal never
        /// touches the player; the interval is floored at 0.025 and the lifetime at 0.08.
        /// </summary>
        internal static RainbowTrailController Attach(Player player, float emitInterval = 0.055f, float lifetime = 0.24f)
        {
            if (player == null) return null;
            var go = new GameObject("ChaosRainbowTrail");
            var controller = go.AddComponent<RainbowTrailController>();
            controller.target = player;
            controller.interval = Mathf.Max(0.025f, emitInterval);
            controller.ghostLifetime = Mathf.Max(0.08f, lifetime);
            controller.lastPos = player.transform.position;
            controller.activeScene = SceneManager.GetActiveScene();
            controller.emitting = true;
            return controller;
        }

        internal void StopAndDestroy()
        {
            emitting = false;
            Destroy(gameObject);
        }

        private void Update()
        {
            if (!emitting) return;
            if (target == null || !target.gameObject.activeInHierarchy || target.health == null || target.health.CurrentHealthValue <= 0
                || SceneManager.GetActiveScene() != activeScene)
            {
                StopAndDestroy();
                return;
            }
            // The timer is only advanced on an emission, so after standing still the next ghost
            // appears as soon as the player moves again.
            if (Time.time < nextEmit) return;
            Vector2 pos = target.transform.position;
            // A squared distance of 0.015 means about 0.12 units of movement are needed per ghost,
            // so stationary players leave no stack of copies.
            if ((pos - lastPos).sqrMagnitude < 0.015f) return;
            lastPos = pos;
            nextEmit = Time.time + interval;
            // Ghost colors cycle through the four palette entries in order.
            SpawnVisualAfterimage(target, Palette[colorIndex % Palette.Length], ghostLifetime);
            colorIndex++;
        }

        /// <summary>
        /// The ghost copies the sprite, material, flip, world transform and sorting layer, and sits
        /// one sorting order below the player so it draws behind them.
        /// </summary>
        internal static void SpawnVisualAfterimage(Player player, Color tint, float lifetime)
        {
            if (player == null || player.spriteRenderer == null || player.spriteRenderer.sprite == null) return;
            var ghost = new GameObject("RainbowAfterimage");
            var sr = ghost.AddComponent<SpriteRenderer>();
            var source = player.spriteRenderer;
            ghost.transform.position = source.transform.position;
            ghost.transform.rotation = source.transform.rotation;
            ghost.transform.localScale = source.transform.lossyScale;
            sr.sprite = source.sprite;
            sr.sharedMaterial = source.sharedMaterial;
            sr.flipX = source.flipX;
            sr.flipY = source.flipY;
            sr.sortingLayerID = source.sortingLayerID;
            sr.sortingOrder = source.sortingOrder - 1;
            sr.color = tint;
            var fade = ghost.AddComponent<TransientSpriteFade>();
            fade.Init(sr, tint, lifetime);
        }
    }

    /// <summary>
    /// Fades a sprite's alpha linearly to zero and destroys its own object when time runs out or
    /// the renderer is gone.
    /// </summary>
    internal sealed class TransientSpriteFade : MonoBehaviour
    {
        private SpriteRenderer sr;
        private Color startColor;
        private float duration;
        private float elapsed;

        internal void Init(SpriteRenderer renderer, Color color, float lifetime)
        {
            sr = renderer;
            startColor = color;
            // The duration is floored at 0.05 to keep the division in Update well-defined.
            duration = Mathf.Max(0.05f, lifetime);
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            if (elapsed >= duration || sr == null)
            {
                Destroy(gameObject);
                return;
            }
            // With a 0.24 lifetime and alpha 0.42, at 0.12 elapsed the alpha is 0.42 × 0.5 = 0.21.
            float t = 1f - (elapsed / duration);
            sr.color = new Color(startColor.r, startColor.g, startColor.b, startColor.a * t);
        }
    }

    internal static class GravityPullUtility
    {
        /// <summary>
        /// Moves a target one frame toward center and returns true only if it moved; a blocked step
        /// leaves the target in place.
        /// </summary>
        internal static bool TryPullStep(Entity target, Vector2 center, float speed, float dt, bool allowWallsCheck = true)
        {
            if (target == null || !target.gameObject.activeInHierarchy || dt <= 0f) return false;
            Vector2 pos = target.rigidbody2D != null ? target.rigidbody2D.position : (Vector2)target.transform.position;
            Vector2 delta = center - pos;
            float dist = delta.magnitude;
            // Within 0.12 of the center the pull stops and reports no movement.
            if (dist <= 0.12f) return false;
            // The step is capped at the remaining distance so it never overshoots: speed 10 and dt
            // 0.02 give 0.2, unless the target is closer than that.
            Vector2 step = delta.normalized * Mathf.Min(dist, speed * dt);
            Vector2 next = pos + step;
            // A false result from Globals.CheckLine blocks the step, as does crossing a floor
            // edge, unless the wall check is turned off.
            if (allowWallsCheck && !Globals.CheckLine(pos, next, ChaosCollisions.layerAllWallAndObst)) return false;
            if (allowWallsCheck && CrossesFloorEdge(pos, next)) return false;
            // Both the rigidbody and the transform are written, and the z coordinate is kept, so
            // physics and rendering agree at once.
            if (target.rigidbody2D != null) target.rigidbody2D.position = next;
            target.transform.position = new Vector3(next.x, next.y, target.transform.position.z);
            return true;
        }

        /// <summary>
        /// True only when the move starts on an in-grid floor tile and ends off the grid, or on a
        /// missing, non-floor or obstacle tile. Moves within one tile, or from a tile that is
        /// off-grid or not floor, are never blocked.
        /// </summary>
        private static bool CrossesFloorEdge(Vector2 from, Vector2 to)
        {
            TileGrid grid = Level.tileGrid;
            if (grid == null) return false;
            ChaosPlazaElders.WorldToTile(from, out int fromRow, out int fromCol);
            ChaosPlazaElders.WorldToTile(to, out int toRow, out int toCol);
            if (fromRow == toRow && fromCol == toCol) return false;
            if (fromRow < 0 || fromCol < 0 || fromRow >= grid.RowCount || fromCol >= grid.ColCount) return false;
            var current = grid[fromRow, fromCol];
            if (current == null || current.terrain != Tile.TerrainType.Floor) return false;
            if (toRow < 0 || toCol < 0 || toRow >= grid.RowCount || toCol >= grid.ColCount) return true;
            var next = grid[toRow, toCol];
            return next == null || next.terrain != Tile.TerrainType.Floor || next.obstacle;
        }

        /// <summary>
        /// Pushes a target straight away from origin up to maxDistance, stopping before walls,
        /// obstacles and floor edges; bosses and minibosses that ignore knockback are not moved.
        /// </summary>
        internal static bool TryPushDisplacement(Entity target, Vector2 origin, float maxDistance)
        {
            if (target == null || !target.gameObject.activeInHierarchy) return false;
            if (BossSafetyHelper.IsBossOrMiniBoss(target) && target.health.IgnoreKnockback) return false;
            Vector2 pos = target.transform.position;
            Vector2 dir = pos - origin;
            // A target sitting on the origin is pushed to the right to avoid a zero direction.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.right;
            dir.Normalize();
            Vector2 end = pos;
            // Movement is tested in 0.12 steps; maxDistance 1.0 gives ceil(8.33) = 9 steps, and
            // the last step is clamped to exactly 1.0.
            int steps = Mathf.CeilToInt(maxDistance / 0.12f);
            for (int i = 1; i <= steps; i++)
            {
                Vector2 candidate = pos + dir * Mathf.Min(i * 0.12f, maxDistance);
                // Each step is tested from the last accepted position, with an extra 0.16
                // look-ahead along the line so the target stops a little short of a wall.
                if (CrossesFloorEdge(end, candidate) || !Globals.CheckLine(end, candidate + dir * 0.16f, ChaosCollisions.layerAllWallAndObst)) break;
                end = candidate;
            }
            // If the very first step is blocked, nothing is moved and false is returned.
            if (end == pos) return false;
            if (target.rigidbody2D != null) target.rigidbody2D.position = end;
            target.transform.position = new Vector3(end.x, end.y, target.transform.position.z);
            return true;
        }
    }
}
