/*
 * Runs one live gate pair per player: Spawn places an entry gate just ahead along the aim and an
 * exit gate where a cast toward the far wall ends, replacing any earlier pair through
 * FoldGateHostRef. Each physics step, FixedUpdate counts the lifetime down, turns the exit gate to
 * the owner's current aim and scans both gate mouths. Any projectile it finds is moved out of the
 * other gate along a direction from FoldGateMath, with FoldGateProjectileTag limiting repeats. On
 * the signature cast a coroutine shuttles a damaging orb between the gates, fires a piercing beam
 * from the exit gate and destroys the pair.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    internal sealed class FoldGatePair : MonoBehaviour
    {
        private const float GateLifetime = TimeSpaceConfig.FoldGateDurationNormal;
        private const float EmpoweredGateLifetime = TimeSpaceConfig.FoldGateDurationEmpowered;
        /// <summary>
        /// Minimum seconds between two transfers of one shot; with the two-transfer cap it stops a
        /// shot bouncing between the mouths.
        /// </summary>
        private const float TransferCooldown = TimeSpaceConfig.FoldGateTransferCooldown;
        /// <summary>
        /// Puts a moved shot's centre past the 0.275 half-depth of the exit mouth's scan box.
        /// </summary>
        private const float ExitOut = 0.3575f;
        private const int CannonPasses = TimeSpaceConfig.FoldGateCannonPasses;
        private const float CannonPassSeconds = TimeSpaceConfig.FoldGateCannonTotalTime;
        private const float CannonAccelRatio = TimeSpaceConfig.FoldGateCannonAccelRatio;
        /// <summary>
        /// Sweep radius in tiles for orb hits on enemies and scenery.
        /// </summary>
        private const float CannonProjectileRadiusTiles = 0.75f;

        // Scratch for the gate mouth scan; use only in same-frame OverlapBoxNonAlloc.
        private readonly Collider2D[] scanBuf = new Collider2D[64];

        private Player owner;
        private Vector2 posA, posB;
        private Vector2 facingA, facingB;
        /// <summary>
        /// Seconds left on the ordinary lifetime; not decremented while the cannon runs.
        /// </summary>
        private float remaining;
        private bool empowered;
        private bool cannonRunning;
        /// <summary>
        /// Active scene at spawn; a later change of active scene ends the pair.
        /// </summary>
        private Scene activeScene;
        private SpriteRenderer gateAVisual, gateBVisual;

        internal static FoldGatePair Spawn(Player player, Vector2 origin, Vector2 aim, bool isEmpowered, bool launchSignatureCannon)
        {
            Vector2 dir = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
            Vector2 entry = origin + dir * 1.45f;
            // When CheckLine fails for the 1.45 step, the entry falls back to 0.65 from the
            // origin.
            if (!Globals.CheckLine(origin, entry, ChaosCollisions.layerUpperWall)) entry = origin + dir * 0.65f;
            Vector2 farTarget = entry + dir * TimeSpaceConfig.FoldGateSeparation;
            // The exit is the linecast result toward a point 5.2 past the entry, pulled back 0.45
            // along the aim.
            Vector2 exit = Globals.GetLinecastVector(entry, farTarget, ChaosCollisions.layerUpperWall) - dir * 0.45f;
            if ((exit - entry).sqrMagnitude < 1f)
            {
                // When the player is close to a wall, farTarget can also hit close to entry.
                // Try the orthogonal axis before giving up.
                Vector2 side = new Vector2(-dir.y, dir.x);
                Vector2 alternate = Globals.GetLinecastVector(origin, origin + side * 2.5f, ChaosCollisions.layerUpperWall);
                // The sideways cast starts from the origin, not the entry; if its result is also
                // within 1 unit of the entry, no pair is made and Cast simply has no effect.
                if ((alternate - entry).sqrMagnitude < 1f) return null;
                exit = alternate;
            }

            var host = player.GetComponent<FoldGateHostRef>();
            // One pair per player: an earlier pair is destroyed before this one is built.
            if (host != null && host.Active != null) Object.Destroy(host.Active.gameObject);
            var go = new GameObject("SpaceFoldGatePair");
            // The root sits midway only as a parent for the visuals; the gate positions used by
            // scans and the cannon are posA and posB.
            go.transform.position = (entry + exit) * 0.5f;
            var pair = go.AddComponent<FoldGatePair>();
            pair.owner = player;
            pair.posA = entry;
            pair.posB = exit;
            pair.facingA = dir;
            // Both facings start as the cast aim; only facingB is later re-aimed in FixedUpdate.
            pair.facingB = dir;
            pair.empowered = isEmpowered;
            pair.remaining = isEmpowered ? EmpoweredGateLifetime : GateLifetime;
            pair.activeScene = SceneManager.GetActiveScene();
            pair.gateAVisual = CreateGateVisual(go.transform, "FoldGateEntry", entry, dir, new Color(0.49f, 0.78f, 0.99f, 0.94f));
            pair.gateBVisual = CreateGateVisual(go.transform, "FoldGateExit", exit, dir, new Color(0.89f, 0.56f, 0.98f, 0.94f));
            // The player's host component keeps the reference the next Spawn and the player's
            // OnDisable use to destroy this pair.
            if (host == null) host = player.gameObject.AddComponent<FoldGateHostRef>();
            host.Active = pair;
            SoundManager.PlayWithDistAndSPR("Teleport", entry, 0.6f);

            // Signature runs the cannon between the gates, then fires out the far gate.
            if (launchSignatureCannon)
            {
                pair.cannonRunning = true;
                // The coroutine runs on the pair, so destroying the pair's object also stops it.
                pair.StartCoroutine(pair.RunSignatureCannon());
            }
            return pair;
        }

        internal static SpriteRenderer CreateGateVisual(Transform parent, string name, Vector2 pos, Vector2 facing, Color tint)
        {
            // Builds a looping 12-frame gate sprite; rotation is reset to identity, so facing
            // shows only through flipX, which FixedUpdate sets on the exit gate.
            var visual = TimeSkillIds.Art(name, pos, TrialFrames.First("Gate", 12), tint, 2.9f);
            // World position is kept while parenting under the pair root, so the visual is
            // destroyed with the pair.
            visual.transform.SetParent(parent, true);
            visual.sortingLayerName = "Overlay";
            TrialFrames.Play(visual, "Gate", 12, 0.52f, true);
            visual.sortingOrder = 22;

            visual.transform.rotation = Quaternion.identity;
            return visual;
        }

        private void FixedUpdate()
        {
            // Owner loss, death, deactivation or a scene change ends the pair before any timer or
            // scan runs.
            if (owner == null || owner.IsDead || !owner.gameObject.activeInHierarchy || SceneManager.GetActiveScene() != activeScene) { Destroy(gameObject); return; }
            // During a time stop nothing counts down and no shot is moved.
            if (ChaosTimeStop.Active) return;

            // The signature cannon governs its own lifetime; the ordinary
            // timer must not strand the launch VFX mid-travel.
            if (!cannonRunning)
            {
                remaining -= Time.fixedDeltaTime;
                if (remaining <= 0f) { Destroy(gameObject); return; }
            }

            // The exit keeps tracking the owner's resolved aim while the pair is active.
            Vector2 liveAim = BorrowPositionState.ResolveAimVector(owner, Vector2.zero);
            if (liveAim.sqrMagnitude > 0.01f)
            {
                facingB = liveAim.normalized;
                gateBVisual.flipX = facingB.x < 0f;
            }
            // A shot moved by the first scan lands in B's mouth, but its fresh LastTransferTime
            // makes the second scan skip it instead of sending it straight back.
            ScanGate(posA, facingA, posB, facingB);
            ScanGate(posB, facingB, posA, facingA);
        }

        /// Transfers projectiles standing in this gate's mouth out the other gate.
        /// Per-projectile cooldown + a 2-transfer cap keep a moving shot from
        /// looping forever.
        private void ScanGate(Vector2 entryPos, Vector2 entryFacing, Vector2 exitPos, Vector2 exitFacing)
        {
            // The box is 0.55 deep along the gate facing and 1.35 wide across it, rotated to the
            // facing angle.
            var size = new Vector2(TimeSpaceConfig.FoldGateThickness, TimeSpaceConfig.FoldGateWidth);
            float angle = Mathf.Atan2(entryFacing.y, entryFacing.x) * Mathf.Rad2Deg;
            // At most 64 colliders are read per mouth per step.
            int n = Physics2D.OverlapBoxNonAlloc(entryPos, size, angle, scanBuf);
            float now = Time.time;

            for (int i = 0; i < n; i++)
            {
                var col = scanBuf[i];
                // The buffer is reused; clear each slot so a stale collider
                // can't be re-read on a later frame.
                scanBuf[i] = null;
                if (col == null) continue;
                // Several colliders of one projectile can be found; after the first one moves it,
                // the tag's cooldown skips the rest this step.
                var shot = col.GetComponentInParent<Projectile>();
                if (shot == null || !shot.isActiveAndEnabled || !shot.gameObject.activeInHierarchy) continue;
                if (shot.GetComponent<BorrowedShot>() != null) continue; // Three Borrowed Seconds' own shot

                FoldGateProjectileTag tag = shot.GetComponent<FoldGateProjectileTag>();
                // Skips the cannon orb, shots the borrow path claimed this frame and shots moved
                // within the last 0.18s; a missing tag means the shot has never been moved.
                if (tag != null && (tag.IsSignatureCannonOrb || tag.BorrowClaimedFrame == Time.frameCount || now - tag.LastTransferTime < TransferCooldown)) continue;
                if (tag == null) tag = shot.gameObject.AddComponent<FoldGateProjectileTag>();
                // After two transfers a shot passes gates untouched until OnDisable resets its
                // tag.
                if (tag.TransferCount >= TimeSpaceConfig.FoldGateMaxNormalTransfers) continue; // transfer cap
                // This frame stamp is what IsProtectedFromBorrow checks.
                tag.GateClaimedFrame = Time.frameCount;
                tag.LastTransferTime = now;
                tag.TransferCount++;

                // Direction prefers rigidbody velocity and falls back to moveVector when there is
                // no body or it is nearly still.
                Vector2 inVel = (shot.rigidbody2D != null && shot.rigidbody2D.velocity.sqrMagnitude > 0.001f)
                    ? shot.rigidbody2D.velocity
                    : shot.moveVector;
                // Speed and moveVector length are read before the move so each is restored at its
                // own magnitude along the new direction.
                float speed = shot.rigidbody2D != null ? shot.rigidbody2D.velocity.magnitude : 0f;
                float moveMag = shot.moveVector.magnitude;

                Vector2 outDir = FoldGateMath.TransformDirection(inVel, entryFacing, exitFacing);
                // The spawn point follows the exit facing, not outDir, so a shot always appears in
                // front of the exit mouth.
                Vector2 spawn = exitPos + exitFacing.normalized * ExitOut;

                shot.transform.position = new Vector3(spawn.x, spawn.y, shot.transform.position.z);
                if (shot.rigidbody2D != null)
                {
                    shot.rigidbody2D.position = spawn;
                    // A body at rest keeps zero velocity; only moveVector gets the new heading.
                    if (speed > 0.001f) shot.rigidbody2D.velocity = outDir * speed;
                }
                // With no moveVector length the unit direction is stored, so the shot still points
                // the new way.
                shot.moveVector = (moveMag > 0.001f) ? outDir * moveMag : outDir;
                // Knockback from the shot now pushes along the exit direction.
                if (shot.attackBox != null) shot.attackBox.knockbackOverwriteVector = outDir;
                shot.HandlePointTowardMoveVector();

                ChaosBurst.Spawn(entryPos, 3);
                ChaosBurst.Spawn(spawn, 3);
                SoundManager.PlayWithDistAndSPR("Teleport", spawn, 0.35f);
            }
        }

        /// <summary>
        /// Runs 12 passes, even ones A to B and odd ones B to A, timed by ComputePassDurations;
        /// each pass hits every nearby enemy and scenery piece at most once with damage rising 15%
        /// a pass, then the exit gate fires FirePiercingCannon. The finally removes the orb and the
        /// pair whether the loop completes or breaks off.
        /// </summary>
        private IEnumerator RunSignatureCannon()
        {
            var orb = TimeSkillIds.Art("FoldGateCannonOrb", posA, FlameArt.MakeOrb(), new Color(0.92f, 0.62f, 1f, 1f), 0.72f);
            orb.transform.SetParent(transform, true);
            orb.sortingOrder = 26;
            try
            {
                float[] passTimes = FoldGateMath.ComputePassDurations(CannonPasses, CannonPassSeconds, CannonAccelRatio);
                for (int pass = 0; pass < passTimes.Length; pass++)
                {
                    // Owner loss or a scene change stops the signature without the beam; the
                    // finally still cleans up.
                    if (owner == null || owner.IsDead || SceneManager.GetActiveScene() != activeScene) yield break;
                    Vector2 from = pass % 2 == 0 ? posA : posB;
                    Vector2 to = pass % 2 == 0 ? posB : posA;
                    float passTime = passTimes[pass];
                    float t = 0f;
                    var portal = PoolManager.GetPoolItem<AnimEffect>("ChaosPortal");
                    if (portal != null) portal.Play(from, "Spawn");
                    SoundManager.PlayWithDistAndSPR("ChaosBall", from, 0.45f + pass * 0.08f);
                    bool flashed = false;
                    Vector2 prev = from;
                    // struck is fresh each pass and shared with the scenery sweep, so one target
                    // can be hit once per pass, up to 12 times.
                    var struck = new HashSet<Entity>();
                    // Candidates are gathered once per pass in a circle over the segment plus 1.5;
                    // gates 4 apart give radius 3.5. Enemies that arrive later in the pass are not
                    // considered.
                    var candidates = TrialCombat.Nearby(owner, (from + to) * 0.5f, Vector2.Distance(from, to) * 0.5f + 1.5f);
                    // Accelerating: each later pass crosses the gap faster (geometric
                    // durations above), while every hit stays swept along the segment.
                    while (t < passTime)
                    {
                        if (owner == null || owner.IsDead || SceneManager.GetActiveScene() != activeScene) yield break;
                        // A time stop freezes the orb without advancing t.
                        if (ChaosTimeStop.Active) { yield return null; continue; }
                        t += Time.deltaTime;
                        // A long frame moves the orb further, but the sweep from prev to cur still
                        // covers the skipped stretch.
                        float c = Mathf.Clamp01(t / passTime);
                        Vector2 cur = Vector2.Lerp(from, to, c);
                        foreach (Entity enemy in candidates)
                        {
                            // An enemy is hit when its centre lies within 0.75 tiles of this
                            // frame's swept segment.
                            if (!TrialCombat.Target(owner, enemy) || struck.Contains(enemy) || TimeSkillIds.SegmentDistance(ChaosReturnOrb.Center(enemy), prev, cur) >= CannonProjectileRadiusTiles) continue;
                            struck.Add(enemy);
                            // Damage is 10, or 14 empowered, times 1.15^pass, rounded: pass 0
                            // gives 10, pass 5 gives 20, pass 11 gives 47 (65 empowered).
                            TrialCombat.Hit(owner, enemy, "PersonalSpaceFoldGate", Mathf.RoundToInt((empowered ? 14 : 10) * Mathf.Pow(1.15f, pass)), prev, empowered);
                        }
                        // Scenery along the swept segment takes the same pass damage.
                        SceneryHits.Strike(owner, prev, cur, CannonProjectileRadiusTiles, "PersonalSpaceFoldGate",
                            empowered ? 2 : 1, Mathf.RoundToInt((empowered ? 14 : 10) * Mathf.Pow(1.15f, pass)), struck, false);
                        prev = cur;
                        if (orb != null)
                        {
                            orb.transform.position = cur;
                            // The orb grows 0.08 per pass, from 0.72 on the first to 1.6 on the
                            // last.
                            orb.transform.localScale = Vector3.one * (0.72f + pass * 0.08f);
                        }
                        // One plasma trace per pass, once the orb is past 40% of the way.
                        if (!flashed && c > 0.4f)
                        {
                            flashed = true;
                            ArcanaPixels.PlasmaTrace(from, cur);
                        }
                        yield return null;
                    }
                    ChaosBurst.Spawn(to, 4 + pass);
                }

                // Launch: a piercing cannon straight out the far gate (aimed, backwards-resolved).
                if (owner != null && !owner.IsDead && SceneManager.GetActiveScene() == activeScene)
                {
                    // The exit facing is the fallback input when resolving the beam's aim.
                    Vector2 aim = BorrowPositionState.ResolveAimVector(owner, facingB);
                    FirePiercingCannon(posB, aim);
                }
            }
            finally
            {
                if (orb != null) Destroy(orb.gameObject);
                cannonRunning = false;
                Destroy(gameObject);
            }
        }

        /// Piercing cast — linecast to range/wall, then damage scenery and every
        /// hittable enemy near the segment between the cast and the endpoint.
        private void FirePiercingCannon(Vector2 origin, Vector2 aimDir)
        {
            Vector2 dir = aimDir.sqrMagnitude > 0.01f ? aimDir.normalized : Vector2.right;
            // The beam ends where GetLinecastVector reports for an 18-unit cast against upper
            // walls.
            Vector2 beamEnd = Globals.GetLinecastVector(origin, origin + dir * TimeSpaceConfig.FoldGateCannonLength, ChaosCollisions.layerUpperWall);

            BloodChain.EmitWire(origin, beamEnd, true);
            ArcanaPixels.CannonFlash(origin, beamEnd);
            PoolManager.GetPoolItem<ParticleEffect>("ChaosLightningBurst")?.Emit(6, origin);
            PoolManager.GetPoolItem<ParticleEffect>("ChaosLightningBurst")?.Emit(6, beamEnd);
            ChaosBurst.Spawn(origin, 10);
            float beamRadius = 0.725f;
            SceneryHits.Strike(owner, origin, beamEnd, beamRadius, "PersonalSpaceFoldGate", empowered ? 2 : 1, empowered ? 160 : 120);
            ChaosBurst.Spawn(beamEnd, 10);
            CameraController.ShakeCamera(0.28f, false);
            SoundManager.PlayWithDistAndSPR("ImpactChaos", origin, 0.95f);

            // Scenery is struck before this point, so a null enemy list leaves scenery damage and
            // visuals only.
            List<GameObject> pool = TimeCloneHooks.EnemiesOf(owner);
            if (pool == null) return;
            // seen stops one enemy listed by several objects from being hit twice.
            var seen = new HashSet<Entity>();
            for (int i = 0; i < pool.Count; i++)
            {
                GameObject go = pool[i];
                if (go == null) continue;
                Entity enemy = Entity.GetEntityFromObject(go);
                if (enemy == null || !seen.Add(enemy)) continue;
                if (!ChaosReturnOrb.IsEnemy(owner, enemy) || enemy.health == null
                    || enemy.health.CurrentHealthValue <= 0 || enemy.health.invulnerable) continue;
                Vector2 center = ChaosReturnOrb.Center(enemy);
                // An enemy is in the beam when its centre lies within 0.725 + 0.45 = 1.175 of the
                // segment.
                if (TimeSkillIds.SegmentDistance(center, origin, beamEnd) > beamRadius + 0.45f) continue;

                int damage;
                // Instant-kill targets take at least current health plus shield plus 999, and
                // never less than 9999.
                if (BossSafetyHelper.CanInstantKill(enemy))
                    damage = Mathf.Max(enemy.health.CurrentHealthValue + enemy.health.CurrentShieldValue + 999, 9999);
                else if (BossSafetyHelper.IsBossOrMiniBoss(enemy))
                {
                    if (BossSafetyHelper.IsInProtectedPhaseOrState(enemy)) continue;
                    // Other bosses drop to a chip of 5% of max health, rounded up and at least 1:
                    // max 2000 and current 1500 give chip 100 and damage 1400. A boss already at
                    // or below the chip takes nothing.
                    int max = Mathf.Max(1, Mathf.RoundToInt(enemy.health.healthStat.ModifiedValue));
                    int chip = Mathf.Max(1, Mathf.CeilToInt(max * TimeSpaceConfig.FoldGateBossMinHpPercent));
                    damage = Mathf.Max(0, enemy.health.CurrentHealthValue - chip);
                    if (damage <= 0) continue;
                }
                else damage = empowered ? 160 : 120;

                // Attack and knockback vectors both follow the beam direction, and the hit adds no
                // overdrive progress.
                var attack = new AttackInfo { entity = owner, gameObject = owner.gameObject, skillCategory = owner.skillCategory,
                    skillID = "PersonalSpaceFoldGate", skillLevel = empowered ? 2 : 1, elementType = ElementType.Chaos, subElementType = TimeBook.Element,
                    attackerPosition = origin, targetPosition = center, attackingVector = dir, knockbackVector = dir,
                    damage = damage, isDamageOverride = true, canHitStun = true, shakeCamera = true, odProgMultiplier = 0f };
                enemy.health.TakeDamage(attack, owner, true);
                ChaosBurst.Spawn(center, 8);
            }
        }
    }

    /// <summary>
    /// Sits on the player holding its current pair; Spawn reuses it, and disabling the player's
    /// object destroys that pair.
    /// </summary>
    internal sealed class FoldGateHostRef : MonoBehaviour
    {
        internal FoldGatePair Active;
        private void OnDisable()
        {
            if (Active != null) { Destroy(Active.gameObject); Active = null; }
        }
    }
}
