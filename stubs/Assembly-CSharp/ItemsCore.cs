// Stand-in for the game's items, stats, loot and wallets (host assembly, not on this machine): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Item
{
    public string ID; public bool notForSale, isCursed, isActive; public Entity parentEntity; public Player parentPlayer; public string parentSkillCategory;
    protected virtual string ExtraInfo => string.Empty;
    public string Description => TextManager.GetItemDescription(ID) + ExtraInfo;
    public void SetParentSkillCategory() => parentSkillCategory = parentPlayer != null ? parentPlayer.skillCategory : null;
    public virtual void Activate() { isActive = true; }
    public virtual void Deactivate() { isActive = false; }
    public static bool IsUnlocked(string givenID, bool setUnlocked = false)
    {
        if (GameDataManager.gameData == null) return false;
        if (setUnlocked && !GameDataManager.gameData.CheckItemDataEntry(givenID)) GameDataManager.gameData.UpdateItemDataEntry(givenID, true);
        return GameDataManager.gameData.CheckItemDataEntry(givenID);
    }
    public static Item Create(string givenID)
    {
        if (string.IsNullOrEmpty(givenID) || !LootManager.itemDict.TryGetValue(givenID, out Item template)) return null;
        Item item = (Item)Activator.CreateInstance(template.GetType()); item.ID = givenID; return item;
    }
}

public partial class CoinCharm : Item
{
    public CoinCharm() { ID = "CoinCharm"; }
    public override void Activate() { base.Activate(); Player.goldWallet.Deposit(50); }
}

public partial class DoctorPlacebo : Item
{
    public static bool[] placeboStatus = new bool[4];
    public DoctorPlacebo() { ID = "DoctorPlacebo"; }
    private void SetStatus(bool status)
    {
        if (parentPlayer == null || parentPlayer.playerID < 0) return;
        if (placeboStatus.Length <= parentPlayer.playerID) Array.Resize(ref placeboStatus, parentPlayer.playerID + 1);
        placeboStatus[parentPlayer.playerID] = status;
    }
    public override void Activate() { base.Activate(); SetStatus(true); }
    public override void Deactivate() { base.Deactivate(); SetStatus(false); }
}

public partial class MeleeBasicNegatesProjectiles : Item
{
    public const string staticID = "MeleeBasicNegatesProjectiles";
    public MeleeBasicNegatesProjectiles() { ID = staticID; }
}

public partial class Inventory
{
    public Dictionary<string, Item> itemDict = new Dictionary<string, Item>();
    public int maxCount = 99;
    private int count; private Item currentItem; private Entity parentEntity;
    public Inventory(Entity givenParent = null) { parentEntity = givenParent; }
    public bool IsFull => count >= maxCount;
    public bool ContainsItem(string givenID) => givenID != null && itemDict.ContainsKey(givenID);
    public Item GetItem(string givenID) => givenID != null && itemDict.TryGetValue(givenID, out Item item) ? item : null;
    public bool AddItem(string givenID, bool force = false, bool notice = true) => AddItem(Item.Create(givenID), force, notice);
    public bool AddItem(Item givenItem, bool force, bool notice)
    {
        if (givenItem == null || itemDict.ContainsKey(givenItem.ID) || (!force && IsFull)) return false;
        givenItem.parentEntity = parentEntity; givenItem.parentPlayer = parentEntity as Player; givenItem.SetParentSkillCategory();
        itemDict.Add(givenItem.ID, givenItem); count = itemDict.Count;
        givenItem.Activate();
        if (parentEntity is Player owner) ItemStatusBar.UpdateItem(owner.playerID, givenItem);
        if (notice && GameController.stageTitleUI != null) GameController.stageTitleUI.Announce(TextManager.GetItemName(givenItem.ID), 1.5f, 24, Color.white, Color.white);
        return true;
    }
    public bool RemoveItem(string givenID, bool force, bool notice)
    {
        if (givenID == null || !itemDict.TryGetValue(givenID, out Item item) || (!force && item.notForSale)) return false;
        item.Deactivate(); itemDict.Remove(givenID); count = itemDict.Count;
        if (parentEntity is Player owner) ItemStatusBar.RemoveItem(owner.playerID, givenID);
        return true;
    }
    public bool DropItem(string givenID)
    {
        currentItem = GetItem(givenID);
        if (currentItem == null || !RemoveItem(givenID, false, true)) return false;
        Vector3 at = parentEntity != null ? parentEntity.transform.position : Vector3.zero;
        ItemDrop.Spawn(currentItem.ID, at);
        currentItem = null;
        return true;
    }
}

