// Stand-in for the Unity engine (UnityEngine.dll, not on this machine): scenes and scene loading.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are kept in a table keyed by handle, and LoadScene requests queue up until
    /// ProcessPending applies them one by one, destroying the root objects of the scenes a single
    /// load replaces.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int id;
        internal Scene(int id) { this.id = id; }
        public string name => SceneManager.scenes.TryGetValue(id, out var s) ? s.name : null;
        public int buildIndex => SceneManager.scenes.TryGetValue(id, out var s) ? s.index : -1;
        public bool IsValid() => SceneManager.scenes.ContainsKey(id);
        public GameObject[] GetRootGameObjects() { int h = id; return EngineLoop.gameObjects.Where(g => g.transform.parentT == null && g.sceneHandle == h).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
        public bool Equals(Scene o) => id == o.id;
        public override bool Equals(object o) => o is Scene s && s.id == id;
        public override int GetHashCode() => id;
    }

    /// <summary>One active scene by name; LoadScene takes effect at the start of the next EngineLoop.Frame, as in Unity.</summary>
    public static class SceneManager
    {
        internal const int dontDestroyHandle = -1;
        internal static readonly Dictionary<int, (string name, int index)> scenes = new Dictionary<int, (string, int)>();
        internal static readonly List<string> buildNames = new List<string>();
        internal static int activeHandle, nextHandle;
        static readonly List<(string name, LoadSceneMode mode)> pending = new List<(string, LoadSceneMode)>();
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        static SceneManager() => ResetScenes();
        internal static void ResetScenes()
        {
            scenes.Clear(); pending.Clear(); buildNames.Clear();
            scenes[dontDestroyHandle] = ("DontDestroyOnLoad", -1);
            activeHandle = nextHandle = 1;
            scenes[1] = ("TitleScreen", Index("TitleScreen"));
        }
        static int Index(string name) { int i = buildNames.IndexOf(name); if (i < 0) { buildNames.Add(name); i = buildNames.Count - 1; } return i; }
        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => pending.Add((sceneName, mode));
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex < buildNames.Count ? buildNames[sceneBuildIndex] : "Scene" + sceneBuildIndex);

        internal static void ProcessPending()
        {
            foreach (var (name, mode) in pending.ToArray())
            {
                pending.RemoveAt(0);
                var old = GetActiveScene();
                if (mode == LoadSceneMode.Single)
                    foreach (var h in scenes.Keys.Where(k => k != dontDestroyHandle).ToArray())
                    {
                        foreach (var go in new Scene(h).GetRootGameObjects()) EngineLoop.DestroyNow(go);
                        scenes.Remove(h);
                    }
                var scene = new Scene(++nextHandle);
                // Any scene name loads and gets the next free build index, whereas Unity only
                // loads scenes listed in the build settings.
                scenes[scene.id] = (name, Index(name));
                if (mode == LoadSceneMode.Single) { activeHandle = scene.id; activeSceneChanged?.Invoke(old, scene); }
                sceneLoaded?.Invoke(scene, mode);
            }
        }
    }
}
