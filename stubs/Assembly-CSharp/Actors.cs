// Stand-in for the game's actors (host assembly, not on this machine): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ComponentBase : MonoBehaviour { public Entity entityScript; public FSM parentFSM; }

public partial class Movement
{
    public Entity entity; public Rigidbody2D rigidbody2D; public NumVarStat moveSpeedStat; public Vector2 moveVector;
    public Movement(Entity givenEntity) { entity = givenEntity; rigidbody2D = givenEntity.rigidbody2D; }
    public void EndMovement()
    {
        moveVector = Vector2.zero;
        Rigidbody2D body = rigidbody2D != null ? rigidbody2D : entity != null ? entity.rigidbody2D : null;
        if (body != null) body.velocity = Vector2.zero;
    }
}

public partial class Entity : MonoBehaviour
{
    public enum FacingDirection { Down, Up, Left, Right }
    public enum FrankDirection { None, Left, Right }
    public static Transform worldTransform;
    public Health health;
    public FSM fsm;
    public Rigidbody2D rigidbody2D;
    public SpriteRenderer spriteRenderer, shadowSprite;
    public Animator anim;
    public Movement movement;
    public Collider2D hurtBoxCollider;
    public Transform hurtBoxTransform, attackOriginTrans;
    public GameObject floorContact;
    public string skillCategory = "";
    public FacingDirection facingDirection = FacingDirection.Down;
    public bool facingRight = true;
    public BoolVarStat airborneStat = new BoolVarStat();
    public int lastTileRow, lastTileCol;
    public bool IsDead => health != null && health.CurrentHealthValue <= 0;
    public DoTManager dotManager { get { DoTManager manager = GetComponent<DoTManager>(); return manager != null ? manager : gameObject.AddComponent<DoTManager>(); } }

    // Finds its parts; an instantiated copy gets its own state machine and stats.
    protected virtual void Awake()
    {
        if (health == null) health = GetComponent<Health>();
        if (health != null && health.entityScript == null) health.entityScript = this;
        if (rigidbody2D == null) rigidbody2D = GetComponent<Rigidbody2D>();
        if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (hurtBoxCollider == null) hurtBoxCollider = GetComponentInChildren<Collider2D>();
        if (hurtBoxTransform == null) hurtBoxTransform = hurtBoxCollider != null ? hurtBoxCollider.transform : transform;
        if (attackOriginTrans == null) attackOriginTrans = transform;
        movement = new Movement(this) { moveSpeedStat = movement != null ? Health.CopyStat(movement.moveSpeedStat) : new NumVarStat(8f) };
        airborneStat = Health.CopyStat(airborneStat);
        fsm = new FSM();
        if (health != null) health.parentFSM = fsm;
    }
    protected virtual void OnEnable() { }
    protected virtual void Update() { if (fsm != null) fsm.Update(); }
    protected virtual void FixedUpdate() { if (fsm != null) fsm.FixedUpdate(); }
    protected virtual void LateUpdate() { if (fsm != null) fsm.LateUpdate(); }

    public static Entity GetEntityFromObject(GameObject givenObj) => givenObj == null ? null : givenObj.GetComponent<Entity>() ?? givenObj.GetComponentInParent<Entity>();
    public static Vector2 GetFacingDirectionVector(FacingDirection givenDirection)
    {
        switch (givenDirection) { case FacingDirection.Up: return Vector2.up; case FacingDirection.Left: return Vector2.left; case FacingDirection.Right: return Vector2.right; default: return Vector2.down; }
    }
    public static FacingDirection GetFacingDirection(Vector2 givenVector)
    {
        if (Mathf.Abs(givenVector.x) >= Mathf.Abs(givenVector.y)) return givenVector.x < 0 ? FacingDirection.Left : FacingDirection.Right;
        return givenVector.y < 0 ? FacingDirection.Down : FacingDirection.Up;
    }
    // Faces a point; a flank direction other than None forces the sprite side.
    public void FaceTarget(Vector2 targetPosition, FrankDirection frankDirection = FrankDirection.None, bool updateSprite = true)
    {
        Vector2 dir = targetPosition - (Vector2)transform.position;
        if (dir.sqrMagnitude > 0f) facingDirection = GetFacingDirection(dir);
        facingRight = frankDirection == FrankDirection.None ? dir.x >= 0f : frankDirection == FrankDirection.Right;
        if (updateSprite && spriteRenderer != null) spriteRenderer.flipX = !facingRight;
    }
    // The nearest living entity of the list, or null.
    public GameObject GetClosestTarget(List<GameObject> targetList, float maxDistance = float.PositiveInfinity)
    {
        GameObject best = null; float bestDist = maxDistance;
        if (targetList == null) return null;
        foreach (GameObject candidate in targetList)
        {
            Entity entity = GetEntityFromObject(candidate);
            if (candidate == null || candidate == gameObject || (entity != null && entity.IsDead)) continue;
            float dist = Vector2.Distance(transform.position, candidate.transform.position);
            if (dist < bestDist) { bestDist = dist; best = candidate; }
        }
        return best;
    }
}

