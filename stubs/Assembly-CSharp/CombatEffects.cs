// Stand-in for the game's spell objects, damage over time and combat effects (host assembly, not on this machine): only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class ChaosBall : Projectile
{
    private static GameObject prefab;
    public static GameObject Prefab { get { if (prefab == null) prefab = MakePrefab<ChaosBall>("ChaosBall"); return prefab; } }
    public bool isMain = true, isSubBall, useArc;
    public int subProjCount;
    protected override void Awake() { updateVelocity = true; base.Awake(); }

    // A projectile template: body, trigger, sprite, animator and an attack box on the same object.
    internal static GameObject MakePrefab<T>(string name) where T : Projectile
    {
        GameObject go = Globals.NewPrefab(name); go.layer = LayerMask.NameToLayer("Attack");
        go.AddComponent<Rigidbody2D>().gravityScale = 0f;
        CircleCollider2D col = go.AddComponent<CircleCollider2D>(); col.isTrigger = true; col.radius = .25f;
        go.AddComponent<SpriteRenderer>(); go.AddComponent<Animator>();
        Attack attack = go.AddComponent<Attack>(); attack.collider = col;
        T shot = go.AddComponent<T>(); shot.attackBox = attack;
        return go;
    }
}

public partial class ChaosEraser : Projectile
{
    private static GameObject prefab;
    public static GameObject Prefab { get { if (prefab == null) prefab = ChaosBall.MakePrefab<ChaosEraser>("ChaosEraser"); return prefab; } }
    public bool useAltStart, useDmgOverride;
    public int continuationCount;
    private ParticleEffect chargeEffect;
    protected override void Start()
    {
        base.Start();
        if (useDmgOverride && attackBox != null) attackBox.damageOverride = attackBox.atkInfo.damage;
        if (useAltStart) { chargeEffect = PoolManager.GetPoolItem<ParticleEffect>("ChaosEraserCharge"); if (chargeEffect != null) chargeEffect.followTransform = transform; }
    }
    protected override void FixedUpdate()
    {
        if (lifeTime > 0f && age + Time.fixedDeltaTime >= lifeTime) CreateContinuation();
        base.FixedUpdate();
    }
    // An eraser that runs out leaves a shorter one going on from where it ended.
    private void CreateContinuation()
    {
        if (continuationCount <= 0) return;
        ChaosEraser next = (ChaosEraser)CreateProjectile(parentEntity, Prefab, transform.position);
        next.moveVector = moveVector; next.moveSpeed = moveSpeed; next.lifeTime = lifeTime * .5f;
        next.continuationCount = continuationCount - 1; next.useDmgOverride = useDmgOverride;
        if (attackBox != null && next.attackBox != null) next.attackBox.atkInfo = new AttackInfo(attackBox.atkInfo);
        continuationCount = 0;
    }
    private void OnDisable() { if (chargeEffect != null && chargeEffect.followTransform == transform) chargeEffect.Stop(); }
}

public partial class ChaosBeam : MonoBehaviour
{
    private static GameObject prefab;
    public static GameObject Prefab
    {
        get
        {
            if (prefab != null) return prefab;
            prefab = Globals.NewPrefab("ChaosBeam");
            GameObject hit = new GameObject("BeamAttack"); hit.transform.SetParent(prefab.transform, false);
            prefab.AddComponent<ChaosBeam>().attack = hit.AddComponent<Attack>();
            return prefab;
        }
    }
    public Attack attack;
    public float beamThickness = .5f, travelSpeed = 40f, attackDuration = .5f, hitInterval = .1f, maxRange = 20f;
    private float elapsed, nextHit;
    // The beam grows along its facing to its range; its attack (while active) hits what the beam covers every interval, then the beam ends.
    private void Update()
    {
        elapsed += Time.deltaTime;
        if (elapsed >= attackDuration) { Destroy(gameObject); return; }
        if (attack == null || !attack.gameObject.activeInHierarchy || elapsed < nextHit) return;
        nextHit = elapsed + hitInterval;
        attack.ResetHits();
        float length = Mathf.Min(maxRange, travelSpeed * elapsed);
        Vector2 dir = transform.rotation * Vector3.right;
        Vector2 center = (Vector2)transform.position + dir * length * .5f;
        foreach (Collider2D col in Physics2D.OverlapBoxAll(center, new Vector2(length, beamThickness), transform.eulerAngles.z))
            if (attack.CheckCollision(col)) attack.hitColliders.Add(col);
        attack.ExecuteAttack();
    }
}

