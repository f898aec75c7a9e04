// Stand-in for the game's health, attacks and projectiles (host assembly, not on this machine): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Health : ComponentBase
{
    public delegate void DamageEventHandler(AttackInfo givenAtkInfo, Entity attackEntity);
    public delegate void DeathEventHandler(Entity givenEntity);
    public delegate void HealEventHandler(int restoredAmount, int overflowAmount);
    public DamageEventHandler takeDamageEnterEventHandlers, preShieldEventHandlers, takeDamageEventHandlers, takeDamageActualEventHandlers;
    public DeathEventHandler deathEventHandlers;
    public HealEventHandler healEventHandlers;
    public NumVarStat healthStat = new NumVarStat(100f), healModifierStat = new NumVarStat(1f);
    public ShieldStat shieldStat = new ShieldStat();
    public BoolVarStat ignoreHurtVarStat = new BoolVarStat(), ignoreKnockbackVarStat = new BoolVarStat(), allowOverheal = new BoolVarStat();
    public bool invulnerable, showDamageNumbers = true, ignorePlayerEndStats;
    private AttackInfo currentAtkInfo;
    private bool minDmgRequired;
    private int currentHealthValue = -1;

    // An instantiated copy gets its own stats (with the same base and mods) and no subscribers.
    protected virtual void Awake()
    {
        healthStat = CopyStat(healthStat); healModifierStat = CopyStat(healModifierStat);
        ShieldStat shield = new ShieldStat(shieldStat.BaseValue) { CurrentValue = shieldStat.CurrentValue };
        foreach (var mod in shieldStat.modifiers) shield.AddMod(mod);
        shieldStat = shield;
        ignoreHurtVarStat = CopyStat(ignoreHurtVarStat); ignoreKnockbackVarStat = CopyStat(ignoreKnockbackVarStat); allowOverheal = CopyStat(allowOverheal);
        takeDamageEnterEventHandlers = preShieldEventHandlers = takeDamageEventHandlers = takeDamageActualEventHandlers = null;
        deathEventHandlers = null; healEventHandlers = null;
        if (entityScript == null) entityScript = GetComponent<Entity>();
        if (entityScript != null && entityScript.health == null) { entityScript.health = this; parentFSM = entityScript.fsm; }
    }
    internal static NumVarStat CopyStat(NumVarStat stat) { var copy = new NumVarStat(stat.BaseValue); foreach (var mod in stat.modifiers) copy.AddMod(mod); return copy; }
    internal static BoolVarStat CopyStat(BoolVarStat stat) { var copy = new BoolVarStat(stat.BaseValue); foreach (var mod in stat.modifiers) copy.AddMod(mod); return copy; }

    public int CurrentHealthValue
    {
        get { if (currentHealthValue < 0) currentHealthValue = MaxHealth; return currentHealthValue; }
        set { currentHealthValue = Mathf.Clamp(value, 0, MaxHealth); }
    }
    public int CurrentShieldValue { get => Mathf.RoundToInt(shieldStat.CurrentValue); set => shieldStat.CurrentValue = Mathf.Clamp(value, 0, Mathf.RoundToInt(shieldStat.ModifiedValue)); }
    public int MaxHealth => Mathf.Max(1, Mathf.RoundToInt(healthStat.ModifiedValue));
    public float HealthPercentage => (float)CurrentHealthValue / MaxHealth;
    public bool IgnoreKnockback => ignoreKnockbackVarStat.ModifiedValue;

    // Shield absorbs first, then health drops; returns the damage dealt to health.
    public int TakeDamage(AttackInfo givenAttackInfo, Entity attackEntity = null, bool showEffect = true)
    {
        if (givenAttackInfo == null || CurrentHealthValue <= 0 || invulnerable) return 0;
        AnnounceTakeDamageEnter(givenAttackInfo, attackEntity);
        currentAtkInfo = new AttackInfo(givenAttackInfo);
        if (currentAtkInfo.entity == null) currentAtkInfo.entity = attackEntity;
        minDmgRequired = currentAtkInfo.damage > 0;
        AnnouncePreShieldEvent(currentAtkInfo, attackEntity);
        if (minDmgRequired && currentAtkInfo.damage < 1) currentAtkInfo.damage = 1;
        int shieldDamage = Mathf.Min(CurrentShieldValue, currentAtkInfo.damage);
        if (shieldDamage > 0) { CurrentShieldValue = CurrentShieldValue - shieldDamage; currentAtkInfo.damage -= shieldDamage; }
        CalculateFinalDamage(showDamageNumbers && showEffect);
        int remaining = CurrentHealthValue - currentAtkInfo.damage;
        CurrentHealthValue = remaining;
        AnnounceTakeDamageEvent(currentAtkInfo, attackEntity);
        AnnounceTakeDamageActual(currentAtkInfo, attackEntity);
        ChargeOverdrive(currentAtkInfo, attackEntity ?? currentAtkInfo.entity);
        if (CurrentHealthValue <= 0) HandleDeath();
        else ApplyStatusEffects(currentAtkInfo, attackEntity);
        return currentAtkInfo.damage;
    }
    // A player's hit on something else fills the player's overdrive: a fixed step, or by the damage times the multiplier.
    private void ChargeOverdrive(AttackInfo info, Entity source)
    {
        if (!(source is Player attacker) || attacker == entityScript || info.damage <= 0) return;
        float gain = info.odSingleIncrease ? 5f : info.damage * info.odProgMultiplier * .5f;
        if (gain > 0f) attacker.OverdriveProgress += gain;
    }
    // Burn, shock and chaos become damage over time on the entity; freeze sends it to its Frozen state.
    private void ApplyStatusEffects(AttackInfo info, Entity attackEntity)
    {
        if (entityScript == null) return;
        // A staggering hit sends the entity to its Hurt state unless it ignores hurt.
        if (info.canHitStun && info.damage > 0 && !ignoreHurtVarStat.ModifiedValue && parentFSM != null && parentFSM.HasState("Hurt")) parentFSM.ChangeState("Hurt", true);
        Entity source = attackEntity ?? info.entity;
        if (info.burnChance > 0f && UnityEngine.Random.value < info.burnChance) entityScript.dotManager.AddDot(new BurnDoTEffect(source, info.burnLevel));
        if (info.shockChance > 0f && UnityEngine.Random.value < info.shockChance) entityScript.dotManager.AddDot(new ShockDotEffect(source, info.shockLevel));
        if (info.chaosChance > 0f && UnityEngine.Random.value < info.chaosChance) entityScript.dotManager.AddDot(new ChaosDotEffect(source, info.chaosLevel));
        if (info.freezeChance > 0f && UnityEngine.Random.value < info.freezeChance && parentFSM != null && parentFSM.HasState("Frozen")) parentFSM.ChangeState("Frozen");
    }
    private void CalculateFinalDamage(bool showNumber)
    {
        if (currentAtkInfo.damage < 0) currentAtkInfo.damage = 0;
        if (currentAtkInfo.damage > CurrentHealthValue) currentAtkInfo.damage = CurrentHealthValue;
        if (showNumber && currentAtkInfo.damage > 0)
            OverheadNumberPool.DisplayOverheadNumber(currentAtkInfo.damage.ToString(), transform.position + Vector3.up, new Color(1f, 1f, 1f, 1f), OverheadNumber.defaultBorderColor, transform.position, transform);
    }
    private void HandleDeath()
    {
        deathEventHandlers?.Invoke(entityScript);
        if (parentFSM != null && parentFSM.HasState("Dead")) parentFSM.ChangeState("Dead");
    }
    private void AnnounceTakeDamageEnter(AttackInfo givenAtkInfo, Entity attackEntity) { takeDamageEnterEventHandlers?.Invoke(givenAtkInfo, attackEntity); }
    private void AnnouncePreShieldEvent(AttackInfo givenAtkInfo, Entity attackEntity) { preShieldEventHandlers?.Invoke(givenAtkInfo, attackEntity); }
    private void AnnounceTakeDamageEvent(AttackInfo givenAtkInfo, Entity attackEntity) { takeDamageEventHandlers?.Invoke(givenAtkInfo, attackEntity); }
    private void AnnounceTakeDamageActual(AttackInfo givenAtkInfo, Entity attackEntity) { takeDamageActualEventHandlers?.Invoke(givenAtkInfo, attackEntity); }

    // Heals by the amount (scaled by the heal modifier unless ignored), up to the maximum; announces what was restored and what overflowed.
    public int RestoreHealth(int healAmount, bool showNumber = true, bool ignoreModifier = false, bool ignoreDead = false, bool announce = true)
    {
        if (healAmount <= 0 || (CurrentHealthValue <= 0 && !ignoreDead)) return 0;
        int amount = ignoreModifier ? healAmount : Mathf.RoundToInt(healAmount * healModifierStat.ModifiedValue);
        int room = Mathf.Max(0, MaxHealth - CurrentHealthValue);
        int restored = Mathf.Min(amount, room);
        CurrentHealthValue = CurrentHealthValue + restored;
        if (announce) healEventHandlers?.Invoke(restored, amount - restored);
        return restored;
    }
    public void ToggleIgnoreHurt(BoolVarStatMod givenMod, bool givenStatus) { ignoreHurtVarStat.Modify(givenMod, givenStatus); }
}

