/*
 * Takes over an enemy projectile by hiding it and spawning a separate object that copies its look.
 * That object flies back at a quarter of the original damage toward the nearest enemy with a clear
 * line. The file also runs the slowing sand field cast by SandMarkState. BorrowedShot is built
 * either by Take from a live projectile or by FromReturn from a plain damage value, and it stays
 * idle until Launch or Scatter sets it flying. SandField is created only through Place; each
 * physics step it counts down, slows and hurts overlapping enemies, holds nearby actors under its
 * instance id, and detonates enemies that leave or remain at expiry.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TelveNia
{
    // A borrowed projectile flies back at a quarter of its damage, homes on the nearest reachable enemy and retires on impact.
    sealed class BorrowedShot : MonoBehaviour
    {
        Player owner;
        Entity target;
        AttackInfo hit;
        Vector2 direction;
        /// <summary>
        /// flightLeft is a lifetime in seconds that only drops on steps that actually run, so
        /// paused or held shots keep theirs; searchAfter is the Time.time before which a failed
        /// target search is not retried.
        /// </summary>
        float speed, searchAfter, flightLeft = 3;
        /// <summary>
        /// flying gates all movement; radial marks Space Genesis mode, which hits any enemy its
        /// path crosses instead of homing on one target.
        /// </summary>
        bool flying, radial;

        /// <summary>
        /// Applied in ReturnedDamage and rounded up, so any positive damage returns at least 1.
        /// </summary>
        internal const float DamageFraction = .25f;

        // The original projectile is hidden and retired; its sprite, rotation and material are copied.
        internal static BorrowedShot Take(Projectile shot, Player player)
        {
            SpriteRenderer source = shot.projectileSpriteRenderer;
            GameObject shim = new GameObject("Borrowed projectile");
            shim.transform.position = shot.transform.position;
            SpriteRenderer sprite = shim.AddComponent<SpriteRenderer>();
            // Without a usable source sprite, a tinted sand sprite at a fixed .35 scale is shown
            // instead.
            if (source != null && source.sprite != null)
            {
                sprite.sprite = source.sprite;
                sprite.sharedMaterial = source.sharedMaterial;
                sprite.color = source.color;
                sprite.flipX = source.flipX;
                sprite.flipY = source.flipY;
                sprite.sortingLayerID = source.sortingLayerID;
                sprite.sortingOrder = source.sortingOrder;
                shim.transform.rotation = source.transform.rotation;
                // lossyScale goes into localScale because the new object has no parent, so its
                // on-screen size matches the original.
                shim.transform.localScale = source.transform.lossyScale;
            }
            else
            {
                sprite.sprite = TimeArt.Sprite("sand");
                sprite.color = new Color(.65f, .88f, 1);
                shim.transform.localScale = Vector3.one * .35f;
            }

            BorrowedShot borrowed = shim.AddComponent<BorrowedShot>();
            borrowed.owner = player;
            // The shot reverses its current move vector; a zero move vector leaves direction zero,
            // so it stays put until a target sets a heading.
            borrowed.direction = -shot.moveVector.normalized;
            // Speed is the absolute original speed clamped to 10–30, so a still shot flies at 10
            // and a fast one at 30 at most.
            borrowed.speed = Mathf.Clamp(Mathf.Abs(shot.moveSpeed), 10, 30);
            Attack attack = shot.attackBox;
            // The copied attack is re-owned by the player and aimed only at enemy hurtboxes.
            // Damage is damageOverride when that is zero or more, otherwise the floored base
            // damage times damageModifier; it then goes through ReturnedDamage. For example, base
            // 30 with modifier 1.5 gives 45, returned as ceil(11.25) = 12.
            borrowed.hit = new AttackInfo(attack.atkInfo)
            {
                entity = player,
                gameObject = shim,
                attacker = player.skillCategory,
                atkObjID = shim.GetInstanceID(),
                skillCategory = player.skillCategory,
                skillID = "PersonalTimeBorrow",
                targetNames = new List<string> { Globals.enemyHBStr },
                damage = ReturnedDamage(attack.damageOverride >= 0 ? attack.damageOverride : Mathf.FloorToInt(attack.atkInfo.damage * attack.damageModifier))
            };
            // The key is built after the initializer because it reads skillLevel from the copied
            // info.
            borrowed.hit.attackInfoKey = player.skillCategory + "PersonalTimeBorrow" + borrowed.hit.skillLevel.ToString();
            SandActors.Track(borrowed);
            // The original is deactivated before it is handed to BorrowedProjectileCleanup.Retire,
            // so it stops updating this frame.
            shot.gameObject.SetActive(false);
            BorrowedProjectileCleanup.Retire(shot);
            return borrowed;
        }
        /// <summary>
        /// Builds a fresh chaos-element attack from a bare damage value at fixed speed 17, with no
        /// hit stun or camera shake, and marks the quartered damage as an override. It does not set
        /// flying, so Launch or Scatter must follow.
        /// </summary>
        internal void FromReturn(Player p, int damage, Vector2 aim)
        {
            owner = p;
            direction = aim;
            speed = 17;
            hit = new AttackInfo
            {
                entity = p,
                gameObject = gameObject,
                skillCategory = p.skillCategory,
                skillID = "PersonalTimeBorrow",
                atkObjID = gameObject.GetInstanceID(),
                attacker = p.skillCategory,
                damage = ReturnedDamage(damage),
                isDamageOverride = true,
                elementType = ElementType.Chaos,
                subElementType = ElementType.Chaos,
                canHitStun = false,
                shakeCamera = false
            };
            SandActors.Track(this);
        }
        /// <summary>
        /// Zero or negative damage gives 0; otherwise a quarter rounded up, e.g. 7 gives ceil(1.75)
        /// = 2.
        /// </summary>
        static int ReturnedDamage(int damage)
        {
            return damage <= 0 ? 0 : Mathf.CeilToInt(damage * DamageFraction);
        }

        // Space Genesis releases the projectile outward along the given direction.
        internal void Scatter(Vector2 aim)
        {
            direction = aim;
            radial = flying = true;
            // Clearing the target ends homing; radial steps never search for a new one.
            target = null;
            hit.skillID = "PersonalSpaceGenesis";
            hit.isDamageOverride = true;
            // The key is rebuilt so it matches the new skill id.
            hit.attackInfoKey = owner.skillCategory + "PersonalSpaceGenesis" + hit.skillLevel.ToString();
            // A scattered shot deals at least 1 and moves at least 14, even if its returned damage
            // rounded to 0 or its source was slow.
            hit.damage = Mathf.Max(1, hit.damage);
            speed = Mathf.Max(14, speed);
        }

        // Launching picks the nearest reachable enemy as target.
        internal void Launch()
        {
            flying = true;
            // The target may be null here; FixedUpdate keeps retrying the search.
            target = Nearest(owner, transform.position);
        }
        internal static bool Eligible(Player owner, Entity e)
        {
            // A null entity, health or collider fails the check rather than throwing; the owner,
            // dead, invulnerable and disabled-hurtbox entities never qualify.
            return e != null && e != owner && e.health != null && e.health.CurrentHealthValue > 0 && !e.health.invulnerable && e.hurtBoxCollider != null && e.hurtBoxCollider.isActiveAndEnabled;
        }
        internal static Entity Nearest(Player owner, Vector2 from)
        {
            Entity nearest = null;
            float distance = float.PositiveInfinity;
            List<GameObject> enemies = TimeCloneHooks.EnemiesOf(owner);
            // A null enemy list yields no target.
            if (enemies == null) return null;
            foreach (GameObject enemy in enemies)
            {
                if (enemy == null) continue;
                Entity e = Entity.GetEntityFromObject(enemy);
                if (!Eligible(owner, e)) continue;
                Vector2 center = ChaosReturnOrb.Center(e);
                // Squared distances avoid square roots. A closer enemy behind an upper wall or
                // obstacle fails CheckLine and is skipped, so a farther visible one can win.
                float d = (center - from).sqrMagnitude;
                if (d < distance && Globals.CheckLine(from, center, ChaosCollisions.layerUpperWallAndObst)) { nearest = e; distance = d; }
            }
            return nearest;
        }
        void FixedUpdate()
        {
            // During a global time stop, or while ChaosTimeStop holds this shot, neither movement
            // nor lifetime advances.
            if (!flying || ChaosTimeStop.Active || ChaosTimeStop.HeldActor(this)) return;
            // The lifetime decrement sits inside the condition and is skipped by short-circuit
            // once the owner is gone, which ends the shot anyway; flight lasts three seconds at
            // most.
            if (owner == null || owner.IsDead || (flightLeft -= Time.fixedDeltaTime) <= 0)
            {
                Destroy(gameObject); return;
            }
            // Space Genesis checks this step's path against every living enemy.
            Vector2 origin = transform.position;
            if (radial)
            {
                List<GameObject> enemies = TimeCloneHooks.EnemiesOf(owner);
                if (enemies != null)
                    foreach (GameObject enemy in enemies)
                    {
                        if (enemy == null) continue;
                        Entity e = Entity.GetEntityFromObject(enemy);
                        if (!Eligible(owner, e)) continue;
                        Vector2 center = ChaosReturnOrb.Center(e);
                        // An enemy is hit when its center lies within .47 of this step's travel
                        // segment and the line to it is clear. The first match takes the hit and
                        // ends the shot.
                        if (TimeSkillIds.SegmentDistance(center, origin, origin + direction * speed * Time.fixedDeltaTime) > .47f || !Globals.CheckLine(origin, center, ChaosCollisions.layerUpperWallAndObst)) continue;
                        hit.targetObjID = e.hurtBoxCollider.gameObject.GetInstanceID();
                        hit.attackerPosition = origin;
                        hit.targetPosition = center;
                        hit.knockbackVector = hit.attackingVector = direction;
                        e.health.TakeDamage(hit, owner, false);
                        Destroy(gameObject); return;
                    }
            }
            if (!radial && !Eligible(owner, target) && Time.time >= searchAfter)
            {
                // Without a valid target, the search repeats every tenth of a second.
                target = Nearest(owner, origin);
                searchAfter = Time.time + .1f;
            }
            // step is this frame's travel; e.g. speed 17 with a 0.02 s fixed step moves 0.34.
            float step = speed * Time.fixedDeltaTime;
            if (Eligible(owner, target))
            {
                Vector2 c = ChaosReturnOrb.Center(target); direction = (c - origin).normalized;
                // Impact needs the target center within one step and a clear line; otherwise the
                // shot just flies on along its updated heading.
                if ((c - origin).sqrMagnitude <= step * step && Globals.CheckLine(origin, c, ChaosCollisions.layerUpperWallAndObst))
                {
                    // Scenery between shot and target takes the hit first; when it does, the enemy
                    // is not damaged.
                    if (SceneryHits.Strike(owner, origin, c, .16f, "PersonalTimeBorrow", hit.skillLevel, hit.damage, null, true, hit))
                    {
                        Destroy(gameObject); return;
                    }
                    hit.targetObjID = target.hurtBoxCollider.gameObject.GetInstanceID();
                    hit.attackerPosition = origin;
                    hit.targetPosition = c;
                    hit.knockbackVector = hit.attackingVector = direction;
                    target.health.TakeDamage(hit, owner, false);
                    ChaosBurst.Spawn(c, 4); Destroy(gameObject); return;
                }
            }

            // Scenery in the path is struck before a wall can stop the projectile.
            Vector2 next = origin + direction * step;
            if (SceneryHits.Strike(owner, origin, next, .16f, radial ? "PersonalSpaceGenesis" : "PersonalTimeBorrow", hit.skillLevel, hit.damage, null, true, hit))
            {
                Destroy(gameObject); return;
            }
            // A blocked line ends the shot before it moves, so it never passes a wall.
            if (!Globals.CheckLine(origin, next, ChaosCollisions.layerUpperWallAndObst)) { Destroy(gameObject); return; }
            // A zero direction keeps the last rotation.
            if (direction != Vector2.zero) transform.right = direction;
            transform.position = next;
        }
    }

    // Places a field of slowing sand ahead of the caster, or toward the cursor with mouse aim.
    public sealed class SandMarkState : ChaosStandardState
    {
        public SandMarkState(FSM fsm, Player player) : base("PersonalTimeSand", fsm, player) { }
        protected override void Cast()
        {
            Vector2 origin = parent.transform.position;
            // TimeClone.NoFields can cancel the cast before any aiming.
            if (TimeClone.NoFields(parent)) return;
            // The default offset is 3.75 units along the input; zero input centers the field on
            // the caster.
            Vector2 offset = inputVector.normalized * 3.75f;
            // The playable form may cast at the cursor; a clone and other input keep the aim-based center.
            if (!TimeClone.IsClone(parent) && parent.inputDevice != null && parent.inputDevice.IsMouseAim && Camera.main != null)
                offset = Vector2.ClampMagnitude((Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition) - origin, 6);

            Vector2 center = Globals.GetLinecastVector(origin, origin + offset, ChaosCollisions.layerUpperWall);
            SandField.Place(parent, this, center);
        }
    }

    // A sand field slows enemies inside, counts their exposure and detonates them when they leave or it expires.
    sealed class SandField : MonoBehaviour
    {
        const string Status = "TimeSand";
        Player owner;
        int level;
        float radius, remaining = 2f;
        /// <summary>
        /// A key here marks an enemy that survived its entry hit, with its seconds inside; the slow
        /// is added when the key is created and removed with it.
        /// </summary>
        readonly Dictionary<Entity, float> exposure = new Dictionary<Entity, float>();
        /// <summary>
        /// inside is rebuilt each step; touchedProps persists across steps for SceneryHits.Strike;
        /// counted lets each enemy raise Trapped only once per field.
        /// </summary>
        readonly HashSet<Entity> inside = new HashSet<Entity>(), touchedProps = new HashSet<Entity>(),
            counted = new HashSet<Entity>();
        readonly List<Entity> exiting = new List<Entity>();
        /// <summary>
        /// One modifier instance is shared by every slowed enemy; Place appends the field's
        /// instance id to its ID.
        /// </summary>
        readonly NumVarStatMod slow = new NumVarStatMod("TimeSand", -.45f, 10, VarStatModType.PercentMultiplication, false);
        /// <summary>
        /// NonAlloc queries return at most the array length, so colliders beyond 64 here, or 192
        /// below, are ignored that step.
        /// </summary>
        readonly Collider2D[] hits = new Collider2D[64];
        /// <summary>
        /// held lists actors this field held last step, so it can release the ones that left.
        /// </summary>
        readonly HashSet<MonoBehaviour> held = new HashSet<MonoBehaviour>();
        readonly Collider2D[] actors = new Collider2D[192];
        readonly HashSet<MonoBehaviour> nearby = new HashSet<MonoBehaviour>();
        /// <summary>
        /// Destroy finishes at frame end, so expired stops further steps after the field detonates.
        /// </summary>
        bool expired;
        SpriteRenderer glass;
        CastingCircle circle;
        float age;
        readonly Transform[] grains = new Transform[13];
        readonly Vector2[] landings = new Vector2[13];
        /// <summary>
        /// Paired with SandActors.Close in OnDestroy.
        /// </summary>
        void Awake() { SandActors.Open(); }
        internal static void Place(Player p, SandMarkState skill, Vector2 origin)
        {
            // The field's size follows the caster's sprite height, capped at the default, and grows with empowerment and RadiusBonus.
            float spriteHeight = p.spriteRenderer != null ? p.spriteRenderer.bounds.size.y : 0;
            const float defaultSize = 3.5f;
            // For example, sprite height 2 gives radius 1, or 1.5 when empowered; height 5 is
            // capped at 3.5, giving 1.75. A RadiusBonus of .7 multiplies the radius by 1.2.
            float size = spriteHeight > .01f ? Mathf.Min(defaultSize, spriteHeight) : defaultSize;
            float radius = size * .5f * (skill.IsEmpowered ? 1.5f : 1) * (1 + TimeSkillGrowth.For(p).RadiusBonus / defaultSize);
            SpriteRenderer visual = TimeSkillIds.Art("Sand Mark", origin, TimeArt.Sprite("sandfield"), Color.white, radius * 2);
            visual.sortingOrder = -2;
            if (ElderContrast.Hostile(p)) ElderContrast.Ring(visual.transform, radius * 2.08f, false);
            SandField field = visual.gameObject.AddComponent<SandField>();
            // Level 2 marks an empowered field; it selects prop damage 33 over 22 and is passed to
            // every Hurt call.
            field.owner = p; field.radius = radius; field.level = skill.IsEmpowered ? 2 : 1;
            // Lasts 2 s, or 3 s empowered, plus TimeWardrobe.TimeStopBonus.
            field.remaining = (skill.IsEmpowered ? 3f : 2f) + TimeWardrobe.TimeStopBonus(p);
            field.circle = CastingCirclePool.Spawn("DrawInsideOut", origin, true, visual.gameObject, false, false, 0, radius, radius,
                new Color(.75f, .42f, 1, .88f), .18f);
            field.slow.ID = "TimeSand" + field.GetInstanceID();
            // Decorative grains are laid out on a golden-angle spiral.
            for (int i = 0; i < field.grains.Length; i++)
            {
                // The square root of the index fraction spreads grains evenly by area, within 93%
                // of the radius.
                float angle = i * 2.39996f, ring = radius * Mathf.Sqrt((i + .5f) / field.grains.Length) * .93f;
                field.landings[i] = origin + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring;
                // Grain sizes cycle through .16, .19 and .22.
                SpriteRenderer grain = TimeSkillIds.Art("Falling sand", field.landings[i], TimeArt.Sprite("sand"), new Color(1, .86f, .61f, .9f), .16f + i % 3 * .03f);
                grain.transform.SetParent(visual.transform, true);
                field.grains[i] = grain.transform;
            }
            // With the twin-neck relic an hourglass stands at the center; a basic attack on it detonates the field.
            if (TimeRelics.Has(p, "TimeTwinNeck"))
                field.glass = TimeSkillIds.Art("Sand Mark Hourglass", origin, TimeArt.Sprite("hourglass"), Color.white, .6f);
        }
        void FixedUpdate()
        {
            if (expired) return;
            // A lost owner destroys the field without detonations; OnDestroy still lifts slows and
            // releases holds.
            if (owner == null || owner.IsDead) { Destroy(gameObject); return; }
            if (ChaosTimeStop.Active) return;
            // The field's clock and exposure stop during a time stop.
            remaining -= Time.fixedDeltaTime; age += Time.fixedDeltaTime;
            for (int i = 0; i < grains.Length; i++)
            {
                float phase = Mathf.Repeat(age * 1.6f + i * .277f, 1);
                // Each grain drops from .85 above its landing point to the point once per 1/1.6 s
                // with slight sway; the .277 offset per index staggers them.
                grains[i].position = landings[i] + new Vector2(.12f * Mathf.Sin(phase * 3.1f + i), .85f * (1 - phase * phase));
            }
            SceneryHits.Strike(owner, transform.position, transform.position, radius, "PersonalTimeSand", level, level == 2 ? 33 : 22, touchedProps);
            nearby.Clear();
            SandActors.Collect(transform.position, radius, owner, nearby);
            // Projectiles inside are tracked and held but never hurt; only living, non-exempt
            // entities join them.
            int count = Physics2D.OverlapCircleNonAlloc(transform.position, radius, actors);
            for (int i = 0; i < count; i++)
            {
                Projectile projectile = actors[i].GetComponentInParent<Projectile>();
                if (projectile != null)
                { SandActors.Track(projectile); nearby.Add(projectile); continue; }
                Entity entity = actors[i].GetComponentInParent<Entity>();
                if (entity != null && !SandActors.Exempt(entity, owner) && entity.health != null && entity.health.CurrentHealthValue > 0)
                { SandActors.Track(entity); nearby.Add(entity); }
            }
            inside.Clear();
            foreach (MonoBehaviour item in nearby)
            {
                Entity enemy = item as Entity;
                // Only enemies of the owner are hurt, slowed or counted; other nearby actors are
                // held only.
                if (!ChaosReturnOrb.IsEnemy(owner, enemy)) continue;
                inside.Add(enemy);
                // The first frame inside deals the entry hit; the slow applies while the enemy stays.
                if (!exposure.ContainsKey(enemy))
                {
                    Vector2 position = ChaosReturnOrb.Center(enemy);
                    if (TimeSkillIds.Hurt(owner, enemy, "PersonalTimeSand", level, 1, transform.position))
                    { ChaosBurst.Spawn(position, 7); SoundManager.PlayWithDistAndSPR("ChaosBall", position, .4f); }
                    // An enemy killed by the entry hit gets no exposure entry, slow or detonation.
                    if (enemy == null || enemy.health.CurrentHealthValue <= 0) continue;
                }
                // was stays 0 on the first step, so exposure starts at one fixed step.
                if (!exposure.TryGetValue(enemy, out float was) && enemy.movement != null) enemy.movement.moveSpeedStat.AddMod(slow);
                exposure[enemy] = was + Time.fixedDeltaTime;
                // After .75 s inside, about 38 steps at 0.02 s, the enemy counts once toward
                // Trapped.
                if (exposure[enemy] >= .75f && counted.Add(enemy)) TimeSkillGrowth.For(owner).Trapped++;
            }
            // Actors that left are released; those still nearby are held again, except dead
            // enemies, which are freed from every area.
            foreach (MonoBehaviour actor in held.Where(m => !nearby.Contains(m)).ToArray())
            { ChaosTimeStop.ReleaseArea(actor, GetInstanceID()); }
            held.Clear();
            foreach (MonoBehaviour actor in nearby)
            {
                Entity enemy = actor as Entity;
                if (enemy != null && enemy.health != null && enemy.health.CurrentHealthValue <= 0)
                    ChaosTimeStop.ReleaseAllAreas(actor);
                else { ChaosTimeStop.HoldArea(actor, GetInstanceID()); held.Add(actor); }
            }
            exiting.Clear();
            // Enemies absent this step detonate at once, and all remaining ones do at expiry. They
            // are collected first because Detonate removes keys from exposure.
            foreach (KeyValuePair<Entity, float> pair in exposure) if (!inside.Contains(pair.Key) || remaining <= 0) exiting.Add(pair.Key);
            foreach (Entity enemy in exiting) Detonate(enemy);
            if (remaining <= 0)
            { expired = true; Destroy(gameObject); return; }
            if (glass == null) return;
            // A basic attack of the caster's own striking the hourglass detonates every exposed enemy.
            int objectCount = Physics2D.OverlapCircleNonAlloc(glass.transform.position, .55f, hits, 1 << ChaosCollisions.layerAttack);
            for (int i = 0; i < objectCount; i++)
            {
                Attack attack = hits[i].GetComponentInParent<Attack>();
                AttackInfo info = attack != null ? attack.atkInfo : null;
                // Only a basic skill of the owner's own skill category counts; other attacks pass
                // through the hourglass.
                Player.SkillState skill = info == null ? null : owner.GetSkill(info.skillID);
                if (skill != null && skill.isBasic && info.skillCategory == owner.skillCategory)
                {
                    // The keys are copied first because Detonate changes the dictionary.
                    exiting.Clear(); exiting.AddRange(exposure.Keys);
                    foreach (Entity enemy in exiting) Detonate(enemy);
                    expired = true; Destroy(gameObject); return;
                }
            }
        }
        void Detonate(Entity enemy)
        {
            // The entry is removed before the null check, so destroyed enemies are still cleared.
            float seconds = exposure[enemy]; exposure.Remove(enemy);
            if (enemy == null) return;
            if (enemy.movement != null) enemy.movement.moveSpeedStat.RemoveMod(slow);
            // The multiplier grows with time inside, capped at 4 s: 1 + seconds × .65, e.g. 2 s
            // gives 2.3 and 4 s or more gives 3.6.
            TimeSkillIds.Hurt(owner, enemy, "PersonalTimeSand", level, 1 + Mathf.Min(4, seconds) * .65f, transform.position);
            ChaosBurst.Spawn(ChaosReturnOrb.Center(enemy), 5);
        }
        void OnDestroy()
        {
            SandActors.Close();
            foreach (MonoBehaviour actor in held) ChaosTimeStop.ReleaseArea(actor, GetInstanceID());
            if (circle != null) circle.Reset(true);
            // Slows are lifted from enemies still exposed, covering owner loss, where no
            // detonation ran.
            foreach (Entity enemy in exposure.Keys) if (enemy != null && enemy.movement != null) enemy.movement.moveSpeedStat.RemoveMod(slow);
            if (glass != null) Destroy(glass.gameObject);
        }
    }
}