public partial class ItemDrop : MonoBehaviour
{
    public string itemID; public bool showPrompt; private bool taken;
    public static ItemDrop Spawn(string givenID, Vector3 position)
    {
        var drop = new GameObject("ItemDrop_" + givenID).AddComponent<ItemDrop>();
        drop.itemID = givenID; drop.transform.position = position; drop.gameObject.AddComponent<CircleCollider2D>().isTrigger = true;
        return drop;
    }
    private void OnTriggerStay2D(Collider2D other)
    {
        Player player = other.GetComponentInParent<Player>();
        if (taken || player == null || player.inventory == null) return;
        showPrompt = !player.inventory.ContainsItem(itemID);
        if (showPrompt && player.inventory.AddItem(itemID, false, true)) { taken = true; Destroy(gameObject); }
    }
}

public enum OutfitModType { Health, Damage, Speed, Cooldown, Custom }

public partial class OutfitModStat
{
    public OutfitModType modType; public float value, upgradedValue, overrideValue; public bool isPercent;
    public OutfitModStat(OutfitModType givenType, float givenValue, float givenUpgradedValue, float givenOverrideValue, bool givenIsPercent = false)
    { modType = givenType; value = givenValue; upgradedValue = givenUpgradedValue; overrideValue = givenOverrideValue; isPercent = givenIsPercent; }
}

public partial class Outfit
{
    public static Dictionary<string, Outfit> outfitDict = new Dictionary<string, Outfit>();
    public string outfitID; public int colorIndex; public List<OutfitModStat> modList; public bool unlocked, isLeveling;
    public Outfit(string givenID, int givenColorIndex, List<OutfitModStat> givenModList, bool givenUnlocked = false, bool givenIsLeveling = false)
    { outfitID = givenID; colorIndex = givenColorIndex; modList = givenModList ?? new List<OutfitModStat>(); unlocked = givenUnlocked; isLeveling = givenIsLeveling; }
}

public partial class VarStatMod<T>
{
    public string ID; public T modValue; public int priority; public VarStatModType modType;
    public VarStatMod(string givenID, T givenValue, int givenPriority, VarStatModType givenType) { ID = givenID; modValue = givenValue; priority = givenPriority; modType = givenType; }
    public virtual void Apply(VarStat<T> stat) { stat.ModifiedValue = modValue; }
}

public partial class NumVarStatMod : VarStatMod<float>
{
    public bool stackable;
    public NumVarStatMod(string givenID, float givenValue, int givenPriority, VarStatModType givenType = VarStatModType.Override, bool givenStackable = false)
        : base(givenID, givenValue, givenPriority, givenType) { stackable = givenStackable; }
    public override void Apply(VarStat<float> stat)
    {
        switch (modType)
        {
            case VarStatModType.Additive: stat.ModifiedValue += modValue; break;
            case VarStatModType.PercentAdd: stat.ModifiedValue += stat.BaseValue * modValue; break;
            case VarStatModType.PercentMultiplication: stat.ModifiedValue *= 1f + modValue; break;
            case VarStatModType.Override: stat.ModifiedValue = modValue; break;
            case VarStatModType.FixedHighest: stat.ModifiedValue = Mathf.Max(stat.ModifiedValue, modValue); break;
        }
    }
}

public partial class BoolVarStatMod : VarStatMod<bool>
{
    public BoolVarStatMod(string givenID, bool givenValue, int givenPriority) : base(givenID, givenValue, givenPriority, VarStatModType.Override) { }
}

public static partial class EmpowerStatMods { public static BoolVarStatMod DefaultEmpowerMod = new BoolVarStatMod("Empowered", true, 10); }