public partial class MeteorStrike : MonoBehaviour
{
    public Attack attack;
    public GameObject meteorObj;
    public float dropDelay = .5f, fallTime = .4f, radius = 1f;
    private float timer;
    private bool dropped;
    private void Awake() { if (attack == null) attack = GetComponentInChildren<Attack>(); }
    private void Update() { if (dropped) return; timer += Time.deltaTime; if (timer >= dropDelay) DropMeteor(); }
    // The meteor falls for fallTime, then its attack hits everything within the radius.
    public void DropMeteor()
    {
        if (dropped) return;
        dropped = true;
        GameObject meteor = meteorObj != null ? Instantiate(meteorObj, transform.position + Vector3.up * 6f, Quaternion.identity) : new GameObject("Meteor");
        UnityEngine.Object.Destroy(meteor, fallTime);
        StartCoroutine(Land());
    }
    private IEnumerator Land()
    {
        yield return new WaitForSeconds(fallTime);
        if (attack != null)
        {
            foreach (Collider2D col in Physics2D.OverlapCircleAll(transform.position, radius)) if (attack.CheckCollision(col)) attack.hitColliders.Add(col);
            attack.ExecuteAttack();
        }
        Destroy(gameObject);
    }
}

public partial class MeteorRain : MonoBehaviour
{
    public Entity parentEntity;
    public AttackInfo atkInfo;
    public int meteorCount = 5;
    public float interval = .3f, radius = 3f, strikeLifetime = 2f;
    private float timer;
    private int dropped;
    private bool finished;
    // Drops its meteors one per interval at random spots in the radius, then goes away.
    private void Update()
    {
        timer += Time.deltaTime;
        while (dropped < meteorCount && timer >= interval * dropped) SpawnMeteor();
        if (dropped >= meteorCount && !finished) { finished = true; Destroy(gameObject, strikeLifetime); }
    }
    private void SpawnMeteor()
    {
        dropped++;
        GameObject go = new GameObject("MeteorStrike");
        go.transform.position = (Vector2)transform.position + UnityEngine.Random.insideUnitCircle * radius;
        Attack attack = go.AddComponent<Attack>();
        attack.entityScript = parentEntity;
        if (atkInfo != null) attack.atkInfo = new AttackInfo(atkInfo);
        go.AddComponent<MeteorStrike>().attack = attack;
        Destroy(go, strikeLifetime);
    }
}
public partial class MeteorRainCloud : MonoBehaviour { }
public partial class ChaosDrop : MonoBehaviour { }
public partial class BoulderDrop : MonoBehaviour { }

public partial class NevesAura : MonoBehaviour
{
    public Entity parentEntity;
    public ElementType element;
    public GameObject[] auraObjArray;
    // An aura under the given transform with one (inactive) flame per element.
    public static NevesAura Create(Entity givenEntity, Transform parent, ElementType givenElement)
    {
        GameObject go = new GameObject("NevesAura");
        go.transform.SetParent(parent, false);
        NevesAura aura = go.AddComponent<NevesAura>();
        aura.parentEntity = givenEntity; aura.element = givenElement;
        aura.auraObjArray = new GameObject[Enum.GetValues(typeof(ElementType)).Length];
        for (int i = 0; i < aura.auraObjArray.Length; i++)
        {
            GameObject flame = new GameObject("Aura" + i);
            flame.transform.SetParent(go.transform, false);
            flame.AddComponent<SpriteRenderer>();
            flame.SetActive(false);
            aura.auraObjArray[i] = flame;
        }
        return aura;
    }
    public void SetStatus(bool givenStatus) { int i = (int)element; if (auraObjArray != null && i >= 0 && i < auraObjArray.Length && auraObjArray[i] != null) auraObjArray[i].SetActive(givenStatus); }
    public void Reset() { if (auraObjArray != null) foreach (GameObject flame in auraObjArray) if (flame != null) flame.SetActive(false); }
}

public partial class CastingCircle : MonoBehaviour
{
    public GameObject parentObj;
    public bool followParent;
    public SpriteRenderer circleRenderer;
    public float fadeTime;
    private void Update() { if (followParent && parentObj != null) transform.position = parentObj.transform.position; }
    // Ends the circle: at once, or after its fade time.
    public void Reset(bool instant) { if (instant || fadeTime <= 0f) Destroy(gameObject); else Destroy(gameObject, fadeTime); }
}

public static partial class CastingCirclePool
{
    public static CastingCircle Spawn(string animName, Vector2 position, bool followParent, GameObject parentObj, bool flipX, bool flipY, int sortingOrder, float width, float height, Color color, float fadeTime)
    {
        GameObject go = new GameObject("CastingCircle_" + animName);
        go.transform.position = position;
        go.transform.localScale = new Vector3(width, height, 1f);
        CastingCircle circle = go.AddComponent<CastingCircle>();
        circle.parentObj = parentObj; circle.followParent = followParent; circle.fadeTime = fadeTime;
        circle.circleRenderer = go.AddComponent<SpriteRenderer>();
        circle.circleRenderer.color = color; circle.circleRenderer.flipX = flipX; circle.circleRenderer.flipY = flipY; circle.circleRenderer.sortingOrder = sortingOrder;
        return circle;
    }
}