public partial class Enemy : Entity
{
    public static Dictionary<string, string> enemyPrefabPaths = new Dictionary<string, string> { ["Knight"] = "Enemies/Knight", ["Contestant"] = "Enemies/Contestant" };
    public bool dropLoot = true, isEnemy = true;
    public float stunTimer;

    protected virtual void Start()
    {
        List<GameObject> side = isEnemy ? GameController.enemies : GameController.allies;
        if (!side.Contains(gameObject)) side.Add(gameObject);
        if (fsm.currentState == null && fsm.HasState(fsm.defaultStateName)) fsm.ChangeState(fsm.defaultStateName);
    }
    protected override void FixedUpdate()
    {
        if (stunTimer > 0f) { stunTimer -= Time.fixedDeltaTime; if (rigidbody2D != null) rigidbody2D.velocity = Vector2.zero; return; }
        base.FixedUpdate();
    }
    protected virtual void OnDestroy() { GameController.enemies.Remove(gameObject); GameController.allies.Remove(gameObject); }
    public void Stun(float duration) { stunTimer = Mathf.Max(stunTimer, duration); if (movement != null) movement.EndMovement(); }

    // Builds an enemy of the named kind at the position (a plain body: health, rigidbody, sprite and a hurt box).
    public static Enemy Spawn(string enemyName, Vector2 givenPosition, Transform parent = null, bool dropLoot = true, bool addToList = true, bool isMiniBoss = false, bool isElite = false, bool playSpawnEffect = true)
    {
        GameObject go = new GameObject(enemyName + Globals.generatedPostfix);
        go.layer = LayerMask.NameToLayer("Enemy"); go.tag = "Enemy";
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = givenPosition;
        go.AddComponent<Rigidbody2D>();
        new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(go.transform, false);
        GameObject hurtBox = new GameObject(Globals.enemyHBStr);
        hurtBox.layer = go.layer; hurtBox.transform.SetParent(go.transform, false);
        hurtBox.AddComponent<BoxCollider2D>().isTrigger = true;
        go.AddComponent<Health>();
        Enemy enemy = isMiniBoss ? go.AddComponent<MiniBoss>() : go.AddComponent<Enemy>();
        enemy.dropLoot = dropLoot;
        if (addToList && !GameController.enemies.Contains(go)) GameController.enemies.Add(go);
        return enemy;
    }
}
public partial class MiniBoss : Enemy { }
public partial class Boss : Enemy { }
public partial class FinalBoss : Boss { public bool superMode; private GameObject superAuraObj; }
public partial class TrainingDummy : Enemy { }
public partial class Destructible : Entity
{
    public bool destroyed;
    protected override void Awake() { base.Awake(); if (anim == null) anim = GetComponentInChildren<Animator>(); }
    protected virtual void Start() { if (health != null) health.deathEventHandlers += OnDeath; }
    private void OnDeath(Entity givenEntity) { Break(); }
    // Breaks once: plays its break animation and stops taking hits.
    public void Break()
    {
        if (destroyed) return;
        destroyed = true;
        if (anim != null) anim.Play("Break");
        if (hurtBoxCollider != null) hurtBoxCollider.enabled = false;
    }
    // Stands again at full health.
    public void Reset()
    {
        destroyed = false;
        if (health != null) health.CurrentHealthValue = health.MaxHealth;
        if (hurtBoxCollider != null) hurtBoxCollider.enabled = true;
        if (anim != null) anim.Play("Idle");
    }
}

public partial class BasicMinion : Entity
{
    public bool isEnemy;
    public Player parentPlayer;
    public Transform parentTrans;
    public void SetAffiliation()
    {
        GameController.enemies.Remove(gameObject); GameController.allies.Remove(gameObject);
        (isEnemy ? GameController.enemies : GameController.allies).Add(gameObject);
        gameObject.tag = isEnemy ? "Enemy" : "Ally";
    }
}
public partial class Seeker : Entity
{
    public bool isEnemy;
    private Transform parentTrans;
    public void SetAffiliation()
    {
        if (parentTrans != null && parentTrans.GetComponentInParent<Enemy>() != null) isEnemy = true;
        GameController.enemies.Remove(gameObject); GameController.allies.Remove(gameObject);
        (isEnemy ? GameController.enemies : GameController.allies).Add(gameObject);
    }
}
public partial class Turret : Entity
{
    public bool isEnemy;
    public Player parentPlayer;
    public string skillID = "";
    public void InitAlignment()
    {
        if (parentPlayer != null && !isEnemy) skillCategory = parentPlayer.skillCategory;
        else { isEnemy = true; skillCategory = "Enemy"; }
        GameController.enemies.Remove(gameObject); GameController.allies.Remove(gameObject);
        (isEnemy ? GameController.enemies : GameController.allies).Add(gameObject);
    }
}