public partial class VarStat<T>
{
    public List<VarStatMod<T>> modifiers = new List<VarStatMod<T>>();
    private T baseValue;
    public T BaseValue { get => baseValue; set { baseValue = value; Recalculate(); } }
    public T ModifiedValue { get; set; }
    public T CurrentValue => ModifiedValue;
    public VarStat(T givenBase = default) { baseValue = givenBase; ModifiedValue = givenBase; }
    public static implicit operator T(VarStat<T> stat) => stat.ModifiedValue;
    public void SetInitialBaseValue(T givenValue) => BaseValue = givenValue;
    public int GetModIndex(string givenID) => modifiers.FindIndex(m => m.ID == givenID);
    public void AddMod(VarStatMod<T> mod)
    {
        int index = GetModIndex(mod.ID);
        if (index >= 0 && !(mod is NumVarStatMod num && num.stackable)) modifiers[index] = mod; else modifiers.Add(mod);
        Recalculate();
    }
    public bool RemoveMod(VarStatMod<T> mod)
    {
        bool removed = modifiers.Remove(mod);
        if (!removed && mod != null) { int index = GetModIndex(mod.ID); if (removed = index >= 0) modifiers.RemoveAt(index); }
        Recalculate(); return removed;
    }
    public void Modify(VarStatMod<T> mod, bool add) { if (add) AddMod(mod); else RemoveMod(mod); }
    public void Recalculate()
    {
        ModifiedValue = baseValue;
        var ordered = new List<VarStatMod<T>>(modifiers);
        ordered.Sort((a, b) => a.priority.CompareTo(b.priority));
        foreach (var mod in ordered) mod.Apply(this);
        Clamp();
    }
    protected virtual void Clamp() { }
}

public partial class NumVarStat : VarStat<float>
{
    public float minMaxVal = float.MinValue;
    public NumVarStat(float givenBase = 0f) : base(givenBase) { }
    protected override void Clamp() { if (ModifiedValue < minMaxVal) ModifiedValue = minMaxVal; }
}
public partial class SyncedNumVarStat : NumVarStat
{
    public SyncedNumVarStat(float givenBase = 0f) : base(givenBase) { }
    public float GetModifiedValue(float givenBase) { BaseValue = givenBase; return ModifiedValue; }
}
public partial class BoolVarStat : VarStat<bool> { public BoolVarStat(bool givenBase = false) : base(givenBase) { } }

public partial class StatData
{
    public const string damageStr = "damage", critChStr = "criticalHitChance", critDmgStr = "criticalHitDamage", odProgStr = "overdriveProgressMultiplier",
        targetStr = "targetNames", isStatStr = "isStat", cooldownStr = "cooldown", durationStr = "duration";
    public string ID, category;
    public Dictionary<string, object> statDict = new Dictionary<string, object>();
    public Dictionary<string, SyncedNumVarStat> numVarStatDict = new Dictionary<string, SyncedNumVarStat>();
    public Dictionary<string, BoolVarStat> boolVarStatDict = new Dictionary<string, BoolVarStat>();
    public StatData(string givenID, string givenCategory, object givenStats = null)
    {
        ID = givenID; category = givenCategory;
        if (givenStats == null) return;
        foreach (var field in givenStats.GetType().GetFields())
        {
            if (!(field.GetValue(givenStats) is Array values) || field.FieldType.GetElementType() == null) continue;
            var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.FieldType.GetElementType()));
            foreach (object v in values) list.Add(v);
            statDict[field.Name] = list;
            if (values is int[] || values is float[]) numVarStatDict[field.Name] = new SyncedNumVarStat();
            else if (values is bool[]) boolVarStatDict[field.Name] = new BoolVarStat();
        }
    }
    public SyncedNumVarStat GetNumVarStat(string statID)
    {
        if (!numVarStatDict.TryGetValue(statID, out SyncedNumVarStat stat)) numVarStatDict[statID] = stat = new SyncedNumVarStat();
        return stat;
    }
    public T GetValue<T>(string statID, int level = 1)
    {
        object raw = null;
        if (statDict.TryGetValue(statID, out object entry))
            raw = entry is System.Collections.IList list ? (list.Count == 0 ? null : list[Mathf.Clamp(level - 1, 0, list.Count - 1)]) : entry;
        if (typeof(T) == typeof(bool))
        {
            bool value = raw is bool b && b;
            if (boolVarStatDict.TryGetValue(statID, out BoolVarStat flag)) { flag.BaseValue = value; value = flag.ModifiedValue; }
            return (T)(object)value;
        }
        if (typeof(T) == typeof(int) || typeof(T) == typeof(float))
        {
            float value = raw == null ? 0f : Convert.ToSingle(raw);
            if (numVarStatDict.TryGetValue(statID, out SyncedNumVarStat stat)) value = stat.GetModifiedValue(value);
            return typeof(T) == typeof(int) ? (T)(object)Mathf.RoundToInt(value) : (T)(object)value;
        }
        return raw is T t ? t : default;
    }
    public int ApplyVarStatMod(string statID, int givenValue) => numVarStatDict.TryGetValue(statID, out SyncedNumVarStat stat) ? Mathf.RoundToInt(stat.GetModifiedValue(givenValue)) : givenValue;
    public float ApplyVarStatMod(string statID, float givenValue) => numVarStatDict.TryGetValue(statID, out SyncedNumVarStat stat) ? stat.GetModifiedValue(givenValue) : givenValue;
}

