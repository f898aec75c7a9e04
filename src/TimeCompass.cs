/*
 * A melee time spell places a clock-face field whose three hands spin at their own rates and
 * damage whatever their lines touch. TimeDialState places the field 1.5 units along the aim and
 * supplies each hand's attack info through HandHit. TimeDial owns the sprites, timer and hit
 * gates. Each fixed step it resizes from kill growth, a relic and the camera view. It then
 * advances its lifetime, turns the hands and strikes enemies or scenery touching each hand's
 * segment, all paused during a time stop.
 */
using UnityEngine;
using System.Collections.Generic;

namespace TelveNia
{
    public sealed class TimeDialState : ChaosStandardState
    {
        internal TimeSkillGrowth Growth => TimeSkillGrowth.For(parent);
        public TimeDialState(FSM fsm, Player p) : base("PersonalTimeCompass", fsm, p) { isMeleeSkill = true; }
        internal AttackInfo HandHit(int hand)
        {
            bool empowered = IsEmpowered;
            // Hand 0 keeps the attack info's own damage at level 2 or 1; hands 1 and 2 replace it
            // with a base of 8 or 4 (11 or 6 empowered) passed through the skill's damage stat
            // modifier.
            AttackInfo hit = AttackInfo.GetInfo(parent, parent.skillCategory, "PersonalTimeCompass", empowered ? 2 : 1, false);
            if (hand == 0) return hit;
            int baseDamage = hand == 1 ? (empowered ? 11 : 8) : (empowered ? 6 : 4);
            hit.damage = skillData.ApplyVarStatMod(StatData.damageStr, baseDamage);
            return hit;
        }
        protected override void Cast()
        {
            float radius = IsEmpowered ? 3.35f : 2.8f;
            Vector2 center = (Vector2)parent.transform.position + inputVector.normalized * 1.5f; // dynamic aim direction
            // If the line check from the caster to that point fails against wall and obstacle
            // layers, the field is placed on the caster instead.
            if (!Globals.CheckLine(parent.transform.position, center, ChaosCollisions.layerAllWallAndObst)) center = parent.transform.position;
            TimeDial.Create(parent, center, IsEmpowered ? 6 : 5, radius, this);
        }
    }
    // 时间罗盘：固定原点、分针、时针。三根指针独立循环，互不重置。
    internal sealed class TimeDial : MonoBehaviour
    {
        /// <summary>
        /// hands, angles, Rates and Spans line up by index: hand i starts at angles[i] degrees,
        /// turns Rates[i] degrees per second before slowdown, and reaches Spans[i] of the radius.
        /// </summary>
        private readonly Transform[] hands = new Transform[3];
        private readonly float[] angles = { 90f, -30f, -150f };
        private static readonly float[] Rates = { 30f, 86f, 184f };
        private static readonly float[] Spans = { 0.53f, 0.79f, 0.96f };
        private static readonly Color[] Colors = { new Color32(255, 186, 94, 255), new Color32(186, 144, 255, 255), new Color32(247, 223, 248, 255) };
        private const float BaseNormalRadius = 2.8f;
        private Transform face;
        private float initialRadius, radius, elapsed, duration;
        private Player caster;
        private TimeDialState skill;
        // Individual damage gate for each independent line. A target may be struck by different lines,
        // but no single line can hit it again within its gate.
        private readonly Dictionary<Entity, float>[] immunity = { new Dictionary<Entity, float>(), new Dictionary<Entity, float>(), new Dictionary<Entity, float>() };
        private readonly List<Entity> targets = new List<Entity>();

        internal static GameObject Create(Player p, Vector2 center, float seconds, float radius, TimeDialState state)
        {
            GameObject g = new GameObject("时间罗盘"); g.transform.position = center;
            TimeDial compass = g.AddComponent<TimeDial>();
            compass.radius = radius; compass.duration = seconds; compass.caster = p; compass.skill = state; compass.initialRadius = radius;
            Transform frame = compass.face = compass.Part("face", Color.white, 0);
            frame.localScale = Vector3.one * (radius * 2f);
            if (ElderContrast.Hostile(p)) ElderContrast.Ring(frame, radius * 2.1f);
            for (int i = 0; i < 3; i++)
            {
                compass.hands[i] = compass.Part("hand", Colors[i], i + 1);
                // At radius 2.8 the hands are 1.48, 2.21 and 2.69 long, and their thickness
                // shrinks 19% per hand: 0.64, 0.52 and 0.40.
                compass.hands[i].localScale = new Vector3(radius * Spans[i], Mathf.Clamp(radius * 0.23f, 0.6f, 1.5f) * (1f - i * 0.19f), 1f);
                compass.hands[i].localRotation = Quaternion.Euler(0f, 0f, compass.angles[i]);
            }
            return g;
        }

        private Transform Part(string sprite, Color color, int order)
        {
            GameObject child = new GameObject(sprite); child.transform.SetParent(transform, false);
            SpriteRenderer renderer = child.AddComponent<SpriteRenderer>(); renderer.sprite = TimeArt.Sprite(sprite);
            renderer.sortingLayerName = "FloorDoodad2"; renderer.sortingOrder = 20 + order; renderer.color = color;
            return child.transform;
        }

