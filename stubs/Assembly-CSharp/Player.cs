// Stand-in for the game's Player (host assembly, not on this machine): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Entity
{
    // Skill states by id (stats in StatManager.skillStatsDict, icons in IconManager): the game's own skills and those LegendAPI registers.
    public static Dictionary<string, Type> skillStateTypes = new Dictionary<string, Type>
    {
        ["SummonIceWave"] = typeof(SummonIceWaveState), ["TeleStrike"] = typeof(TeleStrikeState), [UseAquaCooling.staticID] = typeof(UseAquaCooling),
        ["UseAquaDragon"] = typeof(UseAquaDragon), ["UseDragonGrade"] = typeof(UseDragonGrade), ["UseElectricAura"] = typeof(UseElectricAura),
        ["UseGraspingEarth"] = typeof(UseGraspingEarth), ["UseWaterBounce"] = typeof(UseWaterBounce), ["VinePullDash"] = typeof(VinePullDash)
    };
    public static GoldWallet goldWallet = new GoldWallet(0), goldDebtWallet = new GoldWallet(0);
    public static PlatWallet platWallet = new PlatWallet(0);
    public static SpellManager NewSpellManager = new SpellManager();
    public partial class SpellManager { public Dictionary<ElementType, int> elementUnlockCount = new Dictionary<ElementType, int>(); }
    public delegate void SkillEventHandler(SkillState skill);
    public const int SlotCount = 6, BasicSlot = 0, DashSlot = 1, SignatureSlot = 3;

    public int playerID;
    public ChaosInputDevice inputDevice;
    public PlayerData playerData;
    public PlayerEndStats stats;
    public CooldownManager cooldownManager;
    public Dictionary<string, SkillState> skillsDict;
    public SkillState[] assignedSkills;
    public string[] skillIDs;
    public SkillState[] skillStates;
    public SkillState stockSkill;
    public SkillEventHandler skillEnterEventHandlers, skillExecEventHandlers, skillExitEventHandlers;
    public List<GameObject> playerSummonsList;
    public string outfitID = "";
    public Outfit equippedOutfit;
    public bool outfitEnhanced, spawnGhostOnDeath = true, overdriveReady;
    public int outfitColorIndex;
    public Color capeColor = Color.white;
    public Material spriteMaterial;
    public LayerMask lineOfSightLayerMask;
    public Transform cameraLockTransform, leftHandTransform, rightHandTransform, playerObjTrans;
    public GameObject hurtBoxObj, dashTrails, deathMenu;
    public TargetLine targetLine;
    public PlayerHUD hud;
    public LowerHUD lowerHUD;
    public PlayerThrow throwScript;
    public OverheadPrompt overheadPrompt;
    public NewItemNoticeUI newItemNoticeUI;
    public OverdriveEffects overdriveEffects;
    public SpriteRenderer playerLight, playerMarker;
    public Fall fall;
    public Inventory inventory;
    public Vector3 lastCheckpoint;
    private DustEmitter dustEmitter;
    private SpriteTrail spriteTrail;
    private bool overdriveResetsCD;
    private float overdriveProgress;
    private List<NumVarStatMod> paletteMods;

    public bool MovementEnabled => !IsDead && fsm != null && (fsm.currentStateName == "Idle" || fsm.currentStateName == "Run" || fsm.currentState is SkillState);
    public float OverdriveProgress
    {
        get { return overdriveProgress; }
        set { overdriveProgress = Mathf.Clamp(value, 0f, 100f); if (overdriveProgress >= 100f) overdriveReady = true; }
    }

    // Containers are made here, not by field initializers, so an instantiated copy never shares the original's.
    protected override void Awake()
    {
        movement = null; fsm = null;
        base.Awake();
        skillsDict = new Dictionary<string, SkillState>();
        assignedSkills = new SkillState[SlotCount];
        cooldownManager = new CooldownManager(this);
        playerSummonsList = new List<GameObject>();
        paletteMods = new List<NumVarStatMod>();
        if (playerObjTrans == null) playerObjTrans = transform;
        inventory = new Inventory(this);
    }

    // Builds the state machine, a state for every skill in the tables (locked until unlocked) and the loadout saved in playerData, and joins the active players and the allies.
    protected void Start()
    {
        if (string.IsNullOrEmpty(skillCategory)) skillCategory = "Player" + playerID;
        if (inputDevice == null) inputDevice = new ChaosInputDevice(null, this);
        if (stats == null) stats = new PlayerEndStats();
        if (hud == null)
        {
            hud = Instantiate(PlayerHUDPrefab, playerObjTrans).GetComponent<PlayerHUD>();
            hud.parentPlayer = gameObject; lowerHUD = hud.lowerHUD;
            if (fall != null) fall.playerHUD = hud;
        }
        fsm.AddState(new IdleState("Idle", fsm, this));
        fsm.AddState(new RunState("Run", fsm, this));
        fsm.AddState(new PlayerHurtState("Hurt", fsm, this));
        fsm.AddState(new PlayerFrozenState("Frozen", fsm, this));
        fsm.AddState(new SlideState(fsm, this));
        fsm.AddState(new ParryState(fsm, this));
        fsm.AddState(new PausedState("Paused", fsm, this));
        fsm.AddState(new PlayerTeleToLocState("TeleToLoc", fsm, this));
        fsm.AddState(new PlayerFrozenState("Fall", fsm, this));
        foreach (string skillID in skillStateTypes.Keys) AddSkill(skillID);
        if (playerData != null && playerData.skills != null)
            for (int i = 0; i < playerData.skills.Length && i < assignedSkills.Length; i++)
                if (!string.IsNullOrEmpty(playerData.skills[i])) AssignSkillSlot(i, playerData.skills[i], true, i == playerData.signatureSkillIndex);
        if (playerData != null && !string.IsNullOrEmpty(playerData.outfitName)) EquipOutfit(playerData.outfitName);
        skillIDs = new List<string>(skillsDict.Keys).ToArray();
        skillStates = new List<SkillState>(skillsDict.Values).ToArray();
        lastCheckpoint = transform.position;
        if (!GameController.playerScripts.Contains(this)) GameController.playerScripts.Add(this);
        if (!GameController.allies.Contains(gameObject)) GameController.allies.Add(gameObject);
        if (Array.IndexOf(GameController.activePlayers, this) < 0)
        {
            Player[] players = GameController.activePlayers;
            Array.Resize(ref players, players.Length + 1); players[players.Length - 1] = this;
            GameController.activePlayers = players;
        }
        fsm.ChangeState(fsm.defaultStateName);
    }

    // Ticks cooldowns, casts from the pressed buttons (the ultimate first), then runs the state machine.
    protected override void Update()
    {
        if (fsm == null) return;
        cooldownManager.Update(Time.deltaTime);
        if (inputDevice != null)
        {
            HandleOverdrive();
            if (fsm.currentStateName == "Idle" || fsm.currentStateName == "Run") HandleSkills(false, null);
        }
        base.Update();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (rigidbody2D != null && rigidbody2D.velocity.sqrMagnitude > .01f) facingDirection = GetFacingDirection(rigidbody2D.velocity);
    }

    protected void OnDestroy()
    {
        GameController.playerScripts.Remove(this);
        GameController.allies.Remove(gameObject);
        Player[] players = GameController.activePlayers;
        int index = players == null ? -1 : Array.IndexOf(players, this);
        if (index < 0) return;
        List<Player> rest = new List<Player>(players); rest.RemoveAt(index);
        GameController.activePlayers = rest.ToArray();
    }

    public SkillState GetSkill(string ID)
    {
        SkillState skill;
        return ID != null && skillsDict != null && skillsDict.TryGetValue(ID, out skill) ? skill : null;
    }
    // Holds the card this run: in a slot or in stock (every skill in the tables has a state).
    public bool HasSkill(string skillID) { SkillState skill = GetSkill(skillID); return skill != null && (skill.skillSlot >= 0 || skill == stockSkill); }
    public SkillState GetBasicSkill() => assignedSkills[BasicSlot];
    public SkillState GetDashSkill() => assignedSkills[DashSlot];
    public SkillState GetSignatureSkill()
    {
        foreach (SkillState skill in assignedSkills) if (skill != null && skill.isSignature) return skill;
        return null;
    }

    // Creates this player's state for a skill id from the skill tables (the state enters skillsDict itself) and adds it to the FSM.
    public SkillState AddSkill(string skillID)
    {
        SkillState skill = GetSkill(skillID);
        Type type;
        if (skill != null || skillID == null || !skillStateTypes.TryGetValue(skillID, out type)) return skill;
        if (string.IsNullOrEmpty(skillCategory)) skillCategory = "Player" + playerID;
        skill = type.GetConstructor(new[] { typeof(FSM), typeof(Player) }) != null
            ? (SkillState)Activator.CreateInstance(type, fsm, this)
            : (SkillState)Activator.CreateInstance(type, skillID, fsm, this);
        fsm.AddState(skill);
        return skill;
    }

    // Puts a skill (created from the tables when new) into a slot; a skill already in another slot swaps with the slot's old one.
    public void AssignSkillSlot(int skillSlotNum, string skillID, bool setSignature, bool signatureStatus)
    {
        if (skillSlotNum < 0 || skillSlotNum >= assignedSkills.Length) return;
        SkillState old = assignedSkills[skillSlotNum];
        SkillState skill = string.IsNullOrEmpty(skillID) ? null : GetSkill(skillID) ?? AddSkill(skillID);
        if (skill != null && skill == old) { if (setSignature) skill.isSignature = signatureStatus; return; }
        if (skill != null && skill.skillSlot >= 0 && skill.skillSlot < assignedSkills.Length && assignedSkills[skill.skillSlot] == skill)
        {
            assignedSkills[skill.skillSlot] = old;
            if (old != null) { old.skillSlot = skill.skillSlot; SetSlotData(old.skillSlot, old); }
        }
        else if (old != null) { old.skillSlot = -1; old.isSignature = false; }
        assignedSkills[skillSlotNum] = skill;
        if (skill != null) { skill.skillSlot = skillSlotNum; skill.isUnlocked = true; if (setSignature) skill.isSignature = signatureStatus; }
        SetSlotData(skillSlotNum, skill);
    }

    void SetSlotData(int slot, SkillState skill)
    {
        if (playerData != null && playerData.skills != null && slot < playerData.skills.Length) playerData.skills[slot] = skill == null ? "" : skill.skillID;
        if (skill != null && skill.isSignature && playerData != null) playerData.signatureSkillIndex = slot;
        if (lowerHUD != null && lowerHUD.cooldownUI != null) lowerHUD.cooldownUI.SetSkill(slot, skill);
    }

    // Learns a picked-up skill card and puts it into the signature slot or the first free standard slot.
    public void PickUpSkill(string givenID, bool isSignature = false, bool isEmpowered = false)
    {
        SkillState skill = GetSkill(givenID) ?? AddSkill(givenID);
        if (skill == null) return;
        skill.isUnlocked = true;
        if (isEmpowered) skill.SetEmpowered(true, null);
        if (skill.skillSlot >= 0) return;
        if (isSignature) { if (assignedSkills[SignatureSlot] != null) HandleSkillDrop(assignedSkills[SignatureSlot]); AssignSkillSlot(SignatureSlot, givenID, true, true); return; }
        for (int i = 2; i < assignedSkills.Length; i++)
            if (i != SignatureSlot && assignedSkills[i] == null) { AssignSkillSlot(i, givenID, true, false); return; }
        stockSkill = skill;
    }

    // Discards a skill card: it leaves its slot (its state stays, as every skill's does).
    private void HandleSkillDrop(SkillState skill)
    {
        if (skill == null) return;
        if (skill.skillSlot >= 0 && skill.skillSlot < assignedSkills.Length && assignedSkills[skill.skillSlot] == skill) { assignedSkills[skill.skillSlot] = null; SetSlotData(skill.skillSlot, null); }
        skill.skillSlot = -1; skill.isSignature = false;
        if (stockSkill == skill) stockSkill = null;
    }

    public void HandleSkillUnlock(string skillID, bool unlockSignature)
    {
        SkillState skill = GetSkill(skillID) ?? AddSkill(skillID);
        if (skill == null) return;
        skill.isUnlocked = true;
        if (unlockSignature) skill.signatureUnlocked = true;
    }

    // Casts the skill of the first slot whose button went down (other than the skill given); true when one started.
    public bool HandleSkills(bool fromSkill, string currentSkillID)
    {
        if (inputDevice == null) return false;
        for (int i = 0; i < assignedSkills.Length; i++)
        {
            SkillState skill = assignedSkills[i];
            if (skill == null || skill.skillID == currentSkillID || !inputDevice.GetButtonDown("Skill" + i)) continue;
            if (TransitionToSkill(i)) return true;
        }
        return false;
    }

    public bool TransitionToSkill(int skillSlot)
    {
        SkillState skill = skillSlot >= 0 && skillSlot < assignedSkills.Length ? assignedSkills[skillSlot] : null;
        return skill != null && skill.Transition();
    }

    // With a full meter, pressing the signature skill's button casts it as the ultimate and spends the meter.
    void HandleOverdrive()
    {
        if (overdriveProgress >= 100f) overdriveReady = true;
        SkillState signature = GetSignatureSkill();
        if (!overdriveReady || signature == null || !inputDevice.GetButtonDown("Skill" + signature.skillSlot) || !signature.IsOverdriveReady()) return;
        if (overdriveResetsCD && signature.cooldownRef != null) signature.cooldownRef.Reset();
        signature.isUltimate = true;
        if (signature.Transition()) ForceOverdriveExpire();
        else signature.isUltimate = false;
    }

    public void ForceOverdriveExpire()
    {
        overdriveReady = false;
        overdriveProgress = 0f;
    }

    public void ResetPlayer()
    {
        if (health != null) health.CurrentHealthValue = (int)health.healthStat.ModifiedValue;
        ForceOverdriveExpire();
        foreach (Cooldown cooldown in cooldownManager.cooldowns.Values) cooldown.Reset();
        if (rigidbody2D != null) rigidbody2D.velocity = Vector2.zero;
        if (fsm != null && fsm.HasState(fsm.defaultStateName)) fsm.ChangeState(fsm.defaultStateName, true);
    }

    // Wears the outfit with that id from the outfit table; false when there is none.
    public bool EquipOutfit(string givenID)
    {
        Outfit outfit;
        if (givenID == null || !Outfit.outfitDict.TryGetValue(givenID, out outfit)) return false;
        outfitID = givenID; equippedOutfit = outfit; outfitColorIndex = outfit.colorIndex;
        if (playerData != null) playerData.outfitName = givenID;
        SetPlayerOutfitColor();
        return true;
    }

    // Applies the outfit's palette row, or the latest palette modifier, to the sprite material.
    public void SetPlayerOutfitColor(NumVarStatMod givenMod = null, bool status = true)
    {
        if (givenMod != null) { paletteMods.Remove(givenMod); if (status) paletteMods.Add(givenMod); }
        if (spriteRenderer == null) return;
        if (spriteMaterial == null) spriteMaterial = spriteRenderer.material;
        float index = paletteMods.Count > 0 ? paletteMods[paletteMods.Count - 1].modValue : outfitColorIndex;
        spriteMaterial.SetFloat("_PaletteIndex", index);
    }

    public void ToggleEnemyFloorCollisions(bool status)
    {
        if (floorContact == null) return;
        floorContact.layer = LayerMask.NameToLayer(status ? "PlayerFloorContact" : "IgnoreEnemyFloorContact");
    }

    // Moves the player to a spot on walkable floor; false when the spot is not free.
    public bool TeleportToArea(Vector2 givenPosition, bool showEffect, bool resetCamera, bool changeState)
    {
        if (!Globals.CheckCircle(givenPosition, .25f, ChaosCollisions.layerAllWallAndObst)) return false;
        transform.position = givenPosition;
        if (rigidbody2D != null) { rigidbody2D.position = givenPosition; rigidbody2D.velocity = Vector2.zero; }
        if (changeState && fsm != null) fsm.ChangeState(fsm.defaultStateName, true);
        return true;
    }
}
