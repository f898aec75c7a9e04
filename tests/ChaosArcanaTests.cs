// The five chaos arcana cast through the player's FSM in the started plug-in, the global time stop, and the rules they rest on.
using System.Collections.Generic;
using TelveNia;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests in one xUnit collection run one after another, never in parallel. These tests need that
/// because they share static state such as RunData, GameController's lists and ChaosTimeStop.
/// </summary>
[Collection("game")]
public class ChaosArcanaTests : System.IDisposable
{
    /// <summary>
    /// Spawn places these in slots 0 (Basic), 1 (Dash) and 2 (the chosen arcanum), with the
    /// signature in slot 3. So Tap(p, 0) casts Chrono Crush, Tap(p, 1) casts Rift Stride, Tap(p, 2)
    /// casts the slot-2 arcanum and Tap(p, 3) casts the signature.
    /// </summary>
    const string Basic = TelveNiaPlugin.BasicId, Dash = TelveNiaPlugin.DashId, Flame = TelveNiaPlugin.SkillId,
        Armor = TelveNiaPlugin.ArmorId, Blood = TelveNiaPlugin.BloodId;

    // A run reset drops the run's Blood Growth, so no test's max health carries into another.
    public void Dispose() => RunData.ResetRun();
    /// <summary>
    /// Resets the run and empties the scene before spawning, so no enemies, orbs or wards are left
    /// from an earlier test. A null slot2 leaves slot 2 empty, which the ritual test relies on.
    /// </summary>
    static Player Spawn(string slot2, string signature = null)
    {
        RunData.ResetRun();
        Game.Clear();
        return Game.SpawnPlayer(Vector2.zero, Basic, Dash, slot2, signature);
    }
    // An enemy's (or the player's) direct hit on a target, as a melee contact deals it.
    static void Hit(Entity target, Entity from, int damage) =>
        target.health.TakeDamage(new AttackInfo { entity = from, gameObject = from.gameObject, damage = damage, attackerPosition = from.transform.position }, from);
    static int Hp(Entity e) => e.health.CurrentHealthValue;

    [Fact]
    public void ReversalFlameResistsStaggerDrainsAndReturnsHitsAsHealingOrbs()
    {
        var p = Spawn(Flame);
        var e1 = Game.SpawnEnemy(new Vector2(4, 0)); var e2 = Game.SpawnEnemy(new Vector2(-4, 0));
        Game.Tap(p, 2, Vector2.right);
        // The cast puts Flame on a 28-second cooldown at once; the empowered test expects 18
        // instead.
        Assert.Equal(28f, p.GetSkill(Flame).cooldownRef.remainingTime, 1);
        Hit(p, e1, 50);
        // The hit does not stagger the player into Hurt, yet its 50 damage still lands in full,
        // and 50 damage taken shows as 50 Overdrive.
        Assert.NotEqual("Hurt", p.fsm.currentStateName);
        Assert.Equal(50, Hp(p));
        Assert.Equal(50f, p.OverdriveProgress);
        Host.Seconds(.9f);
        // 50 returned as two 25-damage orbs at the attacker; each hit heals the player by 25.
        Assert.Equal(50, Hp(e1)); Assert.Equal(100, Hp(e2)); Assert.Equal(100, Hp(p));
        // The plain ward leaves move speed at the base 8; only the empowered ward raises it, to
        // 12.
        Assert.Equal(8f, p.movement.moveSpeedStat.ModifiedValue);
        // By 8.2 s after the cast the drain has taken the player from 100 to 20 and the ward is
        // over, so a 5-damage hit staggers again.
        Host.Seconds(7.3f);
        Assert.Equal(20, Hp(p));
        Assert.False(p.health.ignoreHurtVarStat.ModifiedValue);
        Hit(p, e1, 5);
        Assert.Equal("Hurt", p.fsm.currentStateName);
    }

    [Fact]
    public void FlameSendsAProjectileHitBackToItsShooterNotTheNearestFoe()
    {
        var p = Spawn(Flame);
        // The shooter stands 7 units away and the other foe only 3, so a return aimed at the
        // nearest foe would strike the wrong one.
        var shooter = Game.SpawnEnemy(new Vector2(0, 7)); var near = Game.SpawnEnemy(new Vector2(3, 0));
        Game.Tap(p, 2, Vector2.right);
        // Only the projectile knows its shooter: the hit itself names no attacker.
        var shot = Game.Shoot(shooter, new Vector2(0, 2), new Vector2(0, -6), 50);
        // Both attacker fields that Game.Shoot filled are cleared here, while the projectile's
        // parentEntity keeps its value.
        var attack = shot.GetComponent<Attack>(); attack.entityScript = null; attack.atkInfo.entity = null;
        // The shot starts 2 above the player and moves at 6 units a second, so it lands well
        // within the 1.5 s, leaving time for the orbs to fly back.
        Host.Seconds(1.5f);
        Assert.Equal(50, Hp(shooter)); Assert.Equal(100, Hp(near));
    }