public partial class GameController : MonoBehaviour
{
    public static Player[] activePlayers = new Player[0];
    public static List<Player> playerScripts = new List<Player>();
    public static List<GameObject> enemies = new List<GameObject>(), allies = new List<GameObject>();
    public static int maxPlayerCount = 2;
    public static bool pvpOn;
    public static float levelTime, totalTime;
    public static string prevLevelName = "";
    public static RunModifier runModifier = new RunModifier();
    public static StageTitleUI stageTitleUI;
    public static GameObject overlayEffects;

    private void Update() { HandleTimeUpdate(); }
    public static void HandleTimeUpdate() { levelTime += Time.deltaTime; totalTime += Time.deltaTime; }
    // Puts every active player into the Paused state, or back to its default state.
    public static void PauseAllPlayers(bool givenStatus)
    {
        foreach (Player player in activePlayers)
        {
            if (player == null || player.fsm == null) continue;
            if (givenStatus && player.fsm.HasState("Paused")) player.fsm.ChangeState("Paused");
            else if (!givenStatus && player.fsm.currentStateName == "Paused") player.fsm.ChangeState(player.fsm.defaultStateName);
        }
    }
    public static void LoadLevel(string levelName)
    {
        prevLevelName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        enemies.Clear(); allies.Clear(); levelTime = 0f;
        foreach (Player player in activePlayers) if (player != null) allies.Add(player.gameObject);
        UnityEngine.SceneManagement.SceneManager.LoadScene(levelName);
    }
}

public static partial class Globals
{
    public const string enemyHBStr = "EnemyHurtBox", allyHBStr = "AllyHurtBox", ffaHBStr = "FFAHurtBox", destHBStr = "DestructibleHurtBox",
        enemyFCStr = "EnemyFloorContact", allyFCStr = "AllyFloorContact", generatedPostfix = "_Gen";
    private static GameObject prefabRoot;
    // A template object under an inactive holder: it takes part in nothing until Instantiate copies it.
    internal static GameObject NewPrefab(string name, params Type[] components)
    {
        if (prefabRoot == null) { prefabRoot = new GameObject("Prefabs"); prefabRoot.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(prefabRoot); }
        GameObject go = new GameObject(name, components);
        go.transform.SetParent(prefabRoot.transform, false);
        return go;
    }

    public static T ChaosInst<T>(GameObject prefab, Vector2 position) where T : Component => ChaosInst<T>(prefab, null, (Vector3)position, null);
    public static T ChaosInst<T>(GameObject prefab, Transform parent, Vector3? position = null, Quaternion? rotation = null) where T : Component
    {
        GameObject go = position.HasValue
            ? UnityEngine.Object.Instantiate(prefab, position.Value, rotation ?? Quaternion.identity, parent)
            : parent != null ? UnityEngine.Object.Instantiate(prefab, parent) : UnityEngine.Object.Instantiate(prefab);
        return go.GetComponent<T>();
    }
    // True when nothing on the mask lies between the two points.
    public static bool CheckLine(Vector2 start, Vector2 end, LayerMask layerMask) => !Physics2D.Linecast(start, end, layerMask);
    // True when the circle touches nothing on the mask.
    public static bool CheckCircle(Vector2 center, float radius, LayerMask layerMask) => Physics2D.OverlapCircle(center, radius, layerMask) == null;
    // The first hit point on the line, or its end when the line is clear.
    public static Vector2 GetLinecastVector(Vector2 start, Vector2 end, LayerMask layerMask)
    {
        RaycastHit2D hit = Physics2D.Linecast(start, end, layerMask);
        return hit ? hit.point : end;
    }
    public static Quaternion GetRotationQuaternion(Vector2 direction) => Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
    // The main direction of a stick or key vector (None when idle).
    public static InputDirection GetInputDirection(Vector2 inputVector)
    {
        if (inputVector.sqrMagnitude < 0.25f) return InputDirection.None;
        if (Mathf.Abs(inputVector.x) > Mathf.Abs(inputVector.y)) return inputVector.x < 0f ? InputDirection.Left : InputDirection.Right;
        return inputVector.y < 0f ? InputDirection.Down : InputDirection.Up;
    }
    public static GameObject FindOrCreateGameObject(string givenName, Transform parent = null)
    {
        Transform found = parent != null ? parent.Find(givenName) : null;
        if (found != null) return found.gameObject;
        if (parent == null) { GameObject existing = GameObject.Find(givenName); if (existing != null) return existing; }
        GameObject go = new GameObject(givenName);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }
}

