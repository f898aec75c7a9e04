/*
 * Integration tests that drive a spawned player through the game's input helpers and check the
 * time skills by their results: positions, dash charges, cooldowns, health lost, held or stunned
 * actors and the objects left in the scene. Each test starts with Game.Clear() and advances time
 * through Host.Seconds or Host.Frames, so every delay is part of what is checked. The small
 * helpers below turn health and hold state into plain values that can be asserted.
 */
using System.Linq;
using TelveNia;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit does not run tests of one collection in parallel, so these tests cannot interleave while
/// sharing the scene and the Game state that each test clears.
/// </summary>
[Collection("game")]
public class TimeArcanaTests
{
    const string Compass = "PersonalTimeCompass", Foresight = "PersonalTimeForesightDash", D4C = "PersonalTimeD4C";
    /// <summary>
    /// Damage taken so far, as MaxHealth minus CurrentHealthValue; it is 0 for an unhurt entity.
    /// </summary>
    static int Lost(Entity e) => e.health.MaxHealth - e.health.CurrentHealthValue;
    static bool Held(MonoBehaviour m) => ChaosTimeStop.HeldActor(m);
    /// <summary>
    /// Searches the whole scene, so the count includes decoys left by every earlier dash in the
    /// same test.
    /// </summary>
    static ForesightDecoy[] Decoys() => Object.FindObjectsOfType<ForesightDecoy>();

    // Dashes right, then holds the dash button while the dash still runs (no second dash) until it returns;
    // a shooter's still shots wait where the dash ended and at the afterimage.
    static Player DashAndReturn(Entity shooter = null, params string[] relics)
    {
        // Zero Step sits in the dash slot, index 1, which the taps and presses below use.
        var p = Game.SpawnPlayer(Vector2.zero, "", TimeSkillIds.Zero);
        foreach (string id in relics) p.inventory.AddItem(id, true, false);
        Game.Tap(p, 1, Vector2.right);
        // Exact equality: the dash covers exactly 6 units along +x from the origin.
        Assert.Equal(new Vector2(6f, 0f), p.rigidbody2D.position);
        Assert.True(p.GetComponent<ZeroStepAnchor>().Available);
        // Zero-velocity shots sit .3 below the dash end at (6,0) and the afterimage at the origin,
        // so each is reached only by a player standing at that point.
        if (shooter != null) { Game.Shoot(shooter, new Vector2(6f, -.3f), Vector2.zero); Game.Shoot(shooter, new Vector2(0f, -.3f), Vector2.zero); }
        Game.Press(p, 1, Vector2.right);
        // The button is still held when this returns; callers release it themselves or test what
        // holding does.
        Host.Seconds(.5f);
        return p;
    }

    [Fact]
    public void ZeroStepDashesSixAndAHeldButtonReturnsToTheAfterimageGuarded()
    {
        Game.Clear();
        // The enemy at (0,6) only supplies the two still shots placed by DashAndReturn.
        var p = DashAndReturn(Game.SpawnEnemy(new Vector2(0f, 6f)));
        Host.Frames(3);
        Assert.Equal(Vector2.zero, p.rigidbody2D.position);
        // Only the first dash spends a charge; the return costs nothing.
        Assert.Equal(ZeroStepState.NormalCharges - 1, p.GetDashSkill().cooldownRef.chargeCount);
        Assert.True(p.GetComponent<ZeroStepAnchor>().Guarded);
        // Just after the dash a hit costs its plain 20 (Rift Stride's exposure is not Zero Step's); the return is guarded.
        Assert.Equal(20, Lost(p));
    }

