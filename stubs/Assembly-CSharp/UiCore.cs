// Stand-in for the game's UI, text and dialog types (host assembly, not on this machine): only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class TextManager
{
    public class ItemInfo { public string itemID, displayName, description; }
    public static ChaosLang currentLanguage = ChaosLang.English;
    public static string itemJSON = "[]";
    public static Dictionary<string, ItemInfo> itemInfoDict = new Dictionary<string, ItemInfo>();
    public static Dictionary<string, string> skillNameDict = new Dictionary<string, string>(), skillDescDict = new Dictionary<string, string>(),
        skillEmpoweredDescDict = new Dictionary<string, string>(), outfitNameDict = new Dictionary<string, string>(), uiTextDict = new Dictionary<string, string>();
    private static string Find(Dictionary<string, string> dict, string givenID, string fallback) => givenID != null && dict.TryGetValue(givenID, out string text) ? text : fallback;
    public static string GetSkillName(string givenID) => Find(skillNameDict, givenID, givenID);
    public static string GetSkillDescription(string givenID, bool empowered)
    {
        string text = empowered ? Find(skillEmpoweredDescDict, givenID, null) : null;
        return text ?? Find(skillDescDict, givenID, string.Empty);
    }
    public static string GetItemName(string givenID) => givenID != null && itemInfoDict.TryGetValue(givenID, out ItemInfo info) ? info.displayName : givenID;
    public static string GetItemDescription(string givenID) => givenID != null && itemInfoDict.TryGetValue(givenID, out ItemInfo info) ? info.description : string.Empty;
    public static string GetOutfitName(string givenID) => Find(outfitNameDict, givenID, givenID);
    public static string GetUIText(string givenID) => Find(uiTextDict, givenID, givenID);
    public static void LoadItemJSON()
    {
        itemInfoDict = new Dictionary<string, ItemInfo>();
        foreach (ItemInfo info in JsonConvert.DeserializeObject<List<ItemInfo>>(itemJSON ?? "[]") ?? new List<ItemInfo>())
            if (!string.IsNullOrEmpty(info.itemID)) itemInfoDict[info.itemID] = info;
    }
}

public enum InputDirection { None, Up, Down, Left, Right }
public enum EmoteType { None, Happy, Sad, Angry, ShowOff }

public partial class GameUI : MonoBehaviour
{
    public static DialogManager dialogManager;
    public static DeathSummary deathSummary;
}

public partial class DeathSummary : MonoBehaviour
{
    public bool isShowing;
    public void Activate(float delay) { StartCoroutine(Show(delay)); }
    private IEnumerator Show(float delay) { yield return new WaitForSecondsRealtime(delay); isShowing = true; }
}

public partial class StageTitleUI : MonoBehaviour
{
    public string currentText; public int fontSize; public Color textColor, accentColor; public bool emphasized; public float hideTime;
    public void Announce(string givenText, float duration, int givenFontSize, Color givenTextColor, Color givenAccentColor, bool givenEmphasis = false)
    {
        currentText = givenText; fontSize = givenFontSize; textColor = givenTextColor; accentColor = givenAccentColor; emphasized = givenEmphasis;
        hideTime = Time.time + duration;
    }
    private void Update() { if (currentText != null && Time.time >= hideTime) currentText = null; }
}

public partial class LoadingScreen : MonoBehaviour
{
    public static bool loading;
    public static void LoadScene(string sceneName)
    {
        loading = true;
        try { SceneManager.LoadScene(sceneName); } finally { loading = false; }
    }
}

public partial class IconManager
{
    public static Dictionary<string, Sprite> skillIconDict = new Dictionary<string, Sprite>(), itemIconDict = new Dictionary<string, Sprite>();
    public static Sprite GetSkillIcon(string givenID) => givenID != null && skillIconDict.TryGetValue(givenID, out Sprite icon) ? icon : null;
    public static Sprite GetItemIcon(string givenID) => givenID != null && itemIconDict.TryGetValue(givenID, out Sprite icon) ? icon : null;
}

