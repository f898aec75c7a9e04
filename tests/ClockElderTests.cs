// The Clock Elder duel on the final boss room: entry through the loop NPC's dialog, the three phases, the outcome, its rules.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TelveNia;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("game")]
public class ClockElderTests
{
    const string KeeperDialog = "TimeKeeper-FinalBossLevel";

    // The final boss room as the game lays it out: the room handler with its boss, the arena, and the loop NPC
    // (body sprite, hourglass holding a 12x20 sprite at 16 pixels a unit) with its six-message dialog.
    static LoopNpc Room()
    {
        Host.Start(); Game.Clear();
        SceneManager.LoadScene("FinalBossLevel"); Host.Frames(1);
        new GameObject("DialogManager").AddComponent<DialogManager>();
        var room = new GameObject("FinalBossRoom"); room.transform.position = new Vector3(0, 2);
        var boss = new GameObject("FinalBoss"); boss.transform.SetParent(room.transform, false); boss.AddComponent<Health>(); boss.AddComponent<FinalBoss>();
        room.AddComponent<FinalBossRoomEventHandler>();
        var arena = new GameObject("FinalBossArena"); var floor = new GameObject("FinalBossArenaFloor"); floor.transform.SetParent(arena.transform, false); floor.SetActive(false);
        var keeper = new GameObject("TimeKeeper"); keeper.transform.position = new Vector3(0, 8);
        var body = new GameObject("NpcSprite").AddComponent<SpriteRenderer>(); body.transform.SetParent(keeper.transform, false);
        body.sprite = Sprite.Create(new Texture2D(16, 32), new Rect(0, 0, 16, 32), new Vector2(.5f, 0), 16);
        var hourglass = new GameObject("Hourglass"); hourglass.transform.SetParent(keeper.transform, false);
        var glass = new GameObject("NpcHourglassSprite").AddComponent<SpriteRenderer>(); glass.transform.SetParent(hourglass.transform, false);
        glass.sprite = Sprite.Create(new Texture2D(12, 20), new Rect(0, 0, 12, 20), new Vector2(.5f, .5f), 16);
        DialogManager.dialogDict[KeeperDialog] = new DialogEntry(0) { ID = KeeperDialog, messages = Enumerable.Range(0, 6).Select(i => new DialogMessage { message = "Loop " + i }).ToArray() };
        var animator = new GameObject("Keeper animator").AddComponent<Animator>(); animator.transform.SetParent(keeper.transform, false);
        animator.runtimeAnimatorController = new RuntimeAnimatorController(); GameController.overlayEffects = new GameObject("OverlayEffects");
        var npc = keeper.AddComponent<LoopNpc>(); npc.sprite = body;
        Host.Frames(1);
        return npc;
    }
    static void Tap(Player p, string button) { p.inputDevice.SetButton(button, true); Host.Frames(1); p.inputDevice.SetButton(button, false); Host.Frames(1); }
    // A party of one at the keeper, its run started with two cards and a third card (slot 4) gained since.
    static Player Challenger()
    {
        var p = Game.SpawnPlayer(new Vector2(0, 7), "PersonalChaosChronoCrushBasic", TelveNiaPlugin.DashId, "PersonalTimeSand");
        RunData.StartRun();
        p.AssignSkillSlot(4, "PersonalTimeCompass", true, false);
        return p;
    }
    // Talks to the keeper, picks "Break the cycle" at the choice (message 2) and leaves the dialog.
    static ClockElderTrial Challenge(Player p)
    {
        Tap(p, "Interact"); Tap(p, "Confirm"); Tap(p, "Confirm"); Tap(p, "Cancel"); Host.Frames(1);
        return Object.FindObjectOfType<ClockElderTrial>();
    }
    static T Get<T>(ClockElderTrial duel, string field) => (T)AccessTools.Field(typeof(ClockElderTrial), field).GetValue(duel);
    static List<Entity> Actors(ClockElderTrial duel) => Get<List<Entity>>(duel, "actors");
    static int Hit(Entity target, int damage, Player by, ElementType kind = ElementType.Normal) => target.health.TakeDamage(new AttackInfo { entity = by, damage = damage, elementType = kind }, by);
    static readonly HashSet<string> seen = new HashSet<string>();
    // Plays as a strong party would: each frame every duel actor that can be hurt takes a hit, and open dialogs are read on.
    static void Play(ClockElderTrial duel, Player p, System.Func<bool> until, float seconds)
    {
        for (int i = 0; i < seconds * 60 && !until(); i++)
        {
            if (GameUI.dialogManager.IsActive) { seen.Add(DialogManager.currentDialogID); if (i % 20 == 0) { Tap(p, "Confirm"); continue; } }
            if (Get<bool>(duel, "active")) foreach (var a in Actors(duel).ToArray()) if (a != null && a.health.CurrentHealthValue > 0 && !a.health.invulnerable) Hit(a, 60, p);
            Host.Frames(1);
        }
    }

