/*
 * Refunds HP lost to hits after a two-second delay while the pact is enabled, through the player's
 * Health component, never above maximum. Refunds wait while ChaosTimeStop is active and are
 * dropped on scene change, disable, destroy or the owner's death. A separate static logger times
 * level generation between OnGenerateBegin and OnGenerateEnd, counting layout attempts in between,
 * and warns about slow room entries. It logs only when TimeSpaceConfig.EnableAtlasDiagnostics is
 * on.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    internal sealed class BorrowedTimeRefundTracker : MonoBehaviour
    {
        private Player owner;
        private Scene activeScene;
        private struct PendingRefund { internal int Amount; internal float ReadyAt; }
        private readonly System.Collections.Generic.List<PendingRefund> pending = new System.Collections.Generic.List<PendingRefund>();
        internal bool PactEnabled { get; set; }
        /// <summary>
        /// Reuses the component already on the player or adds one, and rebinds owner on every call;
        /// a null player yields null.
        /// </summary>
        internal static BorrowedTimeRefundTracker For(Player player)
        { if (player == null) { return null; } BorrowedTimeRefundTracker tracker = player.GetComponent<BorrowedTimeRefundTracker>() ?? player.gameObject.AddComponent<BorrowedTimeRefundTracker>(); tracker.owner = player; return tracker; }
        private void Awake() { this.activeScene = SceneManager.GetActiveScene(); SceneManager.activeSceneChanged += this.OnSceneChanged; }
        private void OnDestroy() { SceneManager.activeSceneChanged -= this.OnSceneChanged; ClearAll(); }
        private void OnDisable() { ClearAll(); }
        private void OnSceneChanged(Scene oldScene, Scene newScene) { this.activeScene = newScene; ClearAll(); }
        internal void ClearAll() { this.pending.Clear(); }
        /// <summary>
        /// Ignored unless the pact is on, the loss is positive and the owner currently has health
        /// above zero. Each hit gets its own entry, so a hit at Time.time 10.0 is refunded at 12.0
        /// or later.
        /// </summary>
        internal void RecordActualHpLoss(int lostHp, AttackInfo hit)
        { if (!this.PactEnabled || lostHp <= 0 || this.owner == null || this.owner.health == null || this.owner.health.CurrentHealthValue <= 0) { return; } this.pending.Add(new PendingRefund { Amount = lostHp, ReadyAt = Time.time + TimeSpaceConfig.BorrowedTimeRefundDelay }); }
        /// <summary>
        /// Walks backwards so RemoveAt never skips an entry. While time-stop is active nothing is
        /// paid, so entries that came due meanwhile are all paid in the first frame after it ends.
        /// </summary>
        private void Update()
        { if (this.pending.Count == 0) { return; } if (this.owner == null || this.owner.health == null || this.owner.health.CurrentHealthValue <= 0) { ClearAll(); return; } if (ChaosTimeStop.Active) { return; } float now = Time.time; for (int i = this.pending.Count - 1; i >= 0; i--) { if (now < this.pending[i].ReadyAt) { continue; } int amount = this.pending[i].Amount; this.pending.RemoveAt(i); RestoreClampedToMax(this.owner.health, amount); } }
        /// <summary>
        /// Returns the HP actually restored. Example: max 100, current 90, amount 25 gives capacity
        /// 10, so 10 is restored and the other 15 is lost. The maximum is the rounded healthStat
        /// value, at least 1.
        /// </summary>
        internal static int RestoreClampedToMax(Health health, int amount)
        { if (health == null || amount <= 0 || health.CurrentHealthValue <= 0) { return 0; } int max = Mathf.Max(1, Mathf.RoundToInt(health.healthStat.ModifiedValue)); int capacity = Mathf.Max(0, max - health.CurrentHealthValue); int restored = Mathf.Min(amount, capacity); if (restored > 0) { health.RestoreHealth(restored, true, false, false, true); } return restored; }
    }

    internal static class AtlasDiagnostics
    {
        private static int generationAttempt;
        /// <summary>
        /// A zero start time means no generation run is being timed.
        /// </summary>
        private static float generationStartRealtime;
        private static string lastSceneName;

        internal static void ResetFloor(string sceneName)
        {
            lastSceneName = sceneName;
            generationAttempt = 0;
            generationStartRealtime = 0;
        }

        /// <summary>
        /// Zeroes the counter, so the start line always logs attempt=0. The scene name falls back
        /// to the active scene if ResetFloor never set one.
        /// </summary>
        internal static void OnGenerateBegin(int width, int height, bool atlasActive, bool hordeActive)
        {
            if (!TimeSpaceConfig.EnableAtlasDiagnostics)
            {
                return;
            }

            generationAttempt = 0;
            generationStartRealtime = Time.realtimeSinceStartup;
            TelveNiaPlugin.Log?.LogInfo("[AtlasDiag][GenStart] scene=" + (lastSceneName ?? SceneManager.GetActiveScene().name) + " attempt=" + generationAttempt + " grid=" + width + "x" + height + " atlas=" + atlasActive + " horde=" + hordeActive);
        }

        /// <summary>
        /// Counts even when diagnostics are off; the next OnGenerateBegin zeroes it.
        /// </summary>
        internal static void LayoutAttempt()
        {
            generationAttempt++;
        }

        /// <summary>
        /// Skips when no start was recorded. Clearing the start makes a second end call for the
        /// same run log nothing.
        /// </summary>
        internal static void OnGenerateEnd(bool success, int roomCount)
        {
            if (!TimeSpaceConfig.EnableAtlasDiagnostics || generationStartRealtime <= 0)
            {
                return;
            }

            float elapsedMs = (Time.realtimeSinceStartup - generationStartRealtime) * 1000f;
            generationStartRealtime = 0;
            TelveNiaPlugin.Log?.LogInfo("[AtlasDiag][GenEnd] attempt=" + generationAttempt + " success=" + success + " rooms=" + roomCount + " elapsedMs=" + elapsedMs.ToString("F1"));
        }

        internal static void OnRoomEntryFrame(string roomName, float totalMs, float tripleMs, float sanitizeMs, int factoryCount)
        {
            if (!TimeSpaceConfig.EnableAtlasDiagnostics)
            {
                return;
            }

            // Only room entries of 8 ms or more are logged, as warnings.
            if (totalMs >= 8f)
            {
                TelveNiaPlugin.Log?.LogWarning("[AtlasDiag][RoomEntryHitch] room=" + (roomName ?? "?") +
                    " totalMs=" + totalMs.ToString("F2") + " tripleMs=" + tripleMs.ToString("F2") +
                    " sanitizeMs=" + sanitizeMs.ToString("F2") + " factories=" + factoryCount);
            }
        }
    }
}
