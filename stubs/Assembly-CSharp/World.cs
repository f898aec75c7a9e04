// Stand-in for the game's rooms, levels, floors, portals and maps (host assembly, not on this machine): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Builds a dungeon floor. LevelGenerator.Generate resets Level.totalEnemyCount, then
/// LayoutGenerator places the start room, then the priority rooms, then random combat rooms beside
/// sections already placed, loading each one as a Room listed in Level.GridRoomTupleList. Generate
/// copies the sections into Level.tileGrid, records the extents and misc portal points, decorates
/// combat rooms that have no enemies, builds the layer meshes and fires
/// levelGeneratedEventHandlers. Survival waves close the gates and run their factories; once
/// cleared, each wave starts the next order or opens the walls. When the exit room's guardian wave
/// is cleared, portals to the other rooms appear. The static Level fields hold the state shared by
/// all of these steps.
/// </summary>
public enum RoomType { Normal, Start, Shop, Shrine, MiscRoom, Challenge, Tall, Long, Large, Survival, Elite }

public partial class Tuple<T1, T2> { public T1 First; public T2 Second; public Tuple(T1 first, T2 second) { First = first; Second = second; } }

public partial class Tile
{
    public enum TerrainType { Null, Floor, Wall, Pit, Limbo }
    public enum ConnectionType { None, North, South, East, West }
    public static string[] tileLayerNames = { "Floor", "Wall" };
    public TerrainType terrain; public ConnectionType connection; public bool obstacle; public RoomStub roomStub; public string tileSet = "Default";
    public Tile() { }
    public Tile(Tile other) { terrain = other.terrain; connection = other.connection; obstacle = other.obstacle; roomStub = other.roomStub; tileSet = other.tileSet; }
    public string LayerName => terrain == TerrainType.Floor ? "Floor" : terrain == TerrainType.Wall ? "Wall" : null;
}

public partial class TileSet
{
    static readonly Dictionary<string, TileSet> tileSets = new Dictionary<string, TileSet>();
    public string name; public Material material;
    public static TileSet GetTileSet(string key)
    {
        if (!tileSets.TryGetValue(key, out TileSet set)) tileSets[key] = set = new TileSet { name = key, material = new Material(Shader.Find("Sprites/Default")) { name = key } };
        return set;
    }
}

public partial class LayerVertexData { public Vector3[] vertices = new Vector3[0]; public Dictionary<string, List<int>> subMeshIndices = new Dictionary<string, List<int>>(); }

public partial class TileGrid
{
    readonly Tile[,] tiles;
    public Dictionary<string, LayerVertexData> layerVertexData;
    public TileGrid(int rows, int cols) { tiles = new Tile[rows, cols]; }
    public int RowCount => tiles.GetLength(0);
    public int ColCount => tiles.GetLength(1);
    public Tile this[int row, int col] { get => tiles[row, col]; set => tiles[row, col] = value; }
    // One quad per drawn tile, corners (c,-r) (c+1,-r) (c+1,-r-1) (c,-r-1); each tile set's quads are consecutive.
    public void InitLayerVertexData()
    {
        layerVertexData = new Dictionary<string, LayerVertexData>();
        foreach (string layerName in Tile.tileLayerNames)
        {
            var bySet = new Dictionary<string, List<Vector2Int>>();
            for (int r = 0; r < RowCount; r++) for (int c = 0; c < ColCount; c++)
                {
                    Tile t = tiles[r, c]; if (t == null || t.LayerName != layerName) continue;
                    if (!bySet.TryGetValue(t.tileSet, out var cells)) bySet[t.tileSet] = cells = new List<Vector2Int>();
                    cells.Add(new Vector2Int(c, r));
                }
            var data = new LayerVertexData(); var verts = new List<Vector3>();
            foreach (var set in bySet)
            {
                var starts = data.subMeshIndices[set.Key] = new List<int>();
                foreach (Vector2Int cell in set.Value)
                {
                    starts.Add(verts.Count);
                    verts.Add(new Vector3(cell.x, -cell.y)); verts.Add(new Vector3(cell.x + 1, -cell.y)); verts.Add(new Vector3(cell.x + 1, -cell.y - 1)); verts.Add(new Vector3(cell.x, -cell.y - 1));
                }
            }
            data.vertices = verts.ToArray(); layerVertexData[layerName] = data;
        }
    }
}

public partial class TileGridSection : TileGrid
{
    public int rowOffset, colOffset;
    public TileGridSection(TileGrid source, int rowOffset, int colOffset, RoomStub stub) : base(source.RowCount, source.ColCount)
    {
        this.rowOffset = rowOffset; this.colOffset = colOffset;
        for (int r = 0; r < RowCount; r++) for (int c = 0; c < ColCount; c++) if (source[r, c] != null) this[r, c] = new Tile(source[r, c]) { roomStub = stub };
    }
}

