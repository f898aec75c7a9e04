// Stand-in for the game's Player states (host assembly, not on this machine): only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    // A castable skill: cooldown, level, empowerment and the enter / execute / exit timing of its animation.
    public partial class SkillState : State<Player>
    {
        public string skillID;
        public int skillSlot = -1, currentLevel = 1;
        public StatData skillData;
        public Cooldown cooldownRef;
        public Vector2 inputVector;
        public bool isUnlocked, isSignature, isUltimate, signatureUnlocked, hasSignatureVariant, isBasic, isDash;
        public bool isMeleeSkill, isProjectileSkill, isBuffSkill, isSummonSkill;
        public bool skillExecuted, disableStartCooldown, startCooldownOnEnter = true;
        public float animStartTime, animHoldTime, animExecTime = .1f, animCancelTime = .2f, animRunTime = .25f, animExitTime = .3f;
        protected bool isEmpowered;
        protected BoolVarStatMod empowerMod;

        public SkillState(string skillID, FSM fsm, Player parent) : base(skillID, fsm, parent)
        {
            this.skillID = skillID;
            if (parent == null) return;
            skillData = StatManager.GetStatData("Skills", parent.skillCategory, skillID);
            cooldownRef = parent.cooldownManager.AddCooldown(skillID, this);
            parent.skillsDict[skillID] = this;
        }

        public bool IsEmpowered => isEmpowered;
        public virtual string OnEnterAnimStr => "Cast";
        public virtual bool IsReady() => isUnlocked && parent != null && !parent.IsDead && (cooldownRef == null || cooldownRef.Ready);
        public virtual bool IsOverdriveReady() => isSignature && IsReady();
        public void SetAnimTimes(float startTime, float holdTime, float execTime, float cancelTime, float runTime, float exitTime)
        { animStartTime = startTime; animHoldTime = holdTime; animExecTime = execTime; animCancelTime = cancelTime; animRunTime = runTime; animExitTime = exitTime; }
        public virtual void SetEmpowered(bool givenStatus, BoolVarStatMod givenMod) { isEmpowered = givenStatus; empowerMod = givenStatus ? givenMod : null; }
        public virtual void SetSkillLevel(int level) { currentLevel = Mathf.Max(1, level); }
        public void InitChargeSkillSettings(int chargeCount, float chargeDelay, StatData data, SkillState state)
        {
            if (cooldownRef == null) return;
            cooldownRef.isChargeSkill = true; cooldownRef.chargeDelay = chargeDelay;
            cooldownRef.MaxChargeCount = chargeCount; cooldownRef.chargeCount = chargeCount;
        }

        // Enters the skill's state when it is ready; false when it cannot start.
        public virtual bool Transition()
        {
            if (!IsReady()) return false;
            return fsm.ChangeState(skillID, true);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            skillExecuted = false;
            Vector2 aim = parent.inputDevice != null ? parent.inputDevice.GetAimVector() : Vector2.zero;
            inputVector = aim.sqrMagnitude > 0f ? aim : Entity.GetFacingDirectionVector(parent.facingDirection);
            if (startCooldownOnEnter && !disableStartCooldown) StartCooldownTimer();
            if (parent.anim != null) parent.anim.Play(OnEnterAnimStr);
            if (parent.skillEnterEventHandlers != null) parent.skillEnterEventHandlers(this);
        }

        public override void Update()
        {
            base.Update();
            if (!skillExecuted && stateTimer >= animExecTime) ExecuteSkill();
            if (stateTimer >= animExitTime) ExitTransition();
        }

        // A skill that does not start its cooldown on entering starts it on leaving, unless its start cooldown is disabled.
        public override void OnExit()
        {
            base.OnExit();
            if (!startCooldownOnEnter && !disableStartCooldown) StartCooldownTimer();
            isUltimate = false;
            if (parent.skillExitEventHandlers != null) parent.skillExitEventHandlers(this);
        }

        public virtual void ExecuteSkill() { skillExecuted = true; AnnounceSkillExecuteEvent(); }
        public void AnnounceSkillExecuteEvent() { if (parent.skillExecEventHandlers != null) parent.skillExecEventHandlers(this); }
        public virtual void StartCooldownTimer(float overrideValue = -1, bool expendCharge = true) { parent.cooldownManager.StartCooldownTimer(skillID, overrideValue, expendCharge); }

        // Leaves the skill: into another pressed skill, else Run with movement input, else the default state.
        public virtual void ExitTransition()
        {
            if (parent.HandleSkills(true, skillID)) return;
            bool run = parent.MovementEnabled && parent.inputDevice != null && parent.inputDevice.GetMoveVector() != Vector2.zero;
            fsm.ChangeState(run ? "Run" : fsm.defaultStateName, false);
        }

        protected static T ChaosInst<T>(GameObject prefab, Vector2 position) where T : Component => Globals.ChaosInst<T>(prefab, position);
    }

    // Moves the player along the aim at dash speed for the dash time, then leaves.
    public partial class BaseDashState : SkillState
    {
        public float dashDuration = .15f, dashSpeed = 25f;
        public bool showEffects = true, playSFX = true, finishedDashing;
        public BaseDashState(string skillID, FSM fsm, Player parent) : base(skillID, fsm, parent) { isDash = true; }
        // A dash is never held back by its cooldown; a dash with charges reads them itself (ForesightDashState dashes plainly without one).
        public override bool IsReady() => isUnlocked && parent != null && !parent.IsDead;
        public override void OnEnter()
        {
            base.OnEnter();
            finishedDashing = false;
            skillExecuted = true;
            if (inputVector.sqrMagnitude > 0f) inputVector.Normalize();
        }
        public override void Update()
        {
            stateTimer += Time.deltaTime;
            if (finishedDashing) DashFinished();
        }
        public override void FixedUpdate()
        {
            if (finishedDashing) return;
            if (parent.rigidbody2D != null) parent.rigidbody2D.velocity = inputVector * dashSpeed;
            if (stateTimer >= dashDuration) finishedDashing = true;
        }
        public virtual void DashFinished()
        {
            if (parent.rigidbody2D != null) parent.rigidbody2D.velocity = Vector2.zero;
            ExitTransition();
        }
    }

    // Fires the skill's projectile along the aim when the skill executes.
    public partial class ProjectileAttackState : SkillState
    {
        public GameObject projectilePrefab;
        public ProjectileAttackState(string skillID, FSM fsm, Player parent) : base(skillID, fsm, parent) { isProjectileSkill = true; }
        public override void ExecuteSkill()
        {
            base.ExecuteSkill();
            if (projectilePrefab == null) return;
            Vector3 origin = parent.attackOriginTrans != null ? parent.attackOriginTrans.position : parent.transform.position;
            FireProjectile(ChaosInst<Projectile>(projectilePrefab, origin));
        }
        public void FireProjectile(Projectile projectile)
        {
            projectile.parentEntity = parent;
            projectile.parentObject = parent.gameObject;
            projectile.skillCategory = parent.skillCategory;
            projectile.direction = inputVector.normalized;
            projectile.gameObject.SetActive(true);
        }
    }

    // A melee basic attack with an optional charge: held, it charges; released, it attacks at the execute time and chains combos.
    public partial class NegMeleeState : SkillState
    {
        public const string atkMoveModStr = "AttackMoveSpeed";
        public bool setParent = true, destroyAttackObjectOnExit = true, flipObjectForBackhand = true, useCastBar;
        public bool allowCharge = true, isCharged, holdReleased, useBaseMAS;
        public int maxComboCount = 1, comboCounter;
        public float baseCancelThreshold, finalCancelThreshold, baseRunThreshold, finalRunThreshold, holdTime;
        public NumVarStatMod attackMoveSpeedMod, finalAttackMoveSpeedMod;
        public NumVarStat chargeTimeStat = new NumVarStat(1f);
        public NegMeleeState(string skillID, FSM fsm, Player parent) : base(skillID, fsm, parent) { isMeleeSkill = true; }
        public float ChargePercentage => chargeTimeStat.ModifiedValue > 0f ? Mathf.Clamp01(holdTime / chargeTimeStat.ModifiedValue) : 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            holdTime = 0f; isCharged = false; holdReleased = !allowCharge;
        }

        public override void Update()
        {
            if (!holdReleased) { HandleHoldButton(); if (!holdReleased) return; }
            stateTimer += Time.deltaTime;
            if (!skillExecuted && stateTimer >= animExecTime) { skillExecuted = true; ExecuteAttack(); }
            if (stateTimer >= animExitTime) { comboCounter = 0; ExitTransition(); }
        }

        // Counts the hold while the skill's button is down; charged once the hold reaches the charge time.
        public virtual void HandleHoldButton()
        {
            if (parent.inputDevice != null && parent.inputDevice.GetButton("Skill" + skillSlot))
            {
                holdTime += Time.deltaTime;
                isCharged = holdTime >= chargeTimeStat.ModifiedValue;
                return;
            }
            holdReleased = true;
        }

        public virtual void ExecuteAttack()
        {
            if (parent.movement != null) parent.movement.EndMovement();
            HandleComboCount(comboCounter);
            HandleSelfTransition(comboCounter);
            AnnounceSkillExecuteEvent();
        }

        public void HandleComboCount(int count) { comboCounter = count + 1 >= maxComboCount ? 0 : count + 1; }

        // A press of the skill's button after the cancel threshold chains the next hit of the combo.
        public void HandleSelfTransition(int count)
        {
            float threshold = count >= maxComboCount - 1 ? finalCancelThreshold : baseCancelThreshold;
            if (comboCounter > 0 && stateTimer >= threshold && parent.inputDevice != null && parent.inputDevice.GetButtonDown("Skill" + skillSlot)) fsm.ChangeState(skillID, true);
        }
    }

    public partial class IdleState : State<Player>
    {
        public IdleState(string name, FSM fsm, Player parent) : base(name, fsm, parent) { }
        public override void OnEnter() { base.OnEnter(); if (parent.rigidbody2D != null) parent.rigidbody2D.velocity = Vector2.zero; }
        public override void Update()
        {
            base.Update();
            if (parent.inputDevice != null && parent.inputDevice.GetMoveVector() != Vector2.zero) fsm.ChangeState("Run");
        }
    }

    // Walks by the move input at the movement speed; back to Idle without input.
    public partial class RunState : State<Player>
    {
        public RunState(string name, FSM fsm, Player parent) : base(name, fsm, parent) { }
        public override void Update()
        {
            base.Update();
            if (parent.inputDevice == null || parent.inputDevice.GetMoveVector() == Vector2.zero) fsm.ChangeState(fsm.defaultStateName);
        }
        public override void FixedUpdate()
        {
            Vector2 move = parent.inputDevice != null ? parent.inputDevice.GetMoveVector() : Vector2.zero;
            if (parent.rigidbody2D != null) parent.rigidbody2D.velocity = move * (parent.movement != null ? parent.movement.moveSpeedStat.ModifiedValue : 1f);
        }
        public override void OnExit() { if (parent.rigidbody2D != null) parent.rigidbody2D.velocity = Vector2.zero; }
    }

    // Holds still for the hurt time, then goes back to the default state.
    public partial class PlayerHurtState : State<Player>
    {
        public float hurtDuration = .25f;
        public PlayerHurtState(string name, FSM fsm, Player parent) : base(name, fsm, parent) { }
        public override void OnEnter() { base.OnEnter(); if (parent.rigidbody2D != null) parent.rigidbody2D.velocity = Vector2.zero; }
        public override void Update() { base.Update(); if (stateTimer >= hurtDuration) fsm.ChangeState(fsm.defaultStateName); }
    }

    // Frozen until another state is set.
    public partial class PlayerFrozenState : State<Player>
    {
        public PlayerFrozenState(string name, FSM fsm, Player parent) : base(name, fsm, parent) { }
        public override void OnEnter() { base.OnEnter(); if (parent.rigidbody2D != null) parent.rigidbody2D.velocity = Vector2.zero; }
    }

    public partial class PausedState : State<Player>
    {
        public PausedState(string name, FSM fsm, Player parent) : base(name, fsm, parent) { }
        public override void OnEnter() { base.OnEnter(); if (parent.rigidbody2D != null) parent.rigidbody2D.velocity = Vector2.zero; }
    }

    // Moves to the target location, then goes back to the default state.
    public partial class PlayerTeleToLocState : State<Player>
    {
        public Vector2 targetLocation;
        public PlayerTeleToLocState(string name, FSM fsm, Player parent) : base(name, fsm, parent) { }
        public override void OnEnter()
        {
            base.OnEnter();
            parent.transform.position = targetLocation;
            if (parent.rigidbody2D != null) parent.rigidbody2D.position = targetLocation;
            fsm.ChangeState(fsm.defaultStateName);
        }
    }

    public partial class SlideState : BaseDashState
    {
        public SlideState(FSM fsm, Player parent) : base("Slide", fsm, parent) { isUnlocked = true; dashSpeed = 12f; dashDuration = .3f; }
    }

    // Blocks hurt for the parry window.
    public partial class ParryState : SkillState
    {
        public ParryState(FSM fsm, Player parent) : base("Parry", fsm, parent) { isUnlocked = true; }
        public override void OnEnter() { base.OnEnter(); if (parent.health != null) parent.health.invulnerable = true; }
        public override void OnExit() { if (parent.health != null) parent.health.invulnerable = false; base.OnExit(); }
    }
}
