/*
 * A chargeable basic player state that fires a volley of homing ChaosBall orbs, which all share
 * one TimeCrushVolley. Charging is blocked during a time stop and on clones. A charged release, or
 * an early release that leaves charge debt, starts ChaosTimeStop and returns the player to the
 * default state. When the growth counter reaches 4 it is reset and an Echo coroutine fires a
 * second volley 0.22 s later. The echo orbs launch from the original origin and aim, and each one
 * is aimed at the target its counterpart had.
 */
using System.Collections;
using UnityEngine;

namespace TelveNia
{
    public sealed class ChronoCrushState : Player.NegMeleeState
    {
        /// <summary>
        /// The animator state hash is computed once and shared by every orb.
        /// </summary>
        private static readonly int subIdle = Animator.StringToHash("IdleSub");
        /// <summary>
        /// Holds the unused charge seconds left when an early release is covered by the
        /// TimeDawnDebt relic. A positive value lets ExecuteAttack start a time stop without a full
        /// charge. It is cleared on every entry and whenever charging is blocked.
        /// </summary>
        private float releasedDebt;

        public ChronoCrushState(FSM fsm, Player player)
            : base("PersonalChaosChronoCrushBasic", fsm, player)
        {
            isUnlocked = true;
            isBasic = true;
            isMeleeSkill = true;
            isProjectileSkill = true;
            setParent = false;
            destroyAttackObjectOnExit = false;
            flipObjectForBackhand = false;
            maxComboCount = 3;
            animStartTime = 0f;
            animHoldTime = 0.010f;
            animExecTime = 0f;
            baseCancelThreshold = 0.45f;
            finalCancelThreshold = 0.60f;
            baseRunThreshold = 0.70f;
            finalRunThreshold = 0.80f;
            attackMoveSpeedMod = new NumVarStatMod(atkMoveModStr, 10f,
                10, VarStatModType.PercentAdd, false);
            finalAttackMoveSpeedMod = new NumVarStatMod(atkMoveModStr, 16f,
                10, VarStatModType.PercentAdd, false);
            // Full charge takes 4 seconds, or 3 when empowered (see SetEmpowered).
            chargeTimeStat.SetInitialBaseValue(4f);
        }

        internal static SkillStats CreateStats() => new SkillStats {
            ID = new[] { "PersonalChaosChronoCrushBasic" },
            elementType = new[] { "Chaos" },
            targetNames = new[] { Globals.enemyHBStr, "DestructibleHurtBox" },
            hitStunDurationModifier = new[] { 1f },
            knockbackMultiplier = new[] { 10f },
            knockbackOverwrite = new[] { true },
            damage = new[] { 1, 1 },
            overdriveProgressMultiplier = new[] { 0.75f },
            overdriveSingleIncrease = new[] { true },
        };

        public override void SetEmpowered(bool status, BoolVarStatMod modifier)
        {
            base.SetEmpowered(status, modifier);
            chargeTimeStat.BaseValue = IsEmpowered ? 3f : 4f;
            chargeTimeStat.Recalculate();
        }

        public override void OnEnter()
        {
            releasedDebt = 0f;
            // allowCharge is switched off only for the duration of base.OnEnter. The finally block
            // restores it even if OnEnter throws, so later entries still keep their charge
            // capability.
            bool chargeCapability = allowCharge;
            if (ChaosTimeStop.Active || TimeClone.IsClone(parent)) allowCharge = false;
            try { base.OnEnter(); }
            finally { allowCharge = chargeCapability; }
        }

        public override void HandleHoldButton()
        {
            // During a stop or on a clone, the hold is treated as an immediate uncharged release,
            // so neither a charge nor any debt builds up.
            if (ChaosTimeStop.Active || TimeClone.IsClone(parent))
            {
                isCharged = false;
                releasedDebt = 0f;
                holdReleased = true;
                return;
            }
            base.HandleHoldButton();
            // Gives the seconds charged so far. For example, with a 4 s charge time at 50% this is
            // 2. An uncharged release after at least 0.35 s with the relic then records a debt of
            // 4 − 2 = 2.
            float held = chargeTimeStat.CurrentValue * ChargePercentage;
            if (holdReleased && !isCharged && held >= 0.35f && !ChaosTimeStop.Active &&
                TimeRelics.Has(parent, "TimeDawnDebt"))
                releasedDebt = Mathf.Max(0f, chargeTimeStat.CurrentValue - held);
        }

        /// <summary>
        /// For example, 2 pieces gives 5 orbs, or 10 when empowered.
        /// </summary>
        internal static int OrbCount(bool enhanced, int pieces) =>
            (3 + pieces) * (enhanced ? 2 : 1);