public partial class Hazard : MonoBehaviour
{
    public Attack attack;
    public float activeTime = 1f, inactiveTime = 1f;
    public float hazardTimer;
    public bool IsActive => hazardTimer % (activeTime + inactiveTime) < activeTime;
    private void Awake() { if (attack == null) attack = GetComponentInChildren<Attack>(); }
    private void Update() { HandleGlobalTime(); }
    // Advances the hazard's clock; its attack is on for activeTime of every cycle.
    private void HandleGlobalTime()
    {
        hazardTimer += Time.deltaTime;
        if (attack != null && attack.collider != null) attack.collider.enabled = IsActive;
    }
}

public partial class DoTManager : MonoBehaviour
{
    public Dictionary<string, DoTEffect> dotDict = new Dictionary<string, DoTEffect>();
    private Entity entity;
    private void Awake() { dotDict = new Dictionary<string, DoTEffect>(); entity = GetComponent<Entity>(); }
    // A new effect starts; one of the same kind already running is refreshed with the new one's hits and interval.
    public void AddDot(DoTEffect givenDot)
    {
        if (givenDot == null) return;
        if (dotDict.TryGetValue(givenDot.ID, out DoTEffect running) && running != null) running.Refresh(givenDot.hitCount, givenDot.damageInterval);
        else dotDict[givenDot.ID] = givenDot;
    }
    private void Update()
    {
        if (entity == null || entity.health == null) return;
        foreach (DoTEffect dot in new List<DoTEffect>(dotDict.Values))
            if (dot.Tick(entity.health, Time.deltaTime)) dotDict.Remove(dot.ID);
    }
}

public partial class DoTEffect
{
    public string ID;
    public Entity source;
    public ElementType elementType;
    public int damage, hitCount;
    public float damageInterval, timer;
    public DoTEffect(string givenID, Entity givenSource, ElementType givenElement, int givenDamage, int givenHitCount, float givenInterval)
    { ID = givenID; source = givenSource; elementType = givenElement; damage = givenDamage; hitCount = givenHitCount; damageInterval = givenInterval; }
    public void Refresh(int givenHitCount, float givenInterval) { hitCount = givenHitCount; damageInterval = givenInterval; timer = 0f; }
    // Deals one hit each interval; true when all hits are spent.
    public bool Tick(Health target, float deltaTime)
    {
        timer += deltaTime;
        while (hitCount > 0 && timer >= damageInterval)
        {
            timer -= damageInterval; hitCount--;
            target.TakeDamage(new AttackInfo { entity = source, gameObject = source != null ? source.gameObject : null, skillID = ID, damage = damage, elementType = elementType, subElementType = elementType,
                isStatusEffect = true, isDamageOverride = true, canHitStun = false, showDamageEffect = false, shakeCamera = false, odProgMultiplier = 0f }, source, false);
        }
        return hitCount <= 0;
    }
}
public partial class BurnDoTEffect : DoTEffect { public BurnDoTEffect(Entity givenSource, int level) : base("Burn", givenSource, ElementType.Fire, 2 * Mathf.Max(1, level), 5, .4f) { } }
public partial class ShockDotEffect : DoTEffect { public ShockDotEffect(Entity givenSource, int level) : base("Shock", givenSource, ElementType.Lightning, 3 * Mathf.Max(1, level), 3, .5f) { } }
public partial class ChaosDotEffect : DoTEffect { public ChaosDotEffect(Entity givenSource, int level) : base("Chaos", givenSource, ElementType.Chaos, 2 * Mathf.Max(1, level), 4, .5f) { } }

public static partial class PoolManager
{
    private static readonly Dictionary<string, List<Component>> pools = new Dictionary<string, List<Component>>();
    // An inactive pooled item of that name, or a new one; it comes back active.
    public static T GetPoolItem<T>(string givenID) where T : Component
    {
        if (!pools.TryGetValue(givenID, out List<Component> pool)) pools[givenID] = pool = new List<Component>();
        pool.RemoveAll(item => item == null);
        foreach (Component item in pool) if (item is T found && !item.gameObject.activeSelf) { item.gameObject.SetActive(true); return found; }
        T created = new GameObject(givenID).AddComponent<T>();
        pool.Add(created);
        return created;
    }
}

