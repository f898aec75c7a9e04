/*
 * Lets a player cast a field that pulls projectiles into a list, stored on a shared static
 * registry, and launches them when the field ends. BorrowedSecondsState casts a field, releasing
 * any earlier field with a launch first. Each field scans its circle every physics step, while a
 * Harmony prefix on Attack.OnTriggerEnter2D routes contacts through Intercept so projectiles are
 * caught before they hit. The radius grows with the run-long Caught counter and is capped by the
 * camera size. A field ends on timeout, on owner death, or on an early press granted by a relic.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

/// <summary>Places a timed field that catches projectiles and launches them when it ends.</summary>
public sealed class BorrowedSecondsState : ChaosStandardState
{
    /// <summary>
    /// Recasting releases the previous field with launch, so only one field per state is live.
    /// </summary>
    private BorrowField field;
    public BorrowedSecondsState(FSM fsm, Player player) : base("PersonalTimeBorrow", fsm, player) { isProjectileSkill = true; }
    protected override void Cast()
    {
        if (TimeClone.NoFields(parent)) return;
        if (field != null) field.Release(true);
        field = BorrowField.Place(parent, this);
    }
}

internal sealed class BorrowField : MonoBehaviour
{
    /// <summary>
    /// Registry of live fields that Intercept and CatchReturn search. Release and OnDestroy both
    /// remove from it.
    /// </summary>
    private static readonly List<BorrowField> active = new List<BorrowField>();
    private Player owner;
    private BorrowedSecondsState skill;
    private readonly List<BorrowedShot> caught = new List<BorrowedShot>();
    private Collider2D[] nearby = new Collider2D[32];
    private TimeSkillGrowth growth;
    private float remaining, initialRadius, radius;
    private Camera view;
    private Vector3 initialScale;
    private bool ended;
    internal static BorrowField Place(Player p, BorrowedSecondsState s)
    {
        // The radius starts at 2.75/3 ≈ 0.92, or 3.5/3 ≈ 1.17 when empowered, while the art is
        // drawn at twice that.
        var scale = (s.IsEmpowered ? 3.5f : 2.75f) / 3f;
        var art = TimeSkillIds.Art("Borrowed Seconds", p.transform.position, TimeArt.Sprite("face"), new Color(.4f, .86f, 1f, .36f), scale * 2f);
        if (ElderContrast.Hostile(p)) ElderContrast.Ring(art.transform, scale * 2.08f, false);
        TimeSkillIds.Art("Suspended hourglass", p.transform.position, TimeArt.Sprite("hourglass"), new Color(.67f, .92f, 1f, .75f), .45f).transform.SetParent(art.transform, true);
        var field = art.gameObject.AddComponent<BorrowField>();
        field.owner = p; field.skill = s; field.growth = TimeSkillGrowth.For(p); field.initialRadius = scale; field.initialScale = art.transform.localScale;
        field.remaining = (s.IsEmpowered ? 4f : 3f) + TimeWardrobe.TimeStopBonus(p); field.Resize(); active.Add(field);
        // Scanning right away catches shots already inside the circle at cast time.
        field.Scan(); return field;
    }
    private void Resize()
    {
        // The radius grows 1% per caught shot in the run: 20 caught gives 0.92 × 1.2 ≈ 1.1. An
        // orthographic camera of size 5 and aspect above 1 caps it at 2.
        var next = initialRadius * (1f + .01f * growth.Caught);
        if (view == null || !view.isActiveAndEnabled) view = Camera.main;
        if (view != null && view.orthographic) next = Mathf.Min(next, .4f * view.orthographicSize * Mathf.Min(1f, view.aspect));
        // Skipping near-equal radii avoids rescaling the transform every step.
        if (Mathf.Approximately(radius, next)) return;
        radius = next; transform.localScale = initialScale * (radius / initialRadius);
    }
    private void Scan()
    {
        int count;
        while ((count = Physics2D.OverlapCircleNonAlloc(transform.position, radius, nearby)) == nearby.Length) System.Array.Resize(ref nearby, nearby.Length * 2);
        for (int i = 0; i < count; ++i) if (nearby[i] != null) TryCatch(nearby[i].GetComponentInParent<Projectile>());
    }
    private bool TryCatch(Projectile shot)
    {
        if (shot == null || !shot.isActiveAndEnabled || !shot.gameObject.activeInHierarchy || shot.attackBox == null || FoldGateProjectileTag.IsProtectedFromBorrow(shot) || !CanBorrow(shot.attackBox.atkInfo))
            return false;
        // The shot is tagged as claimed before it is taken.
        FoldGateProjectileTag.MarkClaimedByBorrow(shot);
        caught.Add(BorrowedShot.Take(shot, owner)); growth.Caught++; Resize(); return true;
    }
    /// <summary>
    /// Shots aimed at either ally or enemy hitboxes can be caught.
    /// </summary>
    private static bool CanBorrow(AttackInfo hit) { return hit != null && hit.targetNames != null && (hit.targetNames.Contains(Globals.allyHBStr) || hit.targetNames.Contains(Globals.enemyHBStr)); }
    /// <summary>
    /// The first live field containing the orb adopts it as a BorrowedShot. Returns false if none
    /// does.
    /// </summary>
    internal static bool CatchReturn(ChaosReturnOrb orb, int damage, Vector2 direction)
    {
        foreach (var field in active)
        {
            if (field.ended || field.owner == null || field.owner.IsDead || ((Vector2)(orb.transform.position - field.transform.position)).sqrMagnitude > field.radius * field.radius)
                continue;
            var caughtOrb = orb.gameObject.AddComponent<BorrowedShot>();
            caughtOrb.FromReturn(field.owner, damage, direction);
            field.caught.Add(caughtOrb); field.growth.Caught++; field.Resize(); return true;
        }
        return false;
    }
    internal static bool Intercept(Attack attack)
    {
        if (active.Count == 0 || !CanBorrow(attack.atkInfo)) return false;
        var projectile = attack.GetComponentInParent<Projectile>(); if (projectile == null) return false;
        foreach (var field in active)
        {
            if (field.ended || field.owner == null || field.owner.IsDead)
                continue;
            // The first live field whose circle holds the projectile and accepts it claims it.
            // True tells the caller to skip the contact.
            if (((Vector2)(projectile.transform.position - field.transform.position)).sqrMagnitude <= field.radius * field.radius && field.TryCatch(projectile))
                return true;
        }
        return false;
    }
    private void FixedUpdate()
    {
        if (ended) return;
        // Owner loss ends the field without launching, and OnDestroy then destroys the held shots.
        if (owner == null || owner.IsDead) { Release(false); return; }
        if (ChaosTimeStop.Active) return;
        // The countdown pauses during a time stop. Otherwise the field resizes and rescans each
        // step until time runs out.
        remaining -= Time.fixedDeltaTime; if (remaining <= 0f) Release(true); else { Resize(); Scan(); }
    }
    private bool releasedKey;
    private void Update()
    {
        if (ended || owner == null || owner.inputDevice == null || ChaosTimeStop.Active || skill.skillSlot < 0)
            return;
        string name = "Skill" + skill.skillSlot;
        if (!owner.inputDevice.GetButton(name)) releasedKey = true;
        // The key must be released once after casting, so the casting press cannot trigger the
        // relic's early release.
        if (releasedKey && owner.inputDevice.GetButtonDown(name) && TimeRelics.Has(owner, "TimeReverseSpring")) Release(true);
    }
    internal void Release(bool launch)
    {
        // The ended flag keeps Release to a single run.
        if (ended) return; ended = true; active.Remove(this);
        // Launched shots are cleared from the list so OnDestroy does not destroy them.
        if (launch && owner != null && !owner.IsDead) { foreach (var shot in caught) if (shot != null) shot.Launch(); if (caught.Count > 0) SoundManager.PlayWithDistAndSPR("ImpactReflect", transform.position, .7f); caught.Clear(); }
        Destroy(gameObject);
    }
    private void OnDestroy() { active.Remove(this); foreach (var shot in caught) if (shot != null) Destroy(shot.gameObject); }
}

[HarmonyPatch(typeof(Attack), "OnTriggerEnter2D")]
internal static class BorrowContact
{
    private static bool Prefix(Attack __instance)
    {
        // HorizonShots is checked first. BorrowField is asked only if HorizonShots did not
        // intercept, and either interception skips the original contact.
        return !HorizonShots.Intercept(__instance) && !BorrowField.Intercept(__instance);
    }
}
