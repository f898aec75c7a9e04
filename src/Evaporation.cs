/*
 * Renders a one-shot burst of spark trails as a single dynamic quad mesh. Advance is fed a growing
 * age, and once that age passes Shrink it emits sparks at an accelerating rate and redraws them.
 * Finish switches to dispersal: it detaches the object and fires one large flash. After that,
 * Update keeps redrawing until every spark has faded, then destroys the object. Spark state lives
 * in the ions array and is swept on each Draw, and each live spark writes three quads into shared
 * vertex and color buffers that are then pushed to the mesh.
 */
using UnityEngine;
using System;

namespace TelveNia
{
    /// <summary>
    /// Owns its mesh and material, which Init creates lazily and OnDestroy releases.
    /// </summary>
    internal sealed class Evaporation : MonoBehaviour
    {
        private const float Shrink = 8.625f;
        private const int Capacity = 320;

        private void Init()
        {
            mesh = new Mesh { name = "White electron spray" };
            mesh.MarkDynamic();
            mesh.vertices = vertices; mesh.colors32 = colors;
            // Capacity sparks times three quads each gives 960 quads, each with four vertices and
            // two triangles, built once so Draw only rewrites positions and colors. The bounds are
            // fixed and generous because the vertices move every frame and the mesh never
            // recalculates them.
            int[] t = new int[18 * Capacity]; for (int q = 0; q < 3 * Capacity; ++q) { int v = 4 * q, i = 6 * q; t[i] = v; t[i + 1] = v + 1; t[i + 2] = v + 2; t[i + 3] = v; t[i + 4] = v + 2; t[i + 5] = v + 3; } mesh.triangles = t; mesh.bounds = new Bounds(Vector3.zero, new Vector3(60, 60, 1));
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; material = new Material(Shader.Find("Sprites/Default")) { mainTexture = Texture2D.whiteTexture };
            var renderer = gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.sortingLayerName = "Overlay"; renderer.sortingOrder = 18;
        }
        internal void Advance(float age, float dt)
        {
            // Nothing happens before age reaches Shrink or after Finish, and the mesh is created
            // on the first call that gets past this check.
            if (age < Shrink || dispersing) return; if (mesh == null) Init();
            // phase runs from 0 to 1 as age goes from Shrink to 10, and heat is its cube, so
            // emission and launch speed climb late.
            float phase = Mathf.InverseLerp(Shrink, 10f, age), heat = phase * phase * phase;
            // wanted is a cumulative spark count, not a per-frame one: at phase 1 it is 14+30+92 =
            // 136, and at phase .5 it is floor(7+7.5+1.44) = 15. The loop emits only the
            // shortfall.
            int wanted = Mathf.FloorToInt(14 * phase + 30 * phase * phase + 92 * heat * heat);
            while (emitted < wanted) Emit(heat, false); Draw(dt);
        }
        private void Emit(float heat, bool flash)
        {
            // Each spark turns about 137.5 degrees from the previous one, and because of the
            // post-increment, jump and speed below use the next count.
            float angle = ((emitted++) * 2.399963f);
            float jump = Mathf.Repeat(emitted * 0.618034f, 1f), speed = .48f + .52f * Mathf.Abs(Mathf.Sin(emitted * 3.76f));
            // Contact sparks divide a reach of 1.85+.85*speed by their own life, so over that life
            // they cover roughly 2.26 to 2.7 units whatever its length. Ordinary sparks start .51
            // out, a distance that shrinks to 0 as heat nears 1.
            ions[count++] = new Ion { direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), distance = flash ? 0 : .51f * (1 - heat), contact = flash && strike != null,
                speed = flash && strike != null ? (1.85f + .85f * speed) / (.46f + .33f * (1 - jump)) : speed * (flash ? 12 + 19 * jump : 3.5f + heat * (12 + 12 * jump)), width = .046f + .05f * jump, life = .46f + .33f * (1 - jump) };
        }
        // The finish bursts out, separates from the moving pelt, then evaporates in place.
        // A finish that comes before Shrink creates the mesh first.
        internal void Finish(Action<Vector2, Vector2, float> onFlash = null) { if (mesh == null) Init(); strike = onFlash; dispersing = true; transform.SetParent(null, true); for (int q = 0; q < 104; ++q) Emit(1f, true); Draw(.009f); }
        /// <summary>
        /// Runs only after Finish. A time stop freezes the sparks, and once the last one expires
        /// the object destroys itself, which releases the mesh and material through OnDestroy.
        /// </summary>
        private void Update()
        {
            if (!dispersing || ChaosTimeStop.Active) return; Draw(Time.deltaTime); if (count == 0) Destroy(gameObject);
        }
        private void Draw(float dt)
        {
            int populated = used; used = 0;
            // Walking backwards lets an expired spark be replaced by the last one, which was
            // already processed this frame, without skipping any spark.
            for (int i = count - 1; i >= 0; --i)
            {
                Ion ion = ions[i]; ion.age += dt; if (ion.age >= ion.life) { ions[i] = ions[--count]; continue; }
                // strike receives the world-space segment covered this frame, from the previous
                // distance to the new one, plus the spark width.
                ion.distance += ion.speed * dt; if (ion.contact) { Vector2 origin = transform.position; strike(origin + ion.direction * (ion.distance - ion.speed * dt), origin + ion.direction * ion.distance, ion.width); } ions[i] = ion;
                float alpha = 1 - Mathf.SmoothStep(0, 1, ion.age / ion.life);
                Vector2 tip = ion.direction * ion.distance, normal = new Vector2(-ion.direction.y, ion.direction.x) * ion.width;
                // The trail never reaches back past the origin and lengthens with speed; for
                // example, speed 20 gives .94.
                float length = Mathf.Min(ion.distance, .047f * ion.speed);
                // Three quads per spark: a thin trail fading in toward the tip, a wide faint halo,
                // then a bright narrow core around the tip.
                Strip(tip - ion.direction * length, tip, normal * .37f, 0, 178 * alpha);
                Strip(tip - ion.direction * ion.width * 1.7f, tip + ion.direction * ion.width, normal * 1.32f, 16 * alpha, 60 * alpha);
                Strip(tip - ion.direction * ion.width, tip + ion.direction * ion.width * .52f, normal * .63f, 246 * alpha, 255 * alpha);
            }
            // Quads written last frame but not this one get alpha 0, so they vanish even though
            // their stale vertices remain.
            if (populated > used) Array.Clear(colors, used, populated - used);
            mesh.vertices = vertices; mesh.colors32 = colors;
        }
        private void Strip(Vector2 a, Vector2 b, Vector2 normal, float startAlpha, float endAlpha)
        {
            vertices[used] = a - normal; vertices[used + 1] = a + normal; vertices[used + 2] = b + normal; vertices[used + 3] = b - normal;
            // The tail edge is blue-tinted and the head edge white, and each alpha is truncated to
            // a byte.
            colors[used] = colors[used + 1] = new Color32(195, 225, 255, (byte)startAlpha);
            colors[used + 2] = colors[used + 3] = new Color32(255, 255, 255, (byte)endAlpha); used += 4;
        }
        private void OnDestroy() { if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); }

        /// <summary>
        /// Per-spark state: unit direction, distance from origin, speed, lifetime and age in
        /// seconds, width scale, and whether the spark reports its path to strike.
        /// </summary>
        private struct Ion { internal Vector2 direction; internal float distance, speed, life, age, width; internal bool contact; }
        private readonly Ion[] ions = new Ion[Capacity];
        private readonly Vector3[] vertices = new Vector3[12 * Capacity]; private readonly Color32[] colors = new Color32[12 * Capacity];
        /// <summary>
        /// emitted counts every spark ever made and drives the angle sequence, count is the number
        /// of live sparks, and used is the number of vertices written in the current Draw.
        /// </summary>
        private Mesh mesh; private Material material; private int emitted, count, used; private bool dispersing; private Action<Vector2, Vector2, float> strike;
    }
}
