/*
 * Finds breakable scenery near a point, picks the prop a ray is aimed at, and damages props along
 * a swept segment. Collect fills a list from a physics overlap query, keeping only props that pass
 * Valid. AimedProp and Strike borrow lists from a static pool and return them cleared in finally,
 * so a nested call gets its own list. Hit turns a skill's attack info into fixed-damage hits on a
 * prop's health.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

internal static class SceneryHits
{
    private static readonly int SceneryMask = LayerMask.GetMask("Destructible", "Enemy", "Default", "Obstacle");
    /// <summary>
    /// Shared by every Collect call and grown in place, so later queries start with the larger
    /// size.
    /// </summary>
    private static Collider2D[] colliders = new Collider2D[48];
    private static readonly Stack<List<Entity>> buffers = new Stack<List<Entity>>();

    /// <summary>
    /// Accepts only live, active Destructibles with an enabled hurtbox and health that is not
    /// invulnerable and above zero.
    /// </summary>
    internal static bool Valid(Entity e)
    {
        if (e == null || e is not Destructible destructible || destructible.destroyed || !e.gameObject.activeInHierarchy) return false;
        Collider2D hurtbox = e.hurtBoxCollider;
        Health health = e.health;
        return hurtbox != null && hurtbox.isActiveAndEnabled && health != null && !health.invulnerable && health.CurrentHealthValue > 0;
    }

    internal static void Collect(List<Entity> dest, Vector2 center, float radius)
    {
        // A full buffer may mean results were cut off, so the query is repeated with double the
        // capacity (48, 96, 192...) until fewer results come back than fit.
        int count;
        while ((count = Physics2D.OverlapCircleNonAlloc(center, radius, colliders, SceneryMask)) == colliders.Length) System.Array.Resize(ref colliders, colliders.Length * 2);
        for (int i = 0; i < count; i++)
        {
            Collider2D collider = colliders[i];
            // Slots are cleared as they are read so the shared array keeps no colliders alive
            // between queries.
            colliders[i] = null;
            if (collider == null) continue;
            // Hits on child colliders resolve to the owning prop, and the Contains check stops a
            // prop with several colliders from being added twice.
            Destructible scenery = collider.GetComponentInParent<Destructible>();
            if (Valid(scenery) && !dest.Contains(scenery)) dest.Add(scenery);
        }
    }

    internal static Entity AimedProp(Vector2 origin, Vector2 direction, float reach)
    {
        List<Entity> found = buffers.Count == 0 ? new List<Entity>() : buffers.Pop();
        try
        {
            // The circle is centred halfway along the reach with radius reach/2 + 0.5, covering
            // both the origin and the far end.
            Collect(found, origin + direction * reach * .5f, reach * .5f + .5f);
            Entity result = null;
            float closest = reach;
            foreach (Entity entity in found)
            {
                Bounds bounds = entity.hurtBoxCollider.bounds;
                bounds.Expand(new Vector3(.18f, .18f, .5f));
                // The ray is placed at the bounds' own depth so the 3D box test behaves as a 2D
                // one; an origin inside the padded box counts as distance 0.
                Ray ray = new Ray(new Vector3(origin.x, origin.y, bounds.center.z), direction);
                float distance;
                if (bounds.Contains(ray.origin)) distance = 0f;
                else if (!bounds.IntersectRay(ray, out distance)) continue;
                // Keeps the closest prop within reach whose line from the origin passes the
                // upper-wall check; because of <=, a later prop at an equal distance replaces an
                // earlier one.
                if (distance >= 0f && distance <= closest && Globals.CheckLine(origin, origin + direction * distance, ChaosCollisions.layerUpperWall))
                {
                    closest = distance;
                    result = entity;
                }
            }
            return result;
        }
        finally
        {
            found.Clear();
            buffers.Push(found);
        }
    }

    internal static bool Strike(Player caster, Vector2 from, Vector2 to, float width, string skill, int level, int damage, HashSet<Entity> struck = null, bool firstOnly = false, AttackInfo template = null, Vector2? sightFrom = null)
    {
        List<Entity> candidates = buffers.Count == 0 ? new List<Entity>() : buffers.Pop();
        try
        {
            Vector2 delta = to - from;
            float distance = delta.magnitude;
            // The query circle covers the segment's midpoint out to half its length plus the
            // width.
            Collect(candidates, (from + to) * .5f, distance * .5f + width);

            bool hit = false;
            Entity nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Entity scenery in candidates)
            {
                if (!Valid(scenery) || (struck != null && struck.Contains(scenery))) continue;
                Bounds bounds = scenery.hurtBoxCollider.bounds;
                // Each prop must pass a line check from sightFrom, or from the start when it is
                // null, to the point of its box nearest the start.
                Vector2 contact = bounds.ClosestPoint(from);
                if (!Globals.CheckLine(sightFrom ?? from, contact, ChaosCollisions.layerUpperWall)) continue;
                float contactDistance = 0f;
                // A prop within width of the start is hit with contact distance 0; otherwise a
                // zero-length strike skips it, and a longer one needs the ray to meet the box
                // grown by width on each side within the segment length.
                if ((contact - from).sqrMagnitude > width * width)
                {
                    if (distance <= .001f) continue;
                    bounds.Expand(new Vector3(width * 2f, width * 2f, 1f));
                    Ray ray = new Ray(new Vector3(from.x, from.y, bounds.center.z), delta.normalized);
                    if (!bounds.IntersectRay(ray, out contactDistance) || contactDistance > distance) continue;
                }
                // In first-only mode nothing is hit inside the loop; only the prop with the
                // smallest contact distance is hit after it.
                if (firstOnly)
                {
                    if (contactDistance < nearestDistance)
                    {
                        nearestDistance = contactDistance;
                        nearest = scenery;
                    }
                    continue;
                }
                if (struck != null) struck.Add(scenery);
                Hit(caster, scenery, from, skill, level, damage, template);
                hit = true;
            }
            if (nearest != null)
            {
                Hit(caster, nearest, from, skill, level, damage, template);
                hit = true;
            }
            // True when at least one prop was hit.
            return hit;
        }
        finally
        {
            candidates.Clear();
            buffers.Push(candidates);
        }
    }

    internal static void Hit(Player caster, Entity prop, Vector2 from, string id, int level, int damage, AttackInfo template = null)
    {
        if (caster == null || !Valid(prop)) return;
        // The template, or the caster's skill info, is copied with damage fixed at no less than 1,
        // no hit stun and no overdrive progress, aimed at the hurtbox centre.
        AttackInfo attack = new AttackInfo(template ?? AttackInfo.GetInfo(caster, caster.skillCategory, id, level, false))
        {
            entity = caster,
            gameObject = caster.gameObject,
            attackerPosition = from,
            targetPosition = prop.hurtBoxCollider.bounds.center,
            targetObjID = prop.hurtBoxCollider.gameObject.GetInstanceID(),
            damage = Mathf.Max(1, damage),
            isDamageOverride = true,
            canHitStun = false,
            odProgMultiplier = 0f
        };
        prop.health.TakeDamage(attack, caster, true);
    }
}
