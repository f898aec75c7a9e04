/*
 * Computes the direction a relayed shot leaves the exit gate and the accelerating per-pass timing
 * of the signature cannon orb; FoldGatePair calls both, passing its gate facings and cannon
 * constants.
 */
using UnityEngine;

namespace TelveNia
{
    /// Pure helpers for PersonalSpaceFoldGate so the directional transform and the
    /// required tier timing are verifiable without instantiating a gate pair.
    internal static class FoldGateMath
    {
        /// World direction leaving the exit gate, given the entry/exit gate facings.
        /// Relativizes the travel direction into the entry gate's frame (forward +
        /// lateral components) and maps those onto the exit gate's frame. Aiming at A
        /// fires out B along B's aim; entering A sideways exits B along B's lateral.
        internal static Vector2 TransformDirection(Vector2 inDir, Vector2 entryFacing, Vector2 exitFacing)
        {
            // Near-zero facings fall back to +x so both gate frames stay defined.
            Vector2 ef = entryFacing.sqrMagnitude > 0.0001f ? entryFacing.normalized : Vector2.right;
            Vector2 xf = exitFacing.sqrMagnitude > 0.0001f ? exitFacing.normalized : Vector2.right;
            Vector2 efLat = new Vector2(-ef.y, ef.x);
            Vector2 xfLat = new Vector2(-xf.y, xf.x);

            Vector2 inN = inDir.sqrMagnitude > 0.0001f ? inDir.normalized : ef;
            float along = Vector2.Dot(inN, ef);     // forward (+) / backward (-)
            float lat = Vector2.Dot(inN, efLat);    // lateral

            // Forward-ish component always re-enters along B; backwards travel is
            // folded forward. The floor guards pure-lateral/zero input so a shot
            // never dies into a null vector.
            float forward = along > 0.15f ? along : Mathf.Max(0.25f, Mathf.Abs(along));
            // Example with both gates facing +x and input (0,1): along 0, lat 1, forward floored
            // to 0.25, so the result is (0.25,1) normalized, about (0.24,0.97). Input (-1,0) gives
            // forward 1 and exits straight along the exit facing.
            Vector2 outDir = xf * forward + xfLat * lat;
            return outDir.sqrMagnitude > 0.0001f ? outDir.normalized : xf;
        }

        /// Per-pass durations for the signature cannon, accelerating every pass.
        /// Each pass is geometric by `accelRatio` (clamped to 0.5..0.95), then
        /// re-normalized so the sum stays `totalSeconds`; no pass is shorter than 0.05s.
        internal static float[] ComputePassDurations(int passes, float totalSeconds, float accelRatio)
        {
            // Passes below 1 still give one pass, and totalSeconds below 0.2 is treated as 0.2.
            int n = Mathf.Max(1, passes);
            var raw = new float[n];
            float r = Mathf.Clamp(accelRatio, 0.5f, 0.95f);
            float sum = 0f;
            for (int i = 0; i < n; i++) { raw[i] = Mathf.Pow(r, i); sum += raw[i]; }
            // With 12 passes, ratio 0.8 and 1.35s: raw sum is about 4.657 and scale about 0.29, so
            // pass 0 lasts about 0.29s and pass 11 computes to about 0.025s.
            float scale = Mathf.Max(0.2f, totalSeconds) / Mathf.Max(0.0001f, sum);
            // The 0.05s floor applies after scaling; with the cannon constants, passes 8 to 11 are
            // raised to it, so the returned durations add up to a little over totalSeconds.
            for (int i = 0; i < n; i++) raw[i] = Mathf.Max(0.05f, raw[i] * scale);
            return raw;
        }
    }
}