public partial class ItemStatusBar : MonoBehaviour
{
    public static Dictionary<int, List<string>> shownItems = new Dictionary<int, List<string>>();
    public static void UpdateItem(int playerID, Item givenItem)
    {
        if (!shownItems.TryGetValue(playerID, out var list)) shownItems[playerID] = list = new List<string>();
        if (givenItem != null && !list.Contains(givenItem.ID)) list.Add(givenItem.ID);
    }
    public static void RemoveItem(int playerID, string givenID) { if (shownItems.TryGetValue(playerID, out var list)) list.Remove(givenID); }
}

public partial class CameraHurtEffect : MonoBehaviour
{
    public static Dictionary<int, float> flashEndTimes = new Dictionary<int, float>();
    public static void FlashRed(int playerID, float duration = .15f) { flashEndTimes[playerID] = Time.time + duration; }
    public static bool IsFlashing(int playerID) => flashEndTimes.TryGetValue(playerID, out float end) && Time.time < end;
}

public partial class RelicChestUI : MonoBehaviour
{
    public List<string> relicIDList = new List<string>();
    private void OnEnable() => LoadPlayerRelics();
    public void LoadPlayerRelics()
    {
        relicIDList.Clear();
        foreach (string id in LootManager.itemDict.Keys) if (Item.IsUnlocked(id)) relicIDList.Add(id);
    }
}

public partial class SBPlayerUI : MonoBehaviour
{
    public SpellBookUI spellBookUI;
    public InputDirection lastDirection;
    protected bool PreHandleSelection(InputDirection givenDir) { if (givenDir == InputDirection.None || givenDir == lastDirection) return false; lastDirection = givenDir; return true; }
    protected void PostHandleSelection() { if (spellBookUI != null) spellBookUI.LoadSpellPage(false); }
}

public partial class SBSpellPageUI : SBPlayerUI { public const int MaxSpellCount = 8; }

public partial class SBElementPageUI : SBPlayerUI
{
    public Transform eleTrans;
    public Dictionary<ElementType, GameObject> eleIconDict = new Dictionary<ElementType, GameObject>(), eleIconSelDict = new Dictionary<ElementType, GameObject>();
    public Dictionary<ElementType, Text> eleTextDict = new Dictionary<ElementType, Text>(), eleCounterDict = new Dictionary<ElementType, Text>();
    public Dictionary<ElementType, Image> eleNewDict = new Dictionary<ElementType, Image>();
    public ElementType currentElement; public int currentElementIndex;
    public void SetElementEntries()
    {
        foreach (var pair in eleIconSelDict) if (pair.Value != null) pair.Value.SetActive(pair.Key == currentElement);
        foreach (var pair in eleTextDict) if (pair.Value != null) pair.Value.text = TextManager.GetUIText("element-" + pair.Key.ToString().ToLowerInvariant());
        foreach (var pair in eleCounterDict) if (pair.Value != null) pair.Value.text = spellBookUI != null ? spellBookUI.CountSkills(pair.Key).ToString() : "0";
    }
    public void HandleElementSelection(ChaosInputDevice inputDev)
    {
        InputDirection dir = Globals.GetInputDirection(inputDev.GetMoveVector());
        if (!PreHandleSelection(dir)) return;
        int count = Enum.GetValues(typeof(ElementType)).Length - 1;
        if (dir == InputDirection.Left) currentElementIndex = (currentElementIndex + count - 1) % count;
        else if (dir == InputDirection.Right) currentElementIndex = (currentElementIndex + 1) % count;
        else return;
        currentElement = (ElementType)currentElementIndex;
        if (spellBookUI != null) spellBookUI.currentElement = currentElement;
        SetElementEntries();
        PostHandleSelection();
    }
}

public partial class SBCardInfoPageUI : SBPlayerUI
{
    public Transform eleTabs, eleSelTabs, eleNewTabMarkers, miniElementIcons;
    public Dictionary<ElementType, GameObject> eleTabDict = new Dictionary<ElementType, GameObject>(), eleTabSelDict = new Dictionary<ElementType, GameObject>(), miniEleIconDict = new Dictionary<ElementType, GameObject>();
    public Dictionary<ElementType, Image> eleNewTabDict = new Dictionary<ElementType, Image>();
}

