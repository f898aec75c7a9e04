/*
 * Chaos Rift Stride: the dash steps through a rift to the farthest safe point along the aim,
 * never through a wall, and holds there for the dash time. Just after emerging the dasher takes
 * extra damage, which a TakeDamage prefix applies. ZeroStepState builds on this state with its
 * own id, distance and duration.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

public class RiftDashState : Player.BaseDashState
{
    private readonly float distance;
    private float elapsed;

    public RiftDashState(FSM fsm, Player player) : this(TelveNiaPlugin.DashId, fsm, player, 8f, .075f) { }
    public RiftDashState(string id, FSM fsm, Player player, float distance, float duration) : base(id, fsm, player)
    { this.distance = distance; isUnlocked = true; showEffects = false; playSFX = false; dashDuration = duration; }

    /// <summary>
    /// As with the other dashes, a player rooted by an ArmorMotion cannot step through.
    /// </summary>
    public override bool IsReady() { var armor = parent != null ? parent.GetComponent<ArmorMotion>() : null; return (armor == null || !armor.Rooted) && base.IsReady(); }

    public override void OnEnter()
    {
        base.OnEnter();
        elapsed = 0f;
        Vector2 from = parent.rigidbody2D.position;
        Vector2 dir = inputVector.sqrMagnitude > .01f ? inputVector.normalized : Entity.GetFacingDirectionVector(parent.facingDirection);
        Vector2 to = FindDestination(from, dir, distance);
        // The rift moves the player at once; FixedUpdate only waits out the dash time.
        parent.movement.EndMovement();
        parent.rigidbody2D.position = to;
        ChaosBurst.Spawn(from + Vector2.up * .45f, 4);
        ChaosBurst.Spawn(to + Vector2.up * .45f, 5);
        SoundManager.PlayWithDistAndSPR("Teleport", to, .5f);
        // Emerging from a Rift Stride leaves the player exposed for half a second after the dash
        // ends; Zero Step, built on this state, has no such penalty.
        if (skillID == TelveNiaPlugin.DashId) RiftExposure.Open(parent.health, dashDuration + .5f);
    }

    public override void FixedUpdate()
    {
        if (finishedDashing) return;
        elapsed += Time.fixedDeltaTime;
        if (elapsed >= dashDuration) finishedDashing = true;
    }

    /// <summary>
    /// Walks back from maxDistance in quarter steps and returns the first point whose line from
    /// the start crosses no wall and whose spot is walkable floor; with none it returns from.
    /// </summary>
    internal static Vector2 FindDestination(Vector2 from, Vector2 dir, float maxDistance)
    {
        if (dir.sqrMagnitude < .0001f) return from;
        dir.Normalize();
        for (float d = maxDistance; d > 0f; d -= .25f)
        {
            Vector2 to = from + dir * d;
            if (Globals.CheckLine(from, to, ChaosCollisions.layerAllWall) && ChaosPlazaElders.IsWalkableFloor(to, null)) return to;
        }
        return from;
    }
}

/// <summary>Raises damage taken by a rift dasher by a quarter while the emerging window lasts.</summary>
[HarmonyPatch(typeof(Health), "TakeDamage")]
internal static class RiftExposure
{
    private static readonly Dictionary<Health, float> until = new Dictionary<Health, float>();
    internal static void Open(Health health, float seconds) { if (health != null) until[health] = Time.time + seconds; }
    private static void Prefix(Health __instance, ref AttackInfo givenAttackInfo)
    {
        if (until.Count == 0 || givenAttackInfo == null || givenAttackInfo.damage <= 0 || !until.TryGetValue(__instance, out float end)) return;
        if (Time.time >= end) { until.Remove(__instance); return; }
        // A copy keeps the caller's AttackInfo unchanged: 7 damage becomes ceil(8.75) = 9.
        givenAttackInfo = new AttackInfo(givenAttackInfo) { damage = Mathf.CeilToInt(givenAttackInfo.damage * 1.25f) };
    }
}
