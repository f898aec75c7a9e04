/*
 * Shared helpers for the time skills: per-level stat tables, damage against enemies, a
 * point-to-segment distance test and sprite creation. Hurt builds its attack from
 * owner.GetSkill(id), so the id must be a skill the owner holds.
 */
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    internal static class TimeSkillIds
    {
        internal const string Zero = "PersonalTimeZeroStep";
        internal const string Borrow = "PersonalTimeBorrow";
        internal const string Sand = "PersonalTimeSand";
        internal const string Replay = "PersonalTimeReplay";

        internal static SkillStats Stats(string id)
        {
            // Array length is the number of levels. Any id other than the three named falls to one
            // level with cooldown 3.
            float[] levels = id == Zero ? new[] { 3f, 2.5f }
                : id == Borrow ? new[] { 9f, 7f }
                : id == Sand ? new[] { 8f, 6f }
                : new[] { 3f };
            // new float[1] and new int[1] hold one zero entry, so the ids without explicit values
            // get zero duration or damage.
            return new SkillStats
            {
                ID = new[] { id },
                elementType = new[] { "Chaos" },
                targetNames = new[] { Globals.enemyHBStr },
                cooldown = levels,
                duration = id == Borrow ? new[] { 3f, 4f } : id == Sand ? new[] { 2f, 3f }
                    : id == Zero ? new[] { 5f, 8f } : new float[1],
                damage = id == Zero ? new[] { 32, 48 } : id == Sand ? new[] { 22, 33 } : new int[1]
            };
        }

        /// <summary>
        /// Refuses non-enemies and invulnerable targets. Damage is the skill's damage at that level
        /// times multiplier, rounded, never below 1: 32 × 0.5 gives 16, and 3 × 0.1 gives 1.
        /// Returns whether health fell.
        /// </summary>
        internal static bool Hurt(Player owner, Entity target, string id, int level,
            float multiplier, Vector2 origin)
        {
            if (!ChaosReturnOrb.IsEnemy(owner, target) || target.health.invulnerable) return false;
            AttackInfo information = AttackInfo.GetInfoFromData(owner, owner.GetSkill(id).skillData,
                level, false);
            information = new AttackInfo(information);
            information.entity = owner;
            information.gameObject = owner.gameObject;
            information.attackerPosition = origin;
            information.targetPosition = ChaosReturnOrb.Center(target);
            information.damage = Mathf.Max(1,
                Mathf.RoundToInt(information.damage * multiplier));
            Health health = target.health;
            int before = health.CurrentHealthValue;
            health.TakeDamage(information, owner, false);
            return health == null || health.CurrentHealthValue < before;
        }

        /// <summary>
        /// Projects the point onto segment ab, clamps to the ends and measures to that spot. With
        /// a=(0,0), b=(4,0) and point (6,3), the projection 24/16 = 1.5 clamps to 1, so the
        /// distance to (4,0) is about 3.61. A near-zero segment measures to a.
        /// </summary>
        internal static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 segment = b - a;
            float along = segment.sqrMagnitude < .0001f ? 0
                : Mathf.Clamp01(Vector2.Dot(point - a, segment) / segment.sqrMagnitude);
            return Vector2.Distance(point, a + along * segment);
        }

        /// <summary>
        /// Scales the sprite so its width is size world units: a sprite 2 units wide with size 1
        /// gets scale 0.5. A null or zero-width sprite keeps scale 1.
        /// </summary>
        internal static SpriteRenderer Art(string name, Vector2 position, Sprite sprite,
            Color tint, float size)
        {
            var renderer = new GameObject(name).AddComponent<SpriteRenderer>();
            renderer.transform.position = position;
            renderer.sprite = sprite;
            renderer.color = tint;
            renderer.sortingOrder = 3;
            if (sprite != null && sprite.bounds.size.x > 0)
                renderer.transform.localScale = Vector3.one * (size / sprite.bounds.size.x);
            return renderer;
        }
    }
}