// The shield's capacity is the stat's value; CurrentValue is the shield left.
public partial class ShieldStat : NumVarStat
{
    public new float CurrentValue;
    public ShieldStat(float givenBase = 0f) : base(givenBase) { }
}

public partial class AttackInfo
{
    public Entity entity;
    public GameObject gameObject;
    public string skillCategory = "", skillID = "", attacker = "", attackInfoKey = "";
    public int skillLevel = 1, damage, damageOverride, atkObjID, targetObjID;
    public ElementType elementType = ElementType.Normal, subElementType = ElementType.Normal;
    public List<string> targetNames = new List<string>();
    public bool isCritical, isDamageOverride, isStatusEffect, isUltimate, canHitStun = true, showDamageEffect = true, shakeCamera = true, odSingleIncrease, knockbackOverwrite;
    public float critHitChance, critDmgModifier = 1.5f, damageModifier = 1f, odProgMultiplier = 1f, knockbackMultiplier = 1f, hitStunDurationModifier = 1f;
    public float burnChance, freezeChance, freezeDuration, shockChance, chaosChance;
    public int burnLevel, shockLevel, chaosLevel;
    public Vector2 knockbackVector, attackingVector, attackerPosition, targetPosition;

    public AttackInfo() { }
    public AttackInfo(AttackInfo givenInfo)
    {
        if (givenInfo == null) return;
        foreach (var field in typeof(AttackInfo).GetFields()) field.SetValue(this, field.GetValue(givenInfo));
        targetNames = givenInfo.targetNames == null ? null : new List<string>(givenInfo.targetNames);
    }

