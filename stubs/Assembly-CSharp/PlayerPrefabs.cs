// Stand-in for the game's player prefabs (host assembly, not on this machine): only what the plug-in calls.
using UnityEngine;

public partial class Player
{
    static Transform prefabHolder;
    static GameObject playerPrefab, playerHUDPrefab;

    // The bare player: body, sprite, hurt box, floor contact and the named child points; it stays under an inactive holder, so only copies run.
    public static GameObject PlayerPrefab { get { if (playerPrefab == null) playerPrefab = BuildPlayerPrefab(); return playerPrefab; } }
    public static GameObject PlayerHUDPrefab { get { if (playerHUDPrefab == null) playerHUDPrefab = BuildHUDPrefab(); return playerHUDPrefab; } }

    static Transform PrefabHolder()
    {
        if (prefabHolder != null) return prefabHolder;
        GameObject holder = new GameObject("PlayerPrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        return prefabHolder = holder.transform;
    }

    // A prefab holding one part component, kept under the inactive holder.
    public static GameObject PartPrefab<T>() where T : Component
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.transform.SetParent(PrefabHolder(), false);
        go.AddComponent<T>();
        return go;
    }

    static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    static GameObject BuildPlayerPrefab()
    {
        GameObject go = new GameObject("Player");
        go.transform.SetParent(PrefabHolder(), false);
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<Rigidbody2D>().gravityScale = 0f;
        GameObject body = Child(go, "Sprite");
        SpriteRenderer sprite = body.AddComponent<SpriteRenderer>();
        Animator anim = body.AddComponent<Animator>();
        // The palette shader: a row of colours a palette index, chosen by _PaletteIndex.
        sprite.sharedMaterial = new Material(Shader.Find("Custom/PaletteSwap"));
        sprite.sharedMaterial.SetTexture("_Palette", new Texture2D(8, 32));
        sprite.sharedMaterial.SetFloat("_PaletteCount", 32f);
        GameObject hurtBox = Child(go, "AllyHurtBox");
        hurtBox.layer = LayerMask.NameToLayer("Player"); hurtBox.tag = "Ally";
        CircleCollider2D hurtCollider = hurtBox.AddComponent<CircleCollider2D>();
        hurtCollider.isTrigger = true; hurtCollider.radius = .35f;
        GameObject floor = Child(go, "FloorContact");
        floor.layer = LayerMask.NameToLayer("PlayerFloorContact");
        floor.AddComponent<CircleCollider2D>().radius = .2f;
        Child(go, "TargetLine").AddComponent<TargetLine>();
        Health health = go.AddComponent<Health>();
        Player player = go.AddComponent<Player>();
        player.health = health;
        player.rigidbody2D = go.GetComponent<Rigidbody2D>();
        player.spriteRenderer = sprite; player.anim = anim;
        player.shadowSprite = Child(go, "Shadow").AddComponent<SpriteRenderer>();
        player.playerLight = Child(go, "PlayerLight").AddComponent<SpriteRenderer>();
        player.playerMarker = Child(go, "PlayerMarker").AddComponent<SpriteRenderer>();
        player.hurtBoxObj = hurtBox; player.hurtBoxCollider = hurtCollider; player.hurtBoxTransform = hurtBox.transform;
        player.floorContact = floor;
        player.attackOriginTrans = Child(go, "PlayerAttackOrigin").transform;
        player.attackOriginTrans.localPosition = new Vector3(0f, .5f, 0f);
        player.cameraLockTransform = Child(go, "CameraLockPosition").transform;
        player.leftHandTransform = Child(go, "LeftHand").transform;
        player.rightHandTransform = Child(go, "RightHand").transform;
        player.dashTrails = Child(go, "DashTrails");
        player.playerObjTrans = go.transform;
        player.fall = go.AddComponent<Fall>();
        player.throwScript = go.AddComponent<PlayerThrow>();
        player.throwScript.spriteTrans = body.transform; player.throwScript.floorContact = floor;
        return go;
    }

    // The HUD: cast bar, death menu and the lower bar with one cooldown entry a skill slot.
    static GameObject BuildHUDPrefab()
    {
        GameObject go = new GameObject("PlayerHUD");
        go.transform.SetParent(PrefabHolder(), false);
        PlayerHUD hud = go.AddComponent<PlayerHUD>();
        hud.castBar = Child(go, "CastBar");
        Child(go, "PlayerDeathMenu");
        GameObject lower = Child(go, "LowerHUD");
        hud.lowerHUD = lower.AddComponent<LowerHUD>();
        hud.lowerHUD.cooldownUI = Child(lower, "CooldownUI").AddComponent<CooldownUI>();
        return go;
    }
}