public partial class RoomStub
{
    public string name; public RoomType type; public TileGrid tileGrid; public GameObject prefab;
    public RoomStub(string name, RoomType type, TileGrid tileGrid, GameObject prefab = null) { this.name = name; this.type = type; this.tileGrid = tileGrid; this.prefab = prefab; }
    // A walled rectangle of floor with one door in the middle of each side.
    public RoomStub(string name, RoomType type, int rows, int cols) : this(name, type, new TileGrid(rows, cols))
    {
        for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++)
                tileGrid[r, c] = new Tile { terrain = r == 0 || c == 0 || r == rows - 1 || c == cols - 1 ? Tile.TerrainType.Wall : Tile.TerrainType.Floor };
        void Door(int r, int c, Tile.ConnectionType side) { tileGrid[r, c].terrain = Tile.TerrainType.Floor; tileGrid[r, c].connection = side; }
        Door(0, cols / 2, Tile.ConnectionType.North); Door(rows - 1, cols / 2, Tile.ConnectionType.South); Door(rows / 2, 0, Tile.ConnectionType.West); Door(rows / 2, cols - 1, Tile.ConnectionType.East);
    }
}

public partial class Room : MonoBehaviour
{
    public RoomType type; public TileGrid tileGrid; public bool decorated;
    public List<Enemy> enemyList = new List<Enemy>(); public SurvivalRoom[] survivalRooms = new SurvivalRoom[0];
    public List<Tile> connections = new List<Tile>();
    Transform enemiesTrans;
    public Transform EnemiesTrans
    {
        get
        {
            if (enemiesTrans == null) enemiesTrans = transform.Find("Enemies");
            if (enemiesTrans == null) { enemiesTrans = new GameObject("Enemies").transform; enemiesTrans.SetParent(transform, false); }
            return enemiesTrans;
        }
    }
    void Start() { InitEntityLists(); }
    // Decorated rooms were counted by the decorator; crafted rooms count their enemies and factory totals here.
    private void InitEntityLists()
    {
        enemyList = new List<Enemy>(EnemiesTrans.GetComponentsInChildren<Enemy>(true));
        survivalRooms = GetComponentsInChildren<SurvivalRoom>(true);
        foreach (SurvivalRoom wave in survivalRooms) wave.SetRoom(this, survivalRooms);
        if (decorated) return;
        Level.totalEnemyCount += enemyList.Count;
        foreach (EnemyFactory factory in GetComponentsInChildren<EnemyFactory>(true))
            if (!factory.disableCountDeath && factory.maxSpawnCycles > 0) Level.totalEnemyCount += factory.maxSpawnCycles * factory.enemiesPerCycle;
    }
    public void SetConnectionInfo()
    {
        connections.Clear();
        if (tileGrid == null) return;
        for (int r = 0; r < tileGrid.RowCount; r++) for (int c = 0; c < tileGrid.ColCount; c++)
                if (tileGrid[r, c] != null && tileGrid[r, c].connection != Tile.ConnectionType.None) connections.Add(tileGrid[r, c]);
    }
    public Vector3 Center => transform.position + (tileGrid == null ? Vector3.zero : new Vector3(tileGrid.ColCount * .5f, -tileGrid.RowCount * .5f));
}

public partial class RetractableWall : MonoBehaviour
{
    public bool activated;
    public void Activate() { activated = true; SetColliders(true); }
    public void Disable(bool playSound) { activated = false; SetColliders(false); if (playSound) SoundManager.PlayAudio("WallRetract"); }
    void SetColliders(bool on) { foreach (Collider2D c in GetComponents<Collider2D>()) c.enabled = on; }
}