    [Fact]
    public void SuperArmorRootsBlocksReturnsDoubleDamageAndSprintsOnRelease()
    {
        var p = Spawn(Armor);
        var e1 = Game.SpawnEnemy(new Vector2(4, 0)); var e2 = Game.SpawnEnemy(new Vector2(-4, 0));
        Game.Tap(p, 2, Vector2.right);
        // A 6-damage hit under Super Armor costs no health.
        Hit(p, e1, 6);
        Assert.Equal(100, Hp(p));
        // Holding up for 0.2 s must leave the player at the origin, because the armor roots it.
        p.inputDevice.moveVector = Vector2.up;
        Host.Seconds(.2f);
        Assert.Equal(Vector2.zero, (Vector2)p.transform.position);
        // By 0.8 s after the cast the armor has released: the orbs have struck e1, speed is 8 ×
        // 1.35 = 10.8, and the held up input has carried the player above y 0.5.
        Host.Seconds(.6f);
        // 6 × 200% = 12 returned as two 10-damage orbs at the attacker.
        Assert.Equal(80, Hp(e1)); Assert.Equal(100, Hp(e2));
        Assert.Equal(8f * 1.35f, p.movement.moveSpeedStat.ModifiedValue, 3);
        Assert.True(p.transform.position.y > .5f);
        // The same 6-damage hit now costs 6, so the block ended with the release.
        Hit(p, e1, 6);
        Assert.Equal(94, Hp(p));
    }

