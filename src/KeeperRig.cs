/*
 * The Clock Elder's body and beat. KeeperRig draws the elder from the time keeper NPC's own
 * standing sprite hung on a small rig: the body sits under a root at the feet, and each ElderPose
 * leans, stretches, lifts and shifts that root by normalised time. Glass and Stand are the NPC's
 * hourglass and standing sprites. KeeperRhythm counts the time an actor spends unguarded and
 * reports each time a full interval of it has passed.
 */
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

internal sealed class KeeperRig
{
    /// <summary>
    /// Found on the first LoopNpc and kept; the lookup runs again while either is missing or
    /// destroyed.
    /// </summary>
    private static Sprite glass, stand;
    private readonly Transform root;
    private readonly SpriteRenderer body;
    internal static Sprite Glass { get { if (glass == null) Find(); return glass; } }
    internal static Sprite Stand { get { if (stand == null) Find(); return stand; } }
    private static void Find()
    {
        var loops = Resources.FindObjectsOfTypeAll<LoopNpc>();
        if (loops.Length == 0) return;
        if (stand == null && loops[0].sprite != null) stand = loops[0].sprite.sprite;
        // The hourglass is the sprite held under the NPC's hourglassTrans; its floor shadow is
        // skipped.
        var holder = AccessTools.Field(typeof(LoopNpc), "hourglassTrans")?.GetValue(loops[0]) as Transform;
        if (glass != null || holder == null) return;
        foreach (var part in holder.GetComponentsInChildren<SpriteRenderer>(true))
            if (part.sprite != null && part.name != "NpcHourglassShadowSprite") { glass = part.sprite; return; }
    }
    internal KeeperRig(Transform parent, SpriteRenderer reference, int sortingOrder)
    {
        root = new GameObject("Time keeper").transform;
        root.SetParent(parent, false);
        body = new GameObject("Keeper body").AddComponent<SpriteRenderer>();
        body.transform.SetParent(root, false);
        if (reference != null)
        {
            if (reference.sprite != null) stand = reference.sprite;
            body.sortingLayerID = reference.sortingLayerID;
            body.sharedMaterial = reference.sharedMaterial;
            // The body keeps the NPC's size and its height above the NPC's feet, so pivoting the
            // root turns it about the feet.
            var size = reference.transform.lossyScale;
            body.transform.localScale = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), 1);
            if (reference.transform.parent != null) body.transform.localPosition = new Vector3(0, reference.transform.position.y - reference.transform.parent.position.y, 0);
        }
        body.sprite = Stand;
        body.sortingOrder = sortingOrder;
        Hide();
    }
    internal void Hide() { body.enabled = false; }
    /// <summary>
    /// lean is in degrees toward the facing side (negative leans back), stretch scales the body's
    /// height, and lift and shift move the feet up and forward. Rest breathes and Dizzy sways over
    /// a repeating t; the other poses run once as t goes from 0 to 1, and Bow holds its bow at 1.
    /// </summary>
    internal void Draw(Vector2 feet, bool left, ElderPose pose, float t)
    {
        float k = Mathf.Clamp01(t), wave = Mathf.Sin(2 * Mathf.PI * t), arc = Mathf.Sin(Mathf.PI * k);
        float lean = 0, stretch = 1, lift = 0, shift = 0;
        switch (pose)
        {
            case ElderPose.Rest: stretch = 1 + .025f * wave; break;
            case ElderPose.Stride: lean = 6; lift = .06f * Mathf.Abs(wave); break;
            case ElderPose.Raise: lean = -5 * k; stretch = 1 + .07f * k; break;
            case ElderPose.Cast: lean = 12 * (1 - k); shift = .12f * (1 - k); break;
            case ElderPose.Kneel: lean = 8 * k; stretch = 1 - .2f * Mathf.SmoothStep(0, 1, k); break;
            case ElderPose.Rush: lean = 18; stretch = .94f; shift = .08f; break;
            case ElderPose.Dizzy: lean = 11 * wave; break;
            case ElderPose.Invoke: stretch = 1 + .06f * k; lift = .12f * arc; break;
            case ElderPose.Recoil: lean = -15 * (1 - k); shift = -.15f * (1 - k); break;
            case ElderPose.Bow: lean = 26 * Mathf.SmoothStep(0, 1, k); break;
            case ElderPose.Cut: lean = Mathf.Lerp(-10, 22, Mathf.SmoothStep(0, 1, k)); shift = .1f * k; break;
            case ElderPose.Rise: lift = .3f * arc; stretch = 1 + .05f * arc; break;
        }
        // The NPC's sprite faces left, so it is mirrored when facing right.
        float facing = left ? -1 : 1;
        root.position = feet + new Vector2(facing * shift, lift);
        root.rotation = Quaternion.Euler(0, 0, -facing * lean);
        root.localScale = new Vector3(1, stretch, 1);
        body.flipX = !left;
        body.enabled = true;
    }
}

/// <summary>
/// One per guarded actor: the keeper's heart for a phase, or one elder mirror. Protect puts the
/// actor's guard (no stagger, no knockback) on or off. Unguarded time carries over between
/// guards, so a mirror's short pauses add up until one of them is cut short.
/// </summary>
internal sealed class KeeperRhythm
{
    private readonly BoolVarStatMod guard = new BoolVarStatMod("TelveNia.KeeperRhythm", true, 10);
    private bool guarded;
    private float open;
    internal void Protect(Entity actor, bool on)
    {
        if (guarded == on) return;
        guarded = on;
        if (actor == null || actor.health == null) return;
        if (on) { actor.health.ignoreHurtVarStat.AddMod(guard); actor.health.ignoreKnockbackVarStat.AddMod(guard); }
        else { actor.health.ignoreHurtVarStat.RemoveMod(guard); actor.health.ignoreKnockbackVarStat.RemoveMod(guard); }
    }
    /// <summary>
    /// A guarded or invulnerable actor gathers nothing. Otherwise dt is added, and once an
    /// interval has been gathered it is spent and the answer is true for that one call.
    /// </summary>
    internal bool Advance(Entity actor, float dt, float interval)
    {
        if (guarded || actor == null || actor.health == null || actor.health.invulnerable) return false;
        open += dt;
        if (open < interval) return false;
        open -= interval;
        return true;
    }
}