public partial class SpellBookUI : MonoBehaviour
{
    public enum SkillEquipType { Basic, Dash, UP, Signature }
    public enum SBFocus { ELEMENT, SPELL, INFO, SWAP }
    private class SpellBookObjRef
    {
        public SBCardInfoPageUI infoPage; public SBElementPageUI elementPage; public GameObject elementPageOverlay, inkElementsObj, moreRightGuide;
        public Dictionary<ElementType, GameObject> elePageDict = new Dictionary<ElementType, GameObject>(), eleInkIconDict = new Dictionary<ElementType, GameObject>();
    }
    public static Dictionary<string, ElementType> elementDict = new Dictionary<string, ElementType>();
    private SpellBookObjRef sbRef = new SpellBookObjRef();
    private Player player; private Player.SkillState currentSkill; private SkillEquipType playerInfoSelectedType;
    private Dictionary<ElementType, List<Player.SkillState>> eleSpellDict = new Dictionary<ElementType, List<Player.SkillState>>(), eleOverdriveDict = new Dictionary<ElementType, List<Player.SkillState>>();
    private List<Player.SkillState> infoSkillList = new List<Player.SkillState>();
    public List<Player.SkillState> spellPageSkills = new List<Player.SkillState>();
    private List<Tuple<ElementType, List<Player.SkillState>>> infoEleSkillTupleList = new List<Tuple<ElementType, List<Player.SkillState>>>();
    private int currentSpellPageIndex;
    public ElementType currentElement; public bool isActive;