public static partial class ChaosCollisions
{
    public static int layerAll, layerAllWall, layerUpperWall, layerAllWallAndObst, layerUpperWallAndObst, layerAttack;
    static ChaosCollisions() { InitializeLayermasks(); }
    public static void InitializeLayermasks()
    {
        layerUpperWall = LayerMask.GetMask("UpperWall");
        layerAllWall = LayerMask.GetMask("UpperWall", "LowerWall");
        layerAllWallAndObst = LayerMask.GetMask("UpperWall", "LowerWall", "Obstacle");
        layerUpperWallAndObst = LayerMask.GetMask("UpperWall", "Obstacle");
        layerAll = Physics2D.AllLayers;
        layerAttack = LayerMask.NameToLayer("Attack");
    }
}

public static partial class ChaosBundle
{
    public static bool bundleLoaded, bgmLoadInProgress;
    public static string lastBGM = "";
    public static void LoadBGM(string givenName) { lastBGM = givenName; bgmLoadInProgress = false; SoundManager.PlayBGM(givenName); }
}

public enum BGMTrackType { Default, Off }

public partial class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public static bool muteAudio, BGMTransitionInProgress;
    public static BGMTrackType bgmTrack = BGMTrackType.Default;
    public static string currentBGM = "";
    public static readonly List<string> playedSounds = new List<string>();
    public UnityEngine.Audio.AudioMixer masterMixer;
    private void Awake() { Instance = this; }
    public static void PlayAudio(string givenID, float givenVolume = 1f, bool isLooping = false, float givenPitch = -1f, float givenDelay = -1f) { if (!muteAudio) playedSounds.Add(givenID); }
    public static void PlayWithDistAndSPR(string givenID, Vector2 givenPosition, float givenVolume = 1f) { if (!muteAudio) playedSounds.Add(givenID); }
    public static void PlayBGM(string givenName) { if (bgmTrack != BGMTrackType.Off) currentBGM = givenName; }
}

public partial class Fall : MonoBehaviour
{
    public PlayerHUD playerHUD;
    public Entity entity;
    private void Awake() { if (entity == null) entity = GetComponent<Entity>(); }
    // Sends the entity into its Fall state.
    public void TransitionToFall()
    {
        if (entity == null || entity.fsm == null || !entity.fsm.HasState("Fall")) return;
        if (entity.rigidbody2D != null) entity.rigidbody2D.velocity = Vector2.zero;
        entity.fsm.ChangeState("Fall");
    }
}

public partial class HealthPowerup : MonoBehaviour
{
    public int healAmount = 20;
    private bool taken;
    private void OnTriggerEnter2D(Collider2D col)
    {
        Player player = col.GetComponentInParent<Player>();
        if (taken || player == null || player.health == null) return;
        taken = true;
        player.health.RestoreHealth(healAmount);
        Destroy(gameObject);
    }
}

public partial class HealthBar : MonoBehaviour
{
    private static GameObject prefab;
    public static GameObject Prefab { get { if (prefab == null) { prefab = Globals.NewPrefab("HealthBar"); prefab.AddComponent<HealthBar>(); } return prefab; } }
    public Health parentHealth;
    public Transform parentTrans;
    public Color barColor = new Color(1f, 0f, 0f, 1f);
    public float barWidth = 1f, barHeight = .1f, barOffsetX, barOffsetY = 1f;
    public void SetBarColor(Color givenColor) { barColor = givenColor; }
    public void SetBarDimensions(float width, float height, float offsetX, float offsetY) { barWidth = width; barHeight = height; barOffsetX = offsetX; barOffsetY = offsetY; }
}

public partial class IceDecoy : Entity
{
    private static GameObject prefab;
    public static GameObject Prefab
    {
        get
        {
            if (prefab != null) return prefab;
            prefab = Globals.NewPrefab("IceDecoy");
            prefab.AddComponent<Rigidbody2D>().isKinematic = true;
            prefab.AddComponent<Health>();
            GameObject hurtBox = new GameObject(Globals.allyHBStr);
            hurtBox.transform.SetParent(prefab.transform, false);
            BoxCollider2D box = hurtBox.AddComponent<BoxCollider2D>(); box.isTrigger = true;
            prefab.AddComponent<SpriteRenderer>();
            prefab.AddComponent<IceDecoy>().hurtBoxCollider = box;
            return prefab;
        }
    }
}

public partial class Blobber : MonoBehaviour { public static partial class EffectEvents { } }
