// The start: does the host's part (engine, BepInEx, the game's bundle) and no more, then prints what the plug-in logged and registered.
using System;
using BepInEx.Logging;
using UnityEngine;

static class Program
{
    static int Main()
    {
        var host = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<TelveNia.TelveNiaPlugin>();
        ChaosBundle.bundleLoaded = true;
        for (int frame = 0; frame < 600 && !ManualLogSource.Lines.Exists(l => l.Contains("Registered time and space arcana")); frame++)
            EngineLoop.Frame(1f / 60f);
        Console.WriteLine($"Skills: {LegendAPI.Skills.SkillCatalog.Count}, items: {LegendAPI.Items.ItemCatalog.Count}, " +
            $"outfits: {LegendAPI.Outfits.OutfitCatalog.Count}, elements: {LegendAPI.Elements.ElementCatalog.Count}");
        return 0;
    }
}