    public static ElementType ElementOf(Player.SkillState skill)
    {
        string name = skill?.skillData?.GetValue<string>("elementType");
        if (name != null && elementDict.TryGetValue(name, out ElementType registered)) return registered;
        return name != null && Enum.TryParse(name, out ElementType element) ? element : ElementType.Chaos;
    }
    // The parts the game's prefab holds: the directory page with a row per element, the info page's tabs, overlay pages, ink icons, the next-page arrow.
    private void Awake()
    {
        GameObject Part(Transform parent, string name, float y = 0) { var go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.localPosition = new Vector3(0, y); return go; }
        GameObject Img(Transform parent, string name, float y = 0) { var go = Part(parent, name, y); go.AddComponent<Image>(); return go; }
        var page = sbRef.elementPage = Part(transform, "ElementPage").AddComponent<SBElementPageUI>();
        var info = sbRef.infoPage = Part(transform, "InfoPage").AddComponent<SBCardInfoPageUI>();
        page.spellBookUI = info.spellBookUI = this;
        page.eleTrans = Part(page.transform, "Elements").transform;
        info.eleTabs = Part(info.transform, "Tabs").transform; info.eleSelTabs = Part(info.transform, "SelTabs").transform;
        info.eleNewTabMarkers = Part(info.transform, "NewTabMarkers").transform; info.miniElementIcons = Part(info.transform, "MiniElementIcons").transform;
        sbRef.elementPageOverlay = Part(transform, "ElementPageOverlay"); sbRef.inkElementsObj = Part(transform, "InkElements"); sbRef.moreRightGuide = Part(transform, "MoreRightGuide");
        for (var e = ElementType.Fire; e <= ElementType.Chaos; e++)
        {
            string name = e.ToString(); Transform row = Part(page.eleTrans, name, -20 * (int)e).transform;
            page.eleIconDict[e] = Img(row, "ElementIcon"); page.eleIconSelDict[e] = Img(row, "ElementSelIcon");
            page.eleTextDict[e] = Part(row, "ElementText").AddComponent<Text>(); page.eleCounterDict[e] = Part(row, "ElementCounter").AddComponent<Text>();
            page.eleNewDict[e] = Img(row, "NewMarker").GetComponent<Image>();
            info.eleTabDict[e] = Img(info.eleTabs, name, 10 * (int)e); info.eleTabSelDict[e] = Img(info.eleSelTabs, name, 10 * (int)e);
            info.eleNewTabDict[e] = Img(info.eleNewTabMarkers, name, 10 * (int)e).GetComponent<Image>(); info.miniEleIconDict[e] = Img(info.miniElementIcons, name);
            sbRef.elePageDict[e] = Part(sbRef.elementPageOverlay.transform, name); sbRef.eleInkIconDict[e] = Img(sbRef.inkElementsObj.transform, name);
        }
    }
    public int CountSkills(ElementType element) => eleSpellDict.TryGetValue(element, out var list) ? list.Count : 0;
    public void Activate(Player givenPlayer)
    {
        player = givenPlayer; isActive = true; currentSpellPageIndex = 0;
        LoadEleSkillDict();
        SetEquipSlots(player);
        sbRef.elementPage?.SetElementEntries();
        LoadSpellPage(false);
    }
    public void Deactivate() { isActive = false; player = null; }
    private void LoadEleSkillDict()
    {
        eleSpellDict = new Dictionary<ElementType, List<Player.SkillState>>(); eleOverdriveDict = new Dictionary<ElementType, List<Player.SkillState>>();
        foreach (ElementType element in Enum.GetValues(typeof(ElementType))) { eleSpellDict[element] = new List<Player.SkillState>(); eleOverdriveDict[element] = new List<Player.SkillState>(); }
        foreach (ElementType element in elementDict.Values) { eleSpellDict[element] = new List<Player.SkillState>(); eleOverdriveDict[element] = new List<Player.SkillState>(); }
        if (player == null) return;
        foreach (Player.SkillState skill in player.skillsDict.Values)
        {
            if (skill == null) continue;
            ElementType element = ElementOf(skill);
            eleSpellDict[element].Add(skill);
            if (skill.hasSignatureVariant) eleOverdriveDict[element].Add(skill);
        }
    }
    private void SetEquipSlots(Player givenPlayer)
    {
        if (givenPlayer == null || givenPlayer.assignedSkills == null) return;
        currentSkill = null;
        for (int slot = 0; slot < givenPlayer.assignedSkills.Length && slot < 4; slot++)
            if (givenPlayer.assignedSkills[slot] != null && currentSkill == null) currentSkill = givenPlayer.assignedSkills[slot];
    }
    public void LoadSpellPage(bool overdriveMode)
    {
        var source = overdriveMode ? eleOverdriveDict : eleSpellDict;
        spellPageSkills.Clear();
        if (!source.TryGetValue(currentElement, out var list)) list = new List<Player.SkillState>();
        int lastPage = Mathf.Max(0, (list.Count - 1) / SBSpellPageUI.MaxSpellCount);
        currentSpellPageIndex = Mathf.Clamp(currentSpellPageIndex, 0, lastPage);
        for (int i = currentSpellPageIndex * SBSpellPageUI.MaxSpellCount; i < list.Count && spellPageSkills.Count < SBSpellPageUI.MaxSpellCount; i++) spellPageSkills.Add(list[i]);
        if (sbRef.moreRightGuide != null) sbRef.moreRightGuide.SetActive(currentSpellPageIndex < lastPage);
    }
    public void TurnSpellPage(int delta, bool overdriveMode) { currentSpellPageIndex += delta; LoadSpellPage(overdriveMode); }
    private void LoadInfoSkills(SkillEquipType skillType)
    {
        infoSkillList = new List<Player.SkillState>(); infoEleSkillTupleList = new List<Tuple<ElementType, List<Player.SkillState>>>();
        if (player == null) return;
        foreach (Player.SkillState s in player.skillsDict.Values)
        {
            if (s == null || !s.isUnlocked) continue;
            bool fits = skillType == SkillEquipType.Signature ? s.hasSignatureVariant && s.signatureUnlocked
                : skillType == SkillEquipType.Basic ? s.isBasic : skillType == SkillEquipType.Dash ? s.isDash : !s.isBasic && !s.isDash;
            if (!fits) continue;
            infoSkillList.Add(s);
            ElementType element = ElementOf(s);
            var group = infoEleSkillTupleList.Find(t => t.First == element);
            if (group == null) infoEleSkillTupleList.Add(group = new Tuple<ElementType, List<Player.SkillState>>(element, new List<Player.SkillState>()));
            group.Second.Add(s);
        }
    }
    public void SelectInfoType(SkillEquipType skillType) { playerInfoSelectedType = skillType; LoadInfoSkills(skillType); }
    private bool AssignPlayerSkill(SBFocus focus)
    {
        if (player == null || currentSkill == null) return false;
        int slot = focus == SBFocus.SWAP ? Array.IndexOf(player.assignedSkills, currentSkill) : (int)playerInfoSelectedType;
        if (focus == SBFocus.SWAP && slot == 3) slot = 2;
        if (slot < 0 || slot >= player.assignedSkills.Length) return false;
        if (player.assignedSkills[slot] == currentSkill) return true;
        player.AssignSkillSlot(slot, currentSkill.skillID, true, slot == 3);
        SetEquipSlots(player);
        return true;
    }
}

