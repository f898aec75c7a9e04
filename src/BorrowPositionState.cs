/*
 * Implements a charge-based skill that swaps the player's position with an aimed enemy, ally,
 * summon or anchor, plus a per-player helper component that tracks the target and the player's
 * last walkable footing. BorrowPositionState.IsReady picks and locks a target through
 * FindValidSwapTarget, and Cast rechecks it, validates both landing spots and then moves both
 * bodies. The swap damages and stuns hostile targets, and it can heal friendly ones.
 * BorrowPosReticle rescans every few frames to show a marker and records safe footing, which
 * ReturnLanding uses when the player stands off the floor. The static candidate caches are shared
 * by every instance and refresh at most four times per unscaled second.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    // Dash skill that swaps positions with the aimed target.
    public sealed class BorrowPositionState : ChaosStandardState
    {
        /// <summary>
        /// Cached scene-wide registries filled by SwapCandidates. Being static, they are shared by
        /// all players' instances and can hold destroyed objects until the next refresh, so every
        /// use checks for null.
        /// </summary>
        private static BasicMinion[] minions;
        private static TimeClone[] clones;
        private static IceDecoy[] decoys;
        private static float nextRegistryRefresh;
        /// <summary>
        /// Target chosen in IsReady and consumed once in Cast, so the cast uses the target that was
        /// shown at readiness time.
        /// </summary>
        private Component lockedTarget;
        /// <summary>
        /// Frame of the last completed swap; TryAtLedge refuses to act again in that same frame.
        /// </summary>
        private int lastSwapFrame = -1;
        private float nextKnot;
        /// <summary>
        /// Counts completed swaps only. TryAtLedge compares it before and after a transition to
        /// learn whether a swap really happened.
        /// </summary>
        private int successfulCasts;

        public BorrowPositionState(FSM fsm, Player player)
            : base("PersonalSpaceBorrowPosDash", fsm, player)
        {
            isUnlocked = true; isProjectileSkill = true;
            SetAnimTimes(0f, 0f, 0.02f, 0.06f, 0.08f, 0.1f);
            // Cooldown is started manually in Cast after validation, so a cast that finds no valid
            // target or landing costs no charge.
            startCooldownOnEnter = false;
            disableStartCooldown = true;
            InitChargeSkillSettings(TimeSpaceConfig.BorrowPosChargesNormal, 0f, skillData, this);
            BorrowPosReticle.Attach(player, this);
        }

        internal static SkillStats CreateStats()
        {
            SkillStats s = new SkillStats();
            s.ID = new string[] { "PersonalSpaceBorrowPosDash" }; s.elementType = new string[] { "Chaos" };
            s.subElementType = new string[] { "Chaos" }; s.targetNames = new string[] { Globals.enemyHBStr };
            s.cooldown = new float[] { TimeSpaceConfig.BorrowPosCooldownNormal, TimeSpaceConfig.BorrowPosCooldownEmpowered }; s.duration = new float[] { 0.06f };
            s.damage = new int[] { 35, 35 }; return s;
        }

        public override void SetEmpowered(bool givenStatus, BoolVarStatMod givenMod)
        {
            // Records the charge cap before the level change so a rise in the cap can grant the
            // extra charges; it defaults to 2 when there is no charge cooldown.
            int previousMax = cooldownRef != null && cooldownRef.isChargeSkill ? cooldownRef.MaxChargeCount : 2;
            base.SetEmpowered(givenStatus, givenMod); SetSkillLevel(IsEmpowered ? 2 : 1);
            if (cooldownRef == null || !cooldownRef.isChargeSkill)
            {
                return;
            }
            int newMax = IsEmpowered ? TimeSpaceConfig.BorrowPosChargesEmpowered : TimeSpaceConfig.BorrowPosChargesNormal;
            cooldownRef.MaxChargeCount = newMax;
            // When the cap grows, the difference is added to current charges, capped at the new
            // max. For example, a previous max of 1 with 0 charges and a new max of 2 gives min(2,
            // 0+2-1) = 1. Otherwise charges are only clamped down to the cap.
            if (newMax > previousMax)
            {
                cooldownRef.chargeCount = Mathf.Min(newMax, cooldownRef.chargeCount + newMax - previousMax);
            }
            else
            {
                cooldownRef.chargeCount = Mathf.Min(newMax, cooldownRef.chargeCount);
            }
        }

        public override bool IsReady()
        {
            // A rooted body cannot swap, so readiness fails before any target search runs.
            ArmorMotion armor = parent != null ? parent.GetComponent<ArmorMotion>() : null; if (armor != null && armor.Rooted) { return false; }
            if (!base.IsReady()) { return false; }
            // Readiness needs an actual target. The search uses zero fallback input, so aim comes
            // from the mouse, the device aim stick or facing direction.
            lockedTarget = FindValidSwapTarget(parent, ResolveAimVector(parent, Vector2.zero));
            return lockedTarget != null;
        }

        protected override bool SpendCooldownOnExecute
        {
            get { return false; }
        }

        public override bool IsOverdriveReady()
        {
            return false;
        }

        protected override void Cast()
        {
            Vector2 aim = ResolveAimVector(parent, inputVector);
            // Clears the lock at once so a stale target is never reused by a later cast.
            Component selected = lockedTarget; lockedTarget = null;
            // The locked target may have died, moved or become protected since IsReady; in that
            // case the search runs again with the live input vector.
            if (!CanSwap(parent, selected)) { selected = FindValidSwapTarget(parent, aim); }
            Entity targetEntity = selected as Entity; ZeroStepAnchor anchor = selected as ZeroStepAnchor;
            if (selected == null) { SoundManager.PlayAudio("MenuError"); return; }
            Vector2 playerFrom = parent.rigidbody2D.position; Vector2 mover = Foot(selected);
            // If the player is standing off walkable floor, the target is sent to the remembered
            // safe footing instead of the player's current spot.
            Vector2 other = ReturnLanding(parent, playerFrom);
            if (!ValidateSwapSpots(other, mover)) { SoundManager.PlayAudio("MenuError"); return; }
            // Charge spending, the success counter and the frame stamp happen only after both
            // spots pass validation, so a failed cast changes none of them.
            StartCooldownTimer(-1f, true); successfulCasts++; lastSwapFrame = Time.frameCount;
            parent.movement.EndMovement(); parent.rigidbody2D.velocity = Vector2.zero;
            // Both rigidbody and transform are set so that code reading either one later in the
            // same frame sees the new position.
            parent.rigidbody2D.position = mover; parent.transform.position = new Vector3(mover.x, mover.y, parent.transform.position.z);
            if (targetEntity != null && targetEntity.rigidbody2D != null)
            {
                targetEntity.rigidbody2D.position = other; targetEntity.rigidbody2D.velocity = Vector2.zero;
            }
            TimeClone clone = targetEntity == null ? null : TimeClone.For(targetEntity);
            // Only certain clones get the swap displacement added to their offset. For a player at
            // (0,0) and a target at (5,0), other is (0,0), mover is (5,0), and SwapOffset grows by
            // (-5,0).
            if (clone != null && (clone.IsFourD || (clone.IsMirror && clone.Source != parent)))
            {
                clone.SwapOffset += other - mover;
            }
            if (anchor != null) { anchor.MoveFoot(other); }
            else { selected.transform.position = new Vector3(other.x, other.y, selected.transform.position.z); }
            // Anchors and companions take the friendly branch; every other target is treated as
            // hostile.
            if (anchor != null || IsCompanion(parent, targetEntity))
            {
                // The heal needs the relic and is limited to once every 8 seconds per skill
                // instance. It always heals the caster 6, and heals the other party 6 only if that
                // party is alive and is not the caster.
                if (Time.time >= nextKnot && TimeRelics.Has(parent, "TimePassageKnot"))
                {
                    nextKnot = Time.time + 8f; BloodLink.Heal(parent, 6);
                    Entity heal = anchor != null ? anchor.GetComponent<Player>() : targetEntity;
                    if (heal != null && heal != parent && heal.health != null && heal.health.CurrentHealthValue > 0)
                    { heal.health.RestoreHealth(6, true, false, false, true); }
                }
            }
            else
            {
                // Hostile targets take 35 damage, with the pre-swap position passed as the hit
                // origin.
                TrialCombat.Hit(parent, targetEntity, "PersonalSpaceBorrowPosDash", 35, playerFrom, IsEmpowered);
                if (!BossSafetyHelper.IsBossOrMiniBoss(targetEntity))
                {
                    // Non-boss targets are stunned for 2 seconds, or 3 when empowered, plus any
                    // bonus. Bosses and mini-bosses only take the hit.
                    RiftBladeStunEffect.Apply(targetEntity, (IsEmpowered ? 3f : 2f) + TimeWardrobe.TimeStopBonus(parent));
                }
            }
            BloodChain.EmitWire(playerFrom, mover, true);
            ChaosBurst.Spawn(playerFrom + Vector2.up * 0.45f, 5);
            ChaosBurst.Spawn(mover + Vector2.up * 0.45f, 5);
            PoolManager.GetPoolItem<AnimEffect>("ChaosPortal")?.Play(playerFrom + Vector2.up * 0.35f, "Depart");
            PoolManager.GetPoolItem<AnimEffect>("ChaosPortal")?.Play(mover + Vector2.up * 0.35f, "Spawn");
            SoundManager.PlayWithDistAndSPR("Teleport", mover, 0.7f);
        }

        /// <summary>
        /// Picks the aim direction in priority order: real mouse aim for non-clones, then the
        /// caller's input, then the device aim vector, then facing. A vector counts only if it is
        /// longer than 0.1 (squared 0.01), and the result is always normalized or a facing unit
        /// vector.
        /// </summary>
        internal static Vector2 ResolveAimVector(Player player, Vector2 fallbackInput)
        {
            if (player == null) { return Vector2.right; }
            // Keep each client on its own D-pad while still permitting real mouse aim.
            if (!TimeClone.IsClone(player) && player.inputDevice != null && player.inputDevice.IsMouseAim && Camera.main != null)
            {
                // Mouse aim is the direction from the player to the cursor's world point. A cursor
                // within 0.1 units of the player falls through to the next source.
                Vector2 mouse = (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition) - (Vector2)player.transform.position;
                if (mouse.sqrMagnitude > 0.01f) { return mouse.normalized; }
            }
            if (fallbackInput.sqrMagnitude > 0.01f) { return fallbackInput.normalized; }
            if (player.inputDevice != null)
            {
                Vector2 device = player.inputDevice.GetAimVector();
                if (device.sqrMagnitude > 0.01f) { return device.normalized; }
            }
            return Entity.GetFacingDirectionVector(player.facingDirection);
        }

        /// <summary>
        /// Tries a swap outside the normal press path. It returns true only when a swap actually
        /// completed during this call.
        /// </summary>
        internal bool TryAtLedge()
        {
            // Refuses when a swap already happened this frame, when the player is dead or falling,
            // when movement is disabled, or when the player is captured.
            if (lastSwapFrame == Time.frameCount
                || parent == null || parent.IsDead || parent.fsm.currentStateName == "Fall"
                || !parent.MovementEnabled || parent.GetComponent<SingularityCapture>() != null) { return false; }
            int baseline = successfulCasts;
            if (!Transition()) { return false; }
            // Transition can succeed without reaching a completed Cast, so the success counter is
            // the real signal.
            return baseline != successfulCasts;
        }

        internal static bool Friendly(Player p, Entity e) { return IsCompanion(p, e); }

        /// <summary>
        /// Checks run in a fixed order: a clone's hostility flag overrides everything, then players
        /// and decoy-tagged entities, the global ally list, minions parented under a player, and
        /// finally any active player's summon list. Null or the player itself is never a companion.
        /// </summary>
        private static bool IsCompanion(Player p, Entity e)
        {
            if (e == null || e == p) { return false; }
            TimeClone clone = TimeClone.For(e);
            if (clone != null) { return !clone.Hostile; }
            if (e is Player || e.GetComponent<ForesightDecoy>() != null) { return true; }
            if (GameController.allies != null && GameController.allies.Contains(e.gameObject)) { return true; }
            BasicMinion follower = e as BasicMinion;
            if (follower != null && follower.parentTrans != null
                && follower.parentTrans.GetComponentInParent<Player>() != null) { return true; }
            Player[] players = GameController.activePlayers;
            if (players != null)
            {
                foreach (Player candidate in players)
                {
                    if (candidate != null && candidate.playerSummonsList != null
                        && candidate.playerSummonsList.Contains(e.gameObject)) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the anchor's swap foot when the target is an anchor; otherwise it uses the
        /// rigidbody position, or the transform when there is no rigidbody. Callers must pass a
        /// non-null anchor or Entity.
        /// </summary>
        internal static Vector2 Foot(Component selected)
        {
            ZeroStepAnchor anchor = selected as ZeroStepAnchor;
            if (anchor != null) { return anchor.SwapFoot; }
            Entity entity = selected as Entity;
            return entity.rigidbody2D == null ? (Vector2)entity.transform.position : entity.rigidbody2D.position;
        }

        /// <summary>
        /// Point the marker and mouse scoring use. Anchors use their foot, and entities use the orb
        /// helper's center.
        /// </summary>
        internal static Vector2 Center(Component selected)
        {
            if (selected is ZeroStepAnchor) { return Foot(selected); }
            return ChaosReturnOrb.Center((Entity)selected);
        }

        /// <summary>
        /// Rejects inactive objects, the player itself, dummies and destructibles, captured or
        /// assaulting entities, and bosses that are protected or ignore hurt or knockback. Players
        /// must be alive, and minions and ice decoys must be enabled or tagged as decoys. Anything
        /// else must be a living companion or a valid combat target.
        /// </summary>
        private static bool CanSwap(Player p, Component selected)
        {
            if (selected == null || !selected.gameObject.activeInHierarchy) { return false; }
            ZeroStepAnchor anchor = selected as ZeroStepAnchor;
            if (anchor != null) { return anchor.CanSwap; }
            Entity e = selected as Entity; if (e == null || e == p || e is TrainingDummy || e is Destructible) { return false; }
            if (e.GetComponent<SingularityCapture>() != null || e.GetComponent<RiftAssault>() != null) { return false; }
            if (BossSafetyHelper.IsBossOrMiniBoss(e) && (BossSafetyHelper.IsInProtectedPhaseOrState(e)
                || e.health.ignoreHurtVarStat.CurrentValue || e.health.IgnoreKnockback)) { return false; }
            Player friend = e as Player; if (friend != null) { return !friend.IsDead; }
            BasicMinion follower = e as BasicMinion; if (follower != null) { return follower.isActiveAndEnabled || follower.GetComponent<ForesightDecoy>() != null; }
            if (e is IceDecoy) { return e.isActiveAndEnabled || e.GetComponent<ForesightDecoy>() != null; }
            return (IsCompanion(p, e) && e.health != null && e.health.CurrentHealthValue > 0) || TrialCombat.Target(p, e);
        }

        /// <summary>
        /// Falls back to the reticle's recent safe footing only when the given position is not
        /// walkable and the reticle component exists. Otherwise the position is returned unchanged.
        /// </summary>
        private static Vector2 ReturnLanding(Player p, Vector2 pos)
        {
            BorrowPosReticle aim = p.GetComponent<BorrowPosReticle>();
            return !ChaosPlazaElders.IsWalkableFloor(pos) && aim != null ? aim.LastSafe(pos) : pos;
        }

        internal static Component FindValidSwapTarget(Player owner, Vector2 aim)
        {
            if (owner == null || owner.rigidbody2D == null) { return null; }
            List<GameObject> enemies = TimeCloneHooks.EnemiesOf(owner);
            Vector2 pos = owner.rigidbody2D.position;
            bool mouse = !TimeClone.IsClone(owner) && owner.inputDevice != null && owner.inputDevice.IsMouseAim && Camera.main != null;
            Vector2 aimPoint = mouse ? (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition) : pos + aim * 4f;
            // Range is compared squared: 11.5 units gives 132.25, and empowered 16.1 units gives
            // about 259.2.
            float range = Mathf.Pow(TimeSpaceConfig.BorrowPosMaxRange * (owner.GetSkill("PersonalSpaceBorrowPosDash").IsEmpowered ? 1.4f : 1f), 2f);
            float minDot = Mathf.Cos(0.55850536f); // 32 degree half-angle via dot product.
            Component best = null; float bestScore = float.PositiveInfinity;
            // The return landing is computed once and checked against every candidate's foot.
            Vector2 rear = ReturnLanding(owner, pos);
            foreach (Component candidate in SwapCandidates(owner, enemies))
            {
                if (!CanSwap(owner, candidate)) { continue; }
                Vector2 foot = Foot(candidate); Vector2 d = foot - pos; float sq = d.sqrMagnitude;
                // Skips targets closer than 0.3 units or beyond range.
                if (sq < 0.09f || sq > range) { continue; }
                float dot = Vector2.Dot(d.normalized, aim);
                if (dot < minDot) { continue; }
                // Mouse picks the target nearest the cursor.
                // Gamepad scores by direction and distance.
                float score = mouse ? (Center(candidate) - aimPoint).sqrMagnitude : (1.15f - dot) * 20f + Mathf.Sqrt(sq);
                // The costly spot validation runs only for candidates that would beat the current
                // best. Because the comparison is strict, the first of any equal scores wins, and
                // a duplicate candidate from the enumeration cannot displace itself.
                if (score < bestScore && ValidateSwapSpots(rear, foot)) { bestScore = score; best = candidate; }
            }
            return best;
        }

        // Swaps must start and finish on valid floor. Non-walkable cover is
        // rejected but later candidates can still win.
        internal static bool ValidateSwapSpots(Vector2 posA, Vector2 posB)
        {
            if (!ChaosPlazaElders.IsWalkableFloor(posA) || !ChaosPlazaElders.IsWalkableFloor(posB)) { return false; }
            // Each spot must pass a radius 0.24 circle check against the wall and obstacle layer.
            if (!Globals.CheckCircle(posA, 0.24f, ChaosCollisions.layerAllWallAndObst)) { return false; }
            if (!Globals.CheckCircle(posB, 0.24f, ChaosCollisions.layerAllWallAndObst)) { return false; }
            if (Level.tileGrid == null) { return false; }
            int ar, ac; ChaosPlazaElders.WorldToTile(posA, out ar, out ac);
            int br, bc; ChaosPlazaElders.WorldToTile(posB, out br, out bc);
            // Tile indices outside the grid reject the swap before the grid is indexed.
            if (ar < 0 || ac < 0 || ar >= Level.tileGrid.RowCount || ac >= Level.tileGrid.ColCount) { return false; }
            if (br < 0 || bc < 0 || br >= Level.tileGrid.RowCount || bc >= Level.tileGrid.ColCount) { return false; }
            Tile a = Level.tileGrid[ar, ac]; Tile b = Level.tileGrid[br, bc];
            if (a == null || b == null || a.terrain != Tile.TerrainType.Floor || b.terrain != Tile.TerrainType.Floor) { return false; }
            // Both spots must resolve to the same room.
            object roomA = GenesisSupernovaField.ResolveRoomStub(posA);
            // When a room resolves for the first spot, the second must resolve to the identical
            // room object.
            if (roomA != null)
            {
                return roomA == GenesisSupernovaField.ResolveRoomStub(posB);
            }
            // Without a resolved room, only the two named scenes allow the swap, and only if the
            // line check between the spots passes against the upper-wall layer.
            string scene = SceneManager.GetActiveScene().name;
            return (scene == "Hub" || scene == "PlayerRoom")
                && Globals.CheckLine(posA, posB, ChaosCollisions.layerUpperWall);
        }

        /// <summary>
        /// Lazily yields enemies, then cached minions, clone actors and ice decoys, then every
        /// active player with their swappable anchor and summons. Entries may be null or repeated;
        /// CanSwap filters both.
        /// </summary>
        private static IEnumerable<Component> SwapCandidates(Player p, List<GameObject> enemies)
        {
            if (enemies != null)
            {
                foreach (GameObject go in enemies)
                {
                    if (go != null) { yield return Entity.GetEntityFromObject(go); }
                }
            }

            // Scene-wide searches are costly, so they run at most every 0.25 unscaled seconds.
            // Unscaled time keeps the refresh working while time is slowed or paused.
            if (Time.unscaledTime >= nextRegistryRefresh || minions == null)
            {
                nextRegistryRefresh = Time.unscaledTime + 0.25f;
                minions = Object.FindObjectsOfType<BasicMinion>();
                clones = Object.FindObjectsOfType<TimeClone>();
                decoys = Object.FindObjectsOfType<IceDecoy>();
            }
            foreach (BasicMinion minion in minions) { if (minion != null) { yield return minion; } }
            foreach (TimeClone ghost in clones) { if (ghost != null) { yield return ghost.Actor; } }
            foreach (IceDecoy decoy in decoys) { if (decoy != null) { yield return decoy; } }
            Player[] players = GameController.activePlayers; if (players == null) { yield break; }
            foreach (Player friend in players)
            {
                if (friend == null) { continue; } yield return friend;
                ZeroStepAnchor friendAnchor = friend.GetComponent<ZeroStepAnchor>();
                if (friendAnchor != null && friendAnchor.CanSwap) { yield return friendAnchor; }
                if (friend.playerSummonsList == null) { continue; }
                foreach (GameObject value in friend.playerSummonsList)
                {
                    if (value != null)
                    {
                        // A summon's Entity may sit on a parent or child object, so both are
                        // searched.
                        yield return value.GetComponentInParent<Entity>() ?? value.GetComponentInChildren<Entity>();
                    }
                }
            }
        }
    }

    // Shows the current swap target and remembers the last safe footing.
    internal sealed class BorrowPosReticle : MonoBehaviour
    {
        private Player owner;
        private BorrowPositionState skill;
        private SpriteRenderer indicator;
        private Scene activeScene;
        private float nextScan;
        private float safeAt = -100f, pressedAt = -100f;
        private Component candidate;
        private Vector2 safeFoot;
        /// <summary>
        /// Returns the remembered footing only if it was recorded within 0.28 seconds and lies
        /// within 1.5 units (squared 2.25) of the query point; otherwise it returns the point
        /// unchanged.
        /// </summary>
        internal Vector2 LastSafe(Vector2 now)
        { return Time.time - safeAt <= 0.28f && (now - safeFoot).sqrMagnitude < 2.25f ? safeFoot : now; }

        /// <summary>
        /// Runs a swap attempt for a fresh press or one buffered within 0.14 seconds, but only
        /// while the skill is assigned and the scene has not changed.
        /// </summary>
        internal bool Rescue()
        {
            if (owner == null || owner.inputDevice == null || skill == null || owner.assignedSkills == null
                || System.Array.IndexOf(owner.assignedSkills, (Player.SkillState)skill) < 0
                || SceneManager.GetActiveScene() != activeScene) { return false; }
            if (!owner.inputDevice.GetButtonDown("Skill" + skill.skillSlot) && Time.time - pressedAt > 0.14f) { return false; }
            // Clears the buffer before trying, so one press can trigger at most one attempt.
            pressedAt = -100f; return skill.TryAtLedge();
        }

        /// <summary>
        /// Clones get no reticle. A player reuses one component, and repeated calls just rebind the
        /// owner, skill and scene.
        /// </summary>
        internal static void Attach(Player player, BorrowPositionState state)
        {
            if (player == null || TimeClone.IsClone(player)) { return; }
            BorrowPosReticle host = player.GetComponent<BorrowPosReticle>();
            if (host == null) { host = player.gameObject.AddComponent<BorrowPosReticle>(); }
            host.owner = player; host.skill = state; host.activeScene = SceneManager.GetActiveScene();
        }

        private void Update()
        {
            // Hides the marker and clears timing state whenever the owner is dead, the skill is
            // unassigned or the scene changed. It adopts the new scene so tracking resumes on the
            // next frame.
            if (owner == null || owner.IsDead || skill == null || System.Array.IndexOf(owner.assignedSkills, (Player.SkillState)skill) < 0
                || SceneManager.GetActiveScene() != activeScene)
            {
                HideIndicator(); safeAt = pressedAt = -100f;
                if (SceneManager.GetActiveScene() != activeScene) { activeScene = SceneManager.GetActiveScene(); }
                return;
            }
            Vector2 standing = owner.rigidbody2D.position;
            // Safe footing is refreshed every frame the player stands on walkable floor, which
            // keeps LastSafe's 0.28 second window current.
            if (ChaosPlazaElders.IsWalkableFloor(standing)) { safeFoot = standing; safeAt = Time.time; }
            // Stamps the press time that Rescue uses as its input buffer.
            if (owner.inputDevice != null && owner.inputDevice.GetButtonDown("Skill" + skill.skillSlot))
            { pressedAt = Time.time; }
            Vector2 aim = BorrowPositionState.ResolveAimVector(owner, Vector2.zero);
            // Rescans every 0.035 seconds; between scans the cached candidate is reused.
            if (Time.time >= nextScan)
            { nextScan = Time.time + 0.035f; candidate = BorrowPositionState.FindValidSwapTarget(owner, aim); }
            Component target = candidate;
            if (target == null) { HideIndicator(); return; }
            // The marker is created lazily on first use. Hiding only disables it, so it is built
            // once per lifetime of the component.
            if (indicator == null)
            {
                indicator = TimeSkillIds.Art("BorrowPosReticle", BorrowPositionState.Center(target), TrialFrames.First("Mark", 8), Color.white, 2.2f);
                indicator.sortingLayerName = "Overlay"; indicator.sortingOrder = 25;
                TrialFrames.Play(indicator, "Mark", 8, 0.7f, true);
            }
            indicator.enabled = true;
            indicator.transform.position = BorrowPositionState.Center(target);
        }

        private void HideIndicator() { if (indicator != null) { indicator.enabled = false; } }
        /// <summary>
        /// Destroying the marker on disable as well as on destroy keeps no orphan sprite; Update
        /// rebuilds it if the component is enabled again.
        /// </summary>
        private void OnDisable() { DestroyIndicator(); }
        private void OnDestroy() { DestroyIndicator(); }
        private void DestroyIndicator()
        {
            if (indicator != null) { Destroy(indicator.gameObject); indicator = null; }
        }
    }
}
