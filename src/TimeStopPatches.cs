/*
 * Harmony patches that pause or slow game systems while ChaosTimeStop.Active is set. The run clock
 * still advances, but only at a quarter of its normal rate. Hazard clocks stop entirely, and
 * attacks or damage that ChaosTimeStop judges frozen are skipped. Summon Update/FixedUpdate calls
 * go through ChaosTimeStop.CaptureSummon, and enable/disable callbacks of root types are either
 * suppressed or queued. While a burst is being flushed, Health's damage announcements are blocked
 * so that repeated hits are not announced twice.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    [HarmonyPatch(typeof(GameController), nameof(GameController.HandleTimeUpdate))]
    internal static class StoppedRunClock
    {
        /// <summary>
        /// Harmony carries __state from this prefix to the postfix, so both clocks are read before
        /// the original method advances them.
        /// </summary>
        static void Prefix(out Vector2 __state)
        {
            __state = new Vector2(GameController.levelTime, GameController.totalTime);
        }

        static void Postfix(Vector2 __state)
        {
            // Outside a time stop the clocks keep the full advance made by the original method.
            if (!ChaosTimeStop.Active) return;
            // Lerp from the old value toward the new one keeps a quarter of this frame's advance.
            // For example, if levelTime goes from 10 to 10.4, it is set to 10 + 0.25 × 0.4 = 10.1.
            float blend = 0.25f;
            GameController.levelTime = Mathf.Lerp(__state.x, GameController.levelTime,
                blend);
            GameController.totalTime = Mathf.Lerp(__state.y, GameController.totalTime,
                blend);
        }
    }

    [HarmonyPatch(typeof(ChaosReturnOrb), "Update")]
    internal static class TimeStopOrb
    {
        /// <summary>
        /// When CaptureSummon returns false, Harmony skips the orb's original Update for this
        /// frame.
        /// </summary>
        static bool Prefix(ChaosReturnOrb __instance) =>
            ChaosTimeStop.CaptureSummon(__instance);
    }

    [HarmonyPatch(typeof(Player.ProjectileAttackState),
        nameof(Player.ProjectileAttackState.FireProjectile))]
    internal static class TimeStopProjectileLaunch
    {
        /// <summary>
        /// Runs after the projectile has been fired, so Recapture receives the projectile that was
        /// just launched.
        /// </summary>
        static void Postfix(Projectile projectile) =>
            ChaosTimeStop.Recapture(projectile);
    }

    [HarmonyPatch]
    internal static class TimeStopSummonSpawn
    {
        static bool Prefix(MonoBehaviour __instance) =>
            ChaosTimeStop.CaptureSummon(__instance);

        /// <summary>
        /// Patches every type in Entity's assembly that passes IsSummon, covering only the
        /// parameterless Update and FixedUpdate each type declares itself. The set makes sure each
        /// method is yielded only once.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            var seen = new HashSet<MethodInfo>();
            foreach (var type in typeof(Entity).Assembly.GetTypes())
            {
                if (!ChaosTimeStop.IsSummon(type)) continue;
                foreach (var name in new[] { "Update", "FixedUpdate" })
                {
                    var method = type.GetMethod(name,
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.DeclaredOnly,
                        null, System.Type.EmptyTypes, null);
                    if (method != null && seen.Add(method)) yield return method;
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class TimeStopLifecycle
    {
        /// <summary>
        /// Skips the object's own OnEnable/OnDisable only when ChaosTimeStop itself is toggling
        /// that exact instance.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance) =>
            __instance != ChaosTimeStop.changingEnabled;

        static void Postfix(MonoBehaviour __instance, MethodBase __originalMethod)
        {
            // When no toggle from ChaosTimeStop is in progress, every OnEnable hands the object to
            // Queue, even when no time stop is active.
            if (ChaosTimeStop.changingEnabled == null &&
                __originalMethod.Name == "OnEnable")
                ChaosTimeStop.Queue(__instance);
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            var seen = new HashSet<MethodInfo>();
            foreach (var type in typeof(Entity).Assembly.GetTypes())
            {
                // Entity is patched as well as every type that passes IsRoot.
                if (!ChaosTimeStop.IsRoot(type) && type != typeof(Entity)) continue;
                foreach (var name in new[] { "OnEnable", "OnDisable" })
                {
                    var method = type.GetMethod(name, BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.Instance |
                        BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                    if (method != null && seen.Add(method)) yield return method;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.ExecuteAttack))]
    internal static class TimeStopContact
    {
        /// <summary>
        /// Priority.First makes this prefix run before other prefixes on ExecuteAttack.
        /// FrozenAttack is consulted only while a stop is active.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Attack __instance) =>
            !ChaosTimeStop.Active || !ChaosTimeStop.FrozenAttack(__instance);
    }

    [HarmonyPatch(typeof(Hazard), "HandleGlobalTime")]
    internal static class TimeStopHazardClock
    {
        /// <summary>
        /// While a stop is active, the hazard's global-time handler does not run at all.
        /// </summary>
        static bool Prefix() => !ChaosTimeStop.Active;
    }

    [HarmonyPatch(typeof(Health), nameof(Health.TakeDamage))]
    internal static class TimeStopHostileHit
    {
        /// <summary>
        /// Because of the short-circuit, FrozenDamage is only evaluated during a stop. When it
        /// returns true, TakeDamage is skipped entirely.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Health __instance, AttackInfo givenAttackInfo,
            Entity attackEntity) =>
            !ChaosTimeStop.Active ||
            !ChaosTimeStop.FrozenDamage(givenAttackInfo, attackEntity);
    }

    [HarmonyPatch]
    internal static class TimeStopBurstDedupe
    {
        /// <summary>
        /// All three announcement methods are silenced together while IsFlushingBurst is true.
        /// </summary>
        static bool Prefix() => !ChaosTimeStop.IsFlushingBurst;

        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Health), "AnnounceTakeDamageEnter");
            yield return AccessTools.Method(typeof(Health), "AnnouncePreShieldEvent");
            yield return AccessTools.Method(typeof(Health), "AnnounceTakeDamageEvent");
        }
    }
}