    public static AttackInfo GetInfo(Entity givenEnt, string givenCategory, string givenSkillID, int givenLevel = 1, bool rollCritical = true)
    {
        AttackInfo info = GetInfoFromData(givenEnt, StatManager.GetSkillData(givenCategory, givenSkillID), givenLevel, rollCritical);
        if (info.skillID == "") info.skillID = givenSkillID;
        if (info.skillCategory == "") info.skillCategory = givenCategory;
        return info;
    }
    // Builds an attack from a skill's stat data at the given level.
    public static AttackInfo GetInfoFromData(Entity givenEnt, StatData givenData, int givenLevel = 1, bool rollCritical = true)
    {
        AttackInfo info = new AttackInfo { entity = givenEnt, gameObject = givenEnt != null ? givenEnt.gameObject : null, skillLevel = givenLevel };
        if (givenData == null) return info;
        info.skillID = givenData.ID; info.skillCategory = info.attacker = givenData.category;
        info.attackInfoKey = givenData.category + givenData.ID + givenLevel;
        info.damage = givenData.GetValue<int>(StatData.damageStr, givenLevel);
        info.critHitChance = givenData.GetValue<float>(StatData.critChStr, givenLevel);
        float critDamage = givenData.GetValue<float>(StatData.critDmgStr, givenLevel);
        if (critDamage > 0f) info.critDmgModifier = critDamage;
        if (givenData.statDict.ContainsKey(StatData.odProgStr)) info.odProgMultiplier = givenData.GetValue<float>(StatData.odProgStr, givenLevel);
        if (givenData.statDict.TryGetValue(StatData.targetStr, out object names) && names is IEnumerable<string> list) info.targetNames = new List<string>(list);
        if (Enum.TryParse(givenData.GetValue<string>("elementType", givenLevel), true, out ElementType element)) info.elementType = element;
        if (Enum.TryParse(givenData.GetValue<string>("subElementType", givenLevel), true, out ElementType subElement)) info.subElementType = subElement;
        if (givenEnt != null) info.attackerPosition = givenEnt.transform.position;
        if (rollCritical && UnityEngine.Random.value < info.critHitChance) { info.isCritical = true; info.damage = Mathf.RoundToInt(info.damage * info.critDmgModifier); }
        return info;
    }
}