// One wave of a survival room: a player walking in activates it, its factories spawn, and when they are cleared the next wave starts.
public partial class SurvivalRoom : MonoBehaviour
{
    public bool triggered, roomCleared; public int order; public EnemyFactory[] enemyFactories;
    private Room roomScript; private SurvivalRoom[] survivalRooms; private RetractableWall[] retractableWalls;
    private GameObject northGate, southGate, eastGate, westGate;
    internal void SetRoom(Room room, SurvivalRoom[] waves) { roomScript = room; survivalRooms = waves; }
    void OnTriggerEnter2D(Collider2D other) { if (!triggered && !roomCleared && other.GetComponentInParent<Player>() != null) Activate(); }
    public void Activate()
    {
        triggered = true;
        if (enemyFactories == null) enemyFactories = GetComponentsInChildren<EnemyFactory>(true);
        if (retractableWalls == null) retractableWalls = roomScript != null ? roomScript.GetComponentsInChildren<RetractableWall>(true) : GetComponentsInChildren<RetractableWall>(true);
        ToggleGates(true);
        foreach (RetractableWall wall in retractableWalls) if (wall != null) wall.Activate();
        foreach (EnemyFactory factory in enemyFactories) if (factory != null) factory.Activate();
    }
    void Update()
    {
        if (!triggered || roomCleared || !CheckSpawners()) return;
        bool next = NextRoomExists();
        Disable(true, next);
        if (next) EnableNextRooms();
    }
    public bool CheckSpawners()
    {
        if (enemyFactories == null || enemyFactories.Length == 0) return false;
        foreach (EnemyFactory factory in enemyFactories) if (factory != null && !factory.AllEnemiesCleared()) return false;
        return true;
    }
    bool NextRoomExists()
    {
        if (survivalRooms != null) foreach (SurvivalRoom wave in survivalRooms) if (wave != null && wave.order > order && !wave.roomCleared) return true;
        return false;
    }
    public void Disable(bool cleared, bool nextRoomExists)
    {
        roomCleared = cleared;
        if (nextRoomExists) return;
        ToggleGates(false);
        if (retractableWalls != null) foreach (RetractableWall wall in retractableWalls) if (wall != null && wall.activated) wall.Disable(true);
        SoundManager.PlayAudio("RoomVictoryUnlock");
    }
    // Starts every uncleared wave of the next order.
    public void EnableNextRooms()
    {
        int next = int.MaxValue;
        foreach (SurvivalRoom wave in survivalRooms) if (wave != null && wave.order > order && !wave.roomCleared) next = Mathf.Min(next, wave.order);
        foreach (SurvivalRoom wave in survivalRooms)
            if (wave != null && wave.order == next && !wave.roomCleared) { wave.gameObject.SetActive(true); wave.SetRoom(roomScript, survivalRooms); wave.retractableWalls = retractableWalls; wave.Activate(); }
    }
    public void ToggleGates(bool closed) { foreach (GameObject gate in new[] { northGate, southGate, eastGate, westGate }) if (gate != null) gate.SetActive(closed); }
}

// Spawns enemiesPerCycle enemies every spawnInterval seconds for maxSpawnCycles cycles once activated.
public partial class EnemyFactory : MonoBehaviour
{
    public string enemyPrefabKey; public int maxSpawnCycles = 1, enemiesPerCycle = 1, currentSpawnCycle; public float spawnInterval = 1f;
    public bool spawning, wasActivated, disableCountDeath; public Vector2 spawnOrigin, spawnArea = Vector2.one;
    public List<Enemy> spawnedEnemies = new List<Enemy>();
    private Vector2 spawnAreaExtents; private float spawnTimer;
    void Awake() { SetSpawnAreaExtents(); }
    private void SetSpawnAreaExtents() { spawnAreaExtents = new Vector2(Mathf.Abs(spawnArea.x), Mathf.Abs(spawnArea.y)) * .5f; }
    public void Activate() { spawning = true; spawnTimer = 0f; }
    void Update()
    {
        if (!spawning || (spawnTimer -= Time.deltaTime) > 0f) return;
        spawnTimer = spawnInterval;
        if (currentSpawnCycle < maxSpawnCycles)
        {
            for (int i = 0; i < enemiesPerCycle; i++)
            {
                Enemy enemy = string.IsNullOrEmpty(enemyPrefabKey) ? null : Enemy.Spawn(enemyPrefabKey, GetRandomLocation(), transform.parent, true);
                if (enemy != null) spawnedEnemies.Add(enemy);
            }
            currentSpawnCycle++;
        }
        if (currentSpawnCycle >= maxSpawnCycles) { spawning = false; wasActivated = true; }
    }
    public Vector3 GetRandomLocation()
    {
        return transform.TransformPoint(spawnOrigin + new Vector2(UnityEngine.Random.Range(-spawnAreaExtents.x, spawnAreaExtents.x), UnityEngine.Random.Range(-spawnAreaExtents.y, spawnAreaExtents.y)));
    }
    public bool AllEnemiesCleared()
    {
        if (!wasActivated || spawning) return false;
        foreach (Enemy enemy in spawnedEnemies) if (enemy != null && !enemy.IsDead && enemy.health != null) return false;
        return true;
    }
}

