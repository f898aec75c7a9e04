// Stand-in for the game's skill stats, cooldowns and input device (host assembly, not on this machine): only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// A skill's stats by level (index 0 is level 1), as the skill tables hold them.
public partial class SkillStats
{
    public string[] ID, elementType, subElementType, targetNames;
    public int[] damage;
    public float[] cooldown, duration, hitStunDurationModifier, knockbackMultiplier, overdriveProgressMultiplier;
    public bool[] knockbackOverwrite, overdriveSingleIncrease;
}

// One skill's cooldown: a timer, or charges that come back one timer at a time.
public partial class Cooldown
{
    public string cooldownID;
    public Player.SkillState skillState;
    public float remainingTime, chargeDelay;
    public bool isChargeSkill;
    public int chargeCount = 1;
    private int maxChargeCount = 1;
    public Cooldown(string cooldownID, Player.SkillState skillState) { this.cooldownID = cooldownID; this.skillState = skillState; }
    public int MaxChargeCount { get { return maxChargeCount; } set { maxChargeCount = Mathf.Max(1, value); } }
    // The skill's cooldown at its level, from its stat data; an override lasts only for the timer it starts.
    public float MaxTime
    {
        get
        {
            StatData data = skillState != null ? skillState.skillData : null;
            return data != null ? data.GetValue<float>(StatData.cooldownStr, skillState.currentLevel) : 0f;
        }
    }
    public bool Ready => isChargeSkill ? chargeCount > 0 : remainingTime <= 0f;

    public void StartTimer(float cooldownOverride, bool expendCharge)
    {
        float time = cooldownOverride > 0f ? cooldownOverride : MaxTime;
        if (isChargeSkill)
        {
            if (expendCharge) chargeCount = Mathf.Max(0, chargeCount - 1);
            if (remainingTime <= 0f && chargeCount < MaxChargeCount) remainingTime = time + chargeDelay;
            return;
        }
        remainingTime = time;
    }

    public void Tick(float deltaTime)
    {
        if (remainingTime <= 0f) return;
        remainingTime -= deltaTime;
        if (remainingTime > 0f || !isChargeSkill) return;
        chargeCount = Mathf.Min(MaxChargeCount, chargeCount + 1);
        remainingTime = chargeCount < MaxChargeCount ? MaxTime : 0f;
    }

    public void ReduceRemainingTime(float amount) { remainingTime = Mathf.Max(0f, remainingTime - amount); }
    public void ReduceTimePercentage(float percentage) { remainingTime = Mathf.Max(0f, remainingTime - MaxTime * percentage); }
    public void Reset() { remainingTime = 0f; if (isChargeSkill) chargeCount = MaxChargeCount; }
}

// A player's cooldowns by id (the skill id); they tick in the player's Update.
public partial class CooldownManager
{
    public Dictionary<string, Cooldown> cooldowns = new Dictionary<string, Cooldown>();
    public Player player;
    public CooldownManager(Player player) { this.player = player; }
    public Cooldown AddCooldown(string cooldownID, Player.SkillState skillState)
    {
        Cooldown cooldown = new Cooldown(cooldownID, skillState);
        cooldowns[cooldownID] = cooldown;
        return cooldown;
    }
    public void StartCooldownTimer(string cooldownID, float cooldownOverride = -1f, bool expendCharge = true)
    {
        Cooldown cooldown;
        if (cooldowns.TryGetValue(cooldownID, out cooldown)) cooldown.StartTimer(cooldownOverride, expendCharge);
    }
    public bool IsReady(string cooldownID) { Cooldown cooldown; return !cooldowns.TryGetValue(cooldownID, out cooldown) || cooldown.Ready; }
    public void Update(float deltaTime) { foreach (Cooldown cooldown in cooldowns.Values) cooldown.Tick(deltaTime); }
}

// One skill slot on the HUD: the skill shown there and its icon.
public partial class CooldownEntry : MonoBehaviour
{
    private Player.SkillState skillState;
    private Image skillIcon;
    public void SetSkill(Player.SkillState givenSkill)
    {
        skillState = givenSkill;
        if (skillIcon == null) skillIcon = gameObject.GetComponent<Image>() ?? gameObject.AddComponent<Image>();
        skillIcon.sprite = givenSkill != null ? IconManager.GetSkillIcon(givenSkill.skillID) : null;
        skillIcon.enabled = givenSkill != null;
    }
}

// The player's input: a stand-in device whose move, aim and buttons are set by whoever drives the player.
public partial class ChaosInputDevice
{
    public Rewired.Player rewiredPlayer;
    public Player player;
    public int inputScheme;
    public Vector2 moveVector, aimVector;
    public float mouseDist = 3f;
    public bool isMouseAim;
    private readonly HashSet<string> held = new HashSet<string>();
    private readonly Dictionary<string, int> edges = new Dictionary<string, int>();
    public ChaosInputDevice(Rewired.Player rewiredPlayer, Player player) { this.rewiredPlayer = rewiredPlayer; this.player = player; }
    public void SetPlayer(Player givenPlayer) { player = givenPlayer; }
    public bool IsMouseAim => isMouseAim;
    public float GetMouseDist => mouseDist;
    public float GetSqMouseDist => mouseDist * mouseDist;
    public Vector2 GetMoveVector() { return moveVector; }
    public Vector2 GetAimVector() { return aimVector.sqrMagnitude > 0f ? aimVector.normalized : aimVector; }
    public bool GetButton(string buttonName) { return held.Contains(buttonName); }
    public bool GetButtonDown(string buttonName) { return held.Contains(buttonName) && Edge(buttonName); }
    public bool GetButtonUp(string buttonName) { return !held.Contains(buttonName) && Edge(buttonName); }
    // Presses or releases a button; the down or up edge lasts the whole next frame, for every script, as Unity's input does.
    public void SetButton(string buttonName, bool down) { if (down ? held.Add(buttonName) : held.Remove(buttonName)) edges[buttonName] = Time.frameCount + 1; }
    private bool Edge(string buttonName) { return edges.TryGetValue(buttonName, out int frame) && frame == Time.frameCount; }
}
