// The plaza elders (issue 12, and issue 7's two pacts): the hub's elders, buying a pact, and the Horde and Atlas floors.
using System;
using System.Collections.Generic;
using System.Linq;
using TelveNia;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Joins the "game" collection, which has parallelization turned off, because every test here
/// changes static game state such as the run modifier, the wallets and the loaded scene.
/// </summary>
[Collection("game")]
public class PlazaPactTests : IDisposable
{
    /// <summary>
    /// Host.Start only registers the plug-in on its first call. After it, each test starts with no
    /// players, no pacts, zero gems and an empty sound log, which the purchase tests count.
    /// </summary>
    public PlazaPactTests() { Host.Start(); Game.Clear(); GameController.runModifier = new RunModifier(); Player.platWallet.balance = 0; SoundManager.playedSounds.Clear(); }
    /// <summary>
    /// Puts the language back to English and loads the title screen, which ends any pact. It then
    /// resets the modifier and wallet again so the next test class sees neither.
    /// </summary>
    public void Dispose() { TextManager.currentLanguage = ChaosLang.English; Load("TitleScreen"); GameController.runModifier = new RunModifier(); Player.platWallet.balance = 0; }

    /// <summary>
    /// One frame after loading lets the scene's start-up hooks run before the caller inspects
    /// anything.
    /// </summary>
    static void Load(string scene) { GameController.LoadLevel(scene); Host.Frames(1); }
    static void Pact(RunMod mod) => GameController.runModifier.AddMod(mod);
    /// <summary>
    /// True while either pact is on. Refusal and leaving-the-run checks use it to assert that both
    /// are off.
    /// </summary>
    static bool AnyPact => ChaosPlazaElders.HordeActive || ChaosPlazaElders.AtlasActive;

    // The hub as the game loads it: the dialog UI, the title banner and the difficulty elder at the origin.
    static ChaosPactElderNpc[] Hub(Action props = null)
    {
        // The hub is loaded first; the UI pieces and elders below are then added into that scene.
        Load("Hub");
        // The dialog manager must exist before the elders, because Speaker and Shown read its
        // dialog dictionary and current message.
        new GameObject("GameUI").AddComponent<DialogManager>();
        GameController.stageTitleUI = new GameObject("StageTitle").AddComponent<StageTitleUI>();
        // Props are placed before the difficulty elder appears, so an obstacle such as the barrel
        // is already there when the robed elders pick their spots.
        props?.Invoke();
        new GameObject("Difficulty").AddComponent<DifficultyNpc>();
        // Two frames give the plug-in time to create and place the robed elders.
        Host.Frames(2);
        // Sorted by x, so index 0 is the left-hand Horde elder and index 1 the right-hand Atlas
        // elder, as the first test asserts.
        return Object.FindObjectsOfType<ChaosPactElderNpc>().OrderBy(e => e.transform.position.x).ToArray();
    }
    /// <summary>
    /// The button is held for one frame and released on the next, so the game sees one press and
    /// one release.
    /// </summary>
    static void Push(Player p, string button) { p.inputDevice.SetButton(button, true); Host.Frames(1); p.inputDevice.SetButton(button, false); Host.Frames(1); }
    // Talks to the elder beside the player and confirms the first lines and the prompt (dialog index 3).
    static void Buy(Player p) { Push(p, "Interact"); for (int i = 0; i < 3; i++) Push(p, "Confirm"); }
    /// <summary>
    /// The extra frame lets the dialog finish closing before the player moves or interacts again.
    /// </summary>
    static void Leave(Player p) { Push(p, "Cancel"); Host.Frames(1); }
    static DialogMessage Shown => GameUI.dialogManager.currentMessage;
    /// <summary>
    /// Reads the left speaker of the elder's first message; the localized-name assertions compare
    /// this value.
    /// </summary>
    static string Speaker(ChaosPactElderNpc e) => DialogManager.dialogDict[e.myDialogID].messages[0].LeftSpeaker.displayName;

