/*
 * Holds a captured entity at a movable center point, hides its sprite and shadow behind a
 * silhouette that slides to the center and shrinks, drains a held player's health, and restores
 * the entity on release. Begin attaches the component and starts the freeze. FollowCenter drags
 * the entity along when the center moves. LateUpdate decides each frame whether the hold should
 * end, then runs the health drain, the trial ejection and the silhouette animation. Release undoes
 * the freeze and also runs from OnDisable and OnDestroy.
 */
using UnityEngine;
using static TelveNia.TimeSkillIds;

namespace TelveNia
{
    internal sealed class SingularityCapture : MonoBehaviour
    {
        private ClockElderTrial trial; internal GenesisSupernovaField Host { get; private set; }
        private Entity actor; private SpriteRenderer body, shadow, echo;
        private bool bodyWasVisible, shadowWasVisible,held;
        private Vector2 entry, core, visualStart;
        private Vector3 imageScale;
        private float age, drainTimer, captivity; private bool hurtboxWasEnabled;
        internal bool Holding => held;
        /// <summary>
        /// An entity that already has a capture gets that capture back, so freezes never stack. The
        /// freeze is keyed by this component's instance ID, and Release uses the same ID to undo
        /// it. Returns null when a non-player hold fails.
        /// </summary>
        internal static SingularityCapture Begin(GenesisSupernovaField host, Entity target, Vector2 center, ClockElderTrial trial = null)
        {
            SingularityCapture current = target.GetComponent<SingularityCapture>();
            if (current) return current;
            SingularityCapture capture = target.gameObject.AddComponent<SingularityCapture>();
            capture.trial = trial; capture.Host = host; capture.actor = target; capture.core = center; capture.entry = target.transform.position;
            capture.body = target.spriteRenderer; capture.shadow = target.shadowSprite;
            if (target is Player player)
            {
                PlayerCoreFreeze.Hold(player, capture.GetInstanceID());
                capture.held = true;
                // Records whether the hurtbox was on, so Release only turns back on one that it
                // turned off.
                capture.hurtboxWasEnabled = player.hurtBoxCollider && player.hurtBoxCollider.enabled;
                if (capture.hurtboxWasEnabled) player.hurtBoxCollider.enabled = false;
            }
            else capture.held = ChaosTimeStop.HoldActorIndividual(target, capture.GetInstanceID(), false);
            // Destroying here leads to Release through OnDestroy, which returns at once because
            // held is false.
            if (!capture.held) { Destroy(capture); return null; }
            SpriteRenderer imageSource = capture.body;
            if (imageSource)
            {
                capture.bodyWasVisible = imageSource.enabled; capture.visualStart = imageSource.transform.position; capture.imageScale = imageSource.transform.lossyScale;
                // The silhouette copies the sprite's world position and world scale before the
                // real sprite is hidden.
                capture.echo = Art("Event horizon silhouette", capture.visualStart, imageSource.sprite, imageSource.color, 1f);
                capture.echo.sharedMaterial = imageSource.sharedMaterial;
                capture.echo.flipX = imageSource.flipX; capture.echo.flipY = imageSource.flipY;
                capture.echo.sortingLayerName = "Overlay"; capture.echo.sortingOrder = 9;
                capture.echo.transform.localScale = capture.imageScale;
                imageSource.enabled = false;
            }
            if (capture.shadow) { capture.shadowWasVisible = capture.shadow.enabled; capture.shadow.enabled = false; }
            if (target.rigidbody2D) { target.rigidbody2D.velocity = Vector2.zero; target.rigidbody2D.position = center; }
            target.transform.position = center;
            return capture;
        }
        internal void FollowCenter(Vector2 next)
        {
            // Moves smaller than 0.001 units are ignored, because the check compares the squared
            // distance against 1e-6.
            if (!held || !actor || (next - core).sqrMagnitude < .000001f) return;
            core = next;
            if (actor.rigidbody2D) actor.rigidbody2D.position = core;
            actor.transform.position = core;
        }
        private void LateUpdate()
        {
            if (!held) return;
            // The hold ends when the owner stops holding the core. The owner is the trial if one
            // was given, otherwise the host. It also ends when the actor is gone or dead, or is a
            // boss in a protected phase.
            if (!(trial ? trial.HoldingCore : Host && Host.HoldingCore) || !actor || !actor.health || actor.health.CurrentHealthValue <= 0 ||
                BossSafetyHelper.IsBossOrMiniBoss(actor) && BossSafetyHelper.IsInProtectedPhaseOrState(actor)) { Release(); return; }
            if (BossSafetyHelper.IsBossOrMiniBoss(actor))
            {
                actor.transform.position = core;
                if (actor.rigidbody2D) actor.rigidbody2D.position = core;
            }
            // The sprite and shadow are hidden again every frame, so other code that turns them
            // back on has no visible effect.
            if (body) body.enabled = false;
            if (shadow) shadow.enabled = false;
            // While a time stop is active, the drain, the ejection timer and the silhouette
            // animation all pause.
            if (ChaosTimeStop.Active) return;
            if (actor is Player && (trial || !Host.Veiled) && !ArcanaTestPanel.Invincible)
            {
                drainTimer += Time.deltaTime;
                // The loop catches up when a frame lasts longer than a second. The drain never
                // takes the last point of health. For example, in the trial, health 10 loses
                // min(25, 9) = 9 and is left at 1.
                while (drainTimer >= 1f)
                {
                    drainTimer -= 1f;
                    if (actor.health.CurrentHealthValue > 1)
                    {
                        int damage = Mathf.Min(trial ? 25 : 1, actor.health.CurrentHealthValue - 1);
                        actor.health.CurrentHealthValue -= damage;
                        if (trial) trial.CoreNumber(core, damage);
                    }
                }
            }
            if (trial && actor is Player player)
            {
                captivity += Time.deltaTime;
                // The new exit point is 7.5 units from the core, away from where the player
                // entered. When entry equals core, the direction falls back to down, so core (0,0)
                // gives (0,-7.5).
                if (captivity >= 3.05f)
                {
                    Vector2 direction = entry - core;
                    if (direction.sqrMagnitude < .01f) direction = Vector2.down;
                    entry = core + direction.normalized * 7.5f;
                    trial.Ejected(player);
                    Release();
                    ChaosBurst.Spawn(entry, 8);
                    return;
                }
            }
            if (!echo) return;
            // The shrink lasts 0.24 s. At age 0.12 the ease is 0.5, so the silhouette sits halfway
            // along its path at 0.5175 of its starting scale.
            if (age >= .24f) { echo.enabled = false; return; }
            age += Time.deltaTime;
            float ease = Mathf.SmoothStep(0f, 1f, age / .24f);
            echo.transform.position = Vector2.Lerp(visualStart, core, ease);
            echo.transform.localScale = imageScale * Mathf.Lerp(1f, .035f, ease);
        }
        internal void Release(bool evaporated = false)
        {
            // held is cleared first, so the call from OnDestroy that follows Destroy(this) returns
            // at once.
            if (!held) return; held = false;
            if (actor is Player player) { PlayerCoreFreeze.Release(player, GetInstanceID());
                if (hurtboxWasEnabled && player.hurtBoxCollider) player.hurtBoxCollider.enabled = true; }
            else ChaosTimeStop.ReleaseArea(actor, GetInstanceID());
            if (body) body.enabled = bodyWasVisible; if (shadow) shadow.enabled = shadowWasVisible;
            if (echo) Destroy(echo.gameObject);
            // Position is restored only for a living actor that is not a boss in a protected
            // phase.
            if (actor && actor.health && actor.health.CurrentHealthValue > 0 &&
                (!BossSafetyHelper.IsBossOrMiniBoss(actor) || !BossSafetyHelper.IsInProtectedPhaseOrState(actor)))
            {
                if (actor.rigidbody2D) { actor.rigidbody2D.position = entry; actor.rigidbody2D.velocity = Vector2.zero; }
                actor.transform.position = entry;
                if (evaporated && actor.gameObject.activeInHierarchy)
                {
                    // A player that is not a clone gets a 4D recording, unless its controller is
                    // busy. Other entities, clone players included, get an afterimage.
                    if (actor is Player evaporatedPlayer && !TimeClone.IsClone(evaporatedPlayer))
                    {
                        if (!FourDController.IsBusy(evaporatedPlayer))
                            FourDController.For(evaporatedPlayer).BeginRecording(FourDSpaceState.Waves(false, false, false));
                    }
                    else TemporalAfterimage.Record(actor);
                }
            }
            Destroy(this);
        }
        private void OnDisable() => Release();
        private void OnDestroy() => Release();
    }
}