public partial class StatManager
{
    public const string skillsStr = "Skills";
    public static Dictionary<string, SkillStats> skillStatsDict = new Dictionary<string, SkillStats>();
    public static Dictionary<string, Dictionary<string, Dictionary<string, StatData>>> data = new Dictionary<string, Dictionary<string, Dictionary<string, StatData>>> { [skillsStr] = new Dictionary<string, Dictionary<string, StatData>>() };
    public static StatData GetStatData(string statID, string category, string skillID)
    {
        if (!data.TryGetValue(statID, out var categories)) data[statID] = categories = new Dictionary<string, Dictionary<string, StatData>>();
        if (!categories.TryGetValue(category, out var entries)) categories[category] = entries = new Dictionary<string, StatData>();
        if (entries.TryGetValue(skillID, out StatData found)) return found;
        if (statID != skillsStr || !skillStatsDict.TryGetValue(skillID, out SkillStats stats)) return null;
        return entries[skillID] = new StatData(skillID, category, stats);
    }
    public static StatData GetSkillData(string category, string skillID) => GetStatData(skillsStr, category, skillID);
    public static void ModifyAllStatData(NumVarStatMod mod, string category, string statID, Func<StatData, bool> filter = null, bool add = true)
    {
        foreach (string skillID in skillStatsDict.Keys) GetSkillData(category, skillID);
        if (!data[skillsStr].TryGetValue(category, out var entries)) return;
        foreach (StatData statData in entries.Values)
            if (statData != null && (filter == null || filter(statData))) statData.GetNumVarStat(statID).Modify(mod, add);
    }
}

public partial class Wallet
{
    public int balance;
    public Wallet(int givenBalance = 0) { balance = givenBalance; }
    public void Deposit(int amount) { if (amount > 0) balance += amount; }
    public bool Withdraw(int amount) { if (amount < 0 || amount > balance) return false; balance -= amount; return true; }
}
public partial class GoldWallet : Wallet { public GoldWallet(int givenBalance = 0) : base(givenBalance) { } }
public partial class PlatWallet : Wallet { public PlatWallet(int givenBalance = 0) : base(givenBalance) { } }