    // A dungeon floor as the game builds one: a Tier scene and its level generator; merchant rooms carry their portal marks.
    static LevelGenerator Floor(int size = 300, Func<RoomStub> combat = null)
    {
        // Tier1_1 is a run floor; the run-lifetime test shows that pacts survive loading Tier
        // scenes.
        Load("Tier1_1");
        var gen = new GameObject("Level").AddComponent<LevelGenerator>();
        // Each merchant stub gets an inactive template with Interactables/Portal at (5,-4) and
        // Spawn and Exit one unit below and above it. The compass and exit-portal tests look up
        // these paths.
        foreach (RoomStub stub in gen.layoutGenerator.mainMiscList)
        {
            var room = new GameObject(stub.name); room.SetActive(false);
            Transform portal = Child(Child(room.transform, "Interactables", Vector2.zero), "Portal", new Vector2(5f, -4f));
            Child(portal, "Spawn", Vector2.down); Child(portal, "Exit", Vector2.up);
            stub.prefab = room;
        }
        // Swapping in one combat stub makes every combat room on the floor that custom kind.
        if (combat != null) gen.layoutGenerator.combatRoomList = new List<RoomStub> { combat() };
        // The same size is used for both grid dimensions. The mesh test passes 600 so a stretched
        // 48x48 hall fits.
        gen.Generate(size, size);
        Host.Frames(2);
        return gen;
    }
    static Transform Child(Transform parent, string name, Vector2 local) { var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = local; return t; }
    /// <summary>
    /// Every generated room, taken from the second item of each grid tuple.
    /// </summary>
    static List<Room> Rooms => Level.GridRoomTupleList.Select(t => t.Second).ToList();
    static bool OnFloorOf(Room room, Vector2 at)
    {
        // The tile grid is indexed [row, column], and rows grow as world y falls. For example,
        // (5.5, -3.2) reads row 3, column 5.
        Tile t = Level.tileGrid[Mathf.FloorToInt(-at.y), Mathf.FloorToInt(at.x)];
        // A missing tile, a non-floor tile or a tile from another room all count as off the floor.
        return t != null && t.terrain == Tile.TerrainType.Floor && t.roomStub.name == room.name;
    }
    /// <summary>
    /// Placed at (150,-140); one frame lets the exit set up its guardian factories.
    /// </summary>
    static ExitRoomEventHandler Exit() { var exit = new GameObject("ExitRoom").AddComponent<ExitRoomEventHandler>(); exit.transform.position = new Vector3(150f, -140f); Host.Frames(1); return exit; }
    // Starts the exit's guardian wave, fells the guardians and returns the portals that open.
    static Portal[] ClearExit(ExitRoomEventHandler exit)
    {
        // Two frames after activation let the guardians spawn before their health is zeroed.
        var wave = exit.GetComponentInChildren<SurvivalRoom>(); wave.Activate(); Host.Frames(2);
        // Zeroing each guardian's health fells it; the next three frames let the wave clear and
        // open its portals.
        foreach (EnemyFactory f in wave.enemyFactories) foreach (Enemy e in f.spawnedEnemies) e.health.CurrentHealthValue = 0;
        Host.Frames(3);
        // Returns every Portal in the scene, so the counts include each portal the exit opened.
        return Object.FindObjectsOfType<Portal>();
    }
    static bool Near(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-3f;

    [Fact]
    public void LoadingTheHubClonesTheDifficultyElderIntoTwoRobedElders()
    {
        // The barrel's collider sits at (-2.25,0), the left spot beside the difficulty elder,
        // which pushes the Horde elder down to (-2,-1.25).
        var elders = Hub(() => new GameObject("Barrel").AddComponent<BoxCollider2D>().transform.position = new Vector3(-2.25f, 0f));
        Assert.Equal(new[] { ChaosPactKind.Horde3xHalfHp, ChaosPactKind.Atlas2xScale }, elders.Select(e => e.Kind));
        // The left spot beside the elder holds a barrel, so the Horde elder stands below it; the Atlas elder takes the right one.
        Assert.Equal(new[] { new Vector2(-2f, -1.25f), new Vector2(2.25f, 0f) }, elders.Select(e => (Vector2)e.transform.position));
        // Each clone wears the elder livery and has no DifficultyNpc left on it, so it behaves
        // only as a pact seller.
        Assert.All(elders, e => Assert.True(e.GetComponent<ElderLivery>() != null && e.GetComponent<DifficultyNpc>() == null));
        Assert.Equal(new[] { "Elder Malakor", "Elder Thalor" }, elders.Select(Speaker));
        Assert.All(elders, e => Assert.Equal("OldWizardPortrait", DialogManager.dialogDict[e.myDialogID].messages[0].LeftSpeaker.portraitSpriteID));
        // Switching the language and rebuilding the dialog dictionaries must swap both speaker
        // names to their Chinese forms.
        TextManager.currentLanguage = ChaosLang.Chinese;
        GameUI.dialogManager.InitDialogDicts(ChaosLang.Chinese);
        Assert.Equal(new[] { "群孽长老 · 玛拉科", "迷界长老 · 萨洛尔" }, elders.Select(Speaker));
    }

    [Fact]
    public void TheTwoEldersSellDifferentPactsForTenGemsEach()
    {
        var elders = Hub();
        // 25 gems buys both pacts: 25 → 15 after the Horde pact and 15 → 5 after the Atlas pact,
        // with one MenuBuy sound each.
        Player.platWallet.balance = 25;
        var player = Game.SpawnPlayer(elders[0].transform.position + Vector3.left);
        Buy(player);
        Assert.True(ChaosPlazaElders.HordeActive); Assert.False(ChaosPlazaElders.AtlasActive);
        Assert.Equal(15, Player.platWallet.balance);
        Assert.Equal("Horde Pact · 3x Room Enemies, 50% HP", GameController.stageTitleUI.currentText);
        // After the purchase the dialog shows message 4, the line that follows the prompt.
        Assert.Same(DialogManager.dialogDict[elders[0].myDialogID].messages[4], Shown);
        Leave(player);
        player.transform.position = elders[1].transform.position + Vector3.right;
        Buy(player);
        Assert.True(ChaosPlazaElders.AtlasActive);
        Assert.Equal(5, Player.platWallet.balance);
        Assert.Equal("Labyrinth Pact · 2x Map & Structure Scale", GameController.stageTitleUI.currentText);
        Assert.Equal(2, SoundManager.playedSounds.Count(s => s == "MenuBuy"));
    }

    [Fact]
    public void TooFewGemsIsRefusedAndAnOwnedPactSkipsToItsSealedLine()
    {
        var elders = Hub();
        var dialog = DialogManager.dialogDict[elders[0].myDialogID];
        // Nine gems is one short of the ten-gem price, so the sale fails with MenuError. The
        // wallet stays at 9, the dialog stays on the prompt (message 3) and no banner appears.
        Player.platWallet.balance = 9;
        var player = Game.SpawnPlayer(elders[0].transform.position + Vector3.left);
        Buy(player);
        Assert.Contains("MenuError", SoundManager.playedSounds);
        Assert.Equal(9, Player.platWallet.balance); Assert.False(AnyPact);
        Assert.Same(dialog.messages[3], Shown); Assert.Null(GameController.stageTitleUI.currentText);
        Leave(player);
        // Exactly ten gems is enough and leaves the wallet at zero.
        Player.platWallet.balance = 10;
        Buy(player);
        Assert.True(ChaosPlazaElders.HordeActive); Assert.Equal(0, Player.platWallet.balance);
        Leave(player);
        // Talking again after buying jumps straight to message 4 instead of replaying the prompt.
        Push(player, "Interact");
        Assert.Same(dialog.messages[4], Shown);
    }

    [Fact]
    public void PactsLastThroughTheRunsFloorsAndEndWhenThePlayerLeavesTheRun()
    {
        void Both() { Pact(new ChaosHordeRunMod()); Pact(new ChaosAtlasRunMod()); }
        // Pacts taken in PlayerRoom last through the first hub and two floors. Returning to the
        // hub after the floors ends them, and so does loading PlayerRoom, TitleScreen or PvPArena.
        Load("PlayerRoom"); Both();
        Load("Hub"); Load("Tier1_1"); Load("Tier1_2");
        Assert.True(ChaosPlazaElders.HordeActive && ChaosPlazaElders.AtlasActive);
        Load("Hub");
        Assert.False(AnyPact);
        foreach (string away in new[] { "PlayerRoom", "TitleScreen", "PvPArena" })
        {
            Both(); Load(away);
            Assert.False(AnyPact, away);
        }
    }

    [Fact]
    public void HordePactTriplesRoomEnemiesAndFactoryWavesAtHalfHealth()
    {
        Pact(new ChaosHordeRunMod());
        Floor();
        Room start = Rooms.First(r => r.type == RoomType.Start);
        var crafted = new GameObject("Crafted").AddComponent<Room>();
        crafted.transform.position = start.transform.position;
        // Two knights spawned into a room built at runtime must become six, three per spawn.
        Enemy.Spawn("Knight", start.Center + Vector3.left, crafted.EnemiesTrans); Enemy.Spawn("Knight", start.Center + Vector3.right, crafted.EnemiesTrans);
        Host.Frames(3);
        Assert.Equal(6, crafted.enemyList.Count);
        var decorated = Rooms.Where(r => r.decorated).ToList();
        Assert.Contains(decorated, r => r.type != RoomType.Survival);
        foreach (Room room in decorated)
            if (room.type == RoomType.Survival) Assert.Equal(6, room.GetComponentInChildren<EnemyFactory>().enemiesPerCycle);
            else Assert.Equal(9, room.EnemiesTrans.GetComponentsInChildren<Enemy>().Length);
        // The level counts 12 per survival room and 9 per other decorated room, plus the crafted
        // room's six.
        Assert.Equal(decorated.Sum(r => r.type == RoomType.Survival ? 12 : 9) + 6, Level.totalEnemyCount);
        // Every enemy's maximum and current health is 50, half of the 100 seen without a pact.
        Assert.All(Object.FindObjectsOfType<Enemy>(), e => Assert.Equal((50, 50), (e.health.MaxHealth, e.health.CurrentHealthValue)));
    }

    [Fact]
    public void HordeSurvivalWaveSpawnsOnItsFloorRescuesAStrandedEnemyAndEndsDespiteAVanishedOne()
    {
        Pact(new ChaosHordeRunMod());
        Floor(300, () => new RoomStub("Pit", RoomType.Survival, 14, 14));
        Room room = Rooms.First(r => r.type == RoomType.Survival);
        var wave = room.GetComponentInChildren<SurvivalRoom>();
        var factory = wave.GetComponentInChildren<EnemyFactory>();
        // The spawn area is set to 40x40, far larger than the 14x14 room, yet every spawn must
        // still land on that room's floor.
        factory.spawnArea = new Vector2(40f, 40f);
        wave.Activate(); Host.Seconds(1.5f);
        var spawned = factory.spawnedEnemies.ToList();
        Assert.Equal(12, spawned.Count);
        Assert.All(spawned, e => Assert.True(OnFloorOf(room, e.transform.position)));
        // Moves one live enemy to (0.5,-3.5) from the room's origin; two seconds later it must be
        // back on the room's floor.
        spawned[0].transform.position = room.transform.position + new Vector3(.5f, -3.5f);
        // One enemy is disabled instead of killed, so the wave cannot wait on its death.
        spawned[1].gameObject.SetActive(false);
        foreach (Enemy e in spawned.Skip(2)) e.health.CurrentHealthValue = 0;
        Host.Seconds(2f);
        Assert.True(OnFloorOf(room, spawned[0].transform.position));
        spawned[0].health.CurrentHealthValue = 0;
        // The wave is still open four seconds after the last live enemy dies and has cleared by
        // nine seconds, even though the disabled enemy never died.
        Host.Seconds(4f);
        Assert.False(wave.roomCleared);
        Host.Seconds(5f);
        Assert.True(wave.roomCleared);
    }

    [Fact]
    public void AtlasPactDoublesTheRoomsAndPlacesAllNineMerchants()
    {
        Pact(new ChaosAtlasRunMod());
        var stubs = Floor().layoutGenerator.combatRoomList.ToDictionary(s => s.name);
        // 29 rooms, against the 12 on the same floor without a pact.
        Assert.Equal(29, Rooms.Count);
        Assert.Equal(new[] { "BankerRoom", "CollectorRoom", "CursedStore", "NurseRoom", "PinataRoom", "SlotsRoom", "TailorRoom" },
            Rooms.Where(r => r.type == RoomType.MiscRoom).Select(r => r.name).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Single(Rooms, r => r.type == RoomType.Shop); Assert.Single(Rooms, r => r.type == RoomType.Shrine);
        var combat = Rooms.Where(r => stubs.ContainsKey(r.name)).ToList();
        Assert.Equal(19, combat.Count);
        // Each of the 19 combat rooms has more rows and columns than its stub and four
        // connections.
        Assert.All(combat, r => Assert.True(r.tileGrid.RowCount > stubs[r.name].tileGrid.RowCount && r.tileGrid.ColCount > stubs[r.name].tileGrid.ColCount && r.connections.Count == 4, r.name));
    }

    [Fact]
    public void AtlasStretchesCombatRoomsAroundTheirDoorsAndMovesWhatStandsInThem()
    {
        Pact(new ChaosAtlasRunMod());
        Floor(300, () =>
        {
            var arena = new GameObject("Arena"); arena.SetActive(false);
            Child(Child(arena.transform, "Interactables", Vector2.zero), "Checkpoint", new Vector2(9.5f, -9.5f));
            Transform wave = Child(Child(arena.transform, "Enemies", Vector2.zero), "Wave", Vector2.zero);
            var area = wave.gameObject.AddComponent<BoxCollider2D>(); area.offset = new Vector2(6f, -6f); area.size = new Vector2(10f, 10f);
            wave.gameObject.AddComponent<SurvivalRoom>();
            Child(wave, "Factory", new Vector2(3f, -3f)).gameObject.AddComponent<EnemyFactory>();
            return new RoomStub("Arena", RoomType.Survival, 12, 12) { prefab = arena };
        });
        // The stub is 12x12, with a checkpoint at (9.5,-9.5), a factory at (3,-3) and a wave area
        // with offset (6,-6) and size 10.
        Room room = Rooms.First(r => r.name == "Arena");
        TileGrid grid = room.tileGrid;
        // Rows and columns 0, 6 and 11 hold doors or the border and keep one cell; the other nine share five more.
        Assert.Equal((17, 17), (grid.RowCount, grid.ColCount));
        // The north and west doors move from cell 6 to cell 8 along with the stretch.
        Assert.Equal(Tile.ConnectionType.North, grid[0, 8].connection); Assert.Equal(Tile.ConnectionType.West, grid[8, 0].connection);
        Assert.Equal(4, room.connections.Count);
        Vector2 origin = room.transform.position;
        // The checkpoint moves to (13,-13) and the factory to (4,-4); the wave area grows to
        // offset (8.5,-8.5) and size 15.
        Assert.True(Near(origin + new Vector2(13f, -13f), room.transform.Find("Interactables/Checkpoint").position));
        Assert.True(Near(origin + new Vector2(4f, -4f), room.GetComponentInChildren<EnemyFactory>().transform.position));
        var collider = room.GetComponentInChildren<SurvivalRoom>().GetComponent<BoxCollider2D>();
        Assert.True(Near(new Vector2(8.5f, -8.5f), collider.offset) && Near(new Vector2(15f, 15f), collider.size));
    }

    [Fact]
    public void AtlasExitHasTwoGuardiansAndOpensNineLabelledMerchantPortals()
    {
        Pact(new ChaosAtlasRunMod());
        Floor();
        var exit = Exit();
        var guardians = exit.GetComponentsInChildren<EnemyFactory>(true);
        // Two guardians stand 2 units apart, where the plain exit has one.
        Assert.Equal(2, guardians.Length);
        Assert.Equal(2f, Vector2.Distance(guardians[0].transform.position, guardians[1].transform.position), 3);
        var portals = ClearExit(exit);
        Assert.Equal(9, portals.Length);
        Assert.Equal(new[] { "Arcana", "Banker", "Collector", "Cursed", "Doctor", "Pinata", "Relics", "Shuffler", "Tailor" },
            portals.Select(p => p.GetComponentsInChildren<TextMesh>().Last().text).OrderBy(n => n, StringComparer.Ordinal));
        var merchantExits = Rooms.Where(r => r.type == RoomType.MiscRoom).Select(r => (Vector2)r.transform.Find("Interactables/Portal/Exit").position).ToList();
        // Seven of the nine portals target the Exit point of a merchant room's portal; there are
        // seven merchant rooms.
        Assert.Equal(7, portals.Count(p => merchantExits.Any(x => Near(x, p.targetLocation))));
    }

    [Fact]
    public void AtlasCompassPointsAtTheNearestMerchantAndTheMapFitsTheWholeFloor()
    {
        Pact(new ChaosAtlasRunMod());
        Floor();
        foreach (Room room in Rooms.Where(r => r.type == RoomType.MiscRoom).Take(2))
        {
            var compass = new GameObject("Compass").AddComponent<CompassIndicator>();
            compass.indicatorID = Compass.CompassIndicatorType.MiscRoom;
            // The compass is aimed at a merchant room's Portal; after SetLevelVars its target must
            // sit on that portal's Spawn point instead.
            compass.targetPosition = room.transform.Find("Interactables/Portal").position;
            compass.SetLevelVars(true);
            Assert.True(Near(room.transform.Find("Interactables/Portal/Spawn").position, compass.targetPosition), room.name);
        }
        var camera = new GameObject("MapCamera").AddComponent<Camera>(); camera.aspect = 16f / 9f;
        var map = new GameObject("Map").AddComponent<MinimapFullscreen>(); map.minimapCamera = camera;
        map.Activate(); Host.Frames(1);
        Vector2 extent = Level.maxTileGridPosition - Level.minTileGridPosition;
        // The map camera's height, and its width at 16:9, must cover the floor's whole tile
        // extent.
        Assert.True(camera.orthographicSize * 2f >= extent.y && camera.orthographicSize * 2f * camera.aspect >= extent.x);
        // The map is centred 80% on the floor's average tile position and 20% on the main camera.
        Assert.True(Near(Level.AvgTileGridPosition * .8f + (Vector2)Camera.main.transform.position * .2f, map.transform.position));
        // With the pact removed, reopening the map gives the default size of 5, the same as on a
        // floor with no pact.
        map.Deactivate(); GameController.runModifier.RemoveMod(ChaosAtlasRunMod.Id);
        map.Activate();
        Assert.Equal(5f, camera.orthographicSize);
    }

    [Fact]
    public void AtlasCutsAnOversizedFloorMeshIntoChunksOfAtMost64000Vertices()
    {
        Pact(new ChaosAtlasRunMod());
        // A 600-cell floor of stretched 48x48 halls pushes the floor layer past 64000 vertices.
        var gen = Floor(600, () => new RoomStub("Hall", RoomType.Large, 48, 48));
        LayerVertexData layer = Level.tileGrid.layerVertexData["Floor"];
        Assert.True(layer.vertices.Length > 64000);
        Transform floor = gen.transform.Find("Meshes/Floor");
        // The floor object itself keeps no mesh; its child objects hold the chunks.
        Assert.Null(floor.GetComponent<MeshFilter>().sharedMesh);
        var chunks = floor.GetComponentsInChildren<MeshFilter>().Where(f => f.transform != floor).Select(f => f.sharedMesh).ToList();
        Assert.True(chunks.Count > 1);
        // Every chunk is made of quads, 4 vertices and 6 triangle indices each, so its index count
        // is its vertex count times 3/2.
        Assert.All(chunks, m => Assert.True(m.vertices.Length <= 64000 && m.triangles.Length == m.vertices.Length * 3 / 2));
        // The chunks share out every vertex of the layer, and the smaller wall layer keeps a
        // single mesh.
        Assert.Equal(layer.vertices.Length, chunks.Sum(m => m.vertices.Length));
        Assert.NotNull(gen.transform.Find("Meshes/Wall").GetComponent<MeshFilter>().sharedMesh);
    }

    [Fact]
    public void WithoutAPactTheFloorItsEnemiesAndItsExitStayAsTheGameMadeThem()
    {
        var gen = Floor();
        var stubs = gen.layoutGenerator.combatRoomList.ToDictionary(s => s.name);
        Assert.Equal(12, Rooms.Count);
        // Without a pact each combat room keeps the very TileGrid instance of its stub, so nothing
        // has been stretched.
        Assert.All(Rooms.Where(r => stubs.ContainsKey(r.name)), r => Assert.Same(stubs[r.name].tileGrid, r.tileGrid));
        foreach (Room room in Rooms.Where(r => r.decorated))
            if (room.type == RoomType.Survival) Assert.Equal(2, room.GetComponentInChildren<EnemyFactory>().enemiesPerCycle);
            else Assert.Equal(3, room.EnemiesTrans.GetComponentsInChildren<Enemy>().Length);
        Assert.All(Object.FindObjectsOfType<Enemy>(), e => Assert.Equal(100, e.health.MaxHealth));
        Assert.NotNull(gen.transform.Find("Meshes/Floor").GetComponent<MeshFilter>().sharedMesh);
        var exit = Exit();
        Assert.Single(exit.GetComponentsInChildren<EnemyFactory>(true));
        Assert.Equal(4, ClearExit(exit).Length);
        var camera = new GameObject("MapCamera").AddComponent<Camera>();
        var map = new GameObject("Map").AddComponent<MinimapFullscreen>(); map.minimapCamera = camera;
        map.Activate();
        Assert.Equal(5f, camera.orthographicSize);
    }
}