    [Fact]
    public void TheDuelChosenAtTheKeeperRunsEveryPhaseToVictoryAndTheMedalLandsInTheSave()
    {
        var npc = Room();
        var boss = Object.FindObjectOfType<FinalBoss>();
        var p = Challenger(); p.health.invulnerable = true; seen.Clear();
        GameDataManager.saveFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "duel-save.dat");
        System.IO.File.Delete(GameDataManager.saveFilePath); GameDataManager.Load();
        int runs = RunData.runCount;
        var duel = Challenge(p);
        // Entry: the native boss and keeper are off, the party stands 3.4 below the room's centre, the gauge and arena are up.
        Assert.NotNull(duel);
        Assert.False(npc.gameObject.activeSelf); Assert.False(boss.gameObject.activeSelf); Assert.False(duel.GetComponent<FinalBossRoomEventHandler>().enabled);
        Assert.True(Vector2.Distance(new Vector2(0, -1.4f), p.transform.position) < .01f);
        int Phase() => Get<bool>(duel, "active") ? Get<int>(duel, "phase") : 0;
        Play(duel, p, () => Phase() == 1, 10);
        Assert.Contains("TelveNia.ClockElder.Duel", seen);
        Assert.True(GameObject.Find("FinalBossArenaFloor").activeSelf); Assert.NotNull(duel.GetComponent<ElderGauge>());
        // Phase 1: the 600 heart is sealed by four 31-health seals; KeeperRig draws the elder from the keeper's own sprite.
        var heart = Actors(duel)[0];
        Assert.Equal(600, heart.health.CurrentHealthValue); Assert.True(heart.health.invulnerable);
        Assert.Equal(new[] { 31, 31, 31, 31 }, Actors(duel).Skip(1).Select(a => a.health.CurrentHealthValue));
        var rig = duel.transform.Find("Time keeper/Keeper body").GetComponent<SpriteRenderer>();
        Assert.Same(npc.sprite.sprite, rig.sprite);
        Play(duel, p, () => ClockElderTrial.Rewinding && GameUI.dialogManager.IsActive, 60);
        // The interlude: the elder took the card gained in the run; no pickup heals and the player's data is not saved meanwhile.
        Assert.Null(p.assignedSkills[4]); Assert.Equal(new[] { "PersonalTimeCompass" }, ElderRun.Confiscated(p));
        var pickup = new GameObject("Heart").AddComponent<CircleCollider2D>(); pickup.isTrigger = true; pickup.transform.position = p.transform.position; pickup.gameObject.AddComponent<HealthPowerup>();
        GameDataManager.Save(true, false); Host.Frames(3);
        Assert.True(pickup != null); Assert.Empty(GameDataManager.gameData.playerDataList);
        Play(duel, p, () => Phase() == 2, 30);
        // Phase 2: two hostile elder mirrors of the player, each with two thirds of 102 health.
        Assert.Contains("TelveNia.ClockElder.Duel.Twins", seen);
        Assert.All(Actors(duel), a => { Assert.True(TimeClone.For(a).Hostile && TimeClone.For(a).ElderMirror); Assert.Equal(68, a.health.MaxHealth); });
        // Left alone for three seconds, the mirrors hunt the player down and hurt it.
        p.health.invulnerable = false; Host.Seconds(3f); p.health.invulnerable = true;
        Assert.True(p.health.CurrentHealthValue < p.health.MaxHealth);
        Play(duel, p, () => Phase() == 3, 60);
        // The rewind: the run is rolled back to its start and the first phase-3 fight begins.
        Assert.True(ElderRun.RolledBack); Assert.Equal(800, Actors(duel)[0].health.CurrentHealthValue);
        Play(duel, p, () => Get<bool>(duel, "returned") && Phase() == 3, 120);
        // The returned fight: the cards came back and the run was restored.
        Assert.Equal("PersonalTimeCompass", p.assignedSkills[4]?.skillID); Assert.False(ElderRun.RolledBack);
        Assert.Equal(1200, Actors(duel)[0].health.CurrentHealthValue);
        Play(duel, p, () => TimeMedal.Earned, 120);
        // Dismiss: every player at 1 health, the run ended and saved with the medal, the way home is the player room.
        Assert.Contains("TelveNia.ClockElder.Duel.Home", seen);
        Assert.Equal(1, p.health.CurrentHealthValue); Assert.True(TimeMedal.Has(p)); Assert.Equal(runs + 1, RunData.runCount);
        Assert.Contains(TimeMedal.Id, System.IO.File.ReadAllText(GameDataManager.saveFilePath));
        Host.Frames(2);
        Assert.Equal("PlayerRoom", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void TheOpenHeartTakesAtMost210BeforeTheSealsRebindAndTheElderShavesChaosHits()
    {
        Room(); var p = Challenger(); p.health.invulnerable = true;
        var duel = Challenge(p);
        Play(duel, p, () => Get<bool>(duel, "active"), 10);
        var heart = Actors(duel)[0];
        Assert.Equal(0, Hit(heart, 100, p));
        foreach (var seal in Actors(duel).Skip(1).ToArray()) Hit(seal, 31, p);
        Host.Frames(2);
        Assert.False(heart.health.invulnerable);
        Assert.Equal(46, Hit(heart, 50, p, ElementType.Chaos));
        Hit(heart, 1000, p); Hit(heart, 1000, p);
        Assert.Equal(600 - 210, heart.health.CurrentHealthValue);
        Host.Frames(2);
        Assert.True(heart.health.invulnerable);
        Assert.Equal(4, Actors(duel).Skip(1).Count(a => a.health.CurrentHealthValue == 31));
    }

    [Fact]
    public void APartyWipeAfterTheRewindStopsTheDuelAndRestoresTheRunAndItsCards()
    {
        Room(); var p = Challenger(); p.health.invulnerable = true;
        var duel = Challenge(p);
        Play(duel, p, () => Get<bool>(duel, "active") && Get<int>(duel, "phase") == 3, 90);
        Assert.True(ElderRun.RolledBack); Assert.True(ElderRun.Withheld); Assert.Null(p.assignedSkills[4]);
        p.health.invulnerable = false; Hit(p, 10000, p);
        Host.Frames(2);
        Assert.False(Get<bool>(duel, "active"));
        Assert.False(ElderRun.RolledBack); Assert.False(ElderRun.Withheld);
        Assert.Equal("PersonalTimeCompass", p.assignedSkills[4]?.skillID);
    }

    [Fact]
    public void ASunPlanetsBurnIsStretchedOnlyForItsOwnHitWhileOtherBurnsKeepTheirPace()
    {
        Room(); var p = Challenger(); p.health.invulnerable = true;
        var duel = Challenge(p);
        Play(duel, p, () => Get<bool>(duel, "active") && Get<int>(duel, "phase") == 3, 90);
        // The first phase-3 move raises the sun; the player steps into the fire world's path as it orbits.
        for (int i = 0; i < 300 && Get<GameObject>(duel, "sky") == null; i++) Host.Frames(1);
        p.transform.position = GameObject.Find("Fire world").transform.position; p.health.invulnerable = false;
        for (int i = 0; i < 30 && !p.dotManager.dotDict.ContainsKey("Burn"); i++) Host.Frames(1);
        Assert.False(Get<bool>(duel, "black"));
        Assert.Equal(.6f, p.dotManager.dotDict["Burn"].damageInterval, 3);
        Assert.Null(SolarAilment.Target);
        p.health.TakeDamage(new AttackInfo { entity = Actors(duel)[0], damage = 1, burnChance = 1, burnLevel = 1 }, Actors(duel)[0]);
        Assert.Equal(.4f, p.dotManager.dotDict["Burn"].damageInterval, 3);
    }

    [Fact]
    public void TheKeeperRhythmAnswersOnceAnUnprotectedIntervalHasPassedAndNeverWhileProtected()
    {
        Host.Start(); Game.Clear();
        var actor = Game.SpawnEnemy(Vector2.zero); var rhythm = new KeeperRhythm();
        Assert.False(rhythm.Advance(actor, 1, 1.35f));
        Assert.True(rhythm.Advance(actor, .4f, 1.35f));
        Assert.False(rhythm.Advance(actor, .4f, 1.35f));
        rhythm.Protect(actor, true);
        Assert.True(actor.health.ignoreHurtVarStat.ModifiedValue);
        Assert.False(rhythm.Advance(actor, 5, 1.35f));
        rhythm.Protect(actor, false);
        Assert.False(actor.health.ignoreHurtVarStat.ModifiedValue);
        Assert.True(rhythm.Advance(actor, 1, 1.35f));
    }
}
