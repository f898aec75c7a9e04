// Starts the plug-in once, the way example/ does (Harmony patches are process-wide), and runs frames for the tests.
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public static class Host
{
    static readonly object gate = new object();
    static bool started;
    public static void Start()
    {
        lock (gate)
        {
            if (started) return;
            started = true;
            // The game has loaded its save (here from a temp folder) before the plug-in registers.
            GameDataManager.saveFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telvenia-tests-" + Environment.ProcessId, "save.dat");
            GameDataManager.Load();
            var host = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<TelveNia.TelveNiaPlugin>();
            ChaosBundle.bundleLoaded = true;
            for (int i = 0; i < 600 && !Registered; i++) Frames(1);
            Assert.True(Registered, string.Join("\n", ManualLogSource.Lines));
        }
    }
    public static bool Registered => ManualLogSource.Lines.Any(l => l.Contains("Registered time and space arcana"));
    public static void Frames(int count, float dt = 1f / 60f) { for (int i = 0; i < count; i++) EngineLoop.Frame(dt); }
    public static void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds * 60f));
}

[CollectionDefinition("game", DisableParallelization = true)]
public class GameCollection { }
