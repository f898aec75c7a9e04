/*
 * Adds chaos combat pieces to a player and ties them into the game through Harmony patches and run
 * events. A per-player tracker flips one skill's HUD icon between two sprites and resets at every
 * run start and reset. A token-counted freeze stops movement, physics and animation, and two
 * prefixes skip the player's own Update and FixedUpdate while it holds. A mirror domain spawns
 * clones in seal circles and replays the owner's casts from reflected positions, using shared
 * depth counters in ArcanaExecutionGuard around each replay. A melee basic attack either slashes
 * on a tap or, when held, grows a field whose enemies are handed to RiftAssault.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace TelveNia {

    /// <summary>
    /// Holds one armed flag per player, which the icon sync and the SetSkill postfix read to choose
    /// between the sun and black-hole sprites.
    /// </summary>
    internal sealed class GenesisTracker : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles into private HUD fields, resolved once per type and shared by every
        /// tracker.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Entries = HarmonyLib.AccessTools.Field(typeof(CooldownUI), "cooldownEntries");
        private static readonly System.Reflection.FieldInfo State = HarmonyLib.AccessTools.Field(typeof(CooldownEntry), "skillState");
        private static readonly System.Reflection.FieldInfo Icon = HarmonyLib.AccessTools.Field(typeof(CooldownEntry), "skillIcon");
        private Player owner;
        internal bool BlackHoleArmed { get; private set; }
        /// <summary>
        /// Returns null for a null player, otherwise the existing component or a new one; owner is
        /// rebound on every call, so a tracker reached this way always points at the player it was
        /// fetched from.
        /// </summary>
        internal static GenesisTracker For(Player player)
        {
            if (player == null) return null;
            GenesisTracker t = player.GetComponent<GenesisTracker>() ?? player.gameObject.AddComponent<GenesisTracker>();
            t.owner = player;
            return t;
        }
        private void Awake()
        {
            // Subscribing to both run events sets the flag back to false whenever a run starts or
            // resets; OnDestroy removes the same method, which works because delegate removal
            // matches by target and method rather than by instance.
            RunData.runStartEventHandlers += ResetProgress;
            RunData.runResetEventHandlers += ResetProgress;
        }
        private void OnDestroy()
        {
            RunData.runStartEventHandlers -= ResetProgress;
            RunData.runResetEventHandlers -= ResetProgress;
        }
        internal void ResetProgress() { BlackHoleArmed = false; SyncHudIcon(); }
        internal void Toggle() { BlackHoleArmed = !BlackHoleArmed; SyncHudIcon(); }
        /// <summary>
        /// Each guard returns silently, so a missing HUD, an unslotted skill, a missing sprite or a
        /// short entry array leaves the icon unchanged.
        /// </summary>
        internal void SyncHudIcon()
        {
            if (owner == null || owner.hud == null) return;
            Player.SkillState gs = owner.GetSkill("PersonalSpaceGenesis");
            if (gs == null || gs.skillSlot < 0) return;
            Sprite s = TimeArt.Sprite(BlackHoleArmed ? "genesis_blackhole" : "genesis_sun");
            if (s == null) return;
            if (owner.lowerHUD == null || owner.lowerHUD.cooldownUI == null) return;
            CooldownEntry[] entries = Entries.GetValue(owner.lowerHUD.cooldownUI) as CooldownEntry[];
            if (entries == null || gs.skillSlot >= entries.Length) return;
            CooldownEntry e = entries[gs.skillSlot];
            // Reference comparison: the icon is swapped only while the entry in that slot still
            // holds this exact skill state, so a slot reassigned to another skill is left alone.
            if (e == null || State.GetValue(e) != gs) return;
            Image img = Icon.GetValue(e) as Image;
            if (img != null) img.sprite = s;
        }
    }

    /// <summary>
    /// Freezes a player for as long as any caller holds a token; tokens live in a set, so holding
    /// the same token twice counts once and a single Release drops it.
    /// </summary>
    internal sealed class PlayerCoreFreeze : MonoBehaviour
    {
        private Player player;
        private readonly HashSet<int> tokens = new HashSet<int>();
        /// <summary>
        /// One shared modifier instance is added and removed, so RemoveMod gets back exactly the
        /// object that AddMod received.
        /// </summary>
        private readonly NumVarStatMod zeroSpeed = new NumVarStatMod("PersonalSpaceGenesis.CoreFreeze", 0f, -1500, VarStatModType.Override, false);
        private bool frozen;
        /// <summary>
        /// Captured when the freeze starts and written back when it ends.
        /// </summary>
        private RigidbodyConstraints2D savedConstraints;
        private float savedAnimSpeed = 1f;
        internal static bool IsFrozen(Player p)
        {
            if (p == null) return false;
            PlayerCoreFreeze f = p.GetComponent<PlayerCoreFreeze>();
            return f != null && f.frozen;
        }
        /// <summary>
        /// Adds the component on demand; ApplyFreeze does nothing when already frozen, so saved
        /// constraints and animation speed come only from the first hold.
        /// </summary>
        internal static void Hold(Player p, int token)
        {
            if (p == null) return;
            PlayerCoreFreeze f = p.GetComponent<PlayerCoreFreeze>() ?? p.gameObject.AddComponent<PlayerCoreFreeze>();
            f.player = p;
            f.tokens.Add(token);
            f.ApplyFreeze();
        }
        /// <summary>
        /// The freeze ends only when the last token goes: Hold(p,1), Hold(p,2), Release(p,1) stays
        /// frozen, then Release(p,2) unfreezes. Releasing an unknown token only removes nothing.
        /// </summary>
        internal static void Release(Player p, int token)
        {
            if (p == null) return;
            PlayerCoreFreeze f = p.GetComponent<PlayerCoreFreeze>();
            if (f == null) return;
            f.tokens.Remove(token);
            if (f.tokens.Count == 0) f.ClearFreeze();
        }
        /// <summary>
        /// Drops every token at once, whoever holds them.
        /// </summary>
        internal static void ForceReleaseAll(Player p)
        {
            if (p == null) return;
            PlayerCoreFreeze f = p.GetComponent<PlayerCoreFreeze>();
            if (f != null)
            {
                f.tokens.Clear();
                f.ClearFreeze();
            }
        }
        /// <summary>
        /// Movement is ended before the zero-speed override is added, and constraints are saved
        /// before FreezeAll replaces them, so ClearFreeze can put them back.
        /// </summary>
        private void ApplyFreeze()
        {
            if (frozen || player == null) return;
            frozen = true;
            if (player.movement != null)
            {
                player.movement.EndMovement();
                player.movement.moveSpeedStat.AddMod(zeroSpeed);
            }
            if (player.rigidbody2D != null)
            {
                savedConstraints = player.rigidbody2D.constraints;
                player.rigidbody2D.velocity = Vector2.zero;
                player.rigidbody2D.constraints = RigidbodyConstraints2D.FreezeAll;
            }
            if (player.anim != null)
            {
                savedAnimSpeed = player.anim.speed;
                player.anim.speed = 0f;
            }
        }
        /// <summary>
        /// The flag is cleared before the null check, so a component whose player is gone still
        /// ends up unfrozen.
        /// </summary>
        private void ClearFreeze()
        {
            if (!frozen) return;
            frozen = false;
            if (player == null) return;
            if (player.movement != null) player.movement.moveSpeedStat.RemoveMod(zeroSpeed);
            if (player.rigidbody2D != null)
            {
                player.rigidbody2D.constraints = savedConstraints;
                // Velocity is zeroed again so the player resumes standing still.
                player.rigidbody2D.velocity = Vector2.zero;
            }
            if (player.anim != null) player.anim.speed = savedAnimSpeed;
        }
        /// <summary>
        /// Disabling or destroying the component always lifts the freeze, so it cannot outlive its
        /// host with zero speed or locked physics.
        /// </summary>
        private void OnDisable() { tokens.Clear(); ClearFreeze(); }
        private void OnDestroy() { tokens.Clear(); ClearFreeze(); }
    }

    /// <summary>
    /// A Harmony prefix returning false skips the original method, so Player.Update does not run
    /// while frozen.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    static class FrozenPlayerUpdate
    {
        static bool Prefix(Player __instance) { return !PlayerCoreFreeze.IsFrozen(__instance); }
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    static class FrozenPlayerPhysics
    {
        /// <summary>
        /// Same rule for physics: FixedUpdate is skipped while frozen.
        /// </summary>
        static bool Prefix(Player __instance) { return !PlayerCoreFreeze.IsFrozen(__instance); }
    }

    // ----- GENESIS SLOT ART: keep the black-hole icon once the HUD has finished assignment -----
    [HarmonyPatch(typeof(CooldownEntry), "SetSkill")]
    static class GenesisSlotArt
    {
        /// <summary>
        /// Runs after SetSkill, so any icon that method assigned is overwritten with the black-hole
        /// sprite while armed; __0 is the first argument and ___skillIcon the entry's private
        /// field. For may add a tracker to the caster.
        /// </summary>
        static void Postfix(Player.SkillState __0, Image ___skillIcon)
        {
            if (!(__0 is GenesisState) || ___skillIcon == null) return;
            GenesisTracker t = GenesisTracker.For(((GenesisState)__0).Caster);
            if (t != null && t.BlackHoleArmed) ___skillIcon.sprite = TimeArt.Sprite("genesis_blackhole");
        }
    }

    // ----- MIRROR DOMAIN: seal circles whose clones echo the owner's casts -----
    public sealed class MirrorDomainState : ChaosStandardState
    {
        /// <summary>
        /// Being a buff skill also keeps the domain cast itself from being echoed, since
        /// OnOwnerSkillExecuted skips buff skills.
        /// </summary>
        public MirrorDomainState(FSM fsm, Player player) : base("PersonalSpaceMirrorDomain", fsm, player)
        {
            isBuffSkill = true;
        }

        /// <summary>
        /// The two durations match the lifetimes set in Spawn, 5.5 normally and 7 when
        /// empowered; the single damage entry is zero, as damage comes from the clones' own casts.
        /// </summary>
        internal static SkillStats CreateStats()
        {
            SkillStats stats = new SkillStats();
            stats.ID = new string[] { "PersonalSpaceMirrorDomain" };
            stats.elementType = new string[] { "Chaos" };
            stats.subElementType = new string[] { "Chaos" };
            stats.targetNames = new string[] { Globals.enemyHBStr };
            stats.cooldown = new float[] { TimeSpaceConfig.MirrorCooldownNormal, TimeSpaceConfig.MirrorCooldownEmpowered };
            stats.duration = new float[] { TimeSpaceConfig.MirrorDurationNormal, TimeSpaceConfig.MirrorDurationEmpowered };
            stats.damage = new int[1];
            return stats;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // The skill fires as soon as the state is entered, unless it has already run.
            if (!skillExecuted) ExecuteSkill();
        }

        protected override void Cast()
        {
            // No domain is made while a mirror or 4D replay is running or when the caster is a
            // clone, so echoes cannot spawn nested domains.
            if (ArcanaExecutionGuard.IsMirrorActive
                || ArcanaExecutionGuard.IsFourDActive
                || TimeClone.IsClone(parent)) return;

            UnityEngine.Vector2 aim = BorrowPositionState.ResolveAimVector(parent, inputVector);
            MirrorDomainController.Spawn(parent, aim, IsEmpowered);
        }
    }

    /// <summary>
    /// Geometry: centerA is where the owner stood, centerB lies along the aim, and centerC is
    /// centerB turned 60 degrees about centerA, so the three form an equilateral triangle.
    /// </summary>
    internal sealed class MirrorDomainController : UnityEngine.MonoBehaviour
    {
        private Player owner;
        private UnityEngine.Vector2 centerA;
        private UnityEngine.Vector2 centerB;
        private UnityEngine.Vector2 centerC;
        private UnityEngine.Vector2 midpoint;
        private float radius;
        private float remaining;
        private float damageScale;
        private bool empowered;
        private UnityEngine.SceneManagement.Scene activeScene;
        private TimeClone mirrorActor;
        private TimeClone secondActor;
        private bool subscribed;

        /// <summary>
        /// Keeps one domain per player: an active one is destroyed before the new one is built.
        /// Example: radius 4.16, origin (0,0), aim right gives centerB (4.784,0), centerC
        /// (2.392,4.143) and midpoint (2.392,0); the circles overlap because 4.784 is less than
        /// twice the radius.
        /// </summary>
        internal static MirrorDomainController Spawn(
            Player player,
            UnityEngine.Vector2 aim,
            bool isEmpowered)
        {
            if (player == null || player.IsDead) return null;
            MirrorDomainHostRef host = player.GetComponent<MirrorDomainHostRef>();
            if (host != null && host.Active != null) UnityEngine.Object.Destroy(host.Active.gameObject);

            float circleRadius = isEmpowered ? TimeSpaceConfig.MirrorCircleRadiusEmpowered : TimeSpaceConfig.MirrorCircleRadiusNormal;
            UnityEngine.Vector2 origin = player.transform.position;
            // An aim of length 0.1 or less falls back to the right.
            UnityEngine.Vector2 aimDir = aim.sqrMagnitude > 0.01f ? aim.normalized : UnityEngine.Vector2.right;
            UnityEngine.Vector2 additionalCenter = origin + aimDir * (circleRadius * TimeSpaceConfig.MirrorCenterOffsetFactor);

            GameObject root = new GameObject("SpaceMirrorDomain");
            // Seals are parented to this root, so destroying it removes all the art.
            root.transform.position = (origin + additionalCenter) * 0.5f;
            MirrorDomainController controller = root.AddComponent<MirrorDomainController>();
            controller.owner = player;
            controller.centerA = origin;
            controller.centerB = additionalCenter;
            controller.centerC = origin + (UnityEngine.Vector2)(UnityEngine.Quaternion.Euler(0f, 0f, 60f)
                * (UnityEngine.Vector3)(additionalCenter - origin));
            controller.midpoint = (origin + additionalCenter) * 0.5f;
            controller.radius = circleRadius;
            controller.empowered = isEmpowered;
            controller.damageScale = isEmpowered ? TimeSpaceConfig.MirrorDamageScaleEmpowered : TimeSpaceConfig.MirrorDamageScaleNormal;
            controller.remaining = isEmpowered ? TimeSpaceConfig.MirrorDurationEmpowered : TimeSpaceConfig.MirrorDurationNormal;
            // Captured so Update can self-destruct after a scene change.
            controller.activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // damageScale and empowered must be set before this point, because the visuals and
            // clone spawning read them.
            controller.BuildVisuals();
            controller.SpawnMirrorActor();
            // Subscribed only after the clones exist; the flag lets OnDestroy unsubscribe exactly
            // once.
            player.skillExecEventHandlers += controller.OnOwnerSkillExecuted;
            controller.subscribed = true;

            if (host == null) host = player.gameObject.AddComponent<MirrorDomainHostRef>();
            host.Active = controller;
            SoundManager.PlayWithDistAndSPR("ChaosBeamStart", controller.midpoint, 0.55f);
            return controller;
        }

        private void BuildVisuals()
        {
            DrawSeal(centerA, new UnityEngine.Color(0.73f, 0.84f, 1f, 0.82f));
            DrawSeal(centerB, new UnityEngine.Color(0.87f, 0.68f, 1f, 0.82f));
            if (empowered) DrawSeal(centerC, new UnityEngine.Color(0.99f, 0.8f, 0.69f, 0.8f));
        }

        /// <summary>
        /// Passes the circle's diameter to Art; worldPositionStays keeps the seal where it was
        /// drawn when it is reparented.
        /// </summary>
        private void DrawSeal(UnityEngine.Vector2 center, UnityEngine.Color tint)
        {
            UnityEngine.SpriteRenderer art = TimeSkillIds.Art("Echo seal", center,
                TrialFrames.First("Seal", 12), tint, radius * 2f);
            art.transform.SetParent(transform, true);
            art.sortingLayerName = "FloorDoodad2";
            art.sortingOrder = 15;
            TrialFrames.Play(art, "Seal", 12, 2.4f, true, false);
        }

        private void SpawnMirrorActor()
        {
            mirrorActor = SpawnAt(centerB);
            // The second clone exists only when empowered; every later use of it accepts null.
            if (empowered) secondActor = SpawnAt(centerC);
        }

        /// <summary>
        /// The clone copies the owner's current health but never less than 1, and is untargetable
        /// with the domain's damage scale.
        /// </summary>
        private TimeClone SpawnAt(UnityEngine.Vector2 center)
        {
            return TimeClone.SpawnConfigured(
                owner,
                center,
                false,
                UnityEngine.Mathf.Max(1, owner.health.CurrentHealthValue),
                new TimeCloneOptions
                {
                    SkipRelics = true,
                    Untargetable = true,
                    NoOverdrive = true,
                    DamageScale = damageScale,
                    IsMirror = true,
                    CustomTint = new UnityEngine.Color(0.8f, 0.68f, 1f, 0.65f)
                },
                null);
        }

        /// <summary>
        /// Point reflection through the midpoint of circles A and B. Example: midpoint (2.392,0),
        /// owner at (1,1) gives (3.784,-1).
        /// </summary>
        private UnityEngine.Vector2 MirrorPosition(UnityEngine.Vector2 playerPos)
        {
            return midpoint * 2f - playerPos;
        }

        private bool OwnerInsideCircleA()
        {
            if (owner == null) return false;
            // Inclusive test, so standing exactly on the rim counts as inside.
            return ((UnityEngine.Vector2)owner.transform.position - centerA).sqrMagnitude <= radius * radius;
        }

        private void Update()
        {
            // The domain ends at once if the owner dies, is deactivated or is gone, or if the
            // scene changes.
            if (owner == null
                || owner.IsDead
                || !owner.gameObject.activeInHierarchy
                || UnityEngine.SceneManagement.SceneManager.GetActiveScene() != activeScene)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // During a time stop the countdown and clone syncing both pause.
            if (ChaosTimeStop.Active) return;

            remaining -= UnityEngine.Time.deltaTime;
            if (remaining <= 0f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            SyncActor(mirrorActor, centerB);
            SyncActor(secondActor, centerC);
        }

        /// <summary>
        /// Clones are shown only while the owner is inside circle A. center + centerA - ownerPos
        /// reflects the owner through the midpoint of A and that center; for centerB this equals
        /// MirrorPosition.
        /// </summary>
        private void SyncActor(TimeClone actor, UnityEngine.Vector2 center)
        {
            if (actor == null || actor.Actor == null) return;
            bool visible = OwnerInsideCircleA();
            actor.Actor.spriteRenderer.enabled = visible;
            if (!visible) return;

            UnityEngine.Vector2 desired = center + centerA - (UnityEngine.Vector2)owner.transform.position + actor.SwapOffset;
            actor.transform.position = desired;
            // Both transform and rigidbody positions are set so physics keeps the clone where it
            // is placed.
            actor.Actor.rigidbody2D.position = desired;
            // Copies the owner's sprite and flip; only the position is reflected.
            actor.Pose(owner.spriteRenderer.sprite, owner.spriteRenderer.flipX);
        }

        private void OnOwnerSkillExecuted(Player.SkillState skill)
        {
            // If the first clone is gone, nothing is echoed, even by the second.
            if (skill == null || owner == null || mirrorActor == null || mirrorActor.Actor == null) return;
            if (ArcanaExecutionGuard.IsMirrorActive
                || ArcanaExecutionGuard.IsFourDActive
                || ArcanaExecutionGuard.IsYesterdayActive) return;

            TimeSkillGrowth growth = owner.GetComponent<TimeSkillGrowth>();
            // A cast flagged to be ignored by TimeSkillGrowth is not echoed.
            if (growth != null && growth.IgnoreCast) return;
            if (!OwnerInsideCircleA()) return;

            UnityEngine.Vector2 ownerPos = owner.transform.position;
            // Uses the cast's own input direction when it has one, else the aim resolved for the
            // owner.
            UnityEngine.Vector2 aimDir = skill.inputVector.sqrMagnitude > 0.001f
                ? skill.inputVector.normalized
                : BorrowPositionState.ResolveAimVector(owner, UnityEngine.Vector2.zero);
            // Dashes, buffs, summons and forbidden skills are never echoed, which also covers the
            // domain itself.
            if (skill.isDash
                || skill.isBuffSkill
                || skill.isSummonSkill
                || ArcanaExecutionGuard.IsNonRecursiveForbiddenSkill(skill.skillID)) return;

            // The target is 4.5 units ahead along the aim, or the mouse's world point when the
            // owner aims with a mouse.
            UnityEngine.Vector2 freshWorldTarget = ownerPos + aimDir * 4.5f;
            if (owner.inputDevice != null
                && owner.inputDevice.IsMouseAim
                && UnityEngine.Camera.main != null)
            {
                freshWorldTarget = UnityEngine.Camera.main.ScreenToWorldPoint(UnityEngine.Input.mousePosition);
            }

            // Both clones aim at the owner's world target from their reflected positions, so their
            // casts converge on it instead of pointing the mirrored way.
            Echo(mirrorActor, skill, MirrorPosition(ownerPos), freshWorldTarget, aimDir);
            Echo(secondActor, skill, centerC + centerA - ownerPos, freshWorldTarget, aimDir);
        }

        private void Echo(
            TimeClone actor,
            Player.SkillState skill,
            UnityEngine.Vector2 mirrorPos,
            UnityEngine.Vector2 worldTarget,
            UnityEngine.Vector2 aimDir)
        {
            if (actor == null) return;
            mirrorPos += actor.SwapOffset;
            UnityEngine.Vector2 mirroredAim = worldTarget - mirrorPos;
            // A clone standing on the target would get a zero vector, so it fires opposite the
            // owner's aim.
            if (mirroredAim.sqrMagnitude < 0.0001f) mirroredAim = -aimDir;
            mirroredAim.Normalize();

            // Counters rather than flags, raised before the cast and lowered in finally, so nested
            // or failing casts still unwind them in order; the distance to the target is passed as
            // the cast's range.
            ArcanaExecutionGuard.MirrorDepth++;
            ArcanaExecutionGuard.SuppressOverdriveDepth++;
            try
            {
                actor.ExecuteMirroredCast(
                    skill.skillID,
                    mirrorPos,
                    mirroredAim,
                    UnityEngine.Vector2.Distance(mirrorPos, worldTarget),
                    skill.IsEmpowered,
                    skill.isUltimate);
            }
            finally
            {
                ArcanaExecutionGuard.SuppressOverdriveDepth--;
                ArcanaExecutionGuard.MirrorDepth--;
            }
        }

        /// <summary>
        /// Reached from the lifetime checks, from replacement in Spawn and from the host's
        /// OnDisable; it unsubscribes and despawns both clones.
        /// </summary>
        private void OnDestroy()
        {
            if (subscribed && owner != null) owner.skillExecEventHandlers -= OnOwnerSkillExecuted;
            subscribed = false;
            if (secondActor != null) secondActor.Despawn();
            if (mirrorActor != null)
            {
                mirrorActor.Despawn();
                mirrorActor = null;
            }
        }
    }

    /// <summary>
    /// Sits on the player and points to its current domain, so a new cast can replace it and
    /// disabling the player tears it down.
    /// </summary>
    internal sealed class MirrorDomainHostRef : UnityEngine.MonoBehaviour
    {
        internal MirrorDomainController Active;

        private void OnDisable()
        {
            if (Active != null)
            {
                UnityEngine.Object.Destroy(Active.gameObject);
                Active = null;
            }
        }
    }

    /// <summary>
    /// Holding the skill button builds up holdElapsed; after 0.18 seconds a growing field appears,
    /// and on release ExecuteAttack does either a tap slash or a field strike that pulls enemies.
    /// </summary>
    public sealed class RiftBladeState : Player.NegMeleeState
    {
        private float holdElapsed;
        private bool chargingField;
        private bool released;
        private RiftBladeFieldVisual fieldVisual;
        private int cuts;

        public RiftBladeState(FSM fsm, Player player) : base("PersonalSpaceRiftBladeBasic", fsm, player)
        {
            isUnlocked = true;
            isBasic = true;
            isMeleeSkill = true;
            setParent = false;
            destroyAttackObjectOnExit = false;
            flipObjectForBackhand = false;
            maxComboCount = 3;
            animStartTime = 0.0f;
            animHoldTime = 0.01f;
            animExecTime = 0.0f;
            baseCancelThreshold = 0.42f;
            finalCancelThreshold = 0.58f;
            baseRunThreshold = 0.68f;
            finalRunThreshold = 0.78f;
            attackMoveSpeedMod = new NumVarStatMod(atkMoveModStr, 10f, 10, VarStatModType.PercentMultiplication, false);
            finalAttackMoveSpeedMod = new NumVarStatMod(atkMoveModStr, 15f, 10, VarStatModType.PercentMultiplication, false);
            // 1.15 is also the hold time at which HandleHoldButton sets isCharged.
            chargeTimeStat.SetInitialBaseValue(TimeSpaceConfig.RiftBladeChargeMaxTime);
        }

        internal static SkillStats CreateStats()
        {
            SkillStats stats = new SkillStats();
            stats.ID = new string[] { "PersonalSpaceRiftBladeBasic" };
            stats.elementType = new string[] { "Chaos" };
            stats.subElementType = new string[] { "Chaos" };
            stats.targetNames = new string[] { Globals.enemyHBStr, "DestructibleHurtBox" };
            stats.hitStunDurationModifier = new float[] { 1f, 1.25f };
            stats.knockbackMultiplier = new float[] { 4f, 5f };
            stats.knockbackOverwrite = new bool[] { true };
            // 14 and 18 are the same damage values the tap slash passes by hand.
            stats.damage = new int[] { 14, 18 };
            stats.overdriveProgressMultiplier = new float[] { 0.75f };
            stats.overdriveSingleIncrease = new bool[] { true };
            return stats;
        }

        /// <summary>
        /// The long hilt relic halves the charging rate and doubles radius and reach.
        /// </summary>
        private bool LongBlade { get { return TimeRelics.Has(parent, "TimeLongHilt"); } }

        /// <summary>
        /// The radius grows from 1.6 to the maximum over a hold span of 0.97, as the hold
        /// goes from 0.18 to 1.15. Example: hold 0.665 gives progress 0.5 and a radius of 3.2, or
        /// 6.4 with the relic.
        /// </summary>
        private float CurrentRadius()
        {
            float max = IsEmpowered ? TimeSpaceConfig.RiftBladeMaxRadiusEmpowered : TimeSpaceConfig.RiftBladeMaxRadiusNormal;
            float progress = UnityEngine.Mathf.Clamp01((holdElapsed - TimeSpaceConfig.RiftBladeHoldThreshold) / 0.97f);
            return UnityEngine.Mathf.Lerp(TimeSpaceConfig.RiftBladeMinRadius, max, progress) * (LongBlade ? 2f : 1f);
        }

        /// <summary>
        /// Hold state resets before base.OnEnter; holdReleased is cleared after it, so it starts
        /// false whatever the base call does. The cast bar is used only for real players that have
        /// one.
        /// </summary>
        public override void OnEnter()
        {
            holdElapsed = 0f;
            chargingField = false;
            released = false;
            CleanupVisual();
            allowCharge = true;
            useCastBar = parent.hud != null && parent.hud.castBar != null && !TimeClone.IsClone(parent);
            base.OnEnter();
            holdReleased = false;
        }

        public override void Update()
        {
            // base.Update waits until release; when the release is seen this frame, the base
            // update still runs in the same frame.
            if (!released)
            {
                HandleHoldButton();
                if (!released) return;
            }
            base.Update();
        }

        public override void OnExit()
        {
            CleanupVisual();
            base.OnExit();
        }

        public override void HandleHoldButton()
        {
            string button = "Skill" + skillSlot;
            if (parent != null && parent.inputDevice != null && parent.inputDevice.GetButton(button) && !released)
            {
                // With the relic a full charge of 1.15 takes 2.3 seconds of holding.
                holdElapsed += Time.deltaTime * (LongBlade ? 0.5f : 1f);
                isCharged = holdElapsed >= TimeSpaceConfig.RiftBladeChargeMaxTime;
                holdReleased = false;
                if (holdElapsed >= TimeSpaceConfig.RiftBladeHoldThreshold)
                {
                    chargingField = true;
                    if (fieldVisual == null && parent != null)
                        fieldVisual = RiftBladeFieldVisual.Create(parent, IsEmpowered);
                    if (fieldVisual != null) fieldVisual.Refresh(parent.transform.position, CurrentRadius(), IsEmpowered);
                }
                return;
            }
            // Release is one-way: once the button is up, or the input device is missing, the hold
            // never restarts in this state.
            released = true;
            holdReleased = true;
        }

        public override void ExecuteAttack()
        {
            parent.movement.EndMovement();
            HandleComboCount(comboCounter);
            HandleSelfTransition(comboCounter);
            AnnounceSkillExecuteEvent();

            Vector2 direction = inputVector.sqrMagnitude > 0.001f
                ? inputVector.normalized
                : Entity.GetFacingDirectionVector(parent.facingDirection);
            Vector2 origin = parent.attackOriginTrans != null
                ? (Vector2)parent.attackOriginTrans.position
                : (Vector2)parent.transform.position;

            // Tap path: the field never started, so a plain slash is made.
            if (!chargingField || holdElapsed < TimeSpaceConfig.RiftBladeHoldThreshold)
            {
                CleanupVisual();
                ExecuteTapSlash(origin, direction);
                return;
            }

            float radius = CurrentRadius();
            // The scenery strike uses the same start and end point, which makes it a circle around
            // the player.
            SceneryHits.Strike(parent, parent.transform.position, parent.transform.position, radius,
                skillID, IsEmpowered ? 2 : 1, IsEmpowered ? 50 : 40);
            CleanupVisual();
            // Pulled enemies come nearest first and are handed to RiftAssault with the same
            // direction.
            List<Entity> pulled = CollectPullableEnemies(parent, parent.transform.position, radius, IsEmpowered);
            RiftAssault.Begin(parent, direction, IsEmpowered, pulled);
        }

        /// <summary>
        /// Picks the nearest enemy within reach that lies in front (dot at least 0.48, about 61
        /// degrees either side) and in line of sight. The wider search radius also serves the hit
        /// pass below.
        /// </summary>
        private void ExecuteTapSlash(Vector2 origin, Vector2 aim)
        {
            float scale = LongBlade ? 2f : 1f;
            float aimedRange = TimeSpaceConfig.RiftBladeTapRange * scale;
            List<Entity> nearby = TrialCombat.Nearby(parent, origin, aimedRange + 2.2f * scale);
            Entity target = null; float best = float.MaxValue;
            foreach (Entity e in nearby)
            {
                Vector2 to = ChaosReturnOrb.Center(e) - origin;
                if (to.magnitude > aimedRange || Vector2.Dot(to.normalized, aim) < 0.48f || !Globals.CheckLine(origin, ChaosReturnOrb.Center(e), ChaosCollisions.layerUpperWall) || to.sqrMagnitude >= best) continue;
                target = e; best = to.sqrMagnitude;
            }
            // A prop found no farther than the chosen enemy replaces it as the target.
            Entity prop = SceneryHits.AimedProp(origin, aim, target == null ? aimedRange : Mathf.Min(aimedRange, Mathf.Sqrt(best)));
            if (prop != null) target = prop;
            Vector2 center = target == null ? origin + aim * 1.1f : ChaosReturnOrb.Center(target);
            // cuts is read before and after its increment, giving the angles 51, -43, 12 in a
            // repeating cycle; it is never reset in OnEnter, so the cycle carries over between
            // attacks.
            float sweep = cuts++ % 3 == 0 ? 51f : cuts % 3 == 2 ? -43f : 12f;
            Vector2 dir = (Vector2)(Quaternion.Euler(0f, 0f, sweep) * (Vector3)aim);
            SpawnSlashArc(center, dir, 4f * scale,
                ElderContrast.Hostile(parent) ? new Color(1f, 0.48f, 0.29f) : Color.white);
            // The hit is a segment 3.8 units long (doubled with the relic) and 0.43 wide, through
            // the target along the swept direction.
            SceneryHits.Strike(parent, center - dir * 1.9f * scale, center + dir * 1.9f * scale,
                0.43f, skillID, IsEmpowered ? 2 : 1, IsEmpowered ? 18 : 14, null, false, null, origin);
            // Every nearby enemy within the segment and in line of sight from the attack origin is
            // hit, not only the chosen target.
            foreach (Entity e in nearby)
            {
                Vector2 p = ChaosReturnOrb.Center(e);
                if (TimeSkillIds.SegmentDistance(p, center - dir * 1.9f * scale,
                        center + dir * 1.9f * scale) <= 0.43f &&
                    Globals.CheckLine(origin, p, ChaosCollisions.layerUpperWall))
                    TrialCombat.Hit(parent, e, "PersonalSpaceRiftBladeBasic", IsEmpowered ? 18 : 14, origin, IsEmpowered, false);
            }
            SoundManager.PlayWithDistAndSPR("ImpactChaos", center, 0.48f);
        }

        /// <summary>
        /// Keeps enemies in line of sight from the center and sorts them by squared distance,
        /// nearest first.
        /// </summary>
        internal static List<Entity> CollectPullableEnemies(Player owner, Vector2 center, float radius, bool empowered)
        {
            List<Entity> candidates = TrialCombat.Nearby(owner, center, radius);
            candidates.RemoveAll(e => !Globals.CheckLine(center, ChaosReturnOrb.Center(e), ChaosCollisions.layerUpperWall));
            candidates.Sort((a, b) => ((ChaosReturnOrb.Center(a) - center).sqrMagnitude)
                .CompareTo((ChaosReturnOrb.Center(b) - center).sqrMagnitude));
            return candidates;
        }

        internal static void SpawnSlashArc(Vector2 pos, Vector2 dir, float scale, Color tint)
        {
            SpriteRenderer art = TimeSkillIds.Art("Spatial cut", pos, TrialFrames.First("Cut", 8), tint, scale);
            art.sortingLayerName = "Overlay";
            art.sortingOrder = 23;
            // Converts the direction's angle from radians to degrees for the rotation.
            art.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            TrialFrames.Play(art, "Cut", 8, 0.33f, false, true);
        }

        private void CleanupVisual()
        {
            if (fieldVisual != null) { UnityEngine.Object.Destroy(fieldVisual.gameObject); fieldVisual = null; }
        }
    }
}