// Fills a procedural room: enemies on random floor tiles, or one factory wave in a survival room.
public static partial class EnemyDecorator
{
    public static int enemiesPerRoom = 3;
    public static void Decorate(TileGrid tileGrid, Room room)
    {
        room.decorated = true;
        var keys = new List<string>();
        if (Enemy.enemyPrefabPaths != null) foreach (string key in Enemy.enemyPrefabPaths.Keys) if (!key.StartsWith("Super", StringComparison.Ordinal)) keys.Add(key);
        if (keys.Count == 0) return;
        if (room.type == RoomType.Survival)
        {
            var wave = new GameObject("SurvivalRoom"); wave.transform.SetParent(room.EnemiesTrans, false);
            var area = wave.AddComponent<BoxCollider2D>(); area.isTrigger = true;
            area.size = new Vector2(tileGrid.ColCount - 2, tileGrid.RowCount - 2); area.offset = new Vector2(tileGrid.ColCount * .5f, -tileGrid.RowCount * .5f);
            wave.AddComponent<SurvivalRoom>();
            var factory = new GameObject("EnemyFactory").AddComponent<EnemyFactory>(); factory.transform.SetParent(wave.transform, false);
            factory.transform.localPosition = area.offset; factory.spawnArea = area.size * .5f;
            factory.enemyPrefabKey = keys[UnityEngine.Random.Range(0, keys.Count)]; factory.maxSpawnCycles = 2; factory.enemiesPerCycle = 2;
            Level.totalEnemyCount += factory.maxSpawnCycles * factory.enemiesPerCycle;
            return;
        }
        var floor = new List<Vector2Int>();
        for (int r = 0; r < tileGrid.RowCount; r++) for (int c = 0; c < tileGrid.ColCount; c++)
            {
                Tile t = tileGrid[r, c];
                if (t != null && t.terrain == Tile.TerrainType.Floor && !t.obstacle && t.connection == Tile.ConnectionType.None) floor.Add(new Vector2Int(c, r));
            }
        for (int i = 0; i < enemiesPerRoom && floor.Count > 0; i++)
        {
            Vector2Int cell = floor[UnityEngine.Random.Range(0, floor.Count)]; floor.Remove(cell);
            Enemy enemy = Enemy.Spawn(keys[UnityEngine.Random.Range(0, keys.Count)], room.transform.TransformPoint(new Vector3(cell.x + .5f, -cell.y - .5f)), room.EnemiesTrans, true);
            if (enemy != null) Level.totalEnemyCount++;
        }
    }
}

// The current floor: its tile grid, rooms and layout extents. Cleared when its generator goes.
public partial class Level
{
    public static TileGrid tileGrid;
    public static List<Tuple<TileGridSection, Room>> GridRoomTupleList;
    public static bool isBossRushMode;
    public static int totalEnemyCount;
    public static Vector2 minTileGridPosition, maxTileGridPosition, AvgTileGridPosition, miscRoomPortalInPosition, miscRoomPortalOutPosition;
}

public partial class LevelGenerator : MonoBehaviour
{
    public static Action levelGeneratedEventHandlers;
    public LayoutGenerator layoutGenerator = new LayoutGenerator();
    private float failsafeTime = 20f;
    TileGrid levelGrid;
    public void Generate(int width, int height)
    {
        Level.totalEnemyCount = 0;
        layoutGenerator.Layout(transform, width, height, failsafeTime);
        Level.tileGrid = levelGrid = new TileGrid(height, width);
        foreach (TileGridSection section in layoutGenerator.sections)
            for (int r = 0; r < section.RowCount; r++) for (int c = 0; c < section.ColCount; c++) if (section[r, c] != null) Level.tileGrid[section.rowOffset + r, section.colOffset + c] = section[r, c];
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue), sum = Vector2.zero;
        foreach (var pair in Level.GridRoomTupleList)
        {
            TileGridSection s = pair.First; Vector2 origin = transform.position;
            min = new Vector2(Mathf.Min(min.x, origin.x + s.colOffset), Mathf.Min(min.y, origin.y - s.rowOffset - s.RowCount));
            max = new Vector2(Mathf.Max(max.x, origin.x + s.colOffset + s.ColCount), Mathf.Max(max.y, origin.y - s.rowOffset));
            sum += origin + new Vector2(s.colOffset + s.ColCount * .5f, -s.rowOffset - s.RowCount * .5f);
            Room room = pair.Second;
            if (room.type == RoomType.MiscRoom)
            {
                Transform portal = room.transform.Find("Interactables/Portal"), spawn = portal != null ? portal.Find("Spawn") : null, exit = portal != null ? portal.Find("Exit") : null;
                Level.miscRoomPortalInPosition = spawn != null ? (Vector2)spawn.position : (Vector2)room.Center;
                Level.miscRoomPortalOutPosition = exit != null ? (Vector2)exit.position : Level.miscRoomPortalInPosition;
            }
            bool combat = room.type == RoomType.Normal || room.type == RoomType.Large || room.type == RoomType.Long || room.type == RoomType.Tall || room.type == RoomType.Survival || room.type == RoomType.Elite;
            if (combat && room.GetComponentInChildren<Enemy>() == null && room.GetComponentInChildren<SurvivalRoom>() == null) EnemyDecorator.Decorate(room.tileGrid, room);
        }
        int count = Mathf.Max(1, Level.GridRoomTupleList.Count);
        Level.minTileGridPosition = min; Level.maxTileGridPosition = max; Level.AvgTileGridPosition = sum / count;
        Level.tileGrid.InitLayerVertexData();
        MeshGenerator.GenerateMeshes(Level.tileGrid, transform, null, true);
        levelGeneratedEventHandlers?.Invoke();
    }
    void OnDestroy() { if (levelGrid != null && Level.tileGrid == levelGrid) { Level.tileGrid = null; Level.GridRoomTupleList = null; } }
}