public partial class Attack : ComponentBase
{
    public delegate void CritEventHandler(AttackInfo givenInfo, Entity attacker, Entity target);
    public static CritEventHandler globalCritEventHandlers;
    public AttackInfo atkInfo = new AttackInfo();
    public GameObject parentObject;
    public Collider2D collider;
    public string skillID = "";
    public int damageOverride = -1;
    public float damageModifier = 1f;
    public Vector2 knockbackOverwriteVector;
    public bool hitOnce = true;
    public List<Collider2D> hitColliders = new List<Collider2D>();
    private HashSet<Health> hitTargets = new HashSet<Health>();

    // An instantiated copy gets its own attack and hit lists.
    protected virtual void Awake()
    {
        atkInfo = new AttackInfo(atkInfo); hitColliders = new List<Collider2D>(); hitTargets = new HashSet<Health>();
        if (collider == null) collider = GetComponent<Collider2D>();
        if (entityScript == null) entityScript = GetComponentInParent<Entity>();
    }

    public void SetAttackInfo(string givenCategory, string givenSkillID, int givenLevel = 1, bool rollCritical = false)
    {
        atkInfo = AttackInfo.GetInfo(entityScript, givenCategory, givenSkillID, givenLevel, rollCritical);
        if (atkInfo.gameObject == null) atkInfo.gameObject = parentObject != null ? parentObject : gameObject;
        skillID = givenSkillID;
    }
    public void ResetHits() { hitTargets.Clear(); hitColliders.Clear(); }
    // A collider is hit when its object's name or tag is one of the attack's target names.
    public virtual bool CheckCollision(Collider2D col)
    {
        if (col == null || atkInfo == null || atkInfo.targetNames == null) return false;
        return atkInfo.targetNames.Contains(col.gameObject.name) || atkInfo.targetNames.Contains(col.tag);
    }
    protected internal virtual void OnTriggerEnter2D(Collider2D col)
    {
        if (!CheckCollision(col)) return;
        hitColliders.Add(col);
        ExecuteAttack();
    }
    // Damages every health touched since the last call, once each; a projectile that hit something ends unless it pierces.
    public void ExecuteAttack()
    {
        bool hit = false;
        foreach (Collider2D col in hitColliders.ToArray())
        {
            Health target = col == null ? null : col.GetComponentInParent<Health>();
            if (target == null || (hitOnce && !hitTargets.Add(target))) continue;
            AttackInfo info = new AttackInfo(atkInfo) { attackerPosition = transform.position, targetPosition = target.transform.position, atkObjID = gameObject.GetInstanceID(), targetObjID = col.gameObject.GetInstanceID() };
            if (damageOverride >= 0) { info.damage = damageOverride; info.isDamageOverride = true; }
            else info.damage = Mathf.FloorToInt(atkInfo.damage * damageModifier);
            if (knockbackOverwriteVector != Vector2.zero) { info.knockbackOverwrite = true; info.knockbackVector = knockbackOverwriteVector; }
            target.TakeDamage(info, entityScript ?? atkInfo.entity, true);
            hit = true;
        }
        hitColliders.Clear();
        Projectile shot = hit ? GetComponentInParent<Projectile>() : null;
        if (shot != null && shot.disableOnHit) shot.ResetProjectile();
    }
}