public partial class PlayerRoomUI : MonoBehaviour
{
    private SpellBookUI[] spellBooks = new SpellBookUI[0];
    public void SetSpellBooks(SpellBookUI[] books) { spellBooks = books ?? new SpellBookUI[0]; }
    public bool IsUsingSpellBook(Player givenPlayer)
    {
        if (givenPlayer == null || givenPlayer.playerID < 0 || givenPlayer.playerID >= spellBooks.Length) return false;
        SpellBookUI book = spellBooks[givenPlayer.playerID];
        return book != null && book.isActive;
    }
}

public partial class DialogSpeakerInfo
{
    public string speakerID, displayName, nameColor, portraitSpriteID, portraitColor, borderSpriteID, borderColor; public Sprite nameplate, portraitSprite, borderSprite; public int voiceIndex;
    public DialogSpeakerInfo(string givenID, string givenName, string givenNameColor, Sprite givenNameplate, string givenPortraitID, string givenPortraitColor, Sprite givenPortrait,
        string givenBorderID, string givenBorderColor, Sprite givenBorder, int givenVoice)
    {
        speakerID = givenID; displayName = givenName; nameColor = givenNameColor; nameplate = givenNameplate; portraitSpriteID = givenPortraitID; portraitColor = givenPortraitColor;
        portraitSprite = givenPortrait; borderSpriteID = givenBorderID; borderColor = givenBorderColor; borderSprite = givenBorder; voiceIndex = givenVoice;
    }
}

public partial class DialogMessage
{
    public string message, confirmText, cancelText, leftSpeakerID, rightSpeakerID; public bool leftActive, rightActive; public int showOptions;
    private bool leftSpeakerInitialized, rightSpeakerInitialized; private DialogSpeakerInfo leftSpeaker, rightSpeaker;
    public DialogMessage() { }
    public DialogMessage(DialogMessage other)
    {
        message = other.message; confirmText = other.confirmText; cancelText = other.cancelText; leftSpeakerID = other.leftSpeakerID; rightSpeakerID = other.rightSpeakerID;
        leftActive = other.leftActive; rightActive = other.rightActive; showOptions = other.showOptions;
        leftSpeakerInitialized = other.leftSpeakerInitialized; rightSpeakerInitialized = other.rightSpeakerInitialized; leftSpeaker = other.leftSpeaker; rightSpeaker = other.rightSpeaker;
    }
    private static DialogSpeakerInfo Speaker(string id) => id != null && DialogManager.speakerDict != null && DialogManager.speakerDict.TryGetValue(id, out var info) ? info : null;
    public DialogSpeakerInfo LeftSpeaker { get { if (!leftSpeakerInitialized) { leftSpeaker = Speaker(leftSpeakerID); leftSpeakerInitialized = true; } return leftSpeaker; } }
    public DialogSpeakerInfo RightSpeaker { get { if (!rightSpeakerInitialized) { rightSpeaker = Speaker(rightSpeakerID); rightSpeakerInitialized = true; } return rightSpeaker; } }
}