        private void FixedUpdate()
        {
            if (caster == null || caster.health == null || caster.health.CurrentHealthValue <= 0)
            { Destroy(gameObject); return; }
            // Returning before the timer means lifetime, rotation and hits all pause during a time
            // stop.
            if (ChaosTimeStop.Active) return;
            // The area grows per Arcana kill and with the chipped gear. The disc and hands scale together.
            float liveRadius = initialRadius * (1f + 0.01f * skill.Growth.ArcanaKills) * (TimeRelics.Has(caster, "TimeChippedGear") ? 1.35f : 1f);
            Camera cam = Camera.main;
            if (cam != null && cam.orthographic) // the orthographic size, not a guessed look-ahead, is the visible room size.
            {
                Vector2 offset = (Vector2)transform.position - (Vector2)cam.transform.position;
                float size = cam.orthographicSize;
                // The radius is capped at the distance from the field's center to the farthest
                // corner of the camera view, whose half-height is orthographicSize and half-width
                // that times aspect.
                liveRadius = Mathf.Min(liveRadius, new Vector2(Mathf.Abs(offset.x) + size * cam.aspect, Mathf.Abs(offset.y) + size).magnitude);
            }
            if (!Mathf.Approximately(liveRadius, radius))
            {
                radius = liveRadius; face.localScale = Vector3.one * (liveRadius * 2f);
                for (int i = 0; i < 3; i++) hands[i].localScale = new Vector3(liveRadius * Spans[i], Mathf.Clamp(liveRadius * 0.23f, 0.6f, 1.5f) * (1f - i * 0.19f), 1f);
            }
            elapsed += Time.fixedDeltaTime;
            if (elapsed >= duration) { Destroy(gameObject); return; }

            // The target list is rebuilt every step from the caster's enemies, without duplicates,
            // plus scenery inside the radius.
            targets.Clear();
            if (GameController.enemies != null)
                foreach (GameObject enemyObject in TimeCloneHooks.EnemiesOf(caster))
                {
                    if (enemyObject == null) continue;
                    Entity enemyEntity = Entity.GetEntityFromObject(enemyObject);
                    if (enemyEntity != null && !targets.Contains(enemyEntity)) targets.Add(enemyEntity);
                }
            SceneryHits.Collect(targets, transform.position, radius);
            float liveScale = Mathf.Max(1f, radius / BaseNormalRadius), scale = Mathf.Max(1f, radius / initialRadius);
            // Larger fields turn slower: radius 4.54 gives liveScale 1.62 and radiusScale 1 /
            // 1.62^0.75 ≈ 0.70, clamped to 0.22–1.
            float radiusScale = Mathf.Clamp(1f / Mathf.Pow(liveScale, 0.75f), 0.22f, 1f);
            // Damage grows 1.5 times as fast as the radius past its start: 1.62 times the initial
            // radius gives 1.93 times damage; scale floors at 1, so a camera cap never lowers
            // damage.
            float damageRadiusScale = 1f + (scale - 1f) * 1.5f;
            // The per-hand gate lengthens as hands slow: radiusScale 0.70 gives 0.8 / √0.70 ≈ 0.96
            // s, clamped to 0.8–1.45 s.
            float gate = Mathf.Clamp(0.8f / Mathf.Sqrt(radiusScale), 0.8f, 1.45f);
            for (int i = 0; i < 3; i++)
            {
                float rate = Rates[i] * radiusScale;
                angles[i] -= rate * Time.fixedDeltaTime;
                hands[i].localRotation = Quaternion.Euler(0f, 0f, angles[i]);
                // Hands turn but deal no damage in the first 0.15 s.
                if (elapsed < 0.15f) continue;

                Vector2 dir = hands[i].right, center = transform.position;
                foreach (Entity entity in targets)
                {
                    if (entity == null || entity.health == null || entity.health.CurrentHealthValue <= 0 || entity.health.invulnerable || entity.hurtBoxCollider == null || !entity.hurtBoxCollider.isActiveAndEnabled) continue;
                    float free; if (immunity[i].TryGetValue(entity, out free) && elapsed < free) continue;
                    Vector2 point = entity.hurtBoxCollider.bounds.center, rel = point - center;
                    // The target's hurtbox center is projected onto the hand direction and clamped
                    // between the pivot and the hand's length, giving the nearest point on the
                    // hand.
                    Vector2 nearest = center + dir * Mathf.Clamp(Vector2.Dot(rel, dir), 0f, radius * Spans[i]);
                    // Hit tolerance is the hurtbox half-width clamped to 0.2–0.65, plus 0.12.
                    float body = Mathf.Clamp(entity.hurtBoxCollider.bounds.extents.x, 0.2f, 0.65f) + 0.12f;
                    // Only the hand's line counts as a hit.
                    if ((nearest - point).sqrMagnitude > body * body) continue;
                    if (!Globals.CheckLine(center, point, entity is Destructible ? ChaosCollisions.layerUpperWall : ChaosCollisions.layerUpperWallAndObst)) continue;
                    // The gate is set before damage is dealt, so this hand can't strike the target
                    // again until elapsed passes it.
                    immunity[i][entity] = elapsed + gate;
                    AttackInfo hit = skill.HandHit(i);
                    hit.damage = Mathf.Max(1, Mathf.RoundToInt(hit.damage * damageRadiusScale));
                    hit.attackerPosition = center; hit.targetPosition = point;
                    // Other targets take damage through Health.TakeDamage with the caster as
                    // attacker, which passes through the TakeDamage patch.
                    if (entity is Destructible) SceneryHits.Hit(caster, entity, center, "PersonalTimeCompass", hit.skillLevel, hit.damage, hit);
                    else entity.health.TakeDamage(hit, caster);
                }
            }
        }
    }
}