public partial class Projectile : MonoBehaviour
{
    public Attack attackBox;
    public Entity parentEntity;
    public GameObject parentObject;
    public string skillCategory = "";
    public Vector2 direction { get => moveVector; set => moveVector = value; }
    public Rigidbody2D rigidbody2D;
    public SpriteRenderer projectileSpriteRenderer;
    public Animator anim;
    public Vector2 moveVector;
    public float moveSpeed = 10f, lifeTime = 5f, flyTime;
    public bool updateVelocity, ignoreReflect, ignoreNegate, forcedReturn, goThroughWalls, alwaysWinCollision, disableOnHit = true, destroyOnDisable = true, pointTowardMoveVector = true;
    public List<GameObject> targetGroup;
    protected float age;

    public static Projectile CreateProjectile(Entity givenEntity, GameObject givenPrefab, Vector2 givenPosition)
    {
        Projectile shot = UnityEngine.Object.Instantiate(givenPrefab, givenPosition, Quaternion.identity).GetComponent<Projectile>();
        shot.parentEntity = givenEntity; shot.parentObject = givenEntity != null ? givenEntity.gameObject : null;
        if (shot.attackBox != null) { shot.attackBox.entityScript = givenEntity; shot.attackBox.parentObject = shot.parentObject; }
        return shot;
    }
    protected virtual void Awake()
    {
        if (rigidbody2D == null) rigidbody2D = GetComponent<Rigidbody2D>() ?? gameObject.AddComponent<Rigidbody2D>();
        if (attackBox == null) attackBox = GetComponentInChildren<Attack>();
        if (projectileSpriteRenderer == null) projectileSpriteRenderer = GetComponentInChildren<SpriteRenderer>();
    }
    protected virtual void OnEnable() { }
    protected virtual void Start()
    {
        if (targetGroup == null) targetGroup = parentEntity is Enemy ? GameController.allies : GameController.enemies;
        if (rigidbody2D != null) rigidbody2D.velocity = moveVector.normalized * moveSpeed;
        HandlePointTowardMoveVector();
    }
    // Moves by its velocity; it expires after its lifetime, and a shot that updates its velocity follows moveVector each step.
    protected virtual void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        if (lifeTime > 0f && age >= lifeTime) { ResetProjectile(); return; }
        if (updateVelocity && rigidbody2D != null) { rigidbody2D.velocity = moveVector.normalized * moveSpeed; HandlePointTowardMoveVector(); }
    }
    // A wall stops it unless it goes through walls; anything else is handed to its attack (which gets its own contacts when it has a collider).
    protected virtual void OnTriggerEnter2D(Collider2D col)
    {
        if (col == null || !gameObject.activeInHierarchy) return;
        if (!goThroughWalls && (ChaosCollisions.layerAllWall & (1 << col.gameObject.layer)) != 0) { ResetProjectile(); return; }
        if (attackBox != null && attackBox.gameObject != gameObject && attackBox.GetComponent<Collider2D>() == null) attackBox.OnTriggerEnter2D(col);
    }
    public void EnableColliders(bool givenStatus) { foreach (Collider2D col in GetComponentsInChildren<Collider2D>(true)) col.enabled = givenStatus; }
    public void HandlePointTowardMoveVector() { if (pointTowardMoveVector && moveVector.sqrMagnitude > 0f) transform.rotation = Globals.GetRotationQuaternion(moveVector); }
    // Takes the projectile out of play: it stops and is disabled (and destroyed unless pooled).
    public void ResetProjectile()
    {
        if (rigidbody2D != null) rigidbody2D.velocity = Vector2.zero;
        age = 0f;
        gameObject.SetActive(false);
        if (destroyOnDisable) Destroy(gameObject);
    }
}