public partial class DialogEntry
{
    public string ID; public int order, currentIndex; public DialogMessage[] messages = new DialogMessage[0];
    public DialogEntry(int givenOrder) { order = givenOrder; }
    public void Initialize() { foreach (DialogMessage m in messages) { _ = m.LeftSpeaker; _ = m.RightSpeaker; } }
    public void Reset() { currentIndex = 0; }
}

public partial class DialogManager : MonoBehaviour
{
    public static Dictionary<string, DialogEntry> dialogDict;
    public static Dictionary<string, DialogSpeakerInfo> speakerDict;
    public static Dictionary<string, Sprite> portraitSprites;
    public static string currentDialogID;
    public static ChaosLang loadedLanguage;
    public DialogMessage currentMessage; private float messageTimer; private bool pausedPlayers;
    public bool IsActive { get; private set; }
    private void Awake() { GameUI.dialogManager = this; if (dialogDict == null) InitDialogDicts(TextManager.currentLanguage); }
    public void InitDialogDicts(ChaosLang givenLang)
    {
        dialogDict = dialogDict ?? new Dictionary<string, DialogEntry>(); speakerDict = speakerDict ?? new Dictionary<string, DialogSpeakerInfo>();
        portraitSprites = portraitSprites ?? new Dictionary<string, Sprite>(); loadedLanguage = givenLang;
        // The game's own hub dialog: the difficulty elder's.
        speakerDict["OldWizard"] = new DialogSpeakerInfo("OldWizard", "Elder", "#FFFFFF", null, "OldWizardPortrait", "#FFFFFF", null, "GrayPanel", "#FFFFFF", null, 0);
        if (!dialogDict.ContainsKey("Difficulty-Hub")) dialogDict["Difficulty-Hub"] = new DialogEntry(0) { ID = "Difficulty-Hub", messages = new[] { new DialogMessage { leftActive = true, leftSpeakerID = "OldWizard", rightSpeakerID = "Player", message = "Choose your trial." } } };
    }
    public bool OpenDialog(string givenDialogID)
    {
        if (givenDialogID == null || dialogDict == null || !dialogDict.TryGetValue(givenDialogID, out DialogEntry entry)) return false;
        currentDialogID = givenDialogID; entry.Reset(); IsActive = true; messageTimer = 0; currentMessage = null;
        return true;
    }
    public bool ShowMessage(int index)
    {
        if (currentDialogID == null || !dialogDict.TryGetValue(currentDialogID, out DialogEntry entry) || index < 0 || index >= entry.messages.Length) return false;
        entry.currentIndex = index; currentMessage = entry.messages[index]; messageTimer = 0; return true;
    }
    public void CloseDialog()
    {
        IsActive = false; currentDialogID = null; currentMessage = null;
        if (pausedPlayers) { pausedPlayers = false; GameController.PauseAllPlayers(false); }
    }
    private static bool AnyPlayerPressed(string button)
    {
        if (GameController.activePlayers == null) return false;
        foreach (Player p in GameController.activePlayers) if (p != null && p.inputDevice != null && p.inputDevice.GetButtonUp(button)) return true;
        return false;
    }
    public bool HandleDialog(string givenDialogID, bool pausePlayers, bool autoAdvance, float advanceDelay)
    {
        if (!IsActive || currentDialogID != givenDialogID)
        {
            if (!OpenDialog(givenDialogID) || !ShowMessage(0)) { CloseDialog(); return true; }
            if (pausePlayers && !pausedPlayers) { pausedPlayers = true; GameController.PauseAllPlayers(true); }
            return false;
        }
        messageTimer += Time.unscaledDeltaTime;
        if (messageTimer < advanceDelay || !(autoAdvance || AnyPlayerPressed("Confirm"))) return false;
        if (ShowMessage(dialogDict[currentDialogID].currentIndex + 1)) return false;
        CloseDialog();
        return true;
    }
}

