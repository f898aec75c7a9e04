/*
 * The echo's stand-in for Player.OnDestroy, which TimeCloneHooks skips for echoes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    partial class TimeClone
    {
        /// <summary>
        /// Takes the echo out of the three lookup maps, detaches its scene and death handlers,
        /// drops its skill stat table and destroys its health bar and crest. Despawn is blocked
        /// from here on.
        /// </summary>
        internal void Cleanup()
        {
            closing = true; defeated = null;
            SceneManager.activeSceneChanged -= OnRoomChanged;
            if (Actor is null) return;
            actors.Remove(Actor);
            if (ids.TryGetValue(Actor.playerID, out TimeClone byId) && byId == this) ids.Remove(Actor.playerID);
            if (Actor.skillCategory != null && categories.Remove(Actor.skillCategory)) StatManager.data["Skills"].Remove(Actor.skillCategory);
            // A Health already destroyed alongside the actor still has its handler removed.
            if (Actor.health is not null) Actor.health.deathEventHandlers -= OnDeath;
            if (bar != null) Destroy(bar.gameObject);
            if (crest != null) Destroy(crest.gameObject);
        }
    }
}