// Places the start room, the priority rooms (shop, shrine, misc) and random combat rooms side by side within width x height tiles.
public partial class LayoutGenerator
{
    public static bool forceQuitGenerate;
    public RoomStub startRoom = new RoomStub("StartRoom", RoomType.Start, 9, 9), shopRoom = new RoomStub("ShopRoom", RoomType.Shop, 9, 11), shrineRoom = new RoomStub("ShrineRoom", RoomType.Shrine, 9, 11);
    public int roomCount = 8;
    public List<RoomStub> combatRoomList = new List<RoomStub> {
        new RoomStub("NormalRoom", RoomType.Normal, 12, 12), new RoomStub("LargeRoom", RoomType.Large, 16, 16), new RoomStub("LongRoom", RoomType.Long, 10, 20),
        new RoomStub("TallRoom", RoomType.Tall, 20, 10), new RoomStub("SurvivalRoom", RoomType.Survival, 14, 14), new RoomStub("EliteRoom", RoomType.Elite, 12, 12) };
    public List<RoomStub> mainMiscList = new List<RoomStub>();
    internal readonly List<TileGridSection> sections = new List<TileGridSection>();
    private List<RoomStub> createdRoomsList = new List<RoomStub>(), availableMiscList, priorityRoomGenList = new List<RoomStub>();
    private RoomStub shufflerRoom, doctorRoom, collectorRoom, tailorRoom, bankerRoom, pinataRoom, cursedStoreRoom;
    private int roomsRemaining, width, height;
    private bool queueLoadRoom;
    private Transform levelTrans;
    public LayoutGenerator()
    {
        foreach (string name in new[] { "SlotsRoom", "NurseRoom", "CollectorRoom", "TailorRoom", "BankerRoom", "PinataRoom", "CursedStore" }) mainMiscList.Add(new RoomStub(name, RoomType.MiscRoom, 9, 11));
        RoomStub Misc(string name) => mainMiscList.Find(stub => stub.name == name);
        shufflerRoom = Misc("SlotsRoom"); doctorRoom = Misc("NurseRoom"); collectorRoom = Misc("CollectorRoom"); tailorRoom = Misc("TailorRoom");
        bankerRoom = Misc("BankerRoom"); pinataRoom = Misc("PinataRoom"); cursedStoreRoom = Misc("CursedStore");
    }
    internal void Layout(Transform parent, int width, int height, float failsafeTime)
    {
        levelTrans = parent; this.width = width; this.height = height; sections.Clear();
        Level.GridRoomTupleList = new List<Tuple<TileGridSection, Room>>();
        SetGenerationVars();
        priorityRoomGenList = new List<RoomStub>(createdRoomsList);
        RoomStub misc = GetMiscRoom(); if (misc != null) priorityRoomGenList.Add(misc);
        PlaceTileGrid(true, startRoom, startRoom.tileGrid);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (roomsRemaining > 0 && !forceQuitGenerate && clock.Elapsed.TotalSeconds < failsafeTime) PlaceRoom(priorityRoomGenList.Count > 0 ? priorityRoomGenList[0] : null);
    }
    private void SetGenerationVars()
    {
        forceQuitGenerate = false;
        createdRoomsList = new List<RoomStub>();
        if (shopRoom != null) createdRoomsList.Add(shopRoom);
        if (shrineRoom != null) createdRoomsList.Add(shrineRoom);
        if (availableMiscList == null || availableMiscList.Count == 0) availableMiscList = mainMiscList;
        roomsRemaining = roomCount + createdRoomsList.Count + (availableMiscList.Count > 0 ? 1 : 0);
    }
    private RoomStub GetMiscRoom()
    {
        if (availableMiscList == null || availableMiscList.Count == 0) return null;
        RoomStub stub = availableMiscList[UnityEngine.Random.Range(0, availableMiscList.Count)];
        availableMiscList.Remove(stub);
        return stub;
    }
    // A given room is a priority room; null places a random combat room.
    private bool PlaceRoom(RoomStub givenRoom)
    {
        RoomStub stub = givenRoom ?? combatRoomList[UnityEngine.Random.Range(0, combatRoomList.Count)];
        if (!PlaceTileGrid(true, stub, stub.tileGrid)) return false;
        roomsRemaining--;
        if (givenRoom != null) priorityRoomGenList.Remove(givenRoom);
        return true;
    }
    // Tries spots one tile off a side of a placed section; a placed room is loaded at once.
    private bool PlaceTileGrid(bool isRoom, RoomStub givenStub, TileGrid givenGrid)
    {
        queueLoadRoom = false;
        int rows = givenGrid.RowCount, cols = givenGrid.ColCount;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int r0 = (height - rows) / 2, c0 = (width - cols) / 2;
            if (sections.Count > 0)
            {
                TileGridSection a = sections[UnityEngine.Random.Range(0, sections.Count)];
                int side = UnityEngine.Random.Range(0, 4);
                r0 = side == 0 ? a.rowOffset - rows - 1 : side == 1 ? a.rowOffset + a.RowCount + 1 : a.rowOffset + (a.RowCount - rows) / 2;
                c0 = side == 2 ? a.colOffset - cols - 1 : side == 3 ? a.colOffset + a.ColCount + 1 : a.colOffset + (a.ColCount - cols) / 2;
            }
            if (!Fits(r0, c0, rows, cols)) continue;
            var section = new TileGridSection(givenGrid, r0, c0, givenStub);
            sections.Add(section);
            if (isRoom) { queueLoadRoom = true; Level.GridRoomTupleList.Add(new Tuple<TileGridSection, Room>(section, LoadRoom(givenStub, section))); }
            return true;
        }
        return false;
    }
    bool Fits(int r0, int c0, int rows, int cols)
    {
        if (r0 < 0 || c0 < 0 || r0 + rows > height || c0 + cols > width) return false;
        foreach (TileGridSection s in sections)
            if (r0 <= s.rowOffset + s.RowCount && s.rowOffset <= r0 + rows && c0 <= s.colOffset + s.ColCount && s.colOffset <= c0 + cols) return false;
        return true;
    }
    Room LoadRoom(RoomStub stub, TileGridSection section)
    {
        GameObject go = stub.prefab != null ? UnityEngine.Object.Instantiate(stub.prefab, levelTrans) : new GameObject(stub.name);
        go.name = stub.name; go.transform.SetParent(levelTrans, false);
        go.transform.localPosition = new Vector3(section.colOffset, -section.rowOffset, 0f);
        go.SetActive(true);
        Room room = go.GetComponent<Room>(); if (room == null) room = go.AddComponent<Room>();
        room.type = stub.type; room.tileGrid = stub.tileGrid; room.SetConnectionInfo();
        return room;
    }
}

