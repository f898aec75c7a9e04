/*
 * Makes each orb of a Time Crush volley choose and chase a foe, and changes how those orbs deal
 * damage and count hits. Launch sets the first target or a prop on the aim line and fans the orbs
 * out by index. FixedUpdate then turns each orb toward its target at a rate scaled by its speed,
 * searching again when the target stops being eligible. The orbs share a sibling array, which
 * FindTarget uses to spread them, and a TimeCrushVolley that collects the hits reported by a
 * damage patch. Harmony postfixes halve level-two damage, report hits and limit which colliders an
 * orb's attack may touch.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TelveNia
{
    // Steers a Time Crush orb toward a held foe at a constant turn rate, spreading the
    // volley across targets and spending the orb on props it crosses.
    internal sealed class ChronoCrushHoming : MonoBehaviour
    {
        private Player owner;
        /// <summary>
        /// Speed is the reference speed for the turn rate and the search interval, and FlightTime
        /// times the orb's actual moveSpeed gives the search range.
        /// </summary>
        internal const float Speed = 18f, FlightTime = 1.25f;
        private ChaosBall projectile;
        /// <summary>
        /// Includes this orb itself, and FindTarget skips it when counting siblings on a foe.
        /// </summary>
        private ChronoCrushHoming[] volley;
        /// <summary>
        /// Earliest Time.time at which a lost target may be searched for again.
        /// </summary>
        private float nextSearch;
        internal Entity Target { get; private set; }
        internal TimeCrushVolley Volley;
        /// <summary>
        /// When set, a target that becomes ineligible is dropped and never replaced.
        /// </summary>
        private bool echoFixed;
        /// <summary>
        /// Once a scenery strike has destroyed the projectile, FixedUpdate returns at once.
        /// </summary>
        private bool spentOnScenery;

        /// <summary>
        /// Needs Launch to have run first, since Eligible compares against owner and SetDirection
        /// writes to projectile.
        /// </summary>
        internal void SetEchoTarget(Entity assigned, Vector2 aim, bool canRetarget)
        {
            echoFixed = !canRetarget;
            // When the assigned entity is ineligible but retargeting is allowed, the current
            // Target is kept.
            if (Eligible(assigned)) Target = assigned;
            else if (!canRetarget) Target = null;
            SetDirection(Target != null ? (ChaosReturnOrb.Center(Target)
                - (Vector2)transform.position).normalized : aim);
        }

        internal void Launch(Player player, ChaosBall orb, Vector2 aim, int index,
            ChronoCrushHoming[] siblings)
        {
            owner = player; projectile = orb; volley = siblings;
            Vector2 origin = orb.transform.position;
            Target = FindTarget(origin);
            // Props are only searched up to 4 units away, or up to the foe if it is nearer, so
            // only a prop in front of the foe can take over.
            float propRange = Target == null ? 4f
                : Mathf.Min(4f,
                    Vector2.Distance(origin, ChaosReturnOrb.Center(Target)));
            Entity scenery = SceneryHits.AimedProp(origin, aim.normalized, propRange);
            // A prop on the aim line before the foe becomes the target.
            if (scenery != null) Target = scenery;
            Vector2 toward = Target != null ? ChaosReturnOrb.Center(Target) - origin : aim;
            // Leaves aim unchanged when the target centre is within 0.01 units of the origin,
            // where normalising would be unreliable.
            if (toward.sqrMagnitude > 0.0001f) aim = toward.normalized;
            // Centres the fan on the middle orb: with 3 orbs the ordinals are -1, 0 and 1, and
            // with 4 they are -1.5, -0.5, 0.5 and 1.5.
            float ordinal = index - (siblings.Length - 1) * 0.5f;
            // aim turned 90 degrees counterclockwise, the axis along which orbs are offset 0.29
            // units per ordinal.
            Vector2 side = new Vector2(-aim.y, aim.x);
            Vector2 safe = origin + aim * 0.12f + side * ordinal * 0.29f;
            // The orb moves to the offset spot only when the line check against walls and
            // obstacles passes, so it keeps its origin otherwise.
            if (Globals.CheckLine(origin, safe, ChaosCollisions.layerUpperWallAndObst))
                orb.rigidbody2D.position = safe;
            // Each ordinal step also tilts the flight 12 degrees, so the ordinal -1 orb leaves 12
            // degrees clockwise of aim.
            SetDirection(Quaternion.Euler(0, 0, ordinal * 12f) * (Vector3)aim);
        }

        /// <summary>
        /// Rejects null, the owner, missing, invulnerable or dead health, and disabled or inactive
        /// hurtboxes. Props accepted by SceneryHits.Valid pass next; anything else needs the enemy
        /// hurtbox name and must not be in the allies list, which is ignored when null.
        /// </summary>
        private bool Eligible(Entity entity)
        {
            if (entity == null || entity == owner || entity.health == null
                || entity.health.invulnerable || entity.health.CurrentHealthValue <= 0
                || entity.hurtBoxCollider == null || !entity.hurtBoxCollider.enabled
                || !entity.hurtBoxCollider.gameObject.activeInHierarchy) return false;
            if (SceneryHits.Valid(entity)) return true;
            return entity.hurtBoxCollider.name == Globals.enemyHBStr
                && (GameController.allies == null
                    || !GameController.allies.Contains(entity.gameObject));
        }

        /// <summary>
        /// Prefers the foe chased by the fewest siblings, then the nearest, within moveSpeed times
        /// FlightTime, which is 22.5 units at speed 18. A foe at 5 units chased by one sibling
        /// loses to an unchased foe at 10 units. The first visible candidate in range is taken,
        /// since bestChasers starts at int.MaxValue.
        /// </summary>
        private Entity FindTarget(Vector2 origin)
        {
            Entity best = null; int bestChasers = int.MaxValue;
            float range = projectile.moveSpeed * FlightTime;
            float bestDistance = range * range;
            foreach (GameObject candidate in GameController.enemies)
            {
                Entity entity = candidate != null ? Entity.GetEntityFromObject(candidate) : null;
                if (!Eligible(entity)) continue;
                Vector2 point = ChaosReturnOrb.Center(entity);
                float distance = (point - origin).sqrMagnitude;
                if (distance > range * range) continue;
                // Foes already chased by other orbs of the volley are less preferred,
                // so the volley spreads across visible neighbours.
                int chasers = 0;
                if (volley.Length > 1) foreach (ChronoCrushHoming sibling in volley)
                    if (sibling != null && sibling != this && sibling.Target == entity
                        && sibling.isActiveAndEnabled) chasers++;
                // Worse candidates are dropped before the line check, and an equally chased one
                // must be strictly nearer.
                if (chasers > bestChasers || (chasers == bestChasers && distance >= bestDistance))
                    continue;
                if (Globals.CheckLine(origin, point,
                    ChaosCollisions.layerUpperWallAndObst))
                    { best = entity; bestDistance = distance; bestChasers = chasers; }
            }
            return best;
        }

        private void FixedUpdate()
        {
            if (owner == null || projectile == null || !projectile.enabled
                || projectile.parentEntity != owner) return;
            Vector2 position = projectile.rigidbody2D.position;
            if (spentOnScenery) return;
            // While time is stopped the scenery strike is skipped, but steering below still runs.
            if (!ChaosTimeStop.Active)
            {
                // The segment from the current position to one physics step ahead is passed to
                // SceneryHits.Strike with the orb's own skill level and damage.
                Vector2 next = position + projectile.moveVector.normalized * projectile.moveSpeed
                    * Time.fixedDeltaTime;
                AttackInfo info = projectile.attackBox.atkInfo;
                if (SceneryHits.Strike(owner, position, next,
                    0.18f, "PersonalChaosChronoCrushBasic",
                    info.skillLevel, info.damage, null, true, info, null))
                {
                    // Destroy only takes effect at the end of the frame, so the object is
                    // deactivated now and the flag stops any further steering.
                    spentOnScenery = true;
                    projectile.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(projectile.gameObject);
                    return;
                }
            }
            if (!Eligible(Target))
            {
                Target = null;
                if (echoFixed) return;
                if (Time.time < nextSearch) return;
                // Searches are spaced by Speed times 0.08 divided by moveSpeed: 0.08 s at speed 18
                // and 0.04 s at speed 36.
                nextSearch = Time.time + Speed * 0.08f / projectile.moveSpeed;
                Target = FindTarget(position);
                if (Target == null) return;
            }
            Vector2 toward = ChaosReturnOrb.Center(Target) - position;
            // Within 0.05 units of the target centre the heading is kept, so it cannot swing
            // around at the centre.
            if (toward.sqrMagnitude < 0.0025f) return;
            // Turns at most 21.99115 times moveSpeed over Speed times the step in radians, which
            // is about 0.44 rad per 0.02 s step at speed 18.
            SetDirection(Vector3.RotateTowards(projectile.moveVector, toward.normalized,
                21.99115f * (projectile.moveSpeed / Speed) * Time.fixedDeltaTime, 0f));
        }

        private void SetDirection(Vector2 direction)
        {
            // Knockback is made to follow the new heading.
            projectile.moveVector = direction.normalized;
            projectile.attackBox.knockbackOverwriteVector = projectile.moveVector;
        }

        // Destructibles are left to the scenery strike; an orb that lost its owner or
        // its foe, or a collider that is no enemy hurtbox, keeps the normal contact...
        internal bool CanHit(Collider2D col)
        {
            if (col.GetComponentInParent<Destructible>() != null) return false;
            if (projectile.parentEntity != owner || !Eligible(Target)
                || col.name != Globals.enemyHBStr) return true;
            // ...otherwise only the chased foe is struck.
            return Target == col.GetComponentInParent<Entity>();
        }
    }

    // Level-2 Time Crush hits deal half damage; an odd remainder is carried over to the
    // owner's next such hit.
    [HarmonyPatch(typeof(Health), "AnnouncePreShieldEvent")]
    internal static class EmpoweredOrbDamage
    {
        /// <summary>
        /// Halves with a carry kept per player: two hits of raw damage 7 with no carry give 3
        /// (carry 1), then 3 plus 1 equals 4 (carry 0), for 7 in total. A raw damage of 1 with no
        /// carry gives 0 damage, and minDmgRequired is then cleared.
        /// </summary>
        private static void Postfix(Health __instance, AttackInfo givenAtkInfo,
            Entity attackEntity, ref bool ___minDmgRequired)
        {
            if (givenAtkInfo.skillID != "PersonalChaosChronoCrushBasic"
                || givenAtkInfo.skillLevel != 2 || givenAtkInfo.damage <= 0
                || __instance.invulnerable || __instance.CurrentHealthValue <= 0
                || ChaosTimeStop.IsFlushingBurst) return;
            Player player = (attackEntity as Player)
                ?? (givenAtkInfo.entity as Player);
            if (player == null) return;
            TimeSkillGrowth growth = TimeSkillGrowth.For(player);
            int raw = givenAtkInfo.damage;
            int remainder = (raw & 1) + growth.HalfOrbRemainder;
            givenAtkInfo.damage = (raw >> 1) + (remainder >> 1);
            growth.HalfOrbRemainder = remainder & 1;
            ___minDmgRequired = givenAtkInfo.damage > 0;
        }
    }

    // Shared by the orbs of one volley: once every required foe is hit, the owner's growth
    // advances one tick, and a full meter spawns a burst.
    internal sealed class TimeCrushVolley
    {
        /// <summary>
        /// A volley never credits while Required is empty, since Hit only counts instance IDs that
        /// are in Required.
        /// </summary>
        private readonly TimeSkillGrowth growth;
        internal readonly HashSet<int> Required = new HashSet<int>();
        private readonly HashSet<int> hits = new HashSet<int>();
        private bool credited;

        internal TimeCrushVolley(TimeSkillGrowth progress) { growth = progress; }

        internal void Hit(Entity target)
        {
            if (credited || growth == null || target == null
                || !Required.Contains(target.GetInstanceID())) return;
            hits.Add(target.GetInstanceID());
            if (hits.Count != Required.Count) return;
            credited = true;
            // The meter is capped at 4, and nothing here resets it, so every completed volley at a
            // full meter spawns a burst again.
            growth.Ticks = Mathf.Min(4, growth.Ticks + 1);
            if (growth.Ticks == 4)
                ChaosBurst.Spawn(growth.transform.position, 6);
        }
    }

    // Reports Time Crush orb hits on non-destructible entities to the orb's volley.
    [HarmonyPatch(typeof(Health), "AnnounceTakeDamageActual")]
    internal static class TimeCrushHit
    {
        private static void Postfix(Health __instance, AttackInfo __0)
        {
            // Level-two hits are reported even at zero damage, since halving can bring them to
            // zero.
            if (__0.skillID != "PersonalChaosChronoCrushBasic"
                || (__0.damage <= 0 && __0.skillLevel != 2)
                || __0.gameObject == null) return;
            // The orb is found by searching up from the attacking object.
            ChronoCrushHoming orb = __0.gameObject.GetComponentInParent<ChronoCrushHoming>();
            if (!(__instance.entityScript is Destructible) && orb != null
                && orb.Volley != null)
                orb.Volley.Hit(__instance.entityScript);
        }
    }

    // Lets a homing Time Crush orb decide which colliders it may hit.
    [HarmonyPatch(typeof(Attack), "CheckCollision")]
    internal static class ChronoCrushHitFilter
    {
        /// <summary>
        /// Runs only when the original check already succeeded, so it can turn a hit into a miss
        /// but never the other way.
        /// </summary>
        private static void Postfix(Attack __instance, Collider2D col, ref bool __result)
        {
            if (!__result || __instance.atkInfo.skillID != "PersonalChaosChronoCrushBasic")
                return;
            ChronoCrushHoming orb = __instance.GetComponentInParent<ChronoCrushHoming>();
            if (orb != null) __result = orb.CanHit(col);
        }
    }
}
