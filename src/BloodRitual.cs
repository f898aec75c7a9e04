/*
 * Runs a seven-second drain attached to a player. Begin reuses or adds a BloodRitual component,
 * raises the caster's growth count, plays the start effects and launches Tick. Tick calls Siphon
 * once for each whole second after the start. Siphon damages every enemy whose center is inside
 * the camera view and passes the health actually removed to BloodLink.Heal. The coroutine handle
 * in ticking is the only running flag: IsActive reads it, Begin refuses a second cast while it is
 * set, and Stop and Tick's own exits clear it.
 */
using System;
using System.Collections;
using UnityEngine;

namespace TelveNia;

internal sealed class BloodRitual : MonoBehaviour
{
    Player owner;
    Coroutine ticking;

    internal static bool IsActive(Player player)
    {
        var ritual = player.GetComponent<BloodRitual>();
        return ritual != null && ritual.ticking != null;
    }

    internal static void Begin(Player player)
    {
        // A component left over from an earlier cast is reused, so owner is reassigned on every
        // successful cast.
        var ritual = player.GetComponent<BloodRitual>();
        if(ritual == null)
        {
            ritual = player.gameObject.AddComponent<BloodRitual>();
        }
        // A recast during a running drain returns here, before growth is counted or any effect
        // plays.
        if(ritual.ticking != null)
        {
            return;
        }
        ritual.owner = player;
        BloodGrowth.For(player).Increase();
        WardLight.Cast(player, 2, 0.7f);
        ChaosBurst.Spawn((Vector2)player.spriteRenderer.transform.position, 16);
        SoundManager.PlayWithDistAndSPR("ChaosBeamStart", player.transform.position);
        ritual.ticking = ritual.StartCoroutine(ritual.Tick());
    }

    internal static void StopFor(Player player)
    {
        var ritual = player.GetComponent<BloodRitual>();
        if(ritual != null)
        {
            ritual.Stop();
        }
    }

    void OnDisable()
    {
        Stop();
    }

    void Stop()
    {
        if(ticking == null)
        {
            return;
        }
        // The handle is cleared after stopping so IsActive reports false and a later Begin can
        // start a new drain.
        StopCoroutine(ticking);
        ticking = null;
    }

    IEnumerator Tick()
    {
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        var start = Time.time;
        // The first frame passes before any exit, so Begin has stored the handle that an exit
        // clears.
        yield return null;

        // Deadlines are measured from the start time, not summed frame deltas, so tick n fires on
        // the first frame at or after start + n seconds; a frame that passes several deadlines
        // fires those ticks back to back.
        for(int tick = 1; tick <= 7; tick++)
        {
            while(true)
            {
                // Ending early when the owner is gone or dead or the active scene changed, checked
                // before every tick too; ticking is cleared before yield break so the drain counts
                // as finished.
                if(owner == null || owner.health.CurrentHealthValue <= 0 ||
                    !UnityEngine.SceneManagement.SceneManager.GetActiveScene().Equals(scene))
                {
                    ticking = null;
                    yield break;
                }
                if(Time.time >= start + tick)
                {
                    break;
                }
                yield return null;
            }
            Siphon();
        }
        ticking = null;
    }

    void Siphon()
    {
        Vector2 source = ChaosReturnOrb.Center(owner);
        var camera = Camera.main;
        int siphoned = 0;

        // A copy of the enemy collection is iterated, so the collection can change during
        // TakeDamage without disturbing this loop.
        foreach(var candidate in GameController.enemies.ToArray())
        {
            if(candidate == null)
            {
                continue;
            }
            var enemy = candidate.GetComponent<Entity>();
            if(!ChaosReturnOrb.IsEnemy(owner, enemy))
            {
                continue;
            }
            Vector2 target = ChaosReturnOrb.Center(enemy);
            if(!Visible(camera, target))
            {
                continue;
            }
            int before = enemy.health.CurrentHealthValue;
            enemy.health.TakeDamage(new AttackInfo
            {
                entity = owner,
                gameObject = owner.gameObject,
                skillCategory = owner.skillCategory,
                skillID = "PersonalChaosBloodlustDrain",
                isUltimate = true,
                elementType = ElementType.Chaos,
                subElementType = ElementType.Chaos,
                attackerPosition = source,
                targetPosition = target,
                damage = Mathf.Max(1, Mathf.CeilToInt(enemy.health.healthStat.ModifiedValue * 0.10f)),
                isDamageOverride = true,
                canHitStun = false,
                shakeCamera = false,
                odProgMultiplier = 0
            }, owner);

            // Only health actually removed, read before and after the hit, is added to the heal;
            // the clamp keeps the total from going negative.
            int lost = Mathf.Max(0, before - enemy.health.CurrentHealthValue);
            if(lost > 0)
            {
                BloodChain.EmitWire(target, source, true);
                ChaosBurst.Spawn(target, 4);
                siphoned += lost;
            }
        }
        BloodLink.Heal(owner, siphoned);
    }

    /// <summary>
    /// Viewport x and y run from 0 to 1 across the screen and z &gt;= 0 rules out points behind the
    /// camera; with no main camera nothing is visible and the tick drains nothing.
    /// </summary>
    static bool Visible(Camera camera, Vector2 target)
    {
        if(camera == null)
        {
            return false;
        }
        var view = camera.WorldToViewportPoint(target);
        return view.z >= 0f && view.x >= 0f && view.x <= 1f && view.y >= 0f && view.y <= 1f;
    }
}
