/*
 * Draws a ring sized to the pull radius at the center passed to each Refresh. Up to every 0.09 s
 * it also keeps one floor marker on each enemy that RiftBladeState reports as pullable, and
 * destroys markers of enemies no longer reported. The host destroys itself when the owner is gone
 * or dead or the active scene changes. OnDestroy then removes every marker still held.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    internal sealed class RiftBladeFieldVisual : MonoBehaviour
    {
        private Player owner;
        private bool empowered;
        private SpriteRenderer ring;
        /// <summary>
        /// Maps each marked enemy to its marker; seen is the set reported by the latest scan.
        /// </summary>
        private readonly Dictionary<Entity, SpriteRenderer> markers = new Dictionary<Entity, SpriteRenderer>();
        private readonly HashSet<Entity> seen = new HashSet<Entity>();
        private float nextMark;
        private Scene activeScene;

        internal static RiftBladeFieldVisual Create(Player owner, bool empowered)
        {
            GameObject host = new GameObject("RiftBladeChargeField");
            RiftBladeFieldVisual visual = host.AddComponent<RiftBladeFieldVisual>();
            visual.owner = owner;
            visual.empowered = empowered;
            visual.activeScene = SceneManager.GetActiveScene();
            visual.ring = host.AddComponent<SpriteRenderer>();
            visual.ring.sprite = TrialFrames.First("Field", 12);
            TrialFrames.Play(visual.ring, "Field", 12, 1f, true, false);
            visual.ring.color = new Color(.68f, .30f, .98f, .76f);
            visual.ring.sortingLayerName = "FloorDoodad2";
            visual.ring.sortingOrder = 15;
            return visual;
        }

        internal void Refresh(Vector2 center, float radius, bool isEmpowered)
        {
            empowered = isEmpowered;
            transform.position = center;
            if (ring != null && ring.sprite != null && ring.sprite.bounds.size.x > 0f)
                transform.localScale = Vector3.one * (radius * 2f / ring.sprite.bounds.size.x);
            // The ring follows the center on every call, but the marker scan is throttled.
            if (Time.time < nextMark) return;
            nextMark = Time.time + .09f;
            seen.Clear();
            foreach (var actor in RiftBladeState.CollectPullableEnemies(owner, center, radius, isEmpowered))
            {
                seen.Add(actor);
                SpriteRenderer marker;
                if (!markers.TryGetValue(actor, out marker) || marker == null)
                {
                    marker = TimeSkillIds.Art("RiftPullFootMark", actor.transform.position,
                        TrialFrames.First("Mark", 8), new Color(.86f, .48f, 1f, .85f), .95f);
                    marker.sortingLayerName = "FloorDoodad2";
                    marker.sortingOrder = 22;
                    markers[actor] = marker;
                }
                marker.transform.position = actor.transform.position;
            }
            // Stale keys are gathered first because removing from a Dictionary while enumerating
            // it throws.
            var stale = new List<Entity>();
            foreach (var pair in markers)
            {
                // Unity's null check also catches entities destroyed since the last scan.
                if (pair.Key == null || !seen.Contains(pair.Key))
                {
                    if (pair.Value != null) Destroy(pair.Value.gameObject);
                    stale.Add(pair.Key);
                }
            }
            for (int i = 0; i < stale.Count; i++) markers.Remove(stale[i]);
        }

        private void Update()
        {
            if (owner == null || owner.IsDead || SceneManager.GetActiveScene() != activeScene)
                Destroy(gameObject);
        }
        private void OnDestroy()
        {
            foreach (var pair in markers)
                if (pair.Value != null) Destroy(pair.Value.gameObject);
            markers.Clear();
        }
    }
}
