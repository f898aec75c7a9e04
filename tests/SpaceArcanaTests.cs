/*
 * Drives the space arcana skills and their relics through the game host. Each test clears the
 * scene, spawns a player whose skill ids fill slots 0 to 3 in argument order, and spawns enemies.
 * It then taps or presses a slot, advances time with Host.Frames or Host.Seconds, and asserts on
 * health lost, positions, components, stuns and cooldown charges. Tests that need wall checks
 * build two rooms in Level's static grid, and Dispose clears those statics after every test. The
 * last tests call FoldGateMath and FourDSpaceState directly, with no scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelveNia;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("game")]
public class SpaceArcanaTests : IDisposable
{
    /// <summary>
    /// Health lost counted from the maximum, so a fresh spawn reads 0 and a single basic slash
    /// reads 14.
    /// </summary>
    static int Lost(Entity e) => e.health.MaxHealth - e.health.CurrentHealthValue;
    // Two walled 20 x 20 rooms side by side (rows downward from y = 0, columns from x = 0), the left at columns 0-19.
    static void TwoRooms()
    {
        // The grid is indexed [row, column] with 20 rows and 40 columns. Room i is placed at
        // column offset 20 * i, and each section is paired with a new Room component named after
        // its stub.
        Level.tileGrid = new TileGrid(20, 40); Level.GridRoomTupleList = new List<Tuple<TileGridSection, Room>>();
        for (int i = 0; i < 2; i++)
        {
            var stub = new RoomStub("Room" + i, RoomType.Normal, 20, 20);
            var section = new TileGridSection(stub.tileGrid, 0, 20 * i, stub);
            Level.GridRoomTupleList.Add(new Tuple<TileGridSection, Room>(section, new GameObject(stub.name).AddComponent<Room>()));
            // Copies each room tile into the shared grid. For example, room 1's tile (3, 5) lands
            // at [3, 25].
            for (int r = 0; r < 20; r++) for (int c = 0; c < 20; c++) Level.tileGrid[r, 20 * i + c] = section[r, c];
        }
    }
    /// <summary>
    /// Nulls the static grid and room list so a later test that never calls TwoRooms starts without
    /// walls.
    /// </summary>
    public void Dispose() { Level.tileGrid = null; Level.GridRoomTupleList = null; }

    [Fact]
    public void RiftBladeTapSlashesTheFoesOnItsLine()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "PersonalSpaceRiftBladeBasic");
        // The near foe stands 1.5 along the tap aim and the other 1.5 against it, so only the
        // first lies on the slash.
        Enemy near = Game.SpawnEnemy(new Vector2(1.5f, 0f)), behind = Game.SpawnEnemy(new Vector2(-1.5f, 0f));
        Game.Tap(p, 0, Vector2.right);
        Host.Frames(20);
        Assert.Equal(14, Lost(near));
        Assert.Equal(0, Lost(behind));
    }

    [Fact]
    public void HeldRiftBladeAssaultsEveryFoeInTheFieldFreezesThemAndReturns()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "PersonalSpaceRiftBladeBasic");
        // Foes a and b stand within about 2.7 of the player, while far stands 9 away. The hold
        // must reach only the first two.
        Enemy a = Game.SpawnEnemy(new Vector2(2f, 1f)), b = Game.SpawnEnemy(new Vector2(-2.5f, -1f)), far = Game.SpawnEnemy(new Vector2(9f, 0f));
        Game.Press(p, 0, Vector2.right);
        // The slot is held for 0.7 s before release; the hold turns the slash into the assault
        // checked below.
        Host.Seconds(.7f);
        Game.Release(p, 0);
        Host.Frames(3);
        // The RiftAssault component exists for the assault's duration and is gone 0.5 s later,
        // with the player back at its starting point.
        Assert.NotNull(p.GetComponent<RiftAssault>());
        Host.Seconds(.5f);
        Assert.Null(p.GetComponent<RiftAssault>());
        Assert.Equal(Vector2.zero, p.rigidbody2D.position);
        Assert.Equal(new[] { 14, 14, 0 }, new[] { Lost(a), Lost(b), Lost(far) });
        Assert.True(ChaosTimeStop.HeldActor(a) && ChaosTimeStop.HeldActor(b) && !ChaosTimeStop.HeldActor(far));
    }

    [Fact]
    public void BorrowPositionSwapsWithTheAimedFoeHurtsAndStunsIt()
    {
        Game.Clear(); TwoRooms();
        // The player at (5, -10) is at row 10, column 5 of the left room; the aimed foe stands 7
        // ahead in the same room.
        var p = Game.SpawnPlayer(new Vector2(5f, -10f), "", "", "PersonalSpaceBorrowPosDash");
        // The aside foe is 6 above the aim line and must not be chosen or hurt.
        Enemy aimed = Game.SpawnEnemy(new Vector2(12f, -10f)), aside = Game.SpawnEnemy(new Vector2(5f, -4f));
        var skill = p.GetSkill("PersonalSpaceBorrowPosDash");
        Game.Tap(p, 2, Vector2.right);
        Host.Frames(10);
        Assert.Equal(new Vector2(12f, -10f), p.rigidbody2D.position);
        Assert.Equal(new Vector2(5f, -10f), aimed.rigidbody2D.position);
        Assert.Equal(35, Lost(aimed));
        Assert.True(ChaosTimeStop.HeldActor(aimed));
        Assert.Equal(0, Lost(aside));
        // The skill has two charges, as the refusal test shows, so one swap leaves 1.
        Assert.Equal(1, skill.cooldownRef.chargeCount);
    }

    [Fact]
    public void BorrowPositionRefusesAFoeAcrossTheWallAndKeepsItsCharge()
    {
        Game.Clear(); TwoRooms();
        // The player at x = 15 is in the left room and the foe at x = 24 is in the right room, so
        // the wall between columns 19 and 20 lies between them.
        var p = Game.SpawnPlayer(new Vector2(15f, -10f), "", "", "PersonalSpaceBorrowPosDash");
        Enemy across = Game.SpawnEnemy(new Vector2(24f, -10f));
        Game.Tap(p, 2, Vector2.right);
        Host.Frames(10);
        Assert.Equal(new Vector2(15f, -10f), p.rigidbody2D.position);
        Assert.Equal(new Vector2(24f, -10f), across.rigidbody2D.position);
        Assert.Equal(0, Lost(across));
        // A refused swap spends nothing, so both charges remain.
        Assert.Equal(2, p.GetSkill("PersonalSpaceBorrowPosDash").cooldownRef.chargeCount);
    }

    [Fact]
    public void WorldsApartEchoRecastsThePlayersSlashAtTheMirroredSpotForLessDamage()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "PersonalSpaceRiftBladeBasic", "", "PersonalSpaceMirrorDomain");
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.7f);
        // Circle B is 4.16 x 1.15 = 4.784 along the aim; the echo there aims at the player's target 4.5 ahead.
        Vector2 echo = new Vector2(4.784f, 0f), toTarget = (new Vector2(0f, 4.5f) - echo).normalized;
        // The mirrored foe stands 1.5 from the echo toward the target, just as the first foe
        // stands 1.5 from the player along the aim. The echo then deals 9 where the player's own
        // slash deals 14.
        Enemy mine = Game.SpawnEnemy(new Vector2(0f, 1.5f)), mirrored = Game.SpawnEnemy(echo + toTarget * 1.5f);
        Game.Tap(p, 0, Vector2.up);
        Host.Frames(20);
        Assert.Equal(14, Lost(mine));
        Assert.Equal(9, Lost(mirrored));
    }

    // Genesis is signature only: it sits in slot 3; its first cast is a sun, the next a black hole.
    static Player GenesisCaster(Vector2 at) => Game.SpawnPlayer(at, "", "", "", "PersonalSpaceGenesis");
    /// <summary>
    /// SingleOrDefault returns null once the field is gone and throws if two fields exist, so a
    /// leftover field from an earlier cast fails the test.
    /// </summary>
    static GenesisSupernovaField Field() => Object.FindObjectsOfType<GenesisSupernovaField>().SingleOrDefault();

    [Fact]
    public void GenesisSunsWindWorldHitsWithAirsElement()
    {
        Game.Clear();
        var p = GenesisCaster(Vector2.zero);
        Enemy foe = Game.SpawnEnemy(new Vector2(0f, 8f));
        var elements = new List<ElementType>();
        Transform wind = null;
        // The handler counts only hits whose attacker position lies within 0.01 of the wind world.
        // Until that world is found, wind is null and no hit is counted.
        foe.health.takeDamageEventHandlers += (info, by) => { if (wind != null && Vector2.Distance(info.attackerPosition, wind.position) < .01f) elements.Add(info.elementType); };
        Game.Tap(p, 3, Vector2.right);
        Host.Seconds(.5f);
        Assert.NotNull(Field());
        wind = Object.FindObjectsOfType<SpriteRenderer>().Single(r => r.name.StartsWith("Wind world")).transform;
        // For up to 120 frames the foe is moved, by both transform and rigidbody, onto the wind
        // world until one counted hit lands. The assert then expects exactly one Air hit.
        for (int i = 0; i < 120 && elements.Count == 0; i++) { foe.transform.position = wind.position; foe.rigidbody2D.position = wind.position; Host.Frames(1); }
        Assert.Equal(new[] { ElementType.Air }, elements);
        Assert.Equal(ElementType.Air, StellarOrbits.ElementFor(WorldKind.Wind));
    }

    [Fact]
    public void GenesisBlackHoleCatchesEnemyShotsAndScattersThemAtTheEnd()
    {
        Game.Clear();
        var p = GenesisCaster(Vector2.zero);
        Enemy shooter = Game.SpawnEnemy(new Vector2(-30f, 0f));
        Game.Tap(p, 3, Vector2.right);
        Host.Seconds(18.5f);
        // The second tap, 18.5 s after the first, is the cast that produces the black hole.
        Game.Tap(p, 3, Vector2.right);
        Host.Seconds(.5f);
        var hole = Field();
        Assert.NotNull(hole.GetComponent<HorizonShots>());
        Vector2 core = hole.transform.position;
        // Both shots start about 1.1 from the core with zero velocity, so only the hole can move
        // them.
        Projectile[] shots = { Game.Shoot(shooter, core + new Vector2(1f, .5f), Vector2.zero), Game.Shoot(shooter, core + new Vector2(-1f, -.5f), Vector2.zero) };
        Host.Seconds(1f);
        // This passes whether a shot was destroyed, which Unity reports as null, or only
        // deactivated.
        Assert.All(shots, s => Assert.False(s != null && s.gameObject.activeInHierarchy));
        var held = Object.FindObjectsOfType<BorrowedShot>();
        Assert.Equal(2, held.Length);
        // The two caught shots are replaced by BorrowedShot objects held within 2.3 of the core.
        Assert.All(held, h => Assert.True(Vector2.Distance(h.transform.position, core) < 2.3f));
        Host.Seconds(8.6f);
        Assert.Null(Field());
        Host.Seconds(.25f);
        // A quarter second after the field ends, each held shot has been thrown more than 3 from
        // the core.
        Assert.All(held, h => Assert.True(Vector2.Distance(h.transform.position, core) > 3f));
    }

    [Fact]
    public void FoldGateSendsShotsAtThePlayerBackOutAtMostTwice()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", "PersonalSpaceFoldGate");
        Enemy shooter = Game.SpawnEnemy(new Vector2(20f, 0f));
        Game.Tap(p, 2, Vector2.right);
        // Entry 1.45 ahead, exit 5.2 further less 0.45: the gates stand at x = 1.45 and 6.2.
        Projectile[] shots = { Game.Shoot(shooter, new Vector2(12f, 0f), new Vector2(-10f, 0f)), Game.Shoot(shooter, new Vector2(13f, .3f), new Vector2(-10f, 0f)) };
        Host.Seconds(2.5f);
        Assert.Equal(p.health.MaxHealth, p.health.CurrentHealthValue);
        Assert.All(shots, s =>
        {
            // The transfer count stops at 2, after which each shot is past x = 7 and heading in
            // +x, away from the player.
            Assert.Equal(2, s.GetComponent<FoldGateProjectileTag>().TransferCount);
            Assert.True(s.transform.position.x > 7f && s.moveVector.x > 0f);
        });
    }

    [Fact]
    public void FoldGateUltimateShuttlesTheOrbTwelveTimesThenFiresTheBeam()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", "", "PersonalSpaceFoldGate");
        Enemy between = Game.SpawnEnemy(new Vector2(4f, 0f)), inBeam = Game.SpawnEnemy(new Vector2(12f, .5f));
        Enemy boss = Enemy.Spawn("Knight", new Vector2(10f, 0f), isMiniBoss: true);
        // The 1000 health keeps this foe alive through all twelve passes, so its loss is the sum
        // of the pass damage.
        between.health.healthStat = new NumVarStat(1000f); between.health.CurrentHealthValue = 1000;
        // Full overdrive lets the slot 3 tap cast the ultimate form.
        p.OverdriveProgress = 100f;
        Game.Tap(p, 3, Vector2.right);
        Host.Seconds(2f);
        Assert.Null(Object.FindObjectOfType<FoldGatePair>());
        // Passes deal 10 x 1.15^pass: 10 + 12 + 13 + 15 + 17 + 20 + 23 + 27 + 31 + 35 + 40 + 47.
        Assert.Equal(290, Lost(between));
        // The foe in the beam's path is brought to exactly 0 health, while the mini-boss is
        // expected to end at 5.
        Assert.Equal(0, inBeam.health.CurrentHealthValue);
        Assert.Equal(5, boss.health.CurrentHealthValue);
    }

    [Fact]
    public void FourthDimensionPhantomsReplayTheSlashAtFallingWaveDamage()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "PersonalSpaceRiftBladeBasic", "", "PersonalSpaceFourD");
        // The first cut sweeps the aim 51 degrees; the second foe stands further along that cut, beyond the aimed reach.
        Vector2 cut = Quaternion.Euler(0f, 0f, 51f) * Vector2.up;
        Enemy aimed = Game.SpawnEnemy(new Vector2(0f, 1.5f)), onCut = Game.SpawnEnemy(new Vector2(0f, 1.5f) + cut * 1.2f);
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.7f);
        Game.Tap(p, 0, Vector2.up);
        Host.Seconds(.1f);
        // Both foes take the first cut's 14 within 0.1 s, including the one beyond the aimed
        // reach.
        Assert.Equal(new[] { 14, 14 }, new[] { Lost(aimed), Lost(onCut) });
        // The last of four phantoms starts 1 + 3 x 0.55 s after the cast and replays the 3.2 s record.
        Host.Seconds(5.3f);
        // Waves of 0.5, 0.25, 0.125 and 0.0625 of 14: 7 + 4 + 2 + 1.
        Assert.Equal(new[] { 28, 28 }, new[] { Lost(aimed), Lost(onCut) });
        // No TimeClone remains once the last phantom has finished its replay.
        Assert.Empty(Object.FindObjectsOfType<TimeClone>());
    }

    [Fact]
    public void GenesisBlackHoleFreezesAndDrainsItsCasterButNeverKillsAndLetsGoAtTheEnd()
    {
        Game.Clear();
        var p = GenesisCaster(Vector2.zero);
        Game.Tap(p, 3, Vector2.right);
        Host.Seconds(18.5f);
        // At 3 health, a drain that could kill would do so during the capture.
        p.health.CurrentHealthValue = 3;
        Game.Tap(p, 3, Vector2.right);
        Host.Seconds(3f);
        Assert.NotNull(p.GetComponent<SingularityCapture>());
        Assert.True(PlayerCoreFreeze.IsFrozen(p));
        // While captured, the caster is frozen and its rigidbody fully constrained.
        Assert.Equal(RigidbodyConstraints2D.FreezeAll, p.rigidbody2D.constraints);
        // The player's own Update, which ticks its cooldowns, is skipped while frozen.
        var cooldown = p.GetSkill("PersonalSpaceGenesis").cooldownRef;
        float left = cooldown.remainingTime;
        Host.Seconds(2f);
        Assert.Equal(left, cooldown.remainingTime);
        Host.Seconds(5.5f);
        Assert.Null(Field());
        Assert.False(PlayerCoreFreeze.IsFrozen(p));
        // The drain stops at 1 health, and the freeze and constraints are lifted when the field
        // ends.
        Assert.Equal(1, p.health.CurrentHealthValue);
        Assert.NotEqual(RigidbodyConstraints2D.FreezeAll, p.rigidbody2D.constraints);
    }

    [Fact]
    public void RiftBladeStunKeepsTheLaterEndExceptOnBossesAndLetsGoWhenItRunsOut()
    {
        Game.Clear();
        Enemy foe = Game.SpawnEnemy(new Vector2(3f, 0f)), boss = Enemy.Spawn("Knight", new Vector2(-3f, 0f), isMiniBoss: true);
        Host.Frames(1);
        // Both stuns start with a 1 s end.
        RiftBladeStunEffect.Apply(foe, 1f); RiftBladeStunEffect.Apply(boss, 1f);
        Host.Seconds(.5f);
        Assert.True(ChaosTimeStop.HeldActor(foe) && ChaosTimeStop.HeldActor(boss));
        // At 0.5 s a 1.5 s stun is reapplied, which would end at 2.0 s. The ordinary foe keeps
        // this later end, while the boss keeps its first 1 s end, so at 1.2 s only the foe is
        // still held.
        RiftBladeStunEffect.Apply(foe, 1.5f); RiftBladeStunEffect.Apply(boss, 1.5f);
        Host.Seconds(.7f);
        Assert.True(ChaosTimeStop.HeldActor(foe));
        Assert.False(ChaosTimeStop.HeldActor(boss));
        Host.Seconds(1f);
        Assert.False(ChaosTimeStop.HeldActor(foe));
        // By 2.2 s the foe's stun has run out and its effect component has been removed.
        Assert.Null(foe.GetComponent<RiftBladeStunEffect>());
    }

    [Fact]
    public void FoldGateMathMapsEntryTravelOntoTheExitFrameAndAcceleratesThePasses()
    {
        // Vector comparison with a 0.01 tolerance that prints the actual value on failure.
        static void Near(Vector2 expected, Vector2 actual) => Assert.True((expected - actual).magnitude < .01f, actual.ToString());
        // Sideways into A leaves along B's side with the 0.25 forward floor; backward travel is folded forward.
        Near(new Vector2(.25f, 1f).normalized, FoldGateMath.TransformDirection(Vector2.up, Vector2.right, Vector2.right));
        Near(Vector2.right, FoldGateMath.TransformDirection(Vector2.left, Vector2.right, Vector2.right));
        // Frames turn with the gates: straight into a gate facing +x leaves one facing +y along +y, its side along -x.
        Near(Vector2.up, FoldGateMath.TransformDirection(Vector2.right, Vector2.right, Vector2.up));
        Near(new Vector2(-1f, .25f).normalized, FoldGateMath.TransformDirection(Vector2.up, Vector2.right, Vector2.up));
        // Twelve pass durations are asked for; the asserts fix only their shape, not the meaning
        // of the 0.8 argument.
        float[] passes = FoldGateMath.ComputePassDurations(12, 1.35f, .8f);
        Assert.Equal(12, passes.Length);
        Assert.Equal(.29f, passes[0], 2);
        for (int i = 1; i < 12; i++) Assert.True(passes[i] <= passes[i - 1]);
        Assert.All(passes.Skip(8), d => Assert.Equal(.05f, d, 4));
        // The first pass is about 0.29 and the durations never grow; from the ninth pass on each
        // is 0.05, and the total may exceed 1.35 by at most 0.1.
        Assert.InRange(passes.Sum(), 1.35f, 1.45f);
    }

    static void Give(Player p, params string[] relics) { foreach (string id in relics) p.inventory.AddItem(id, true, false); }

    [Fact]
    public void LongHiltDoublesRiftBladeReach()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "PersonalSpaceRiftBladeBasic");
        Give(p, TimeRelics.Hilt);
        // The foe at 4 is beyond the 1.5 where the plain slash hit in the first test, so it is
        // reached only through the relic.
        Enemy far = Game.SpawnEnemy(new Vector2(4f, 0f));
        Game.Tap(p, 0, Vector2.right);
        Host.Frames(20);
        Assert.Equal(14, Lost(far));
    }

    [Fact]
    public void RiftSpoolAddsARingSlashAfterAnAssaultOfThree()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "PersonalSpaceRiftBladeBasic");
        Give(p, TimeRelics.Spool);
        Enemy[] foes = { Game.SpawnEnemy(new Vector2(1.5f, 1f)), Game.SpawnEnemy(new Vector2(-1.5f, -1f)), Game.SpawnEnemy(new Vector2(0f, -2f)) };
        Game.Press(p, 0, Vector2.right);
        Host.Seconds(.7f);
        Game.Release(p, 0);
        Host.Seconds(1f);
        // Each foe loses 14 from the assault and 14 more from the ring slash, 28 in all.
        Assert.All(foes, f => Assert.Equal(28, Lost(f)));
    }

    [Fact]
    public void PassageKnotHealsBothOnAFriendlySwap()
    {
        Game.Clear(); TwoRooms();
        var p = Game.SpawnPlayer(new Vector2(5f, -10f), "", "", "PersonalSpaceBorrowPosDash");
        // The friend is a second player at the swap target, so the swap treats it as friendly.
        var friend = Game.SpawnPlayer(new Vector2(12f, -10f));
        Give(p, TimeRelics.Knot);
        p.health.CurrentHealthValue -= 20; friend.health.CurrentHealthValue -= 20;
        Game.Tap(p, 2, Vector2.right);
        Host.Frames(10);
        Assert.Equal(new Vector2(12f, -10f), p.rigidbody2D.position);
        // Each starts 20 below maximum and the knot heals both by 6, leaving 14 lost.
        Assert.Equal(new[] { 14, 14 }, new[] { Lost(p), Lost(friend) });
    }

    // The game's pit check, which sends the player into its fall before the player's own update.
    [DefaultExecutionOrder(-1000)]
    sealed class Pit : MonoBehaviour { void Update() { GetComponent<Player>().fall.TransitionToFall(); Destroy(this); } }

    [Fact]
    public void BorrowPositionPressedWhileFallingSwapsFromTheLastSafeFooting()
    {
        Game.Clear(); TwoRooms();
        var p = Game.SpawnPlayer(new Vector2(5.5f, -10.5f), "", "", "PersonalSpaceBorrowPosDash");
        Enemy foe = Game.SpawnEnemy(new Vector2(12.5f, -10.5f));
        // Row 10, column 6 is the tile under (6.5, -10.5); the player is moved onto this pit from
        // a safe tile at x = 5.5.
        Level.tileGrid[10, 6].terrain = Tile.TerrainType.Pit;
        p.rigidbody2D.position = new Vector2(6.5f, -10.5f); p.transform.position = new Vector3(6.5f, -10.5f);
        p.gameObject.AddComponent<Pit>();
        // The button is held through the same frame in which the pit sends the player into its
        // fall.
        p.inputDevice.aimVector = Vector2.right; p.inputDevice.SetButton("Skill2", true);
        Host.Frames(1);
        Assert.NotEqual("Fall", p.fsm.currentStateName);
        Assert.Equal(new Vector2(12.5f, -10.5f), p.rigidbody2D.position);
        // The swap wins over the fall: the player leaves the Fall state, and the foe lands on the
        // last safe footing at 5.5 rather than on the pit.
        Assert.Equal(new Vector2(5.5f, -10.5f), foe.rigidbody2D.position);
    }

    [Fact]
    public void StarVeilDoublesTheSunsReachAndSparesItsCaster()
    {
        Game.Clear();
        var p = GenesisCaster(Vector2.zero);
        Give(p, TimeRelics.Veil);
        // The sun stands 3.62 ahead; this foe is 10 from it, beyond the plain 8.25.
        Enemy far = Game.SpawnEnemy(new Vector2(13.62f, 0f));
        Game.Tap(p, 3, Vector2.right);
        Host.Seconds(9.5f);
        Assert.True(Lost(far) > 0);
        // The veil keeps the sun from hurting its own caster.
        Assert.Equal(0, Lost(p));
    }

    [Fact]
    public void StellarCinderHealsWhenOneSupernovaBlastHitsThreeFoes()
    {
        Game.Clear();
        var p = GenesisCaster(Vector2.zero);
        // The veil keeps the sun off its caster, so only the heal moves the caster's health.
        Give(p, TimeRelics.Veil, TimeRelics.Ember);
        // Three foes stand at x = 2.62, 3.62 and 4.62, 2 above the line, around the sun at 3.62,
        // so one blast can hit all three.
        for (int i = 0; i < 3; i++) Game.SpawnEnemy(new Vector2(3.62f + i - 1f, 2f));
        p.health.CurrentHealthValue -= 20;
        Game.Tap(p, 3, Vector2.right);
        Host.Seconds(8.9f);
        Assert.Equal(20, Lost(p));
        Host.Seconds(.3f);
        // The heal lands between 8.9 s and 9.2 s after the cast and restores 8 of the 20 lost.
        Assert.Equal(12, Lost(p));
    }

    [Fact]
    public void FourthDimensionIsRefusedWhileYesterdayReplaysACast()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "PersonalSpaceFoldGate", "PersonalTimeReplay", "PersonalSpaceFourD");
        Game.Tap(p, 0, Vector2.right);
        Host.Seconds(1f);
        // One second after the fold gate cast, Yesterday in slot 1 starts replaying that cast.
        Game.Tap(p, 1, Vector2.right);
        var gate = p.GetSkill("PersonalSpaceFoldGate");
        // The loop waits up to 60 frames until the fold gate state is within one 1/60 s frame of
        // its animation exit time, while the replay is running.
        for (int i = 0; i < 60 && !(p.fsm.currentState == gate && gate.stateTimer + 1f / 60f >= gate.animExitTime); i++) Host.Frames(1);
        Assert.True(ArcanaExecutionGuard.IsYesterdayActive);
        Game.Press(p, 2, Vector2.right);
        Assert.Equal("PersonalSpaceFourD", p.fsm.currentStateName);
        Game.Release(p, 2);
        Host.Frames(5);
        // The press still enters the FourD state, but five frames after release no FourD cast is
        // in progress.
        Assert.False(FourDController.IsBusy(p));
    }

    [Fact]
    public void FourthDimensionWavesFollowTheTier()
    {
        Assert.Equal(new[] { .5f, .25f, .125f, .0625f }, FourDSpaceState.Waves(false, false, false));
        // Either of the first two flags alone keeps the last two waves at 0.25 instead of halving
        // them.
        Assert.Equal(new[] { .5f, .25f, .25f, .25f }, FourDSpaceState.Waves(true, false, false));
        Assert.Equal(new[] { .5f, .25f, .25f, .25f }, FourDSpaceState.Waves(false, true, false));
        // With all three flags set, the cast has eight waves.
        Assert.Equal(8, FourDSpaceState.Waves(true, true, true).Length);
    }
}
