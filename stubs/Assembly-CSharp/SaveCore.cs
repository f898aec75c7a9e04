// Stand-in for the game's save data and run data (host assembly, not on this machine): only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public partial class PlayerData
{
    public string name, outfitName; public string[] skills = new string[0]; public int signatureSkillIndex = -1;
}

public partial class GameData
{
    public Dictionary<string, bool> skillDataDictionary = new Dictionary<string, bool>(), itemDataDictionary = new Dictionary<string, bool>(),
        outfitDataDictionary = new Dictionary<string, bool>(), npcDataDictionary = new Dictionary<string, bool>();
    public List<PlayerData> playerDataList = new List<PlayerData>();
    private static bool Check(Dictionary<string, bool> dict, string givenID) => givenID != null && dict.TryGetValue(givenID, out bool value) && value;
    public bool CheckSkillDataEntry(string givenID) => Check(skillDataDictionary, givenID);
    public bool CheckItemDataEntry(string givenID) => Check(itemDataDictionary, givenID);
    public bool CheckOutfitDataEntry(string givenID) => Check(outfitDataDictionary, givenID);
    public void UpdateSkillDataEntry(string givenID, bool givenStatus) => skillDataDictionary[givenID] = givenStatus;
    public void UpdateItemDataEntry(string givenID, bool givenStatus) => itemDataDictionary[givenID] = givenStatus;
    public void UpdateOutfitDataEntry(string givenID, bool givenStatus) => outfitDataDictionary[givenID] = givenStatus;
    public void PullSkillData()
    {
        if (GameController.activePlayers == null) return;
        foreach (Player player in GameController.activePlayers)
            if (player != null && player.skillsDict != null)
                foreach (Player.SkillState skill in player.skillsDict.Values) if (skill != null) skill.isUnlocked = CheckSkillDataEntry(skill.skillID);
    }
    public void SavePlayerData()
    {
        if (GameController.activePlayers == null) return;
        foreach (Player player in GameController.activePlayers)
        {
            if (player == null || player.playerID < 0 || player.assignedSkills == null) continue;
            while (playerDataList.Count <= player.playerID) playerDataList.Add(new PlayerData());
            PlayerData data = playerDataList[player.playerID];
            data.skills = Array.ConvertAll(player.assignedSkills, s => s != null ? s.skillID : null);
            data.signatureSkillIndex = Array.FindIndex(player.assignedSkills, s => s != null && s.isSignature);
            data.outfitName = player.outfitID;
        }
    }
    public PlayerData GetPlayerData(int playerID)
    {
        while (playerDataList.Count <= playerID) playerDataList.Add(new PlayerData { name = "Player" + (playerDataList.Count + 1) });
        return playerID < 0 ? null : playerDataList[playerID];
    }
}

public partial class GameDataManager : MonoBehaviour
{
    public static GameData gameData;
    public static string saveFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveNiaHost", "save.dat");
    public static string SettingsFilePath => Path.Combine(Path.GetDirectoryName(saveFilePath), "settings.dat");
    private void Awake() { if (gameData == null) Load(); }
    public static void Load()
    {
        gameData = File.Exists(saveFilePath) ? JsonConvert.DeserializeObject<GameData>(File.ReadAllText(saveFilePath)) ?? new GameData() : new GameData();
        if (File.Exists(SettingsFilePath)) TextManager.currentLanguage = JsonConvert.DeserializeObject<ChaosLang>(File.ReadAllText(SettingsFilePath));
    }
    public static void Save(bool savePlayerData, bool saveSettings)
    {
        if (gameData == null) return;
        if (savePlayerData) gameData.SavePlayerData();
        SaveGameVars();
        if (saveSettings) SaveSettings();
    }
    public static void SaveGameVars()
    {
        if (gameData == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(saveFilePath));
        File.WriteAllText(saveFilePath, JsonConvert.SerializeObject(gameData, Formatting.Indented));
    }
    public static void SaveSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
        File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(TextManager.currentLanguage));
    }
}

public partial class RunMod { public string modID; }

public partial class RunModifier
{
    private Dictionary<string, RunMod> runMods = new Dictionary<string, RunMod>();
    public bool HasMod(string givenID) => givenID != null && runMods.ContainsKey(givenID);
    public void AddMod(RunMod givenMod) { if (givenMod != null && givenMod.modID != null) runMods[givenMod.modID] = givenMod; }
    public bool RemoveMod(string givenID) => runMods.Remove(givenID);
}

public partial class RunData
{
    public delegate void RunEvent();
    public static RunEvent runStartEventHandlers, runResetEventHandlers;
    public static bool runInProgress, reqItemStoreFound;
    public static int runCount;
    public static void StartRun()
    {
        runInProgress = true; reqItemStoreFound = false;
        LootManager.ResetLists();
        runStartEventHandlers?.Invoke();
    }
    public static void ResetRun() { runInProgress = false; reqItemStoreFound = false; runResetEventHandlers?.Invoke(); }
    public static void EndRun()
    {
        if (!runInProgress) return;
        runInProgress = false; runCount++;
        GameDataManager.Save(true, false);
    }
}
