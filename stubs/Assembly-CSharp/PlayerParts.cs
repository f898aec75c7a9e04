// Stand-in for the game's player parts and HUD (host assembly, not on this machine): only what the plug-in calls.
using UnityEngine;

public partial class PlayerHUD : MonoBehaviour
{
    public GameObject parentPlayer;
    public GameObject castBar;
    public LowerHUD lowerHUD;
}

public partial class LowerHUD : MonoBehaviour { public CooldownUI cooldownUI; }

// The row of skill slots on the HUD, one entry a slot.
public partial class CooldownUI : MonoBehaviour
{
    private CooldownEntry[] cooldownEntries = new CooldownEntry[Player.SlotCount];
    private void Awake() { cooldownEntries = new CooldownEntry[Player.SlotCount]; }
    public void SetSkill(int slot, Player.SkillState skill)
    {
        if (slot < 0 || slot >= cooldownEntries.Length) return;
        if (cooldownEntries[slot] == null)
        {
            GameObject entry = new GameObject("CooldownEntry" + slot);
            entry.transform.SetParent(transform, false);
            cooldownEntries[slot] = entry.AddComponent<CooldownEntry>();
        }
        cooldownEntries[slot].SetSkill(skill);
    }
}

// The meter-full glow: a cape-coloured tint shown while the player's overdrive is ready.
public partial class OverdriveEffects : MonoBehaviour
{
    static GameObject prefab;
    public static GameObject Prefab { get { if (prefab == null) prefab = Player.PartPrefab<OverdriveEffects>(); return prefab; } }
    public Color capeColor;
    public Transform parentTrans;
    public Material spriteMaterial;
    public void Initialize(Color givenColor, Transform givenParent, Material givenMaterial) { capeColor = givenColor; parentTrans = givenParent; spriteMaterial = givenMaterial; }
}

// Dust puffs at the feet while running.
public partial class DustEmitter : MonoBehaviour
{
    static GameObject prefab;
    public static GameObject Prefab { get { if (prefab == null) prefab = Player.PartPrefab<DustEmitter>(); return prefab; } }
    public Transform parentTrans;
    public void Initialize(Transform givenParent) { parentTrans = givenParent; }
}

// Afterimages of the player's sprite during dashes.
public partial class SpriteTrail : MonoBehaviour
{
    static GameObject prefab;
    public static GameObject Prefab { get { if (prefab == null) prefab = Player.PartPrefab<SpriteTrail>(); return prefab; } }
    public SpriteRenderer sourceRenderer;
    public bool active;
    public void InitRenderers(SpriteRenderer givenRenderer) { sourceRenderer = givenRenderer; }
    public void Toggle(bool status) { active = status; }
}

// The aim line drawn from the player.
public partial class TargetLine : MonoBehaviour { }

// Carries a held object: its sprite and floor contact.
public partial class PlayerThrow : MonoBehaviour
{
    public Transform spriteTrans;
    public GameObject floorContact;
}

// The end-of-run statistics of one player.
public partial class PlayerEndStats { }

// The button prompt over the player's head.
public partial class OverheadPrompt : MonoBehaviour
{
    static GameObject prefab;
    public static GameObject Prefab { get { if (prefab == null) prefab = Player.PartPrefab<OverheadPrompt>(); return prefab; } }
    public Transform parentTrans;
    public int inputScheme, promptIndex;
    public float height;
    public void Initialize(Transform givenParent, int givenScheme, float givenHeight, int givenIndex) { parentTrans = givenParent; inputScheme = givenScheme; height = givenHeight; promptIndex = givenIndex; }
}

// The notice shown over the player when an item is picked up.
public partial class NewItemNoticeUI : MonoBehaviour
{
    static GameObject prefab;
    public static GameObject Prefab { get { if (prefab == null) prefab = Player.PartPrefab<NewItemNoticeUI>(); return prefab; } }
    public Transform parentTrans;
}