    [Fact]
    public void ZeroStepPhantomHopsBackOnlyAfterAFreshPress()
    {
        Game.Clear();
        var p = DashAndReturn();
        // Holding the same press for another half second leaves the player at the afterimage, so a
        // held button gives no second hop.
        Host.Seconds(.5f);
        Assert.Equal(Vector2.zero, p.rigidbody2D.position);
        Game.Release(p, 1);
        // The fresh press aims up, yet the hop goes back to (6,0), so the aim does not steer it;
        // it spends a second charge.
        Game.Press(p, 1, Vector2.up);
        Host.Seconds(.5f);
        Assert.Equal(new Vector2(6f, 0f), p.rigidbody2D.position);
        Assert.Equal(ZeroStepState.NormalCharges - 2, p.GetDashSkill().cooldownRef.chargeCount);
    }

    [Fact]
    public void BorrowedSecondsCatchesShotsAndSendsThemAtTheNearestEnemiesForAQuarter()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", TimeSkillIds.Borrow);
        Enemy a = Game.SpawnEnemy(new Vector2(4f, 0f)), b = Game.SpawnEnemy(new Vector2(-4f, 0f));
        Game.Tap(p, 2, Vector2.right);
        // Both 20-damage shots fly inward at speed 6 from 3 units away on either side of the
        // player.
        Game.Shoot(a, new Vector2(3f, 0f), new Vector2(-6f, 0f), 20);
        Game.Shoot(b, new Vector2(-3f, 0f), new Vector2(6f, 0f), 20);
        Host.Seconds(1f);
        Assert.Empty(Object.FindObjectsOfType<Projectile>());
        Assert.Equal(2, Object.FindObjectsOfType<BorrowedShot>().Length);
        Host.Seconds(3f);
        // Each enemy loses 5, a quarter of the shot's 20, and the player loses nothing.
        Assert.Equal(new[] { 0, 5, 5 }, new[] { Lost(p), Lost(a), Lost(b) });
        Assert.Empty(Object.FindObjectsOfType<BorrowedShot>());
    }

    [Fact]
    public void SandInscriptionHoldsEnemiesAndAShotThenDetonatesByTimeInside()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", TimeSkillIds.Sand);
        // Both enemies stand to the right, where a sand cast aimed right must reach them.
        Enemy a = Game.SpawnEnemy(new Vector2(3.5f, 0f)), b = Game.SpawnEnemy(new Vector2(4f, .5f));
        var shot = Game.Shoot(a, new Vector2(3.75f, -.5f), Vector2.down);
        // A 1.2 s shot outlives its lifetime inside the 2 s sand.
        shot.lifeTime = 1.2f;
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.5f);
        Vector3 held = shot.transform.position;
        Host.Seconds(.5f);
        // After one second each enemy has taken only the 22 entry damage.
        Assert.Equal(new[] { 22, 22 }, new[] { Lost(a), Lost(b) });
        Assert.True(Held(a) && Held(b) && Held(shot));
        // A held shot does not move at all.
        Assert.Equal(held, shot.transform.position);
        // The total elapsed time is now 2.2 s, past the 2 s field.
        Host.Seconds(1.2f);
        // Entry 22, then 22 × (1 + .65 × 2 s inside) = 51 at expiry.
        Assert.Equal(new[] { 73, 73 }, new[] { Lost(a), Lost(b) });
        Assert.False(Held(a) || Held(b) || Held(shot));
        Host.Frames(10);
        // The shot still exists and has moved down, so its lifetime did not run out while held.
        Assert.True(shot != null && shot.transform.position.y < held.y);
    }

    [Fact]
    public void YesterdayRefusesWithNothingRecordedThenReplaysTheLastArcanumFromHere()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", TimeSkillIds.Sand, "", TimeSkillIds.Replay);
        Enemy a = Game.SpawnEnemy(new Vector2(3.75f, 0f)), b = Game.SpawnEnemy(new Vector2(-3.75f, 0f));
        var replay = p.GetSkill(TimeSkillIds.Replay);
        Game.Tap(p, 4, Vector2.left);
        // With nothing recorded the cast is refused: the player stays Idle and the cooldown is not
        // spent.
        Assert.Equal("Idle", p.fsm.currentStateName);
        Assert.True(replay.cooldownRef.Ready);
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(1f);
        Game.Tap(p, 4, Vector2.left);
        Host.Frames(2);
        // Within two frames of the replay, the enemy on the left takes the same 22 entry damage as
        // the original cast.
        Assert.Equal(22, Lost(b));
        // The sand cooldown keeps running from its own cast and is not reset by the replay; the
        // replay gets a cooldown of about 3 s.
        Assert.InRange(p.GetSkill(TimeSkillIds.Sand).cooldownRef.remainingTime, 6.5f, 7f);
        Assert.InRange(replay.cooldownRef.remainingTime, 2.9f, 3f);
        Host.Seconds(2.5f);
        // At 3.5 s both fields, ending at 2 s and 3 s, have expired, so each enemy has taken the
        // full 73.
        Assert.Equal(new[] { 73, 73 }, new[] { Lost(a), Lost(b) });
    }

    [Fact]
    public void ASandHoldAndADecoyStunFreezeAnEnemyUntilTheLastTokenIsReleased()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", Foresight, TimeSkillIds.Sand);
        // The enemy stands 1 above (3.25,0), the midpoint of the 6.5 dash to the right, and inside
        // the sand.
        Enemy e = Game.SpawnEnemy(new Vector2(3.25f, 1f));
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.7f);
        // The dash comes 0.7 s after the sand and leaves a decoy at (3.25,0), the point the swing
        // targets.
        Game.Tap(p, 1, Vector2.right);
        Host.Frames(12);
        Game.Swing(e, new Vector2(3.25f, 0f));
        Host.Seconds(1.3f);
        // The sand (2 s) has ended; the stun (2 s from the swing) still holds.
        Assert.Empty(Object.FindObjectsOfType<SandField>());
        Assert.True(Held(e));
        // A frozen enemy is also disabled, not merely marked as held.
        Assert.False(e.enabled);
        Host.Seconds(.8f);
        // About 2.1 s after the swing the stun ends, and with the sand already gone the enemy is
        // freed and re-enabled.
        Assert.False(Held(e));
        Assert.True(e.enabled);
    }

    [Fact]
    public void AnEmpoweredReplayHitsHarder()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", TimeSkillIds.Sand, "", TimeSkillIds.Replay);
        p.GetSkill(TimeSkillIds.Replay).SetEmpowered(true, null);
        // The only enemy stands on the left, so the replay aimed left is the only thing that can
        // hurt it.
        Enemy e = Game.SpawnEnemy(new Vector2(-3.75f, 0f));
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(1f);
        Game.Tap(p, 4, Vector2.left);
        Host.Frames(2);
        Assert.Equal(30, Lost(e)); // 22 × 1.35
        Host.Seconds(1f); // the replay ends (a cleared player would leave its guard depth raised)
    }

    [Fact]
    public void ClockworkCompassHandsStrikeWhatTheirLinesTouchUntilItEnds()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", Compass);
        // The dial sits 1.5 along the aim; hand 0 starts at 90°, hand 1 at -30°.
        Enemy a = Game.SpawnEnemy(new Vector2(1.5f, 1.2f)), b = Game.SpawnEnemy(new Vector2(1.5f, 0f) + 2f * new Vector2(.866f, -.5f));
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.3f);
        // The two enemies lose different amounts, 13 and 8, after the same 0.3 s.
        Assert.Equal(new[] { 13, 8 }, new[] { Lost(a), Lost(b) });
        Host.Seconds(5f);
        // Within 5.3 s the dial has removed itself.
        Assert.Null(Object.FindObjectOfType<TimeDial>());
    }

    [Fact]
    public void ForesightDashLeavesThreeDecoysThatStunTheEnemiesStrikingThem()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", Foresight);
        float speed = p.movement.moveSpeedStat.ModifiedValue;
        Game.Tap(p, 1, Vector2.right);
        Host.Frames(12);
        // The foresight dash covers 6.5 units, half a unit more than Zero Step.
        Assert.Equal(new Vector2(6.5f, 0f), p.rigidbody2D.position);
        // Decoys mark the start, the midpoint and the end of the dash.
        Assert.Equal(new[] { 0f, 3.25f, 6.5f }, Decoys().Select(d => d.transform.position.x).OrderBy(x => x));
        // After the dash, move speed is 1.3 times its earlier value, compared to three decimal
        // places.
        Assert.Equal(speed * 1.3f, p.movement.moveSpeedStat.ModifiedValue, 3);
        Enemy a = Game.SpawnEnemy(new Vector2(3.25f, 1.2f)), b = Game.SpawnEnemy(new Vector2(3.25f, -1.2f));
        Game.Swing(a, new Vector2(3.25f, 0f));
        Game.Swing(b, new Vector2(3.25f, 0f));
        Host.Frames(3);
        Assert.True(Held(a) && Held(b));
        // Both swings hit the middle decoy, which is used up, leaving two.
        Assert.Equal(2, Decoys().Length);
        Host.Seconds(2.1f);
        // The stun lasts about two seconds.
        Assert.False(Held(a) || Held(b));
    }

    [Fact]
    public void ForesightWithoutAChargeIsThePlainDash()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", Foresight);
        for (int i = 0; i < 2; i++) { Game.Tap(p, 1, Vector2.right); Host.Frames(12); }
        // Two dashes left six decoys, three each, and so used both charges.
        Assert.Equal(6, Decoys().Length);
        Game.Tap(p, 1, Vector2.up);
        Host.Frames(12);
        Assert.Equal(6, Decoys().Length);
        // The third dash leaves no decoys and travels only 3 to 4 units up, less than the 6.5 of a
        // foresight dash.
        Assert.InRange(p.rigidbody2D.position.y, 3f, 4f);
    }

    [Fact]
    public void ShotsAtADecoyStunTheShooterOnlyWithTheParallaxLens()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", Foresight);
        Game.Tap(p, 1, Vector2.right);
        Host.Frames(12);
        Enemy a = Game.SpawnEnemy(new Vector2(3.25f, 4f)), b = Game.SpawnEnemy(new Vector2(3.25f, -4f));
        Game.Shoot(a, new Vector2(3.25f, .3f), Vector2.zero);
        Host.Frames(3);
        Assert.False(Held(a));
        // The lens is added with no extra flags, unlike the relics added elsewhere with true and
        // false.
        p.inventory.AddItem("TimeParallaxLens");
        Game.Shoot(b, new Vector2(3.25f, -.3f), Vector2.zero);
        Host.Frames(3);
        // The same kind of still shot at the same decoy now stuns the shooter, where without the
        // lens it did not.
        Assert.True(Held(b));
    }

    [Fact]
    public void D4CSummonsFourQuarterHealthClonesThatFightWithTheLoadoutTheirDashARiftStride()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", Foresight, Compass, D4C);
        Enemy a = Game.SpawnEnemy(new Vector2(3f, 0f)), b = Game.SpawnEnemy(new Vector2(-3f, 0f));
        // Overdrive is set ready directly so that the signature in slot 3 can be cast at once.
        p.overdriveReady = true;
        Game.Tap(p, 3, Vector2.right);
        var clones = Object.FindObjectsOfType<TimeClone>();
        Assert.Equal(4, clones.Length);
        Assert.All(clones, c => Assert.Equal(25, c.Actor.health.MaxHealth));
        // Each clone's first skill is replaced by the plain dash id instead of the player's
        // foresight dash.
        Assert.All(clones, c => Assert.Equal(TelveNiaPlugin.DashId, c.Actor.assignedSkills[0].skillID));
        // Casting the signature uses up the ready overdrive.
        Assert.False(p.overdriveReady);
        Host.Seconds(3f);
        Assert.True(Lost(a) > 0 && Lost(b) > 0);
    }

    [Fact]
    public void D4CSignatureChargesAtFortyFivePercent()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", "", D4C);
        p.OverdriveProgress = 20f;
        // The setter scales what is assigned: 20 × 0.45 = 9.
        Assert.Equal(9f, p.OverdriveProgress, 3);
    }

    [Fact]
    public void PendulumBuckleStrikesTheEnemiesAlongTheReturnPath()
    {
        Game.Clear();
        // a and b lie .5 from the line from (0,0) to (6,0) that the return travels; far is 3 away.
        Enemy a = Game.SpawnEnemy(new Vector2(2f, .5f)), b = Game.SpawnEnemy(new Vector2(4f, -.5f)), far = Game.SpawnEnemy(new Vector2(3f, 3f));
        // No shooter is passed, so the only damage comes from the relic along the return.
        DashAndReturn(null, TimeRelics.Pendulum);
        Assert.True(Lost(a) > 0 && Lost(b) > 0);
        Assert.Equal(0, Lost(far));
    }

    [Fact]
    public void ReverseSpringReleasesTheBorrowedShotsOnASecondPress()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", TimeSkillIds.Borrow);
        p.inventory.AddItem(TimeRelics.Spring, true, false);
        Enemy a = Game.SpawnEnemy(new Vector2(4f, 0f)), b = Game.SpawnEnemy(new Vector2(-4f, 0f));
        Game.Tap(p, 2, Vector2.right);
        Game.Shoot(a, new Vector2(3f, 0f), new Vector2(-6f, 0f), 20);
        Game.Shoot(b, new Vector2(-3f, 0f), new Vector2(6f, 0f), 20);
        // 0.6 s is long enough for both shots to be caught but well short of the 3 s of the plain
        // release.
        Host.Seconds(.6f);
        Assert.Equal(2, Object.FindObjectsOfType<BorrowedShot>().Length);
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.6f);
        // The same result as the timed release, 5 per enemy, arrives within 0.6 s of the second
        // press.
        Assert.Equal(new[] { 0, 5, 5 }, new[] { Lost(p), Lost(a), Lost(b) });
        Assert.Empty(Object.FindObjectsOfType<BorrowField>());
    }

    [Fact]
    public void TwinNeckHourglassStruckByTheOwnersBasicDetonatesTheSand()
    {
        Game.Clear();
        // The basic attack goes in slot 0 so that the tap below can strike the hourglass.
        var p = Game.SpawnPlayer(Vector2.zero, TelveNiaPlugin.BasicId, "", TimeSkillIds.Sand);
        p.inventory.AddItem(TimeRelics.Glass, true, false);
        Enemy a = Game.SpawnEnemy(new Vector2(4.5f, 0f)), b = Game.SpawnEnemy(new Vector2(3.75f, -1f));
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.7f);
        // Into the field: the orbs are held there, over the hourglass at its center.
        p.inputDevice.moveVector = Vector2.right;
        Host.Seconds(.4f);
        p.inputDevice.moveVector = Vector2.zero;
        Game.Tap(p, 0, Vector2.right);
        Host.Frames(5);
        Assert.Empty(Object.FindObjectsOfType<SandField>());
        // More than 40 each is well above the 22 entry damage, so the field detonated early
        // instead of expiring.
        Assert.True(Lost(a) > 40 && Lost(b) > 40);
        Assert.False(Held(a) || Held(b));
    }

    [Fact]
    public void BackwardHandReplaysASecondTimeTheOtherWay()
    {
        Game.Clear();
        var p = Game.SpawnPlayer(Vector2.zero, "", "", TelveNiaPlugin.BloodId, "", TimeSkillIds.Replay);
        p.inventory.AddItem(TimeRelics.Backward, true, false);
        Enemy a = Game.SpawnEnemy(new Vector2(3f, 0f)), b = Game.SpawnEnemy(new Vector2(-3f, 0f));
        // The blood skill is cast straight up, aimed at neither enemy.
        Game.Tap(p, 2, Vector2.up);
        Host.Seconds(1f);
        Game.Tap(p, 4, Vector2.left);
        Host.Seconds(1.2f);
        // Each enemy, one on either side at 3 units, loses the same 72.
        Assert.Equal(new[] { 72, 72 }, new[] { Lost(a), Lost(b) });
    }
}