public partial class Npc : MonoBehaviour
{
    public string myDialogID; public bool useObjectNameAsDialogID = true, appendSceneNameToDialogID = true;
    public bool autoFacePlayer, facingRight = true, flipAutoX, hidePrompt, ignoreEnemiesInRange;
    public Sprite headLeftSprite, headRightSprite; public Vector2 headLeftOffset; public float overheadPromptXOffset, overheadPromptYOffset, maxPlayerRange = 1.5f;
    public EmoteType defaultEmote; public SpriteRenderer sprite;
    protected Player player; protected bool playerLeavingDialog;
    public int CurrentDialogIndex { get; set; }
    public virtual void Start()
    {
        if (useObjectNameAsDialogID) myDialogID = gameObject.name;
        if (appendSceneNameToDialogID) myDialogID += "-" + SceneManager.GetActiveScene().name;
    }
    private Player NearestPlayer()
    {
        Player best = null; float bestDistance = maxPlayerRange;
        if (GameController.activePlayers != null)
            foreach (Player p in GameController.activePlayers)
            {
                if (p == null || p.inputDevice == null) continue;
                float d = Vector2.Distance(p.transform.position, transform.position);
                if (d <= bestDistance) { best = p; bestDistance = d; }
            }
        return best;
    }
    protected virtual void Update()
    {
        if (player == null)
        {
            Player near = NearestPlayer();
            if (near == null || !near.inputDevice.GetButtonUp("Interact") || GameUI.dialogManager == null || !GameUI.dialogManager.OpenDialog(myDialogID)) return;
            if (autoFacePlayer) facingRight = near.transform.position.x >= transform.position.x;
            player = near; CurrentDialogIndex = 0; playerLeavingDialog = false;
            if (!HandleConditionalInteraction()) ShowNext();
            return;
        }
        if (playerLeavingDialog) { Exiting(); return; }
        if (player.inputDevice.GetButtonUp("Cancel")) playerLeavingDialog = true;
        else if (player.inputDevice.GetButtonUp("Confirm") && !HandleConditionalInteraction()) ShowNext();
    }
    protected void ShowNext()
    {
        if (GameUI.dialogManager == null || !GameUI.dialogManager.ShowMessage(CurrentDialogIndex)) { playerLeavingDialog = true; return; }
        CurrentDialogIndex++;
    }
    public virtual bool HandleConditionalInteraction() => false;
    protected virtual void Exiting()
    {
        if (GameUI.dialogManager != null && DialogManager.currentDialogID == myDialogID) GameUI.dialogManager.CloseDialog();
        player = null; playerLeavingDialog = false; CurrentDialogIndex = 0;
    }
}

public partial class DifficultyNpc : Npc
{
    public static DifficultyNpc current;
    public override void Start() { base.Start(); current = this; }
}

public partial class EpicBeardWizardNpc : Npc { }

public partial class LoopNpc : Npc
{
    public const int LoopCost = 25;
    private Transform hourglassTrans; private bool looping;
    public override void Start()
    {
        base.Start();
        if (hourglassTrans == null) hourglassTrans = transform.Find("Hourglass");
    }
    public override bool HandleConditionalInteraction()
    {
        if (CurrentDialogIndex != 3 || looping) return false;
        if (!Player.platWallet.Withdraw(LoopCost)) { SoundManager.PlayAudio("MenuError"); return false; }
        looping = true; playerLeavingDialog = true;
        StartCoroutine(InitiateLoop());
        return true;
    }
    protected override void Exiting() { base.Exiting(); if (hourglassTrans != null && !looping) hourglassTrans.localRotation = Quaternion.identity; }
    private IEnumerator InitiateLoop()
    {
        for (float t = 0; t < 1.5f; t += Time.deltaTime)
        {
            if (hourglassTrans != null) hourglassTrans.localRotation = Quaternion.Euler(0, 0, 180f * t / 1.5f);
            yield return null;
        }
        LoadLoop();
    }
    private void LoadLoop()
    {
        looping = false;
        RunData.ResetRun();
        LoadingScreen.LoadScene("PlayerRoom");
    }
}
