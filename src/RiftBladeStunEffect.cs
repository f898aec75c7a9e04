/*
 * Freezes one actor through a ChaosTimeStop individual hold, using the component's instance ID as
 * the token. The hold ends when the time runs out, the target is gone or enters a protected boss
 * phase, or the scene changes. Release clears holding before releasing, so calls from Update,
 * OnDisable and OnDestroy return the token only once.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    internal sealed class RiftBladeStunEffect : MonoBehaviour
    {
        private Entity target;
        private float expiresAt;
        private int holdToken;
        private bool holding;
        private Scene activeScene;

        internal static void Apply(Entity target, float duration)
        {
            if (target == null || duration <= 0f || BossSafetyHelper.IsInProtectedPhaseOrState(target)) return;
            var existing = target.GetComponent<RiftBladeStunEffect>();
            if (existing != null)
            {
                // A repeat stun never extends a boss or mini-boss. Other targets keep the later of
                // the two expiry times.
                if (BossSafetyHelper.IsBossOrMiniBoss(target)) return;
                existing.expiresAt = Mathf.Max(existing.expiresAt, Time.time + duration);
                return;
            }
            var effect = target.gameObject.AddComponent<RiftBladeStunEffect>();
            effect.target = target;
            effect.expiresAt = Time.time + duration;
            effect.holdToken = effect.GetInstanceID();
            effect.activeScene = SceneManager.GetActiveScene();
            effect.holding = ChaosTimeStop.HoldActorIndividual(target, effect.holdToken, false);
        }

        private void Update()
        {
            // If the hold was not granted, there is nothing to release.
            if (!holding) { Destroy(this); return; }
            if (target == null || Time.time >= expiresAt ||
                BossSafetyHelper.IsInProtectedPhaseOrState(target) ||
                SceneManager.GetActiveScene() != activeScene)
            { Release(); Destroy(this); }
        }

        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }

        private void Release()
        {
            if (!holding) return;
            holding = false;
            // ReferenceEquals skips Unity's destroyed-object null, so the token is still released
            // after the target's object is destroyed.
            if (!ReferenceEquals(target, null)) ChaosTimeStop.ReleaseArea(target, holdToken);
        }
    }
}
