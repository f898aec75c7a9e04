/*
 * The "UseIsolatedSave" setting. ModProfileManager points the game's save file at a profile of
 * the plug-in's own, beside the regular save, and loads or creates it there;
 * SaveIsolationGuardPatch keeps every later load and save of the game on that profile, so the
 * regular save is neither read nor written. In both modes the plug-in's arcana, robes and relics
 * are marked unlocked in the save data in use.
 */
using System;
using System.IO;
using HarmonyLib;

namespace TelveNia;

internal static class ModProfileManager
{
    /// <summary>
    /// True only after Boot has moved the game's save onto the profile and game data is loaded.
    /// </summary>
    internal static bool IsIsolated { get; private set; }
    internal static string ProfilePath { get; private set; }
    internal static void Boot()
    {
        string regular = GameDataManager.saveFilePath;
        if (string.IsNullOrEmpty(regular)) { TelveNiaPlugin.Log.LogWarning("Mod profile: the game's save location is unknown; using the regular save."); return; }
        // A regular save "<dir>/save.dat" gets its profile at "<dir>/TelveNiaProfile.dat".
        ProfilePath = Path.Combine(Path.GetDirectoryName(regular), "TelveNiaProfile" + Path.GetExtension(regular));
        try
        {
            GameDataManager.saveFilePath = ProfilePath;
            if (File.Exists(ProfilePath)) GameDataManager.Load();
            else { GameDataManager.gameData = new GameData(); GameDataManager.Save(false, false); }
            IsIsolated = GameDataManager.gameData != null && GameDataManager.saveFilePath == ProfilePath;
        }
        catch (Exception e) { TelveNiaPlugin.Log.LogError("Mod profile could not be loaded: " + e.GetBaseException().Message); }
        // A failed switch hands the game its regular save back.
        if (!IsIsolated) { GameDataManager.saveFilePath = regular; return; }
        TelveNiaPlugin.Log.LogInfo("Using the mod profile at " + ProfilePath);
    }
    /// <summary>
    /// Run before each of the game's loads and saves: while the profile is in use, a save
    /// location the game set again is pointed back at the profile.
    /// </summary>
    internal static void Hold() { if (IsIsolated) GameDataManager.saveFilePath = ProfilePath; }
    /// <summary>
    /// Relics are the entries of TimeRewards.Order that are not skills, as in UnlockTimeCabinet;
    /// the medal stays earned only by winning. The game is saved once, and only if an entry was
    /// added.
    /// </summary>
    internal static void EnsureAllModContentUnlocked(GameData data)
    {
        if (data == null) return;
        bool changed = false;
        foreach (string id in TelveNiaPlugin.SkillIds)
            if (!data.CheckSkillDataEntry(id)) { data.UpdateSkillDataEntry(id, true); changed = true; }
        foreach (string id in new[] { TimeWardrobe.Id, TimeWardrobe.EchoRobe, BloodRobe.Id })
            if (!data.CheckOutfitDataEntry(id)) { data.UpdateOutfitDataEntry(id, true); changed = true; }
        foreach (string id in TimeRewards.Order)
            if (TimeRewards.IsRelic(id) && !data.CheckItemDataEntry(id)) { data.UpdateItemDataEntry(id, true); changed = true; }
        if (changed) GameDataManager.Save(false, false);
    }
}

/// <summary>
/// Installed by hand, once, only when the setting is on: a [HarmonyPatch] class would be applied
/// again by PatchAll, and in both modes.
/// </summary>
internal static class SaveIsolationGuardPatch
{
    private static bool installed;
    internal static void Install()
    {
        if (installed) return;
        installed = true;
        var harmony = new Harmony(TelveNiaPlugin.PluginId + ".profile");
        var hold = new HarmonyMethod(AccessTools.Method(typeof(SaveIsolationGuardPatch), nameof(Prefix)));
        foreach (string name in new[] { "Load", "Save", "SaveGameVars" })
            harmony.Patch(AccessTools.Method(typeof(GameDataManager), name), prefix: hold);
    }
    private static void Prefix() { ModProfileManager.Hold(); }
}