public partial class AnimEffect : MonoBehaviour
{
    public Animator anim;
    public SpriteRenderer spriteRenderer;
    public string currentAnim = "";
    public float duration = .5f;
    private void Awake() { anim = gameObject.AddComponent<Animator>(); spriteRenderer = gameObject.AddComponent<SpriteRenderer>(); }
    // Plays the named animation at the position (after a delay), then returns to the pool.
    public void Play(Vector2 position, string animName, float delay = 0f, Vector2 offset = default, float scale = 1f, float speed = 1f, Transform parent = null)
    {
        if (parent != null) transform.SetParent(parent, true);
        transform.position = position + offset;
        transform.localScale = new Vector3(scale, scale, 1f);
        currentAnim = animName; anim.speed = speed;
        if (!string.IsNullOrEmpty(animName)) anim.Play(animName);
        StartCoroutine(Finish(delay + duration / Mathf.Max(.01f, speed)));
    }
    private IEnumerator Finish(float time) { yield return new WaitForSeconds(time); gameObject.SetActive(false); }
}

public partial class ParticleEffect : MonoBehaviour
{
    public partial class Emitter { public int particleCount; public void Clear() { particleCount = 0; } }
    public Transform followTransform;
    public Emitter effectEmitter = new Emitter();
    private void Awake() { effectEmitter = new Emitter(); }
    private void LateUpdate() { if (followTransform != null) transform.position = followTransform.position; }
    public void Emit(int count, Vector2 position) { transform.position = position; effectEmitter.particleCount += count; }
    public void Stop() { followTransform = null; gameObject.SetActive(false); }
}

public partial class SectionedTrailEmitter : MonoBehaviour
{
    public Vector2 startPos, endPos;
    public int sectionCount;
    // Draws a trail of sections from start to end for its lifetime.
    public void Emit(Vector2 givenStart, Vector2 givenEnd, int givenSections = -1, bool jagged = false, int colorIndex = -1, bool fade = true, float lifetime = -1f)
    {
        startPos = givenStart; endPos = givenEnd;
        sectionCount = givenSections > 0 ? givenSections : Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(givenStart, givenEnd) / .5f));
        StartCoroutine(Finish(lifetime > 0f ? lifetime : .2f));
    }
    private IEnumerator Finish(float time) { yield return new WaitForSeconds(time); gameObject.SetActive(false); }
}

public partial class OverheadNumber : MonoBehaviour
{
    public static Color defaultBorderColor = new Color(0f, 0f, 0f, 1f);
    public string text = "";
    public Color color, borderColor;
    public Transform anchor;
    public float scale = 1f, lifetime = .6f, age;
    private void OnEnable() { age = 0f; }
    private void Update() { age += Time.deltaTime; if (age >= lifetime) gameObject.SetActive(false); }
}

public partial class OverheadNumberPool : MonoBehaviour
{
    public static List<OverheadNumber> damageNumberList = new List<OverheadNumber>();
    public static OverheadNumber DisplayOverheadNumber(string givenText, Vector2 position, Color givenColor, Color givenBorderColor, Vector2 anchorPosition, Transform anchor, float givenScale = 1f)
    {
        OverheadNumber number = PoolManager.GetPoolItem<OverheadNumber>("OverheadNumber");
        number.transform.position = position;
        number.text = givenText; number.color = givenColor; number.borderColor = givenBorderColor; number.anchor = anchor; number.scale = givenScale;
        if (!damageNumberList.Contains(number)) damageNumberList.Add(number);
        return number;
    }
}

public partial class EnemyHealthBar : MonoBehaviour
{
    private static GameObject prefab;
    // A bar template: background, fill, hurt fill, shield fill and the enemy's name.
    public static GameObject Prefab
    {
        get
        {
            if (prefab != null) return prefab;
            GameObject bar = prefab = Globals.NewPrefab("EnemyHealthBar", typeof(RectTransform));
            foreach (string part in new[] { "HealthBarBG", "HealthBarHurtFill", "HealthBarFill", "ShieldBarFill", "EnemyName" })
            {
                GameObject child = new GameObject(part, typeof(RectTransform));
                child.transform.SetParent(bar.transform, false);
                if (part == "EnemyName") child.AddComponent<UnityEngine.UI.Text>(); else child.AddComponent<UnityEngine.UI.Image>();
            }
            bar.AddComponent<EnemyHealthBar>();
            return prefab;
        }
    }
    public Entity targetEntity;
    private void LateUpdate()
    {
        if (targetEntity == null || targetEntity.health == null) return;
        Transform fill = transform.Find("HealthBarFill");
        UnityEngine.UI.Image image = fill != null ? fill.GetComponent<UnityEngine.UI.Image>() : null;
        if (image != null) image.fillAmount = targetEntity.health.HealthPercentage;
    }
}

public partial class CameraController : MonoBehaviour
{
    public static float pixelsPerUnit = 16f;
    public static float shakeAmount;
    // Starts a shake of the given strength (or keeps a stronger one running); it fades out over time.
    public static void ShakeCamera(float intensity, bool overrideShake = true) { shakeAmount = overrideShake ? intensity : Mathf.Max(shakeAmount, intensity); }
    private void LateUpdate() { shakeAmount = Mathf.Max(0f, shakeAmount - Time.deltaTime); }
}
