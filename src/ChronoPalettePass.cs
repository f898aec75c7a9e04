/*
 * Grades the camera image during Time Stop and draws expanding wave fronts over it, and pauses
 * coroutines while time is stopped. Awake builds three ramp textures and grade materials once.
 * OnRenderImage desaturates each frame; after the front's duration it shows only the frozen grade,
 * and before that it combines the source or frozen image with fronts drawn row by row on a coarse
 * grid. The pass reads Age, Releasing, EchoCast, Paired and the origins from Owner, and it copies
 * the frame unchanged while Owner or the shaders are missing. ChronoRoutine wraps qualifying
 * coroutines in gates that hold them and their WaitForSeconds timers while suspended.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelveNia
{
    // Camera post effect for Time Stop: grades the scene through palette ramps and paints
    // a pixelated wave front expanding from the cast point.
    public sealed class ChronoPalettePass : MonoBehaviour
    {
        /// <summary>
        /// Assigned from outside, and the frame passes through unchanged while it is null.
        /// </summary>
        internal ChronoStopEffect Owner;
        /// <summary>
        /// Seconds the front takes to grow from radius 4 past the screen edge.
        /// </summary>
        private const float FrontDuration = 0.38f;
        private Camera sceneCamera;
        /// <summary>
        /// All stay null when Awake's shader check fails, and because copy is created last,
        /// OnRenderImage only needs to test copy.
        /// </summary>
        private Material desaturate, frozen, impact, copy;
        private Texture2D neutralRamp, frozenRamp, impactRamp;

        /// <summary>
        /// Seven colour stops spread evenly over the 256 input levels by MakeRamp.
        /// </summary>
        private static readonly Color32[] FrozenColors =
        {
            new Color32(5, 6, 13,255), new Color32(45,43,64,255), new Color32(84,80,105,255),
            new Color32(123,117,144,255), new Color32(162,155,177,255), new Color32(209,198,214,255),
            new Color32(249,237,244,255),
        };
        /// <summary>
        /// Stops for the impact ramp, used in the same way.
        /// </summary>
        private static readonly Color32[] ImpactColors =
        {
            new Color32(187,158,210,255), new Color32(154,112,193,255), new Color32(119,75,161,255),
            new Color32(87,44,125,255), new Color32(57,25,86,255), new Color32(32,17,53,255),
            new Color32(19,12,35,255),
        };

        private void Awake()
        {
            sceneCamera = GetComponent<Camera>();
            Shader grade = Shader.Find("Hidden/ColorCorrectionCurvesSimple");
            Shader copier = Shader.Find("Sprites/Default");
            // Without both shaders nothing is built, and the pass stays a plain copy.
            if (grade == null || !grade.isSupported || copier == null || !copier.isSupported) return;
            neutralRamp = MakeRamp(null);
            frozenRamp = MakeRamp(FrozenColors);
            impactRamp = MakeRamp(ImpactColors);
            // The first pass uses the unchanged ramp at saturation 0.63, while the frozen and
            // impact grades apply their ramps at saturation 1.
            desaturate = CreateGrade(grade, neutralRamp, 0.63f);
            frozen = CreateGrade(grade, frozenRamp, 1f);
            impact = CreateGrade(grade, impactRamp, 1f);
            copy = new Material(copier) { hideFlags = HideFlags.HideAndDontSave };
        }

        /// <summary>
        /// Rows 0 to 2 of the 256 by 4 ramp hold the red, green and blue lookups and row 3 is
        /// white, and with no colours the mapping is unchanged. With 7 stops, input 128 gives t of
        /// about 3.01, which blends stops 3 and 4. Input 255 gives t equal to 6, where lower is
        /// clamped to 5 and the result is the last stop.
        /// </summary>
        private static Texture2D MakeRamp(Color32[] colors)
        {
            // Linear data with clamped sampling, so lookups at 0 and 255 do not wrap to the other
            // end.
            Texture2D ramp = new Texture2D(256, 4, TextureFormat.RGBA32, false, true)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp,
              filterMode = FilterMode.Bilinear };
            Color32[] texels = new Color32[1024];
            for (int input = 0; input < 256; input++)
            {
                Color32 mapped = new Color32((byte)input, (byte)input, (byte)input, 255);
                if (colors != null)
                {
                    float t = input * (colors.Length - 1) / 255f;
                    int lower = Mathf.Min((int)t, colors.Length - 2);
                    mapped = Color32.Lerp(colors[lower], colors[lower + 1], t - lower);
                }
                texels[input] = new Color32(mapped.r, mapped.r, mapped.r, 255);
                texels[256 + input] = new Color32(mapped.g, mapped.g, mapped.g, 255);
                texels[512 + input] = new Color32(mapped.b, mapped.b, mapped.b, 255);
                texels[768 + input] = new Color32(255, 255, 255, 255);
            }
            ramp.SetPixels32(texels);
            // Uploads without mipmaps and drops the CPU-side copy of the pixels.
            ramp.Apply(false, true);
            return ramp;
        }

        private static Material CreateGrade(Shader shader, Texture2D ramp, float saturation)
        {
            Material grade = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            grade.SetTexture("_RgbTex", ramp);
            grade.SetFloat("_Saturation", saturation);
            return grade;
        }

        /// <summary>
        /// Same size and format as the frame with no depth buffer, and point filtering keeps the
        /// grid-aligned front edges hard.
        /// </summary>
        private static RenderTexture Scratch(RenderTexture source)
        {
            RenderTexture target = RenderTexture.GetTemporary(source.width, source.height, 0, source.format);
            target.filterMode = FilterMode.Point;
            return target;
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // Release and echo effects end with their front, while a normal cast keeps the frozen
            // grade afterwards.
            if (Owner == null || copy == null || (Owner.Releasing && Owner.Age >= FrontDuration)
                || (Owner.EchoCast && Owner.Age >= FrontDuration))
            { Graphics.Blit(source, destination); return; }
            // The finally block releases these scratch textures even if a blit throws.
            RenderTexture monochrome = Scratch(source), frozenScene = null, impactScene = null;
            try
            {
                Graphics.Blit(source, monochrome, desaturate);
                if (Owner.Age >= FrontDuration)
                { Graphics.Blit(monochrome, destination, frozen); }
                else
                {
                    frozenScene = Scratch(source);
                    impactScene = Scratch(source);
                    Graphics.Blit(monochrome, frozenScene, frozen);
                    Graphics.Blit(monochrome, impactScene, impact);
                    bool releasing = Owner.Releasing;
                    // A normal cast draws the source with a frozen interior spreading out, a
                    // release draws the frozen image with the live source spreading out, and an
                    // echo cast keeps the source inside as well, so only the rim bands change it.
                    Graphics.Blit(releasing && !Owner.EchoCast ? frozenScene : source, destination);
                    // GL drawing below needs destination to be the active render target.
                    RenderTexture.active = destination;
                    DrawFront(source, impactScene,
                        Owner.EchoCast || releasing ? source : frozenScene, Owner.WaveOrigin);
                    // A paired cast draws a second front from OtherOrigin over the first.
                    if (Owner.Paired) DrawFront(source, impactScene,
                        Owner.EchoCast || releasing ? source : frozenScene, Owner.OtherOrigin);
                }
            }
            finally
            { RenderTexture.ReleaseTemporary(monochrome);
              if (frozenScene != null) RenderTexture.ReleaseTemporary(frozenScene);
              if (impactScene != null) RenderTexture.ReleaseTemporary(impactScene); }
        }

        /// <summary>
        /// The grid height is the view height in screen pixels, clamped to 96 to 432. With
        /// orthographicSize 5 and 16 pixels per unit that is 160 rows, and 284 columns on a 1920 by
        /// 1080 frame. reach is the distance to the farthest corner, and the 32 extra cells make
        /// sure the rim bands fully clear the screen.
        /// </summary>
        private void DrawFront(RenderTexture source, Texture crest, Texture behind, Vector3 world)
        {
            Vector3 view = sceneCamera.WorldToViewportPoint(world);
            int rows = Mathf.Clamp(Mathf.RoundToInt(sceneCamera.orthographicSize * 2f * CameraController.pixelsPerUnit), 96, 432);
            int cols = Mathf.Max(1, Mathf.RoundToInt(rows * (float)source.width / source.height));
            Vector2 center = new Vector2(Mathf.Round(view.x * cols), Mathf.Round(view.y * rows));
            float dx = Mathf.Max(Mathf.Abs(center.x), Mathf.Abs(cols - center.x));
            float dy = Mathf.Max(Mathf.Abs(center.y), Mathf.Abs(rows - center.y));
            float reach = Mathf.Sqrt(dx * dx + dy * dy);
            float t = Mathf.Clamp01(Owner.Age / FrontDuration);
            // Echo fronts start slowly (t squared) and others start quickly: at t 0.5 the progress
            // is 0.25 versus 0.75.
            float radius = Owner.EchoCast ? Mathf.Lerp(4f, reach + 32f, t * t)
                : Mathf.Lerp(4f, reach + 32f, 1f - (1f - t) * (1f - t));
            // LoadOrtho maps both axes to 0 to 1, which DrawStrip relies on.
            GL.PushMatrix();
            try
            { GL.LoadOrtho();
              // The glint from the impact image is painted last, so it lies over the bands.
              PaintRows(behind, radius, center, rows, cols, Band.Interior);
              PaintRows(behind, radius, center, rows, cols, Band.Refraction);
              PaintRows(behind, radius, center, rows, cols, Band.Fracture);
              PaintRows(crest, radius, center, rows, cols, Band.Glint); }
            finally { GL.PopMatrix(); }
        }

        private enum Band { Interior, Refraction, Fracture, Glint }

        /// <summary>
        /// Swaps the copy material's texture per band, and skips the band if the pass cannot be
        /// set.
        /// </summary>
        private void PaintRows(Texture texture, float radius, Vector2 center, int rows, int cols, Band band)
        {
            copy.mainTexture = texture;
            if (!copy.SetPass(0)) return;
            GL.Begin(GL.QUADS); GL.Color(Color.white);
            // Only rows the circle can reach are visited, clamped to the grid.
            int first = Mathf.Max(0, Mathf.FloorToInt(center.y - radius));
            int last = Mathf.Min(rows, Mathf.CeilToInt(center.y + radius));
            for (int row = first; row < last; row++)
            {
                // Measured from the row's middle.
                float dy = row + 0.5f - center.y;
                float half = HalfSpan(radius, dy);
                // A gentle sideways wobble of the front per row.
                float undulation = 2f * Mathf.Sin(dy * 0.085f) + 1.5f * Mathf.Sin(dy * 0.19f);
                // The two sines together shift a row by at most 3.5 cells.
                float axis = center.x + undulation;
                if (band == Band.Interior) DrawStrip(axis - half, axis + half, row, rows, cols, 0, 0);
                else { DrawEdge(-1, half, dy, axis, radius, row, rows, cols, band);
                       DrawEdge(1, half, dy, axis, radius, row, rows, cols, band); }
            }
            GL.End();
        }

        private static void DrawEdge(int side, float half, float dy, float axis, float radius,
            int row, int rows, int cols, Band band)
        {
            // theta is the angle of this row's edge point from the centre, so the ripple pattern
            // moves with the rim as it grows.
            float theta = Mathf.Atan2(dy, side * half);
            // Angular ripple along the rim of the front.
            float ripple = Mathf.Sin(theta * 5.0f + radius * 0.013f + 0.8f * Mathf.Sin(theta * 3f));
            // Band depth varies from 3.5 to 11.5 cells as ripple runs from -1 to 1.
            float cut = 7.5f + 4f * ripple;
            float inset = 0f, shiftX, shiftY;
            if (band == Band.Refraction)
            { float gap = 4.5f + 1.5f * ripple; shiftX = side * half / radius * gap; shiftY = dy / radius * gap; }
            else if (band == Band.Fracture)
            {
                // Sparse thin strips set inward, sampling slightly toward the center.
                if (ripple < -0.2f) return;
                // inset must read the outer cut before cut is reassigned, so this band starts one
                // cell inside the rim band.
                inset = cut + 1f; cut = 1.5f + 1.1f * ripple;
                shiftX = -2.5f * side * half / radius; shiftY = -2.5f * dy / radius;
            }
            else
            {
                // A second, finer ripple decides where glints appear: only where mark reaches
                // 0.94, and twice as thick above 1.23.
                float mark = ripple + 0.5f * Mathf.Sin(theta * 11f - radius * 0.017f);
                if (mark < 0.94f) return;
                inset = Mathf.Round(1.5f + ripple); cut = mark > 1.23f ? 1.6f : 0.85f;
                shiftX = 3f * side * half / radius; shiftY = 3f * dy / radius;
            }
            float edge = radius - inset;
            // If the shrunken circle no longer reaches this row there is nothing to draw.
            if (edge <= Mathf.Abs(dy)) return;
            float edgeX = axis + side * HalfSpan(edge, dy);
            // The inner boundary stops at the centre when the cut is deeper than the remaining
            // radius.
            float innerX = axis + side * HalfSpan(Mathf.Max(0f, edge - cut), dy);
            // On the left side edgeX lies left of innerX, hence the Min and Max.
            DrawStrip(Mathf.Min(edgeX, innerX), Mathf.Max(edgeX, innerX), row, rows, cols,
                Mathf.RoundToInt(shiftX), Mathf.RoundToInt(shiftY));
        }

        /// <summary>
        /// Half the chord width at vertical offset dy, or 0 outside the circle.
        /// </summary>
        private static float HalfSpan(float radius, float dy)
        { return Mathf.Sqrt(Mathf.Max(0f, radius * radius - dy * dy)); }

        private static void DrawStrip(float left, float right, int row, int rows, int cols,
            int shiftX, int shiftY)
        {
            // Rounding to whole cells gives the front its blocky edge, and a strip that clamps to
            // zero width is skipped.
            float x0 = Mathf.Clamp(Mathf.Round(left), 0f, cols) / cols;
            float x1 = Mathf.Clamp(Mathf.Round(right), 0f, cols) / cols;
            if (x1 <= x0) return;
            float y0 = (float)row / rows, y1 = (float)(row + 1) / rows;
            // Texture offsets are in whole cells, converted to 0 to 1 units and clamped in Corner.
            float du = (float)shiftX / cols, dv = (float)shiftY / rows;
            Corner(x0, y0, du, dv); Corner(x1, y0, du, dv); Corner(x1, y1, du, dv); Corner(x0, y1, du, dv);
        }

        private static void Corner(float x, float y, float du, float dv)
        { GL.TexCoord2(Mathf.Clamp01(x + du), Mathf.Clamp01(y + dv)); GL.Vertex3(x, y, 0.1f); }

        /// <summary>
        /// Objects flagged HideAndDontSave are not unloaded automatically, so they are destroyed
        /// here.
        /// </summary>
        private void OnDestroy()
        { Object.Destroy(desaturate); Object.Destroy(frozen); Object.Destroy(impact);
          Object.Destroy(copy); Object.Destroy(neutralRamp); Object.Destroy(frozenRamp);
          Object.Destroy(impactRamp); }
    }

    // Wraps coroutines of behaviours affected by Time Stop so they pause while time is
    // stopped; their WaitForSeconds timers count only unpaused time, and nested routines
    // are wrapped as well.
    internal static class ChronoRoutine
    {
        /// <summary>
        /// Weak references let finished gates be collected; dead entries are pruned on every 64th
        /// Track, in PauseExisting and in Stop.
        /// </summary>
        private static readonly List<System.WeakReference> active = new List<System.WeakReference>();
        private static int creationCount;
        /// <summary>
        /// If the field is not found, WaitForSeconds passes to Unity unchanged and is not paused.
        /// </summary>
        private static readonly System.Reflection.FieldInfo waitDuration =
            HarmonyLib.AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");

        /// <summary>
        /// Unity runs the gate in place of the routine, and Run advances Original only while it is
        /// not suspended.
        /// </summary>
        internal sealed class Gate : System.Collections.IEnumerator, System.IDisposable
        {
            internal readonly System.Collections.IEnumerator Original;
            private readonly System.Collections.IEnumerator frames;
            private readonly MonoBehaviour owner;
            public bool Done { get; private set; }
            /// <summary>
            /// A routine is held when a global stop is active and its owner counts as a world
            /// routine, or when its owner is held locally.
            /// </summary>
            internal bool Suspended { get {
                return (ChaosTimeStop.Active && ChaosTimeStop.WorldRoutine(owner))
                    || ChaosTimeStop.LocallyHeld(owner); } }

            internal Gate(MonoBehaviour owner, System.Collections.IEnumerator routine)
            { this.owner = owner; Original = routine; frames = Run(); }

            public object Current { get { return frames.Current; } }
            /// <summary>
            /// Disposing on completion or on an exception lets the routine's finally blocks run,
            /// and the exception is still rethrown.
            /// </summary>
            public bool MoveNext()
            { if (Done) return false;
              try { bool progressed = frames.MoveNext();
                    if (!progressed) Dispose(); return progressed; }
              catch { Dispose(); throw; } }
            public void Reset() { throw new System.NotSupportedException(); }
            /// <summary>
            /// Done makes repeated calls do nothing; Run's iterator is disposed first, then
            /// Original.
            /// </summary>
            public void Dispose()
            {
                if (Done) return; Done = true;
                try { ((System.IDisposable)frames).Dispose(); }
                finally { System.IDisposable nested = Original as System.IDisposable;
                          if (nested != null) nested.Dispose(); }
            }
            private System.Collections.IEnumerator Run()
            {
                // A destroyed owner compares equal to null under Unity's equality, which ends the
                // loop.
                while (owner != null)
                {
                    if (Suspended)
                    { ChaosTimeStop.HoldRoutine(Original);
                      do { yield return null; } while (Suspended); }
                    if (!Original.MoveNext()) yield break;
                    object yielded = Original.Current;
                    if (yielded is WaitForSeconds && waitDuration != null)
                    {
                        float left = (float)waitDuration.GetValue(yielded);
                        // Only unsuspended frames count, so a 1 s wait with a 0.5 s stop in the
                        // middle ends after about 1.5 s of real time.
                        do { yield return null; if (!Suspended) left -= Time.deltaTime; } while (left > 0f);
                    }
                    else if (yielded is System.Collections.IEnumerator && !(yielded is CustomYieldInstruction))
                    { yield return Track(owner, (System.Collections.IEnumerator)yielded); }
                    else yield return yielded;
                }
            }
        }

        private static Gate Track(MonoBehaviour owner, System.Collections.IEnumerator original)
        { if ((++creationCount & 63) == 0)
              for (int i = active.Count - 1; i >= 0; i--)
                  if (!active[i].IsAlive) active.RemoveAt(i);
          Gate gate = new Gate(owner, original); active.Add(new System.WeakReference(gate)); return gate; }

        /// <summary>
        /// Reports gates that are already suspended, and drops finished or collected ones.
        /// </summary>
        internal static void PauseExisting()
        { for (int i = active.Count - 1; i >= 0; i--)
          { Gate gate = active[i].Target as Gate;
              if (gate == null || gate.Done) { active.RemoveAt(i); continue; }
              if (gate.Suspended) ChaosTimeStop.HoldRoutine(gate.Original); } }

        // Wraps coroutines started by Time Stop root types and by attacks.
        [HarmonyLib.HarmonyPatch(typeof(MonoBehaviour), "StartCoroutine", new System.Type[] { typeof(System.Collections.IEnumerator) })]
        internal static class Start
        {
            // Existing gates are skipped so a routine is never wrapped twice, and only Time Stop
            // root types and attacks are wrapped.
            private static void Prefix(MonoBehaviour __instance, ref System.Collections.IEnumerator routine)
            { if (routine == null || routine is Gate) return;
              if (ChaosTimeStop.IsRoot(__instance.GetType()) || __instance is Attack)
                  routine = Track(__instance, routine); }
        }

        // StopCoroutine can still address a running gate's original enumerator.
        [HarmonyLib.HarmonyPatch(typeof(MonoBehaviour), "StopCoroutine", new System.Type[] { typeof(System.Collections.IEnumerator) })]
        internal static class Stop
        { private static void Prefix(ref System.Collections.IEnumerator routine)
          { for (int i = active.Count - 1; i >= 0; i--)
            { Gate gate = active[i].Target as Gate;
              if (gate == null) { active.RemoveAt(i); continue; }
              // The running coroutine is the gate, so the original enumerator is replaced by it;
              // with no match the call is left unchanged.
              if (gate.Original == routine) { routine = gate; return; } } } }
    }
}
