/*
 * Keeps temporary fields and falling projectiles from advancing during a time stop. Types lists
 * game component types whose FixedUpdate, Update and LateUpdate each get a Harmony prefix; the
 * original runs only when ChaosTimeStop.CaptureSummon returns true. DestroyAfter gives timed
 * removal whose countdown pauses while time is stopped. MeteorStrike.DropMeteor calls made during
 * a stop are held on a PendingMeteorDrop and replayed once time resumes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace TelveNia
{
    // 时停期间冻结区域与投射物的计时。
    internal static class TimeFields
    {
        private static HashSet<System.Type> Discover()
        {
            HashSet<System.Type> found = new HashSet<System.Type>();
            found.Add(typeof(CastingCircle));
            found.Add(typeof(MeteorRain)); found.Add(typeof(MeteorStrike)); found.Add(typeof(MeteorRainCloud));
            found.Add(typeof(ChaosDrop)); found.Add(typeof(BoulderDrop));
            return found;
        }

        internal static void DestroyAfter(Object target, float seconds)
        {
            GameObject owner = target as GameObject;
            // Coroutines can't start on an inactive object, so components and inactive objects
            // fall back to Unity's plain delayed Destroy, which keeps counting through a time
            // stop.
            if (owner == null || !owner.activeInHierarchy)
            {
                Object.Destroy(target, seconds);
                return;
            }
            FieldExpiry runner = owner.AddComponent<FieldExpiry>();
            runner.StartCoroutine(Wait(target, seconds));
        }

        private static IEnumerator Wait(Object target, float seconds)
        {
            // Frames spent in a time stop don't count: 3 seconds with a 1-second stop in the
            // middle end about 4 seconds later.
            while (seconds > 0f && target != null)
            {
                yield return null;
                if (!ChaosTimeStop.Active) seconds -= Time.deltaTime;
            }
            if (target != null) Object.Destroy(target);
        }
        internal static readonly HashSet<System.Type> Types = Discover();
    }
    // Hosts the expiry coroutine of a temporary field.
    internal sealed class FieldExpiry : MonoBehaviour { }
    // Intercept only the apparent fall event. The fixed damage circle and normal damage path remain untouched.
    [HarmonyLib.HarmonyPatch(typeof(MeteorStrike), "DropMeteor")]
    static class FrozenMeteorDrop
    {
        static bool Prefix(MeteorStrike __instance)
        {
            if (!ChaosTimeStop.Active) return true;
            PendingMeteorDrop pending = __instance.GetComponent<PendingMeteorDrop>();
            // An existing holder is reused, so repeated calls during one stop keep a single
            // pending drop.
            if (pending == null) pending = __instance.gameObject.AddComponent<PendingMeteorDrop>();
            pending.Meteor = __instance;
            return false;
        }
    }
    // Release the held fall event once time resumes; a disabled strike drops its pending reference.
    internal sealed class PendingMeteorDrop : MonoBehaviour
    {
        internal MeteorStrike Meteor;
        private void OnDisable() { Meteor = null; }
        private void Update()
        {
            if (ChaosTimeStop.Active || Meteor == null) return;
            // The reference is cleared before replaying so the drop fires once; time is running by
            // then, so the prefix lets DropMeteor through.
            MeteorStrike meteor = Meteor; Meteor = null; meteor.DropMeteor();
        }
    }

    // Prefix prevents active owned projectiles from advancing. A true return preserves untouched game logic.
    [HarmonyLib.HarmonyPatch]
    static class FreezeFieldUpdate
    {
        static bool Prefix(MonoBehaviour __instance) { return ChaosTimeStop.CaptureSummon(__instance); }
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (System.Type t in TimeFields.Types) foreach (string m in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                // DeclaredOnly limits patching to methods each listed type declares itself; a type
                // without a given method is skipped.
                var method = t.GetMethod(m, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (method != null) yield return method;
            }
        }
    }
}
