/*
 * Turns damage the player sends back into a ring of homing orbs. Fire sizes the volley and starts
 * LaunchVolley on the owner, which builds one orb GameObject per slot. Each orb's Update then
 * drops stale targets, picks a target, steers toward it and moves, ending on impact, a wall,
 * scenery, timeout or the owner's death. The static collider buffer and orb sprite are shared by
 * all orbs.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    // Returned chaos becomes a guided orb: first toward the nearest flying threat, then out after a hostile target.
    internal sealed class ChaosReturnOrb : MonoBehaviour
    {
        /// <summary>
        /// Speed is in units per second; SeekRadius bounds the projectile search, and FindEnemy
        /// uses the same 14-unit reach.
        /// </summary>
        private const float Speed = 17f, SeekRadius = 14f;
        /// <summary>
        /// One buffer shared by every orb; a query keeps at most 96 colliders, and any beyond that
        /// are not seen.
        /// </summary>
        private static readonly Collider2D[] nearby = new Collider2D[96];
        private static Sprite sprite;
        private Player owner; private Entity enemy; private Projectile incoming;
        private Vector2 direction; private float releasedAt, echoDistance, nextSearch; private int damage; private string skillId;

        internal static void Fire(Player owner, Entity enemy, Vector2 aim, long returnedDamage, int orbDamage, int maxOrbs, string skillId)
        {
            // Ceiling division capped by maxOrbs: returned 250 with orbDamage 100 gives 1 +
            // 249/100 = 3 orbs. Returned 0 still gives 1, because -1/100 truncates to 0.
            int count = (int)System.Math.Min(maxOrbs, 1L + (returnedDamage - 1L) / orbDamage);
            // A near-zero aim falls back to the owner-to-enemy line, or straight up with no enemy.
            if (aim.sqrMagnitude < .001f) aim = enemy != null ? Center(enemy) - (Vector2)owner.hurtBoxTransform.position : Vector2.up;
            // Origin is captured once, so later batches still spawn from where the volley began
            // even if the owner has moved.
            float angle = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg; Vector3 origin = Center(owner);
            if (sprite == null) sprite = FlameArt.MakeOrb();
            // The coroutine runs on the owner, so it stops if the owner is destroyed or
            // deactivated.
            owner.StartCoroutine(LaunchVolley(owner, enemy, orbDamage, skillId, count, angle, origin));
        }

        // Large volleys must not consume the whole hit frame.
        private static IEnumerator LaunchVolley(Player owner, Entity enemy, int orbDamage, string skillId, int count, float startAngle, Vector3 origin)
        {
            // A pause/menu yields Time.deltaTime == 0, so wait until the game is live again
            // before releasing the next orb. Stop if the owner dies or the scene changes.
            Scene scene = SceneManager.GetActiveScene();
            for (int i = 0; i < count; i++)
            {
                // Orbs are released in batches of 48: with 100 orbs, 0–47 spawn now, 48–95 on the
                // next live frame, and 96–99 after that.
                if (i > 0 && i % 48 == 0)
                {
                    // A scene change also ends this wait, so the check below can stop the volley.
                    do { yield return null; } while (Time.deltaTime == 0f && SceneManager.GetActiveScene().Equals(scene));
                    if (owner == null || owner.health.CurrentHealthValue <= 0 || !SceneManager.GetActiveScene().Equals(scene)) yield break;
                }
                // Spreads the orbs evenly over a full circle that starts at the aim angle: 4 orbs
                // sit at +0, +90, +180 and +270 degrees.
                Vector2 dir = Quaternion.Euler(0, 0, startAngle + i * 360f / count) * Vector3.right;
                GameObject go = new GameObject("Chaos Reversal Orb") { transform = { position = origin + (Vector3)dir * .4f } };
                var renderer = go.AddComponent<SpriteRenderer>(); renderer.sprite = sprite;
                // Draws the orb one order above the owner's sprite on the same layer.
                renderer.sortingLayerID = owner.spriteRenderer.sortingLayerID; renderer.sortingOrder = owner.spriteRenderer.sortingOrder + 1;
                var orb = go.AddComponent<ChaosReturnOrb>(); orb.owner = owner; orb.enemy = enemy; orb.direction = dir;
                // releasedAt drives both the 4.5 s timeout and the 0.1 s straight flight before
                // steering starts.
                orb.releasedAt = Time.time; orb.damage = orbDamage; orb.skillId = skillId;
            }
        }
        // Return the target only when its current state can legally take damage.
        internal static Entity ResolveEnemy(Player owner, Entity source)
        {
            return IsEnemy(owner, source) ? source : null;
        }
        internal static bool IsEnemy(Player owner, Entity candidate)
        {
            // Rejects missing, inactive and dead candidates and the owner itself; anything that
            // passes must have health.
            if (candidate == null || candidate == owner || !candidate.gameObject.activeInHierarchy || candidate.health == null || candidate.health.CurrentHealthValue <= 0) return false;
            if (candidate is Player) return GameController.pvpOn;
            // Other players count only with pvp on; enemies count unless their GameObject is
            // listed in GameController.allies.
            return candidate is Enemy && (GameController.allies == null || !GameController.allies.Contains(candidate.gameObject));
        }
        internal static bool CanIntercept(Projectile projectile, Player owner)
        {
            // Skips projectiles that cannot be negated, reflected or already force-returned, and
            // any without a live attack box and attack info.
            if (projectile == null || !projectile.gameObject.activeInHierarchy || projectile.ignoreNegate || projectile.ignoreReflect || projectile.forcedReturn ||
                projectile.attackBox == null || !projectile.attackBox.gameObject.activeInHierarchy || projectile.attackBox.atkInfo == null) return false;
            AttackInfo info = projectile.attackBox.atkInfo;
            // Leaves the owner's own shots and its skill category alone; with pvp off, player
            // shots are never taken.
            if (projectile.parentEntity == owner || projectile.parentObject == owner.gameObject || info.entity == owner || info.skillCategory == owner.skillCategory ||
                (!GameController.pvpOn && (projectile.parentEntity is Player || info.entity is Player))) return false;
            // Only projectiles whose target names include one of the Globals ally strings are
            // taken, or the ffa string in pvp.
            return info.targetNames != null && (info.targetNames.Contains(Globals.allyHBStr) || info.targetNames.Contains(Globals.allyFCStr) ||
                (GameController.pvpOn && info.targetNames.Contains(Globals.ffaHBStr)));
        }

        private void Update()
        {
            Vector2 position = transform.position; float age = Time.time - releasedAt;
            // Timeout and owner checks run before the pause check, so they apply even while
            // paused.
            if (owner == null || !owner.gameObject.activeInHierarchy || owner.health.CurrentHealthValue <= 0 || age >= 4.5f) { Destroy(gameObject); return; }
            // Another effect can take the orb over; only this component is removed, so the
            // GameObject and its sprite stay for the catcher.
            if (HorizonShots.CatchReturn(this, damage, direction) || BorrowField.CatchReturn(this, damage, direction)) { enabled = false; Destroy(this); return; }
            // While paused the orb stays frozen in place.
            if (Time.deltaTime <= 0f) return;
            if (!IsEnemy(owner, enemy)) enemy = null;
            if (incoming != null && !CanIntercept(incoming, owner)) incoming = null;
            // The search is throttled to every 0.15 s and only runs with no target; a threat
            // projectile wins over an enemy.
            if (enemy == null && incoming == null && Time.time >= nextSearch)
            {
                nextSearch = Time.time + .15f; incoming = FindProjectile(position);
                if (incoming == null) enemy = FindEnemy(position);
            }
            // ElderMirror halves the speed and ends the orb after 6 units of travel.
            TimeClone clone = TimeClone.For(owner); float mirror = clone != null && clone.ElderMirror ? .5f : 1f;
            float step = Speed * Time.deltaTime * mirror;
            if (clone != null && clone.ElderMirror)
            {
                if ((echoDistance += step) >= 6f) { Destroy(gameObject); return; }
            }
            // For the first 0.1 s the orb flies straight so the ring can spread before homing.
            if (age >= .1f && (enemy != null || incoming != null))
            {
                Vector2 targetCenter = enemy != null ? Center(enemy) : (Vector2)incoming.attackBox.transform.position;
                Vector2 delta = targetCenter - position; float radius = enemy != null ? HitRadius(enemy) : .38f;
                // A hit needs the target within radius plus this frame's step and a clear line, so
                // orbs never hit through walls.
                if (delta.sqrMagnitude <= (radius + step) * (radius + step) && Physics2D.Linecast(position, targetCenter, ChaosCollisions.layerAllWall).collider == null)
                { Impact(position); return; }
                // Signed angle from the cross and dot products, clamped to 900 degrees per second:
                // at 60 fps that is 15 degrees per frame.
                float turnLimit = 900f * Time.deltaTime; float signedTurn = Mathf.Atan2(direction.x * delta.y - direction.y * delta.x, Vector2.Dot(direction, delta)) * Mathf.Rad2Deg;
                direction = Quaternion.Euler(0, 0, Mathf.Clamp(signedTurn, -turnLimit, turnLimit)) * direction;
            }
            Vector2 end = position + direction * step;
            // Moving into scenery that takes the hit uses up the orb.
            if (SceneryHits.Strike(owner, position, end, .18f, skillId, 1, damage)) { Destroy(gameObject); return; }
            if (Physics2D.Linecast(position, end, ChaosCollisions.layerAllWall).collider != null) { Destroy(gameObject); return; }
            transform.position = end;
        }

        private Projectile FindProjectile(Vector2 position)
        {
            // Starting at 14 squared keeps only candidates within the seek radius.
            Projectile best = null; float bestSq = SeekRadius * SeekRadius; int count = Physics2D.OverlapCircleNonAlloc(position, SeekRadius, nearby);
            for (int i = 0; i < count; i++)
            {
                // Clears the slot so the shared buffer keeps no stale references.
                Projectile candidate = nearby[i].GetComponentInParent<Projectile>(); nearby[i] = null;
                if (!CanIntercept(candidate, owner)) continue;
                Vector2 center = candidate.attackBox.transform.position; float sq = (position - center).sqrMagnitude;
                if (sq < bestSq && Physics2D.Linecast(position, center, ChaosCollisions.layerAllWall).collider == null) { bestSq = sq; best = candidate; }
            }
            return best;
        }

        private Entity FindEnemy(Vector2 position)
        {
            Entity best = null; float bestSq = SeekRadius * SeekRadius;
            foreach (GameObject go in GameController.enemies)
            {
                if (go == null) continue;
                Entity candidate = go.GetComponent<Entity>(); if (!IsEnemy(owner, candidate)) continue;
                Vector2 center = Center(candidate); float sq = (position - center).sqrMagnitude;
                if (sq < bestSq && Physics2D.Linecast(position, center, ChaosCollisions.layerAllWall).collider == null) { bestSq = sq; best = candidate; }
            }
            return best;
        }

        private void Impact(Vector2 position)
        {
            if (enemy != null)
            {
                // Deals exactly damage through the override, with no hit stun, no camera shake and
                // odProgMultiplier at zero.
                enemy.health.TakeDamage(new AttackInfo { entity = owner, gameObject = owner.gameObject, skillCategory = owner.skillCategory, skillID = skillId,
                    elementType = ElementType.Normal, subElementType = ElementType.Normal, attackerPosition = position, targetPosition = Center(enemy), damage = damage,
                    isDamageOverride = true, canHitStun = false, shakeCamera = false, odProgMultiplier = 0 }, owner);
            }
            else
            {
                // Cancels the threat projectile instead of dealing damage.
                incoming.ResetProjectile();
                SoundManager.PlayWithDistAndSPR("ImpactReflect", position, 1f);
            }
            ChaosBurst.Spawn(position, 4);
            Destroy(gameObject);
        }
        internal static Vector2 Center(Entity entity)
        {
            // Uses the active hurt box bounds centre, then the hurt box transform, then the
            // entity's own position.
            return entity.hurtBoxCollider != null && entity.hurtBoxCollider.isActiveAndEnabled ? (Vector2)entity.hurtBoxCollider.bounds.center :
                (Vector2)(entity.hurtBoxTransform != null ? entity.hurtBoxTransform.position : entity.transform.position);
        }
        private static float HitRadius(Entity entity)
        {
            // Clamped half-width: an extent of 1.0 gives 0.72, and 0.1 gives 0.3.
            return entity.hurtBoxCollider == null ? .35f : Mathf.Clamp(entity.hurtBoxCollider.bounds.extents.x, .3f, .72f);
        }
    }
}
