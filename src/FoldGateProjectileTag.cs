/*
 * Keeps per-projectile gate state so FoldGatePair and the borrow path never both take one shot in
 * the same frame: each side stamps its own claim frame, and each checks the other's stamp and the
 * recent-transfer time before acting.
 */
using UnityEngine;

namespace TelveNia
{
    /// Per-projectile transfer state. Every shot keeps a 2-transfer cap;
    /// the signature cannon orb is tagged and exempt.
    internal sealed class FoldGateProjectileTag : MonoBehaviour
    {
        /// <summary>
        /// With -999 a fresh tag is never inside any transfer cooldown or the 0.08s borrow window.
        /// </summary>
        internal float LastTransferTime = -999f;
        internal int TransferCount;
        internal bool IsSignatureCannonOrb;
        internal int BorrowClaimedFrame = -1;
        internal int GateClaimedFrame = -1;

        private void OnDisable()
        {
            // Pool cycling must not keep Gate-caps, a gate claim, or a borrow
            // guard from the previous life.
            LastTransferTime = -999f; TransferCount = 0; IsSignatureCannonOrb = false;
            BorrowClaimedFrame = -1; GateClaimedFrame = -1;
        }

        /// Borrow gives way to shots the gate pair owns or has just moved.
        internal static bool IsProtectedFromBorrow(Projectile shot)
        {
            if (shot == null) return false;
            var tag = shot.GetComponent<FoldGateProjectileTag>();
            // A gate claim protects the shot for the rest of that frame, and a transfer protects
            // it for 0.08s: moved at 2.00s, a borrow at 2.05s is refused and one at 2.09s is
            // allowed.
            return tag != null && (tag.IsSignatureCannonOrb
                || tag.GateClaimedFrame == Time.frameCount
                || Time.time - tag.LastTransferTime < 0.08f);
        }

        internal static void MarkClaimedByBorrow(Projectile shot)
        {
            if (shot == null) return;
            // A tag is added when missing so the gate scan can see this borrow claim within the
            // same frame.
            var tag = shot.GetComponent<FoldGateProjectileTag>() ?? shot.gameObject.AddComponent<FoldGateProjectileTag>();
            tag.BorrowClaimedFrame = Time.frameCount;
        }
    }
}