    [Fact]
    public void BloodlustBeamStopsAtTheWallAndLinksEveryEnemyInItsWidth()
    {
        var p = Spawn(Blood);
        // e1 at x 3 and e2 at x 6 lie within the beam's width. The wall centred at x 8 is 1 wide,
        // so its near face is at 7.5 and the foe at x 10 is behind it.
        var e1 = Game.SpawnEnemy(new Vector2(3, .5f)); var e2 = Game.SpawnEnemy(new Vector2(6, .3f)); var behind = Game.SpawnEnemy(new Vector2(10, .5f));
        Game.Wall(new Vector2(8, .5f), new Vector2(1, 4));
        // Starting at 20 health makes the healing visible: 20 + 21 + 21 = 62.
        p.health.CurrentHealthValue = 20;
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.3f);
        // 32, ×1.5 and a forced 1.5 crit on a linked foe: 72, of which 30% (21 each) heals the owner.
        Assert.Equal(28, Hp(e1)); Assert.Equal(28, Hp(e2)); Assert.Equal(100, Hp(behind)); Assert.Equal(62, Hp(p));
        // Linked foes move slower than the base speed of 8.
        Assert.True(e1.movement.moveSpeedStat.ModifiedValue < 8f);
        Host.Seconds(1f);
        // One drain tick on each linked foe: 10 each, healing the owner 20.
        Assert.Equal(18, Hp(e1)); Assert.Equal(18, Hp(e2)); Assert.Equal(82, Hp(p));
        // The linked foe's hits are cut by 35% (20 to 13); the owner's 4 becomes 6, crit 9, healing 30% plus the carried 0.6.
        Hit(p, e1, 20);
        // 82 − 13 = 69.
        Assert.Equal(69, Hp(p));
        // e2 goes from 18 to 9 and the owner from 69 to 72, a heal of 3.
        Hit(e2, p, 4);
        Assert.Equal(9, Hp(e2)); Assert.Equal(72, Hp(p));
    }

    [Fact]
    public void BloodlustSignatureRitualDrainsEveryEnemyOnScreenAndGrowsMaxHealth()
    {
        // No slot-2 arcanum is equipped; Bloodlust sits only in the signature slot 3.
        var p = Spawn(null, Blood);
        var e1 = Game.SpawnEnemy(new Vector2(3, 1)); var e2 = Game.SpawnEnemy(new Vector2(-3, -1)); var away = Game.SpawnEnemy(new Vector2(40, 0));
        p.health.CurrentHealthValue = 50;
        // Gains count half with Bloodlust as signature: 200 fills the meter.
        p.OverdriveProgress = 200f;
        Game.Tap(p, 3, Vector2.right);
        Assert.True(BloodRitual.IsActive(p));
        // Max health rises from 100 to 102 as soon as the ritual starts; ResetRun in Spawn and in
        // Dispose drops that growth again.
        Assert.Equal(102, p.health.MaxHealth);
        Host.Seconds(1.05f);
        // The foe 40 units away is off screen and untouched, while each near foe loses 10 and the
        // owner gains 20.
        Assert.Equal(90, Hp(e1)); Assert.Equal(90, Hp(e2)); Assert.Equal(100, Hp(away)); Assert.Equal(70, Hp(p));
        Host.Seconds(6.1f);
        // By 7.15 s e1 has lost 70, seven drains of 10, and the owner's healing has stopped at the
        // 102 maximum.
        Assert.Equal(30, Hp(e1)); Assert.Equal(102, Hp(p));
        Assert.False(BloodRitual.IsActive(p));
    }

    [Fact]
    public void RiftStrideMovesTowardTheInputUpToItsDistanceButNotThroughAWall()
    {
        var p = Spawn(Flame);
        // With nothing in the way, Rift Stride carries the player 8 units toward the aim.
        Game.Tap(p, 1, Vector2.right);
        Host.Seconds(.2f);
        Assert.Equal(new Vector2(8, 0), (Vector2)p.transform.position);
        // The wall centred at x 13 is 1 wide, so the stride from x 8 toward 16 stops at 12, short
        // of the wall's face at 12.5. The player is already there two frames after the tap.
        Game.Wall(new Vector2(13, 0), new Vector2(1, 4));
        Game.Tap(p, 1, Vector2.right);
        Assert.Equal(new Vector2(12, 0), (Vector2)p.transform.position);
        // Just after emerging a hit lands a quarter harder: 20 becomes 25.
        var e = Game.SpawnEnemy(new Vector2(10, 0));
        Hit(p, e, 20);
        Assert.Equal(75, Hp(p));
        // After 0.7 s the bonus has worn off: a 20-damage hit costs 20, taking the player from 75
        // to 55.
        Host.Seconds(.7f);
        Hit(p, e, 20);
        Assert.Equal(55, Hp(p));
    }

    [Fact]
    public void ChronoCrushTapSpreadsHomingOrbsOverTwoFoesAndFeedsTheTicks()
    {
        var p = Spawn(Flame);
        // Both foes stand to the right while the cast aims left, yet the homing orbs still reach
        // both.
        var e1 = Game.SpawnEnemy(new Vector2(5, 2)); var e2 = Game.SpawnEnemy(new Vector2(5, -2));
        Game.Tap(p, 0, Vector2.left);
        Host.Seconds(1f);
        Assert.True(Hp(e1) < 100 && Hp(e2) < 100);
        // 200 − 197 = 3: the volley's three orbs deal one damage each, split over the two foes.
        Assert.Equal(197, Hp(e1) + Hp(e2));
        Assert.Equal(1, TimeSkillGrowth.For(p).Ticks);
        Assert.False(ChaosTimeStop.Active);
    }

    [Fact]
    public void ChargedChronoCrushStopsTheWorldWhileTheCasterActsAndFlushesHitsAsOneBurst()
    {
        var p = Spawn(Blood);
        var e1 = Game.SpawnEnemy(new Vector2(4, 0)); var e2 = Game.SpawnEnemy(new Vector2(-6, 3));
        var hits = new List<int>();
        // Logs each damage event as it is applied, to show that hits during the stop are held back
        // and then applied together as one.
        e1.health.takeDamageActualEventHandlers += (info, from) => hits.Add(info.damage);
        // Holding slot 0 for 4.05 s charges Chrono Crush; without the Dawn Debt item a 1 s hold
        // starts no stop, as a later test shows.
        Game.Press(p, 0, Vector2.down);
        Host.Seconds(4.05f);
        var shot = Game.Shoot(e1, new Vector2(4, 3), new Vector2(0, 2));
        e1.rigidbody2D.velocity = new Vector2(0, -1);
        // Three frames let the shot and e1 start moving, so the stop is seen freezing bodies in
        // motion rather than still ones.
        Host.Frames(3);
        Game.Release(p, 0);
        Assert.True(ChaosTimeStop.Active);
        Assert.Equal(3f, ChaosTimeStop.Remaining, 1);
        Assert.Equal("Idle", p.fsm.currentStateName);
        // These are the positions when the stop begins; each must still hold after 2 s of it.
        Vector2 shotAt = shot.transform.position, enemyAt = e1.transform.position, casterAt = p.transform.position;
        // An enemy that arrives during the stop is stopped too.
        var late = Game.SpawnEnemy(new Vector2(-8, 0)); late.rigidbody2D.velocity = new Vector2(0, -1);
        // The caster is not frozen: half a second of moving down takes it more than 1 unit below
        // where it stood.
        p.inputDevice.moveVector = Vector2.down;
        Host.Seconds(.5f);
        p.inputDevice.moveVector = Vector2.zero;
        // Aims from the attack origin to e1 so that the beam passes through it.
        Game.Tap(p, 2, (Vector2)(e1.transform.position - p.attackOriginTrans.position));
        Host.Seconds(.5f);
        // Like the beam, this 10-damage strike is held back: e1 stays at 100 and no damage event
        // fires while the stop runs.
        Hit(e1, p, 10);
        Host.Seconds(1f);
        Assert.True(ChaosTimeStop.Active);
        Assert.Equal(shotAt, (Vector2)shot.transform.position);
        Assert.Equal(enemyAt, (Vector2)e1.transform.position);
        Assert.Equal(new Vector2(-8, 0), (Vector2)late.transform.position);
        Assert.True(p.transform.position.y < casterAt.y - 1f);
        Assert.Equal(100, Hp(e1));
        Assert.Empty(hits);
        while (ChaosTimeStop.Active) Host.Frames(1);
        // The beam (32 ×1.5, crit ×1.5 = 72) and the strike (10) land together.
        Assert.Equal(new[] { 82 }, hits);
        // 100 − 82 = 18.
        Assert.Equal(18, Hp(e1));
        // Once time resumes, the shot keeps rising and e1 keeps falling from where they froze.
        Host.Frames(3);
        Assert.True(shot.transform.position.y > shotAt.y);
        Assert.True(e1.transform.position.y < enemyAt.y);
    }

    [Fact]
    public void ResetPlayerTearsDownFlameArmorAndRitual()
    {
        var p = Spawn(Flame, Blood);
        // With Flame in slot 2, Bloodlust as the signature and Super Armor in slot 4, all three
        // effects can run at once.
        p.AssignSkillSlot(4, Armor, true, false);
        Game.SpawnEnemy(new Vector2(3, .5f)); Game.SpawnEnemy(new Vector2(-3, .5f));
        p.OverdriveProgress = 200f;
        Game.Tap(p, 3, Vector2.right);
        // Each 0.7 s wait lets one cast take hold before the next, so the ritual, the flame ward
        // and the rooting armor are all active before the reset.
        Host.Seconds(.7f);
        Game.Tap(p, 2, Vector2.right);
        Host.Seconds(.7f);
        Game.Tap(p, 4, Vector2.right);
        Assert.True(FlameWard.HasActiveWards && BloodRitual.IsActive(p) && p.GetComponent<ArmorMotion>().Rooted);
        p.ResetPlayer();
        // Two frames let the teardown finish before the checks.
        Host.Frames(2);
        Assert.False(FlameWard.HasActiveWards);
        Assert.False(p.health.ignoreHurtVarStat.ModifiedValue);
        Assert.False(p.GetComponent<ArmorMotion>().Rooted);
        Assert.Equal(8f, p.movement.moveSpeedStat.ModifiedValue);
        Assert.False(BloodRitual.IsActive(p));
    }

    [Fact]
    public void EmpoweredFlameLasts12sFasterItsDrainStopsAtOneAndReturnOrbsCapAt24()
    {
        var p = Spawn(Flame);
        // The foes 30 and 40 units away stay out of the fight; e only gives the big hit an
        // attacker for the orbs to return to.
        Game.SpawnEnemy(new Vector2(30, 0)); var e = Game.SpawnEnemy(new Vector2(40, 0));
        // Empowering cuts the cooldown from 28 to 18 and raises speed to 12, which is 8 × 1.5.
        p.GetSkill(Flame).SetEmpowered(true, null);
        p.health.CurrentHealthValue = 15;
        Game.Tap(p, 2, Vector2.right);
        Assert.Equal(18f, p.GetSkill(Flame).cooldownRef.remainingTime, 1);
        Assert.Equal(12f, p.movement.moveSpeedStat.ModifiedValue, 3);
        Host.Seconds(3.1f);
        // 3.1 s of drain would take more than 15 health, but the drain stops at 1.
        Assert.Equal(1, Hp(p));
        // Raising both max and current health to 5000 lets the player survive the 1000 hit.
        p.health.healthStat.BaseValue = 5000; p.health.CurrentHealthValue = 5000;
        Hit(p, e, 1000);
        Host.Frames(1);
        // Counts every live return orb: the 1000 hit yields 24, the cap.
        Assert.Equal(24, Object.FindObjectsOfType<ChaosReturnOrb>().Length);
        // At 9.1 s after the cast the ward still holds; by 12.1 s it has ended and speed is back
        // to 8.
        Host.Seconds(6f);
        Assert.True(p.health.ignoreHurtVarStat.ModifiedValue);
        Host.Seconds(3f);
        Assert.False(p.health.ignoreHurtVarStat.ModifiedValue);
        Assert.Equal(8f, p.movement.moveSpeedStat.ModifiedValue);
    }

    [Fact]
    public void BloodlustAsSignatureHalvesChargeGains()
    {
        var p = Spawn(Flame, Blood);
        var e = Game.SpawnEnemy(new Vector2(4, 0));
        Game.Tap(p, 2, Vector2.right);
        Hit(p, e, 40);
        // The 40 damage taken counts as only 20, half the rate seen in the first test.
        Assert.Equal(20f, p.OverdriveProgress);
        // A value set directly is stored as given; only gains are halved.
        p.OverdriveProgress = 5f;
        Assert.Equal(5f, p.OverdriveProgress);
    }

    [Fact]
    public void DawnDebtLetsAnEarlyReleaseStopTimeAndThenLocksTheDash()
    {
        var p = Spawn(Flame);
        Game.Press(p, 0, Vector2.down);
        Host.Seconds(1f);
        Game.Release(p, 0);
        // Without Dawn Debt, a 1 s charge starts no time stop when released.
        Assert.False(ChaosTimeStop.Active);
        Host.Seconds(.5f);
        p.inventory.AddItem("TimeDawnDebt");
        Game.Press(p, 0, Vector2.down);
        Host.Seconds(1f);
        Game.Release(p, 0);
        Assert.True(ChaosTimeStop.Active);
        // With TimeDawnDebt in the inventory, the same 1 s charge now stops time.
        Assert.Equal("Idle", p.fsm.currentStateName);
        while (ChaosTimeStop.Active) Host.Frames(1);
        Host.Frames(1);
        // Right after the stop the dash is locked and the stride leaves the player at the origin;
        // 3 s later it moves 8 again.
        Game.Tap(p, 1, Vector2.right);
        Host.Seconds(.2f);
        Assert.Equal(Vector2.zero, (Vector2)p.transform.position);
        Host.Seconds(3f);
        Game.Tap(p, 1, Vector2.right);
        Host.Seconds(.2f);
        Assert.Equal(new Vector2(8, 0), (Vector2)p.transform.position);
    }

    [Fact]
    public void FourCompletedVolleysMakeTheNextCastFireAnEcho()
    {
        var p = Spawn(Flame);
        var e1 = Game.SpawnEnemy(new Vector2(4, 2)); var e2 = Game.SpawnEnemy(new Vector2(4, -2));
        // Each 0.8 s wait lets a volley finish, since the tick count goes up once per volley.
        for (int i = 0; i < 4; i++) { Game.Tap(p, 0, Vector2.right); Host.Seconds(.8f); }
        Assert.Equal(4, TimeSkillGrowth.For(p).Ticks);
        // The fifth cast fires the echo and resets the count, leaving 1 tick for itself.
        Game.Tap(p, 0, Vector2.right);
        Host.Seconds(1.2f);
        // Five volleys of three orbs and one echo of three, one damage each.
        Assert.Equal(200 - 18, Hp(e1) + Hp(e2));
        Assert.Equal(1, TimeSkillGrowth.For(p).Ticks);
    }

    [Fact]
    public void OrbsOnlyHitTheFoeTheyChaseAndEmpoweredOrbsHalveWithCarry()
    {
        var p = Spawn(Flame);
        // Both foes stand in a line at y 0.5, the front one at x 2 and the back one at x 5.
        var front = Game.SpawnEnemy(new Vector2(2, .5f)); var back = Game.SpawnEnemy(new Vector2(5, .5f));
        Game.Tap(p, 0, Vector2.right);
        Host.Seconds(1f);
        // The middle orb chases the far foe straight through the near one.
        Assert.Equal(98, Hp(front)); Assert.Equal(99, Hp(back));
        p.GetSkill(Basic).SetEmpowered(true, null);
        Game.Tap(p, 0, Vector2.right);
        Host.Seconds(1f);
        // Six level-2 orbs of 1 damage halve, with the odd half carried, to 3 in all.
        Assert.Equal(194, Hp(front) + Hp(back));
    }
}
