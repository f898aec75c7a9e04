/*
 * The Genesis black hole's hold on projectiles. Like BorrowField, a live horizon takes over hostile
 * projectiles (through BorrowedShot.Take) and return orbs (through BorrowedShot.FromReturn) that
 * come within its reach, both from its own scan in Advance and from the Attack contact prefix.
 * Held shots circle the core until Scatter sends each one straight out; shots still held when the
 * horizon goes away are destroyed with it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelveNia;

internal sealed class HorizonShots : MonoBehaviour
{
    /// <summary>
    /// Half the 4.6-wide horizon core drawn by GenesisSupernovaField.
    /// </summary>
    private const float Reach = 2.3f;
    private static readonly List<HorizonShots> active = new List<HorizonShots>();
    private static readonly Collider2D[] nearby = new Collider2D[64];
    private readonly List<BorrowedShot> held = new List<BorrowedShot>();
    private Player owner;
    /// <summary>
    /// Like the black hole's pull, catching starts at age 0.5; Scatter closes the horizon.
    /// </summary>
    private bool open, ready;

    internal void Init(Player p) { owner = p; open = true; active.Add(this); }
    private bool Live => open && ready && owner != null && !owner.IsDead && isActiveAndEnabled;
    private bool Inside(Vector2 point) => (point - (Vector2)transform.position).sqrMagnitude <= Reach * Reach;

    private bool TryCatch(Projectile shot)
    {
        if (shot == null || !shot.isActiveAndEnabled || !ChaosReturnOrb.CanIntercept(shot, owner) || FoldGateProjectileTag.IsProtectedFromBorrow(shot)) return false;
        FoldGateProjectileTag.MarkClaimedByBorrow(shot);
        held.Add(BorrowedShot.Take(shot, owner));
        return true;
    }

    /// <summary>
    /// True when a live horizon holding the projectile's position took it, so the contact is
    /// skipped.
    /// </summary>
    internal static bool Intercept(Attack attack)
    {
        if (active.Count == 0 || attack == null) return false;
        var shot = attack.GetComponentInParent<Projectile>();
        if (shot == null) return false;
        foreach (var horizon in active) if (horizon.Live && horizon.Inside(shot.transform.position) && horizon.TryCatch(shot)) return true;
        return false;
    }

    internal static bool CatchReturn(ChaosReturnOrb orb, int damage, Vector2 direction)
    {
        foreach (var horizon in active)
        {
            if (!horizon.Live || !horizon.Inside(orb.transform.position)) continue;
            var caught = orb.gameObject.AddComponent<BorrowedShot>();
            caught.FromReturn(horizon.owner, damage, direction);
            horizon.held.Add(caught);
            return true;
        }
        return false;
    }

    internal void Advance(float age, float dt)
    {
        ready = age >= .5f;
        if (!Live) return;
        Vector2 core = transform.position;
        int count = Physics2D.OverlapCircleNonAlloc(core, Reach, nearby);
        for (int i = 0; i < count; i++) { Collider2D shape = nearby[i]; nearby[i] = null; if (shape != null) TryCatch(shape.GetComponentInParent<Projectile>()); }
        // Held shots turn 160 degrees a second around the core and sink toward a 0.7 ring.
        foreach (var shot in held)
        {
            if (shot == null) continue;
            Vector2 offset = Quaternion.Euler(0f, 0f, 160f * dt) * ((Vector2)shot.transform.position - core);
            float radius = Mathf.MoveTowards(offset.magnitude, .7f, 1.2f * dt);
            shot.transform.position = core + offset.normalized * radius;
        }
    }

    /// <summary>
    /// Sends each held shot out along the line from the core through it; a shot at the core
    /// itself gets an even share of the circle.
    /// </summary>
    internal void Scatter()
    {
        open = false; active.Remove(this);
        Vector2 core = transform.position;
        for (int i = 0; i < held.Count; i++)
        {
            if (held[i] == null) continue;
            Vector2 away = (Vector2)held[i].transform.position - core;
            if (away.sqrMagnitude < .0001f) away = Quaternion.Euler(0f, 0f, 360f * i / held.Count) * Vector3.right;
            held[i].Scatter(away.normalized);
        }
        held.Clear();
    }

    private void OnDestroy() { active.Remove(this); foreach (var shot in held) if (shot != null) Destroy(shot.gameObject); }
}
