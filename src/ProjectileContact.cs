/*
 * While an Attack that belongs to a projectile touches something, ProjectileContact records which
 * projectile delivers the hit, so damage hooks reached from that contact (down to
 * AnnounceTakeDamageActual) can find the projectile and its real shooter. A contact marked
 * Reflected has had its damage returned, and the projectile is cancelled when the contact ends.
 * BorrowedProjectileCleanup retires projectiles that were taken over.
 */
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

internal sealed class ProjectileContact
{
    private static ProjectileContact current;
    private Health target;
    internal Projectile Projectile { get; private set; }
    internal bool Reflected;

    /// <summary>
    /// The contact under way when it hits this target, or null when the hit did not come from a
    /// projectile.
    /// </summary>
    internal static ProjectileContact For(Health target, AttackInfo attack)
    {
        ProjectileContact contact = current;
        return contact != null && attack != null && contact.Projectile != null && (contact.target == null || contact.target == target) ? contact : null;
    }

    /// <summary>
    /// The projectile's shooter, looked up as ForesightDecoy does: parentEntity, an Entity above
    /// parentObject, then the attack box's entity. Without a contact, or when none is found, the
    /// given source or the attack's entity.
    /// </summary>
    internal static Entity Source(Entity source, AttackInfo attack, ProjectileContact contact)
    {
        Entity shooter = null;
        if (contact != null)
        {
            Projectile shot = contact.Projectile;
            shooter = shot.parentEntity ?? (shot.parentObject != null ? shot.parentObject.GetComponentInParent<Entity>() : null);
            if (shooter == null && shot.attackBox != null && shot.attackBox.atkInfo != null) shooter = shot.attackBox.atkInfo.entity;
        }
        return shooter ?? source ?? attack?.entity;
    }

    [HarmonyPatch(typeof(Attack), "OnTriggerEnter2D")]
    private static class Record
    {
        /// <summary>
        /// The previous contact is kept in __state, so nested contacts restore it.
        /// </summary>
        private static void Prefix(Attack __instance, Collider2D __0, out ProjectileContact __state)
        {
            __state = current;
            Projectile shot = __instance.GetComponentInParent<Projectile>() ?? (__instance.parentObject != null ? __instance.parentObject.GetComponentInParent<Projectile>() : null);
            if (shot == null) return;
            Entity hit = __0 != null ? __0.GetComponentInParent<Entity>() : null;
            current = new ProjectileContact { Projectile = shot, target = hit != null ? hit.health : null };
        }

        /// <summary>
        /// A reflected projectile is cancelled once its contact is over, as a return orb cancels
        /// a threat.
        /// </summary>
        private static void Finalizer(ProjectileContact __state)
        {
            ProjectileContact done = current; current = __state;
            if (done != null && done != __state && done.Reflected && done.Projectile != null && done.Projectile.isActiveAndEnabled)
                done.Projectile.ResetProjectile();
        }
    }
}

internal static class BorrowedProjectileCleanup
{
    /// <summary>
    /// Called after the projectile was deactivated: any time-stop holds on it are dropped and its
    /// object is destroyed, so it never comes back and plays none of its own hit or expiry effects.
    /// </summary>
    internal static void Retire(Projectile shot)
    {
        if (shot == null) return;
        ChaosTimeStop.ReleaseAllAreas(shot);
        Object.Destroy(shot.gameObject);
    }
}
