// Stand-in for the Unity engine (UnityEngine.dll, not on this machine): 2D colliders, bodies and queries as plain geometry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A collider's world shape: a circle (center, radius) or a polygon (points).</summary>
    internal sealed class Shape2D
    {
        public Vector2 c; public float r; public Vector2[] pts;
        public bool Contains(Vector2 p)
        {
            if (pts == null) return (p - c).sqrMagnitude <= r * r;
            bool inside = false;
            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                if ((pts[i].y > p.y) != (pts[j].y > p.y) && p.x < (pts[j].x - pts[i].x) * (p.y - pts[i].y) / (pts[j].y - pts[i].y) + pts[i].x) inside = !inside;
            return inside;
        }
        public float EdgeDistance(Vector2 p)
        {
            if (pts == null) return Math.Abs((p - c).magnitude - r);
            float d = float.MaxValue;
            for (int i = 0; i < pts.Length; i++) d = Math.Min(d, SegDist(p, pts[i], pts[(i + 1) % pts.Length]));
            return d;
        }
        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            float t = l == 0 ? 0 : Mathf.Clamp01(Vector2.Dot(p - a, ab) / l);
            return (p - (a + ab * t)).magnitude;
        }
        public bool OverlapsCircle(Vector2 cc, float rr) => pts == null ? (cc - c).magnitude <= r + rr : Contains(cc) || EdgeDistance(cc) <= rr;
        public bool Overlaps(Shape2D o)
        {
            if (pts == null) return o.OverlapsCircle(c, r);
            if (o.pts == null) return OverlapsCircle(o.c, o.r);
            if (pts.Any(o.Contains) || o.pts.Any(Contains)) return true;
            for (int i = 0; i < pts.Length; i++)
                for (int j = 0; j < o.pts.Length; j++)
                    if (SegCross(pts[i], pts[(i + 1) % pts.Length], o.pts[j], o.pts[(j + 1) % o.pts.Length])) return true;
            return false;
        }
        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        static bool SegCross(Vector2 a, Vector2 b, Vector2 p, Vector2 q)
        {
            float d = Cross(b - a, q - p);
            if (d == 0) return false;
            float t = Cross(p - a, q - p) / d, u = Cross(p - a, b - a) / d;
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }
        /// <summary>Distance along dir (unit) at which a circle of radius rr sent from o first touches this shape, and the normal there.</summary>
        public bool Cast(Vector2 o, Vector2 dir, float rr, float max, out float dist, out Vector2 normal)
        {
            dist = float.MaxValue; normal = -dir;
            if (pts == null ? (o - c).magnitude <= r + rr : Contains(o) || EdgeDistance(o) <= rr) { dist = 0; return true; }
            float best = float.MaxValue; Vector2 n = Vector2.zero;
            if (pts == null) { if (RayCircle(o, dir, c, r + rr, out float t) && t < best) { best = t; n = (o + dir * t - c).normalized; } }
            else
                for (int i = 0; i < pts.Length; i++)
                {
                    Vector2 a = pts[i], b = pts[(i + 1) % pts.Length], en = new Vector2(b.y - a.y, a.x - b.x).normalized;
                    if (Vector2.Dot(en, dir) > 0) en = -en;
                    if (RaySeg(o, dir, a + en * rr, b + en * rr, out float t) && t < best) { best = t; n = en; }
                    if (rr > 0 && RayCircle(o, dir, a, rr, out t) && t < best) { best = t; n = (o + dir * t - a).normalized; }
                }
            if (best > max) return false;
            dist = best; normal = n; return true;
        }
        static bool RayCircle(Vector2 o, Vector2 d, Vector2 cc, float rr, out float t)
        {
            var m = o - cc; float b = Vector2.Dot(m, d), k = m.sqrMagnitude - rr * rr, disc = b * b - k;
            t = -b - (float)Math.Sqrt(Math.Max(0, disc));
            return disc >= 0 && t >= 0;
        }
        static bool RaySeg(Vector2 o, Vector2 d, Vector2 a, Vector2 b, out float t)
        {
            float den = Cross(d, b - a); t = 0;
            if (den == 0) return false;
            t = Cross(a - o, b - a) / den; float u = Cross(a - o, d) / den;
            return t >= 0 && u >= 0 && u <= 1;
        }
        public Bounds Bounds()
        {
            if (pts == null) return new Bounds(c, new Vector3(r * 2, r * 2, 0));
            var b = new Bounds(pts[0], Vector3.zero);
            foreach (var p in pts) b.Encapsulate(p);
            return b;
        }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds => Shape().Bounds();
        internal abstract Shape2D Shape();
        internal override void SetLive(bool on) { if (on) Physics2D.colliders.Add(this); else Physics2D.colliders.Remove(this); }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Shape2D Shape()
        {
            Vector2 h = size * 0.5f, o = offset;
            var t = transform;
            return new Shape2D { pts = new Vector2[] { t.TransformPoint(o + new Vector2(-h.x, -h.y)), t.TransformPoint(o + new Vector2(h.x, -h.y)), t.TransformPoint(o + h), t.TransformPoint(o + new Vector2(-h.x, h.y)) } };
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override Shape2D Shape() { var s = transform.lossyScale; return new Shape2D { c = transform.TransformPoint(offset), r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)) }; }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }

    /// <summary>Moves its transform by velocity in each fixed step (no gravity, no collision response).</summary>
    public sealed class Rigidbody2D : Component
    {
        internal Vector2? moveTo;
        public Vector2 velocity { get; set; }
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        /// <summary>
        /// FreezeRotation has no effect in this stub, because Step only changes position and bodies
        /// never turn. In Unity it stops the body's angular motion.
        /// </summary>
        public RigidbodyConstraints2D constraints { get; set; }
        public bool simulated { get; set; } = true;
        public float gravityScale { get; set; } = 1f;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public void MovePosition(Vector2 p) => moveTo = p;
        internal override void SetLive(bool on) { if (on) Physics2D.bodies.Add(this); else Physics2D.bodies.Remove(this); }
        internal void Step(float dt)
        {
            if (!simulated || bodyType == RigidbodyType2D.Static) { moveTo = null; return; }
            Vector2 p = position, to = moveTo ?? p + velocity * dt;
            moveTo = null;
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) to.x = p.x;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) to.y = p.y;
            if (to != p) position = to;
        }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        internal static readonly HashSet<(Collider2D, Collider2D)> contacts = new HashSet<(Collider2D, Collider2D)>();

        static IEnumerable<Collider2D> Live(int mask) => colliders.Where(c => c && c.live && (mask & (1 << c.gameObject.layer)) != 0).ToArray();
        static Shape2D Box(Vector2 p, Vector2 size, float angle)
        {
            var q = Quaternion.Euler(0, 0, angle); Vector2 h = size * 0.5f;
            return new Shape2D { pts = new[] { p + (Vector2)(q * new Vector2(-h.x, -h.y)), p + (Vector2)(q * new Vector2(h.x, -h.y)), p + (Vector2)(q * h), p + (Vector2)(q * new Vector2(-h.x, h.y)) } };
        }
        static int Fill(IEnumerable<Collider2D> found, Collider2D[] results) { int n = 0; foreach (var c in found) { if (n >= results.Length) break; results[n++] = c; } return n; }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers) => Live(layerMask).FirstOrDefault(c => c.Shape().Contains(point));
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Live(layerMask).Where(c => c.Shape().OverlapsCircle(point, radius)).ToArray();
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => OverlapCircleAll(point, radius, layerMask).FirstOrDefault();
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(OverlapCircleAll(point, radius, layerMask), results);
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) { var b = Box(point, size, angle); return Live(layerMask).Where(c => c.Shape().Overlaps(b)).ToArray(); }
        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) => OverlapBoxAll(point, size, angle, layerMask).FirstOrDefault();
        public static int OverlapBoxNonAlloc(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(OverlapBoxAll(point, size, angle, layerMask), results);

        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (var c in Live(layerMask))
                if (c.Shape().Cast(origin, d, radius, distance, out float t, out Vector2 n))
                {
                    var at = origin + d * t;
                    hits.Add(new RaycastHit2D { collider = c, point = at - n * radius, normal = n, distance = t });
                }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => CircleCastAll(origin, radius, direction, distance, layerMask).FirstOrDefault();
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => CircleCastAll(origin, 0f, direction, distance, layerMask);
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) => Raycast(start, end - start, (end - start).magnitude, layerMask);

        /// <summary>One fixed step: bodies move by velocity, then trigger contacts call OnTriggerEnter2D/Stay2D/Exit2D on both objects.</summary>
        internal static void Step(float dt)
        {
            foreach (var b in bodies.ToArray()) if (b && b.live) b.Step(dt);
            var live = colliders.Where(c => c && c.live).ToArray();
            var shapes = live.ToDictionary(c => c, c => c.Shape());
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < live.Length; i++)
                for (int j = i + 1; j < live.Length; j++)
                {
                    Collider2D a = live[i], b = live[j];
                    // Unity sends trigger messages only when at least one of the two colliders has
                    // a Rigidbody2D. This stub tests any live pair where one collider is a
                    // trigger, so two colliders without bodies still get trigger calls. Pairs
                    // where neither is a trigger are skipped, so no collision messages are ever
                    // sent, unlike Unity's OnCollisionEnter2D family.
                    if (!a.isTrigger && !b.isTrigger || a.gameObject == b.gameObject) continue;
                    var rb = a.attachedRigidbody;
                    if (rb != null && rb == b.attachedRigidbody) continue;
                    if (shapes[a].Overlaps(shapes[b])) now.Add((a, b));
                }
            foreach (var p in contacts.ToArray()) if (!now.Contains(p)) { contacts.Remove(p); Send(p, "OnTriggerExit2D"); }
            foreach (var p in now) Send(p, contacts.Add(p) ? "OnTriggerEnter2D" : "OnTriggerStay2D");
        }
        static void Send((Collider2D a, Collider2D b) p, string message)
        {
            Send(p.a, p.b, message);
            Send(p.b, p.a, message);
        }
        static void Send(Collider2D self, Collider2D other, string message)
        {
            if (!self || !self.gameObject.activeInHierarchy) return;
            foreach (var mb in self.gameObject.GetComponents<MonoBehaviour>()) EngineLoop.Call(mb, message, other);
            var rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) foreach (var mb in rb.gameObject.GetComponents<MonoBehaviour>()) EngineLoop.Call(mb, message, other);
        }
    }
}