        public override void ExecuteAttack()
        {
            parent.movement.EndMovement();
            HandleComboCount(comboCounter);
            HandleSelfTransition(comboCounter);
            AnnounceSkillExecuteEvent();

            // Input shorter than about 0.032 (squared length 0.001) is treated as no input, and
            // the facing direction is used instead.
            Vector2 aim = inputVector.sqrMagnitude > 0.001f
                ? inputVector.normalized
                : Entity.GetFacingDirectionVector(parent.facingDirection);
            Vector2 origin = parent.attackOriginTrans.position;
            int count = OrbCount(IsEmpowered, ChronoBeads.Count(parent));
            var volley = new ChronoCrushHoming[count];
            var growth = TimeSkillGrowth.For(parent);
            // The echo branch fires only once Ticks reaches 4, and resetting it to 0 means the
            // counter must build up again before the next echo.
            bool fireEcho = growth.Ticks >= 4;
            if (fireEcho) growth.Ticks = 0;
            var sharedVolley = new TimeCrushVolley(growth);
            for (int i = 0; i < count; i++)
            {
                // FireOrb fills volley[i] before the next lines read it. Each orb's Launch
                // therefore sees only the slots up to its own index filled.
                FireOrb(origin, aim, i, volley);
                volley[i].Volley = sharedVolley;
                // Orbs that picked no target add nothing to Required.
                if (volley[i].Target != null)
                    sharedVolley.Required.Add(volley[i].Target.GetInstanceID());
            }
            if (fireEcho)
            {
                // Targets are copied per index so echo orb i chases the target orb i had, which
                // may be null.
                var targets = new Entity[count];
                for (int i = 0; i < count; i++) targets[i] = volley[i].Target;
                parent.StartCoroutine(Echo(origin, aim, targets));
            }
            SoundManager.PlayWithDistAndSPR("ChaosBall", origin, 0.52f);
            // Clones never start a stop. Neither does a cast made during a stop or one using
            // useBaseMAS.
            if (!TimeClone.IsClone(parent) && !ChaosTimeStop.Active &&
                !useBaseMAS && (isCharged || releasedDebt > 0f))
            {
                ChaosTimeStop.Begin(parent); TimeSkillGrowth.For(parent).Debt = releasedDebt;
                // The state is left right after the stop begins.
                fsm.ChangeState(fsm.defaultStateName, false);
            }
        }

        private void FireOrb(Vector2 origin, Vector2 aim, int index,
            ChronoCrushHoming[] volley)
        {
            var ball = ChaosInst<ChaosBall>(ChaosBall.Prefab, origin);
            ball.parentObject = parent.gameObject;
            ball.parentEntity = parent;
            ball.isMain = false;
            ball.isSubBall = true;
            ball.subProjCount = 0;
            ball.useArc = false;
            ball.goThroughWalls = false;
            ball.disableOnHit = true;
            ball.destroyOnDisable = true;
            // Speed is 18, doubled to 36 when empowered. Both flight time and lifetime are 1.25 s.
            ball.moveSpeed = ChronoCrushHoming.Speed * (IsEmpowered ? 2f : 1f);
            ball.flyTime = ball.lifeTime = ChronoCrushHoming.FlightTime;
            var anim = ball.anim;
            // Play runs only when the animator exists, is active, has a controller and layer 0
            // contains IdleSub.
            if (anim && anim.isActiveAndEnabled && anim.runtimeAnimatorController &&
                anim.layerCount > 0 && anim.HasState(0, subIdle))
                anim.Play(subIdle, 0, 0f);
            ball.EnableColliders(true);
            ball.attackBox.SetAttackInfo(parent.skillCategory, skillID,
                IsEmpowered ? 2 : 1, false);
            // A new AttackInfo and a new target list are built before this orb's targets and owner
            // are edited.
            ball.attackBox.atkInfo = new AttackInfo(ball.attackBox.atkInfo);
            var enemyTargets = new System.Collections.Generic.List<string>(
                ball.attackBox.atkInfo.targetNames);
            // Destructible hurt boxes are added once, without duplicating an existing entry.
            if (!enemyTargets.Contains(Globals.destHBStr))
                enemyTargets.Add(Globals.destHBStr);
            ball.attackBox.atkInfo.targetNames = enemyTargets;
            ball.attackBox.atkInfo.entity = parent;
            ball.attackBox.atkInfo.gameObject = ball.gameObject;
            ball.attackBox.parentObject = parent.gameObject;
            ball.alwaysWinCollision = parent.inventory.ContainsItem(
                MeleeBasicNegatesProjectiles.staticID);

            // The component is stored in the shared array before Launch, so Launch can find its
            // own slot at index.
            var homing = ball.gameObject.AddComponent<ChronoCrushHoming>();
            volley[index] = homing;
            homing.Launch(parent, ball, aim, index, volley);
        }

        private IEnumerator Echo(Vector2 origin, Vector2 aim, Entity[] targets)
        {
            // WaitForSeconds runs on scaled game time.
            yield return new WaitForSeconds(0.22f);
            // A destroyed player compares equal to null in Unity, so a destroyed or dead player
            // fires no echo.
            if (parent == null || parent.IsDead) yield break;
            var orbs = new ChronoCrushHoming[targets.Length];
            // The TimeChippedGear relic decides the halt flag that every echo orb receives.
            bool halt = TimeRelics.Has(parent, "TimeChippedGear");
            for (int i = 0; i < orbs.Length; i++)
            {
                FireOrb(origin, aim, i, orbs);
                orbs[i].SetEchoTarget(targets[i], aim, halt);
            }
        }
    }
}
