/*
 * The Rift Blade's held strike. RiftAssault rides on the attacking player: every 0.14 s it steps
 * the player through a rift beside the next pulled foe, slashes and hits it, and freezes it; after
 * the last foe it returns the player to the start point (with the Rift Spool relic and three foes
 * hit, a ring slash follows) and removes itself. It ends early on the owner's death or a scene
 * change. RiftLift bobs a surviving enemy's sprite up and down after a Rift Blade hit.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia;

internal sealed class RiftAssault : MonoBehaviour
{
    private const float Step = .14f;
    private Player owner;
    private Vector2 start, aim;
    private bool empowered;
    private Scene scene;
    private readonly List<Entity> targets = new List<Entity>();
    private int next, struck;
    private float wait;

    /// <summary>
    /// pulled comes nearest first; an empty list or an assault already running does nothing.
    /// </summary>
    internal static void Begin(Player owner, Vector2 direction, bool empowered, List<Entity> pulled)
    {
        if (owner == null || pulled == null || pulled.Count == 0 || owner.GetComponent<RiftAssault>() != null) return;
        var assault = owner.gameObject.AddComponent<RiftAssault>();
        assault.owner = owner; assault.aim = direction; assault.empowered = empowered; assault.targets.AddRange(pulled);
        assault.start = owner.rigidbody2D.position; assault.scene = SceneManager.GetActiveScene();
        SoundManager.PlayWithDistAndSPR("Teleport", assault.start, .5f);
    }

    private void Update()
    {
        if (owner == null || owner.IsDead || SceneManager.GetActiveScene() != scene) { Destroy(this); return; }
        if ((wait -= Time.deltaTime) > 0f) return;
        wait = Step;
        // Foes that died or stopped counting as targets since the pull are skipped.
        while (next < targets.Count) if (Strike(targets[next++])) return;
        Return(); Destroy(this);
    }

    private bool Strike(Entity e)
    {
        if (!TrialCombat.Target(owner, e) || e.health == null || e.health.CurrentHealthValue <= 0) return false;
        Vector2 from = owner.rigidbody2D.position, center = ChaosReturnOrb.Center(e), dir = center - from;
        dir = dir.sqrMagnitude > .0001f ? dir.normalized : aim;
        // The player lands 0.7 short of the foe, or as near as a rift can reach when that spot is
        // blocked.
        Vector2 land = center - dir * .7f;
        if (!ChaosPlazaElders.IsWalkableFloor(land, null)) land = RiftDashState.FindDestination(from, dir, Vector2.Distance(from, land));
        ChaosBurst.Spawn(from + Vector2.up * .45f, 3);
        owner.movement.EndMovement(); owner.rigidbody2D.position = land;
        RiftBladeState.SpawnSlashArc(center, dir, 4f, ElderContrast.Hostile(owner) ? new Color(1f, .48f, .29f) : Color.white);
        TrialCombat.Hit(owner, e, TimeIds.RiftBlade, empowered ? 18 : 14, land, empowered);
        RiftBladeStunEffect.Apply(e, (empowered ? 3f : 2f) + TimeWardrobe.TimeStopBonus(owner));
        SoundManager.PlayWithDistAndSPR("ImpactChaos", center, .5f);
        struck++;
        return true;
    }

    private void Return()
    {
        ChaosBurst.Spawn(owner.rigidbody2D.position + Vector2.up * .45f, 4);
        owner.movement.EndMovement(); owner.rigidbody2D.position = start;
        ChaosBurst.Spawn(start + Vector2.up * .45f, 6);
        SoundManager.PlayWithDistAndSPR("Teleport", start, .5f);
        if (struck < 3 || !TimeRelics.Has(owner, TimeRelics.Spool)) return;
        // The ring slash: four arcs around the start and a hit on every foe within 2.6 in sight.
        Color tint = ElderContrast.Hostile(owner) ? new Color(1f, .48f, .29f) : Color.white;
        for (int i = 0; i < 4; i++)
        {
            Vector2 d = Quaternion.Euler(0f, 0f, 45f + 90f * i) * Vector3.right;
            RiftBladeState.SpawnSlashArc(start + d * 1.2f, new Vector2(-d.y, d.x), 4f, tint);
        }
        SceneryHits.Strike(owner, start, start, 2.6f, TimeIds.RiftBlade, empowered ? 2 : 1, empowered ? 18 : 14);
        foreach (Entity e in TrialCombat.Nearby(owner, start, 2.6f))
            if (Globals.CheckLine(start, ChaosReturnOrb.Center(e), ChaosCollisions.layerUpperWall))
                TrialCombat.Hit(owner, e, TimeIds.RiftBlade, empowered ? 18 : 14, start, empowered);
        SoundManager.PlayWithDistAndSPR("ImpactChaos", start, .6f);
    }
}

/// <summary>
/// Lifts the enemy's sprite along a 0.55-high arc over 0.42 s; a new hit restarts the arc. The arc
/// stops while time is stopped or the enemy is held, and the sprite goes back to rest at the end.
/// </summary>
internal sealed class RiftLift : MonoBehaviour
{
    private const float Duration = .42f, Height = .55f;
    private Entity actor;
    private Transform sprite;
    private Vector3 rest;
    private float age;

    internal static void Apply(Entity target)
    {
        if (target == null || target.spriteRenderer == null) return;
        var lift = target.GetComponent<RiftLift>();
        if (lift == null)
        {
            lift = target.gameObject.AddComponent<RiftLift>();
            lift.actor = target; lift.sprite = target.spriteRenderer.transform; lift.rest = lift.sprite.localPosition;
        }
        lift.age = 0f;
    }

    private void LateUpdate()
    {
        if (actor == null || sprite == null) { Destroy(this); return; }
        if (ChaosTimeStop.Active || ChaosTimeStop.HeldActor(actor)) return;
        if ((age += Time.deltaTime) >= Duration) { Destroy(this); return; }
        float t = age / Duration;
        sprite.localPosition = rest + Vector3.up * (Height * 4f * t * (1f - t));
    }

    private void OnDestroy() { if (sprite != null) sprite.localPosition = rest; }
}