public partial class LootManager : MonoBehaviour
{
    public static Dictionary<string, Item> itemDict = new Dictionary<string, Item> { ["CoinCharm"] = new CoinCharm(), ["DoctorPlacebo"] = new DoctorPlacebo(),
        [MeleeBasicNegatesProjectiles.staticID] = new MeleeBasicNegatesProjectiles() };
    public static List<string> availableItemIDList = new List<string>(), lockedItemIDList = new List<string>(), availableSkillList = new List<string>(),
        lockedSkillList = new List<string>(), lockedSigList = new List<string>();
    public static void ResetLists()
    {
        availableItemIDList.Clear(); lockedItemIDList.Clear(); availableSkillList.Clear(); lockedSkillList.Clear(); lockedSigList.Clear();
        foreach (var pair in itemDict) if (!pair.Value.notForSale) (Item.IsUnlocked(pair.Key) ? availableItemIDList : lockedItemIDList).Add(pair.Key);
        foreach (string id in StatManager.skillStatsDict.Keys)
            (GameDataManager.gameData != null && GameDataManager.gameData.CheckSkillDataEntry(id) ? availableSkillList : lockedSkillList).Add(id);
    }
    private static string Draw(List<string> pool)
    {
        if (pool.Count == 0) return string.Empty;
        int index = UnityEngine.Random.Range(0, pool.Count); string id = pool[index]; pool.RemoveAt(index); return id;
    }
    public static string GetAvailableItemID(float curseChance, bool hubStore)
    {
        bool cursed = UnityEngine.Random.value < curseChance;
        var pool = availableItemIDList.FindAll(id => itemDict.TryGetValue(id, out Item item) && item.isCursed == cursed);
        if (pool.Count == 0) return string.Empty;
        string picked = pool[UnityEngine.Random.Range(0, pool.Count)];
        if (!hubStore) availableItemIDList.Remove(picked);
        return picked;
    }
    public static string GetLockedItemID() => Draw(lockedItemIDList);
    public static string GetSkillID(bool locked, bool signature) => Draw(signature ? lockedSigList : locked ? lockedSkillList : availableSkillList);
    public static void DropItem(Vector3 position, string givenID) => ItemDrop.Spawn(givenID, position);
    public static void DropSkill(Vector3 position, int count, string givenID) { for (int i = 0; i < count; i++) SkillDrop.Spawn(givenID, position + Vector3.right * i * .5f); }
    public static void DropHealth(Vector3 position, int count) { for (int i = 0; i < count; i++) LootPickup.Spawn(LootPickup.Kind.Health, 1, position); }
    public static void DropPlat(Vector3 position, int count) { for (int i = 0; i < count; i++) LootPickup.Spawn(LootPickup.Kind.Plat, 1, position); }
    public static void DropGold(Vector3 position, int count) { for (int i = 0; i < count; i++) LootPickup.Spawn(LootPickup.Kind.Gold, 1, position); }
}

public partial class SkillDrop : MonoBehaviour
{
    public string skillID;
    public static SkillDrop Spawn(string givenID, Vector3 position)
    {
        var drop = new GameObject("SkillDrop_" + givenID).AddComponent<SkillDrop>();
        drop.skillID = givenID; drop.transform.position = position; drop.gameObject.AddComponent<CircleCollider2D>().isTrigger = true;
        return drop;
    }
    private void OnTriggerStay2D(Collider2D other)
    {
        Player player = other.GetComponentInParent<Player>();
        if (player != null && !player.HasSkill(skillID)) { player.PickUpSkill(skillID, false); Destroy(gameObject); }
    }
}

public partial class LootPickup : MonoBehaviour
{
    public enum Kind { Gold, Plat, Health }
    public Kind kind; public int amount; private bool taken;
    public static LootPickup Spawn(Kind givenKind, int givenAmount, Vector3 position)
    {
        var pickup = new GameObject("Loot_" + givenKind).AddComponent<LootPickup>();
        pickup.kind = givenKind; pickup.amount = givenAmount; pickup.transform.position = position; pickup.gameObject.AddComponent<CircleCollider2D>().isTrigger = true;
        return pickup;
    }
    private void OnTriggerEnter2D(Collider2D other)
    {
        Player player = other.GetComponentInParent<Player>();
        if (taken || player == null) return;
        taken = true;
        if (kind == Kind.Gold) Player.goldWallet.Deposit(amount); else if (kind == Kind.Plat) Player.platWallet.Deposit(amount); else player.health.RestoreHealth(amount);
        Destroy(gameObject);
    }
}

public partial class PriceMarker : MonoBehaviour
{
    public bool PlatinumMarker { get; set; }
    public string text;
    public void SetText(string givenText) { text = givenText; }
}