// Builds a floor's layer meshes: one object per tile layer, one material per tile set (its quads are consecutive).
public static partial class MeshGenerator
{
    public static void GenerateMeshes(TileGrid tileGrid, Transform parentTrans, string forceTileSet, bool createChildContainer)
    {
        if (tileGrid.layerVertexData == null) tileGrid.InitLayerVertexData();
        Transform parent = createChildContainer ? Globals.FindOrCreateGameObject("Meshes", parentTrans).transform : parentTrans;
        foreach (string layerName in Tile.tileLayerNames)
        {
            Tuple<MeshFilter, MeshRenderer> meshObject = CreateLayerMeshObj(layerName, parent);
            Tuple<Mesh, Material[]> pair = CreateLayerMesh(tileGrid, layerName, forceTileSet);
            meshObject.First.sharedMesh = pair.First; meshObject.Second.sharedMaterials = pair.Second;
        }
    }
    public static Tuple<MeshFilter, MeshRenderer> CreateLayerMeshObj(string layerName, Transform parent)
    {
        var go = new GameObject(layerName); go.transform.SetParent(parent, false);
        MeshRenderer renderer = go.AddComponent<MeshRenderer>(); renderer.sortingLayerName = layerName;
        return new Tuple<MeshFilter, MeshRenderer>(go.AddComponent<MeshFilter>(), renderer);
    }
    public static Tuple<Mesh, Material[]> CreateLayerMesh(TileGrid tileGrid, string layerName, string forceTileSet)
    {
        LayerVertexData layer = tileGrid.layerVertexData[layerName];
        int count = layer.vertices.Length;
        var mesh = new Mesh { name = layerName, vertices = layer.vertices, uv = InitUVs(tileGrid, layerName, forceTileSet), colors = InitColors(count, tileGrid, layerName), normals = InitNormals(count) };
        mesh.triangles = InitTriangles(count / 4, 0);
        var materials = new Material[layer.subMeshIndices.Count]; int index = 0;
        foreach (var set in layer.subMeshIndices) materials[index++] = TileSet.GetTileSet(string.IsNullOrEmpty(forceTileSet) ? set.Key : forceTileSet).material;
        return new Tuple<Mesh, Material[]>(mesh, materials);
    }
    public static Vector2[] InitUVs(TileGrid tileGrid, string layerName, string forceTileSet)
    {
        var uvs = new Vector2[tileGrid.layerVertexData[layerName].vertices.Length];
        for (int i = 0; i + 3 < uvs.Length; i += 4) { uvs[i] = new Vector2(0, 1); uvs[i + 1] = new Vector2(1, 1); uvs[i + 2] = new Vector2(1, 0); uvs[i + 3] = new Vector2(0, 0); }
        return uvs;
    }
    public static Color[] InitColors(int count, TileGrid tileGrid, string layerName) { var colors = new Color[count]; for (int i = 0; i < count; i++) colors[i] = Color.white; return colors; }
    public static Vector3[] InitNormals(int count) { var normals = new Vector3[count]; for (int i = 0; i < count; i++) normals[i] = new Vector3(0f, 0f, -1f); return normals; }
    // Two triangles per quad, for quadCount quads starting at vertex startVertex.
    public static int[] InitTriangles(int quadCount, int startVertex)
    {
        var triangles = new int[quadCount * 6];
        for (int q = 0; q < quadCount; q++)
        {
            int v = startVertex + q * 4, t = q * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2; triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        return triangles;
    }
}

public partial class MinimapFullscreen : MonoBehaviour
{
    public Camera minimapCamera;
    public bool IsActive { get; private set; }
    public void Activate() { IsActive = true; if (minimapCamera != null) minimapCamera.enabled = true; }
    public void Deactivate() { IsActive = false; if (minimapCamera != null) minimapCamera.enabled = false; }
    // While open the map follows the main camera.
    void LateUpdate()
    {
        if (!IsActive || Camera.main == null) return;
        Vector3 target = Camera.main.transform.position;
        transform.position = new Vector3(target.x, target.y, transform.position.z);
    }
}

public partial class Compass { public enum CompassIndicatorType { MiscRoom, Shop, Shrine, HunterCompass, FindPiramids, ShadowAttune } }

public partial class CompassIndicator : MonoBehaviour
{
    public Compass.CompassIndicatorType indicatorID; public Vector3 targetPosition; public bool targetFound;
    public void SetLevelVars(bool found)
    {
        targetFound = found;
        if (!found) return;
        if (indicatorID == Compass.CompassIndicatorType.MiscRoom) targetPosition = Level.miscRoomPortalInPosition;
        else if (indicatorID == Compass.CompassIndicatorType.Shop || indicatorID == Compass.CompassIndicatorType.Shrine)
        {
            RoomType wanted = indicatorID == Compass.CompassIndicatorType.Shop ? RoomType.Shop : RoomType.Shrine;
            if (Level.GridRoomTupleList != null) foreach (var pair in Level.GridRoomTupleList) if (pair.Second != null && pair.Second.type == wanted) { targetPosition = pair.Second.Center; break; }
        }
    }
}

public partial class Portal : MonoBehaviour
{
    public enum PortalType { Exit, ShopPortal, ShrinePortal, MiscRoomPortal }
    static GameObject prefab;
    public static GameObject Prefab
    {
        get
        {
            if (prefab == null) { prefab = Globals.NewPrefab("Portal"); prefab.AddComponent<CircleCollider2D>().isTrigger = true; prefab.AddComponent<Portal>(); }
            return prefab;
        }
    }
    public PortalType portalType; public Vector2 targetLocation, targetSpawnOffset, returnPortalSpawnOffset; public Color color = Color.white;
    public bool createReturnPortal, portalActive = true;
    Portal returnPortal;
    public void SetPortalStatus(bool active) { portalActive = active; gameObject.SetActive(active); }
    // A player stepping in is moved to the target; a return portal appears beside the arrival point.
    void OnTriggerEnter2D(Collider2D other)
    {
        Player player = other.GetComponentInParent<Player>();
        if (!portalActive || player == null) return;
        Vector2 arrival = targetLocation + targetSpawnOffset;
        player.transform.position = arrival;
        if (!createReturnPortal || returnPortal != null) return;
        returnPortal = Globals.ChaosInst<Portal>(Prefab, transform.parent, (Vector3)(arrival + returnPortalSpawnOffset), null);
        returnPortal.targetLocation = transform.position; returnPortal.targetSpawnOffset = returnPortalSpawnOffset; returnPortal.color = color;
    }
}

public partial class PortalManager : MonoBehaviour
{
    private static Dictionary<Portal.PortalType, Portal> portDict = new Dictionary<Portal.PortalType, Portal>();
    public static Vector2 exitOffset = new Vector2(0f, -1.5f);
    internal static void Register(Portal portal) { portDict[portal.portalType] = portal; }
}

public partial class NextLevelLoader : MonoBehaviour
{
    // Dungeon floors are the scenes named Tier...; an empty name means the active scene.
    public static bool InTierScene(string sceneName)
    {
        string name = string.IsNullOrEmpty(sceneName) ? SceneManager.GetActiveScene().name : sceneName;
        return name != null && name.StartsWith("Tier", StringComparison.Ordinal);
    }
}

// Waits for the room's boss to fall, then plays the outro: the room's walls open.
public partial class BossRoomEventHandler : MonoBehaviour
{
    private Boss boss; private Vector3 bossSpawnPosition; protected bool outroStarted;
    protected virtual void Start() { bossSpawnPosition = transform.position; if (boss == null) boss = GetComponentInChildren<Boss>(); }
    protected virtual void Update()
    {
        if (outroStarted || boss == null || !boss.IsDead) return;
        outroStarted = true;
        BossOutro();
    }
    protected virtual void BossOutro()
    {
        outroStarted = true;
        foreach (RetractableWall wall in GetComponentsInChildren<RetractableWall>(true)) if (wall.activated) wall.Disable(true);
        SoundManager.PlayAudio("RoomVictoryUnlock");
    }
}

// The final boss comes back twice; the outro plays when its third form falls.
public partial class FinalBossRoomEventHandler : BossRoomEventHandler
{
    private FinalBoss finalBoss; private bool thirdFormStarted; private int form = 1;
    protected override void Start() { base.Start(); if (finalBoss == null) finalBoss = GetComponentInChildren<FinalBoss>(); }
    protected override void Update()
    {
        if (outroStarted || finalBoss == null || !finalBoss.IsDead) return;
        if (form < 3) { form++; thirdFormStarted = form == 3; finalBoss.health.CurrentHealthValue = finalBoss.health.MaxHealth; return; }
        BossOutro();
    }
    protected override void BossOutro() { base.BossOutro(); if (finalBoss != null) finalBoss.gameObject.SetActive(false); }
}

// The exit room: a guardian wave, then the exit portals when it is cleared.
public partial class ExitRoomEventHandler : MonoBehaviour
{
    public string guardianKey = "SuperGuardian";
    private bool exitSpawned; private Vector2 currentPosition; private SurvivalRoom survivalRoom;
    void Start() { survivalRoom = CreateSurvivalRoom(); }
    void Update()
    {
        if (exitSpawned || survivalRoom == null || !survivalRoom.roomCleared) return;
        currentPosition = transform.position;
        exitSpawned = true;
        HandlePortalCreation();
    }
    private SurvivalRoom CreateSurvivalRoom()
    {
        var wave = new GameObject("ExitSurvivalRoom"); wave.transform.SetParent(transform, false);
        var area = wave.AddComponent<BoxCollider2D>(); area.isTrigger = true; area.size = new Vector2(10f, 8f);
        SurvivalRoom room = wave.AddComponent<SurvivalRoom>();
        var factory = new GameObject("GuardianFactory").AddComponent<EnemyFactory>(); factory.transform.SetParent(wave.transform, false);
        factory.enemyPrefabKey = guardianKey; factory.maxSpawnCycles = 1; factory.enemiesPerCycle = 1; factory.disableCountDeath = true;
        return room;
    }
    // One portal each to the shop, the shrine, the misc room and the start room, above the exit.
    private void HandlePortalCreation()
    {
        var specs = new[] { (Portal.PortalType.ShopPortal, RoomType.Shop, -3f), (Portal.PortalType.ShrinePortal, RoomType.Shrine, -1f), (Portal.PortalType.MiscRoomPortal, RoomType.MiscRoom, 1f), (Portal.PortalType.Exit, RoomType.Start, 3f) };
        foreach (var (kind, roomType, x) in specs)
        {
            Room target = null;
            if (Level.GridRoomTupleList != null) foreach (var pair in Level.GridRoomTupleList) if (pair.Second != null && pair.Second.type == roomType) { target = pair.Second; break; }
            if (target == null) continue;
            Portal portal = Globals.ChaosInst<Portal>(Portal.Prefab, transform.parent, (Vector3)(currentPosition + new Vector2(x, 2f)), null);
            portal.portalType = kind; portal.createReturnPortal = true; portal.returnPortalSpawnOffset = PortalManager.exitOffset;
            portal.targetLocation = roomType == RoomType.MiscRoom ? Level.miscRoomPortalInPosition : (Vector2)target.Center;
            PortalManager.Register(portal);
        }
    }
}


// A wall or floor torch of a room: lit or out, tinted by its colour.
public partial class Torch : MonoBehaviour
{
    public enum TorchColor { Orange, Blue }
    public TorchColor torchColor; public bool lit = true;
    public void Toggle(bool on) { lit = on; foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true)) r.enabled = on; }
    public void SetColor() { Color c = torchColor == TorchColor.Blue ? new Color(.35f, .6f, 1f) : new Color(1f, .6f, .25f); foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true)) r.color = c; }
}
