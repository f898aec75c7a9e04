/*
 * Places seven planet sprites around a parent and moves them on each Advance call, sweeping every
 * step against targets and scenery. In orbit mode the planets circle the center, with periods that
 * grow with orbit radius to the power 1.5. From age 9 with no hazard callback, they fly off along
 * a velocity stored by a launch call until a wall-layer line check fails. In infall mode the
 * planets appear one after another and spiral inward. Each planet keeps its previous position,
 * which Contact needs for a swept hit test, and a per-target cooldown. OrbitalGale is the timed
 * slow that the wind planet applies.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    internal sealed class StellarOrbits
    {
        private sealed class Planet
        {
            /// <summary>
            /// radius and period set the orbit, phase is the start angle in radians, and diameter
            /// sizes both the sprite and the hit radius.
            /// </summary>
            internal float radius, period, phase, diameter;
            internal Vector2 previous, velocity;
            internal SpriteRenderer body, moon;
            /// <summary>
            /// Per target, the age before which this planet may not hit it again.
            /// </summary>
            internal readonly Dictionary<Entity, float> nextHit = new Dictionary<Entity, float>();
        }
        private readonly Player owner;
        private readonly bool empowered;
        private readonly bool infall;
        private readonly float reach;
        private readonly float power;
        private readonly Planet[] bodies = new Planet[Diameters.Length];
        internal float RotationRate = 1f;
        /// <summary>
        /// Six entries serve seven planets, so any kind index of six or more must take the
        /// WorldKind.Time branch.
        /// </summary>
        private static readonly ElementType[] Elements = { ElementType.Earth, ElementType.Fire, ElementType.Water, ElementType.Chaos, ElementType.Lightning, ElementType.Air };
        private static readonly float[] SpinSeconds = { 3.8f, 2.85f, 4.3f, 3.55f, 2.45f, 3.2f, 5.3f };
        private static readonly float[] Diameters = { 0.69f, 0.88f, 0.96f, 0.99f, 0.83f, 1.11f, 1.05f };

        internal static ElementType ElementFor(WorldKind kind)
        {
            return kind == WorldKind.Time ? TimeBook.Element : Elements[(int)kind];
        }

        internal StellarOrbits(Transform parent, float radius, Player caster, bool enhanced, bool ultimate, bool veiled, bool inward = false)
        {
            owner = caster; empowered = enhanced; infall = inward; reach = radius;
            // Multipliers stack; for example, enhanced and ultimate without veiled gives 1.25 ×
            // 1.35 = 1.6875, and adding veiled halves that to 0.84375.
            power = (veiled ? .5f : 1f) * (enhanced ? 1.25f : 1f) * (ultimate ? 1.35f : 1f);
            for (int i = 0; i < bodies.Length; i++)
            {
                // Orbits run from 0.36 of the radius for planet 0 to 0.90 for planet 6. Planet 3
                // sits at 0.63 of the radius and takes exactly 10 s; planet 0 takes about 4.3 s
                // and planet 6 about 17.1 s.
                float r = radius * (.36f + .09f * i);
                var p = new Planet
                {
                    radius = r,
                    period = 10f * Mathf.Pow(r / (radius * .63f), 1.5f),
                    phase = .35f - i * 2.39f,
                    diameter = Diameters[i]
                };
                // Seeding previous with the age-0 position keeps the first swept segment short.
                p.previous = Position(p, parent.position, 0f);
                var world = (WorldKind)i;
                p.body = Place(parent, world, p.previous, p.diameter);
                if (inward) p.body.enabled = false;
                else if (world == WorldKind.Ice || world == WorldKind.Wind)
                    p.moon = Place(parent, WorldKind.Moon, p.previous, p.diameter * .26f);
                bodies[i] = p;
            }
        }

        private static SpriteRenderer Place(Transform parent, WorldKind kind, Vector2 where, float diameter)
        {
            // The size factor of 48/26 matches the full-arrival scale used in infall mode.
            var body = TimeSkillIds.Art(kind + " world", where, PlanetAtlas.Frame(kind, 0f), Color.white, diameter * 48f / 26f);
            body.transform.SetParent(parent, true);
            body.sortingLayerName = "Overlay";
            body.sortingOrder = 5;
            return body;
        }
        private static Vector2 Direction(float a) { return new Vector2(Mathf.Cos(a), Mathf.Sin(a)); }
        /// <summary>
        /// The angle advances by 2π every period seconds of age, starting at phase.
        /// </summary>
        private static Vector2 Position(Planet p, Vector2 origin, float age)
        { return origin + Direction(p.phase + age * 2f * Mathf.PI / p.period) * p.radius; }

        /// <summary>
        /// age is the time since the effect began. launch refreshes the fly-off velocity. A
        /// non-null hazard receives each planet's step instead of the built-in damage.
        /// </summary>
        internal void Advance(Vector2 center, float age, float dt, List<Entity> targets, List<Entity> scenery, bool launch, System.Action<int, Vector2, Vector2, float> hazard = null)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                var p = bodies[i]; Vector2 now;
                if (infall)
                {
                    // Planet i is visible while t is in [0,1), from age 0.18 + 0.79i to 4.73 +
                    // 0.79i; planet 6, for example, shows from 4.92 to 9.47. At 9.85 everything
                    // hides.
                    float t = (age - .18f - i * .79f) / 4.55f;
                    if (t < 0f || t >= 1f || age >= 9.85f) { p.body.enabled = false; continue; }
                    float r = Mathf.Lerp(reach, .45f, t);
                    // The cubic term makes the swirl speed up as the planet nears the center.
                    now = center + Direction(p.phase - .6f * t - 2.9f * t * t * t) * r;
                    // When the planet first reappears, previous is reset so that the sweep does
                    // not cross from a stale position.
                    if (!p.body.enabled) { p.previous = now; p.body.enabled = true; }
                    // Alpha falls linearly from 1 at age 9.45 to 0 at 9.85.
                    if (age > 9.45f) p.body.color = new Color(1f,1f,1f,Mathf.Clamp01((9.85f - age) * 2.5f));
                    // Planets stay at full size while r is at least 2.3, then shrink smoothly
                    // toward 12% of full size as r falls to 0.5.
                    float arrival = Mathf.SmoothStep(.12f, 1f, Mathf.Clamp01((r - .5f) / 1.8f));
                    p.body.transform.localScale = Vector3.one * (arrival * p.diameter * 48f / 26f);
                }
                else
                {
                    if (!p.body.enabled) continue;
                    if (launch)
                    {
                        Vector2 outward = (p.previous - center).normalized;
                        // The direction is about 45° between outward and counter-clockwise
                        // tangent, with magnitude near 1, so speed is roughly 10.5 for planet 0
                        // down to 6.9 for planet 6.
                        p.velocity = (outward * 0.7f + new Vector2(-outward.y, outward.x) * 0.72f)
                            * (10.5f - i * 0.6f);
                        // Clearing the cooldowns lets a launched planet hit targets it struck
                        // moments before.
                        p.nextHit.Clear();
                    }
                    now = hazard == null && age >= 9f ? p.previous + p.velocity * dt
                        : Position(p, center, age * RotationRate);
                    if (hazard == null && age >= 9f && !Globals.CheckLine(p.previous, now, ChaosCollisions.layerUpperWall))
                    { p.body.enabled = false; if (p.moon != null) p.moon.enabled = false; continue; }
                }
                p.body.transform.position = now; var world = (WorldKind)i;
                p.body.sprite = PlanetAtlas.Frame(world, age / SpinSeconds[i]);
                if (p.moon != null)
                {
                    // Planet 2 spins its moon faster. The moon draws in front of the planet, at
                    // order 6 against the planet's 5, while it is on the lower half of its path,
                    // and behind otherwise. Squashing y by 0.53 makes the circle look like a
                    // tilted ellipse.
                    var unit = Direction(p.phase + age * (i == 2 ? 2.85f : 2.12f));
                    p.moon.sortingOrder = unit.y < 0f ? 6 : 4;
                    unit.y *= .53f;
                    p.moon.transform.position = now + unit * (p.diameter * .9f);
                }
                if (!infall && hazard == null && age > 9.6f)
                {
                    // In orbit mode the planets fade from full alpha at age 9.6 to clear at 10.
                    p.body.color = new Color(1f,1f,1f,Mathf.Clamp01((10f - age) * 2.5f));
                    if (p.moon != null) p.moon.color = p.body.color;
                }
                // The hazard callback gets the index, the step segment and a radius of half the
                // diameter plus 0.3. Built-in damage is skipped.
                if (hazard != null) { hazard(i, p.previous, now, p.diameter * .5f + .3f); p.previous = now; continue; }
                foreach (var target in targets)
                    if (TrialCombat.Target(owner, target) && !(infall && target.GetComponent<SingularityCapture>() != null) && Contact(p, target, now, age))
                    {
                        ElementType element = world == WorldKind.Time ? TimeBook.Element : Elements[i];
                        // Damage is 15 × power while orbiting and 24 × power when infalling or
                        // after age 9. For example, 15 × 1.6875 = 25.3 rounds to 25.
                        var info = new AttackInfo(AttackInfo.GetInfo(owner, owner.skillCategory, "PersonalSpaceGenesis", empowered ? 2 : 1)) {
                            entity = owner, gameObject = owner.gameObject, attackerPosition = now,
                            targetPosition = ChaosReturnOrb.Center(target), damage = Mathf.RoundToInt((infall || age >= 9f ? 24 : 15) * power),
                            isDamageOverride = true, elementType = element, subElementType = element,
                            canHitStun = false, knockbackMultiplier = 0f,
                            burnChance = world == WorldKind.Fire ? 1 : 0, burnLevel = 1,
                            freezeChance = world == WorldKind.Ice ? 1 : 0,
                            shockChance = world == WorldKind.Storm ? 1 : 0, shockLevel = 1,
                            chaosChance = world == WorldKind.Chaos ? 1 : 0, chaosLevel = 1
                        };
                        target.health.TakeDamage(info, owner, true);
                        // The side effects and the sound run only if the target survived the hit.
                        if (target != null && target.health != null && target.health.CurrentHealthValue > 0)
                        {
                            if (world == WorldKind.Wind) OrbitalGale.Apply(target);
                            if (world == WorldKind.Time) RiftBladeStunEffect.Apply(target, 1f);
                            if (world == WorldKind.Rock
                                && target.GetComponent<ClockElderActor>() == null)
                                GravityPullUtility.TryPushDisplacement(
                                    target, center, 1.8f);
                            SoundManager.PlayWithDistAndSPR("ImpactChaos", now, 0.32f);
                        }
                    }
                foreach (var prop in scenery)
                    if (SceneryHits.Valid(prop) && Contact(p, prop, now, age))
                        SceneryHits.Hit(owner, prop, now, "PersonalSpaceGenesis",
                            empowered ? 2 : 1,
                            Mathf.RoundToInt(10 * power));
                // previous is updated last, after every Contact call, because Contact measures the
                // sweep from the old position.
                p.previous = now;
            }
        }

        /// <summary>
        /// Tests the segment from the last position to pos, not just the endpoint, so a fast planet
        /// cannot pass through a target between frames.
        /// </summary>
        private static bool Contact(Planet p, Entity target, Vector2 pos, float age)
        {
            if (p.nextHit.TryGetValue(target, out float cooldown) && age < cooldown) return false;
            var point = ChaosReturnOrb.Center(target);
            var delta = pos - p.previous;
            // This is the projection of the target onto the segment, clamped to its ends. The Max
            // guard avoids dividing by zero on a zero-length step, which makes along 0 and nearest
            // the old position.
            float along = Mathf.Clamp01(Vector2.Dot(point - p.previous, delta) / Mathf.Max(.000001f, delta.sqrMagnitude));
            var nearest = p.previous + along * delta;
            // For a diameter of 0.96, the strike reach is 0.48 + 0.39 = 0.87.
            float strike = p.diameter * .5f + .39f;
            if ((nearest - point).sqrMagnitude > strike * strike) return false;
            // A contact whose line to the target fails the wall-layer check does not count.
            if (!Globals.CheckLine(nearest, point, ChaosCollisions.layerUpperWall)) return false;
            // A successful hit blocks this planet from hitting the same target for 1.2 s of age.
            p.nextHit[target] = age + 1.2f;
            return true;
        }
    }

    /// <summary>
    /// One slow per actor; applying it again resets the timer instead of adding a second modifier.
    /// </summary>
    internal sealed class OrbitalGale : MonoBehaviour
    {
        private Entity target;
        private float remaining;
        /// <summary>
        /// The speed modifier is a -0.4 multiplier, added once on creation and removed in
        /// OnDisable.
        /// </summary>
        private readonly NumVarStatMod slow = new NumVarStatMod("PersonalSpaceGenesis.Gale", -.4f, 10, VarStatModType.PercentMultiplication);
        internal static void Apply(Entity actor, float seconds = 2f)
        {
            if (actor.movement == null) return;
            var current = actor.GetComponent<OrbitalGale>();
            if (current == null)
            {
                current = actor.gameObject.AddComponent<OrbitalGale>();
                current.target = actor;
                actor.movement.moveSpeedStat.AddMod(current.slow);
            }
            current.remaining = seconds;
        }
        private void Update()
        {
            // The countdown pauses while ChaosTimeStop is active.
            if (!ChaosTimeStop.Active) remaining -= UnityEngine.Time.deltaTime;
            if (remaining <= 0f) Destroy(this);
        }
        private void OnDisable()
        {
            if (target != null && target.movement != null) target.movement.moveSpeedStat.RemoveMod(slow);
            // Destroying the component triggers OnDisable, which removes the modifier. The
            // component is destroyed when its object goes inactive, so it cannot resume later with
            // the modifier already removed.
            if (!gameObject.activeInHierarchy) Destroy(this);
        }
    }
}
