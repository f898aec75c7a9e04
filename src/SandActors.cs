/*
 * The registry sand fields read besides their physics scan. Borrowed shots have no collider, so
 * they register themselves here; projectiles and entities a field finds are registered too, so a
 * field keeps finding them while held. Open and Close count the live fields, and when the last
 * one closes, everything but the borrowed shots is dropped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelveNia;

internal static class SandActors
{
    private static int fields;
    private static readonly HashSet<MonoBehaviour> tracked = new HashSet<MonoBehaviour>();

    internal static void Open() { fields++; }
    internal static void Close()
    {
        if (--fields > 0) return;
        fields = 0;
        tracked.RemoveWhere(actor => actor == null || !(actor is BorrowedShot));
    }
    internal static void Track(MonoBehaviour actor) { if (actor != null) tracked.Add(actor); }

    /// <summary>
    /// Adds every live tracked actor within radius of center: entities by their hurt box center,
    /// and only living ones that the owner's sand does not exempt.
    /// </summary>
    internal static void Collect(Vector2 center, float radius, Player owner, HashSet<MonoBehaviour> into)
    {
        tracked.RemoveWhere(actor => actor == null);
        foreach (MonoBehaviour actor in tracked)
        {
            if (!actor.gameObject.activeInHierarchy) continue;
            Entity entity = actor as Entity;
            if (entity != null && (Exempt(entity, owner) || entity.health == null || entity.health.CurrentHealthValue <= 0)) continue;
            Vector2 point = entity != null ? ChaosReturnOrb.Center(entity) : (Vector2)actor.transform.position;
            if ((point - center).sqrMagnitude <= radius * radius) into.Add(actor);
        }
    }

    /// <summary>
    /// The owner's sand never holds the owner, the owner's companions, or a boss in a protected
    /// phase.
    /// </summary>
    internal static bool Exempt(Entity entity, Player owner)
    {
        return entity == owner || BorrowPositionState.Friendly(owner, entity) ||
            (BossSafetyHelper.IsBossOrMiniBoss(entity) && BossSafetyHelper.IsInProtectedPhaseOrState(entity));
    }
}