public partial class StoreItem : MonoBehaviour
{
    public bool usePlatinumCost, isOnSale, isShufflerItem; public int basePrice = 100; public PriceMarker priceMarker; public Npc parentNpc;
    public virtual int Cost { get { int price = isOnSale ? basePrice / 2 : basePrice; return price; } }
    public Wallet PayWallet => usePlatinumCost ? (Wallet)Player.platWallet : Player.goldWallet;
    public virtual bool Buy(Player givenPlayer)
    {
        if (givenPlayer == null || !PayWallet.Withdraw(Cost)) { PlayDenyBuyEffects(); return false; }
        SoundManager.PlayAudio("MenuBuy");
        if (priceMarker != null) priceMarker.SetText("x");
        AnnounceBuyEvent(givenPlayer, this);
        return true;
    }
    public void PlayDenyBuyEffects() => SoundManager.PlayAudio("MenuError");
    public delegate void BuyEvent(Player player, StoreItem item);
    public static event BuyEvent buyEventHandlers;
    public void AnnounceBuyEvent(Player givenPlayer, StoreItem givenItem) => buyEventHandlers?.Invoke(givenPlayer, givenItem);
    public void UpdatePrice(string givenLabel) { if (priceMarker != null) priceMarker.SetText(givenLabel != null ? givenLabel + " " + Cost : Cost.ToString()); }
}

public partial class SkillStoreItem : StoreItem
{
    public static List<SkillStoreItem> currentSkills = new List<SkillStoreItem>();
    public static List<string> currentSkillIDs = new List<string>();
    public string skillID; public bool isEmpowered, signatureOnly, lockedOnly;
    private bool isOwnedEmpowered;
    private void Start()
    {
        if (!currentSkills.Contains(this)) currentSkills.Add(this);
        if (string.IsNullOrEmpty(skillID) && !SetSkillIDFromList()) { gameObject.SetActive(false); return; }
        Initialize();
    }
    private void OnDestroy() => currentSkills.Remove(this);
    public void Initialize()
    {
        if (usePlatinumCost && priceMarker != null) priceMarker.PlatinumMarker = true;
        UpdatePrice(null);
    }
    public bool SetSkillIDFromList()
    {
        string id = LootManager.GetSkillID(lockedOnly, signatureOnly);
        if (string.IsNullOrEmpty(id) || currentSkillIDs.Contains(id)) return false;
        skillID = id; isOwnedEmpowered = false; currentSkillIDs.Add(id);
        return true;
    }
    public override bool Buy(Player player)
    {
        if (player == null || (isOwnedEmpowered && !player.HasSkill(skillID))) { PlayDenyBuyEffects(); return false; }
        if (!base.Buy(player)) return false;
        if (isEmpowered && player.HasSkill(skillID)) player.GetSkill(skillID).SetEmpowered(true, EmpowerStatMods.DefaultEmpowerMod);
        else player.PickUpSkill(skillID, signatureOnly, isEmpowered);
        currentSkillIDs.Remove(skillID); currentSkills.Remove(this);
        return true;
    }
}

public partial class ItemStoreItem : StoreItem
{
    public static List<ItemStoreItem> currentItems = new List<ItemStoreItem>();
    public bool cursedOnly, hubStore; public float curseChance;
    private string itemID;
    public string ID => itemID;
    private void Start()
    {
        if (!currentItems.Contains(this)) currentItems.Add(this);
        itemID = GetCombinedID(cursedOnly);
        if (string.IsNullOrEmpty(itemID)) itemID = usePlatinumCost ? LootManager.GetLockedItemID() : LootManager.GetAvailableItemID(curseChance, hubStore);
        if (string.IsNullOrEmpty(itemID)) { gameObject.SetActive(false); return; }
        UpdatePrice(null);
        AnnounceSpawnEvent();
    }
    private void OnDestroy() => currentItems.Remove(this);
    public string GetCombinedID(bool findCursed) { string id = findCursed ? LootManager.GetAvailableItemID(1f, hubStore) : null; return string.IsNullOrEmpty(id) ? null : id; }
    public delegate void SpawnEvent(ItemStoreItem item);
    public static event SpawnEvent spawnEventHandlers;
    public void AnnounceSpawnEvent() => spawnEventHandlers?.Invoke(this);
    public override bool Buy(Player player)
    {
        if (player == null || player.inventory == null || player.inventory.IsFull) { PlayDenyBuyEffects(); return false; }
        if (!base.Buy(player)) return false;
        player.inventory.AddItem(itemID, true, true);
        currentItems.Remove(this); Destroy(gameObject);
        return true;
    }
}
