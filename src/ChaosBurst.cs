/*
 * Small effects drawn in code. ChaosBurst throws a ring of chaos sparks that slow, shrink and fade
 * over 0.42 s, then removes itself. PlanetAtlas draws the Genesis worlds: 16 turning frames a kind,
 * 48 pixels with a 26-pixel disc, baked on first use and cached.
 */
using UnityEngine;

namespace TelveNia;

internal sealed class ChaosBurst : MonoBehaviour
{
    private const float Life = .42f;
    private static Sprite spark;
    private static readonly Color[] tints = { new Color(.69f, .24f, .91f), new Color(.97f, .52f, .94f), new Color(1f, .9f, 1f) };
    private SpriteRenderer[] sparks;
    private Vector2[] velocities;
    private float age;

    /// <summary>
    /// Vector2 positions convert implicitly, so one overload serves every caller.
    /// </summary>
    internal static void Spawn(Vector3 position, int count)
    {
        if (count <= 0) return;
        if (spark == null) spark = MakeSpark();
        var burst = new GameObject("Chaos burst").AddComponent<ChaosBurst>();
        burst.transform.position = position;
        burst.sparks = new SpriteRenderer[count]; burst.velocities = new Vector2[count];
        // Sparks share the circle evenly from a random start, each turned by up to 12 degrees.
        float turn = Random.Range(0f, 360f);
        for (int i = 0; i < count; i++)
        {
            var sr = new GameObject("Chaos spark").AddComponent<SpriteRenderer>();
            sr.transform.SetParent(burst.transform, false);
            sr.sprite = spark; sr.color = tints[i % tints.Length];
            sr.sortingLayerName = "Overlay"; sr.sortingOrder = 20;
            burst.sparks[i] = sr;
            burst.velocities[i] = (Vector2)(Quaternion.Euler(0f, 0f, turn + i * 360f / count + Random.Range(-12f, 12f)) * Vector3.right) * Random.Range(2.2f, 4f);
        }
    }

    private void Update()
    {
        if (ChaosTimeStop.Active) return;
        float dt = Time.deltaTime;
        if ((age += dt) >= Life) { Destroy(gameObject); return; }
        float fade = 1f - age / Life, drag = Mathf.Clamp01(1f - 5f * dt);
        for (int i = 0; i < sparks.Length; i++)
        {
            velocities[i] *= drag;
            Transform t = sparks[i].transform;
            t.localPosition += (Vector3)(velocities[i] * dt);
            t.localScale = Vector3.one * (.45f + .55f * fade);
            Color c = sparks[i].color; c.a = fade; sparks[i].color = c;
        }
    }

    /// <summary>
    /// A 5-pixel diamond with a white core, about 0.2 units wide at 24 pixels per unit.
    /// </summary>
    private static Sprite MakeSpark()
    {
        var texture = new Texture2D(5, 5, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[25];
        for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++)
        {
            int distance = Mathf.Abs(x - 2) + Mathf.Abs(y - 2);
            pixels[y * 5 + x] = distance > 2 ? new Color32(0, 0, 0, 0) : distance == 2 ? new Color32(255, 255, 255, 150) : new Color32(255, 255, 255, 255);
        }
        texture.SetPixels32(pixels); texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0, 0, 5, 5), new Vector2(.5f, .5f), 24f);
    }
}

internal static class PlanetAtlas
{
    private const int Size = 48, Count = 16;
    private const float Radius = 13f;
    private static readonly Sprite[][] sheets = new Sprite[8][];
    /// <summary>
    /// Ground and feature colors in WorldKind order: Rock, Fire, Ice, Chaos, Storm, Wind, Time,
    /// Moon.
    /// </summary>
    private static readonly Color32[] ground =
    {
        new Color32(140, 104, 76, 255), new Color32(196, 58, 30, 255), new Color32(150, 206, 240, 255), new Color32(96, 36, 150, 255),
        new Color32(70, 96, 170, 255), new Color32(120, 200, 150, 255), new Color32(214, 176, 92, 255), new Color32(170, 170, 178, 255)
    };
    private static readonly Color32[] feature =
    {
        new Color32(92, 70, 56, 255), new Color32(255, 186, 64, 255), new Color32(236, 248, 255, 255), new Color32(236, 110, 226, 255),
        new Color32(196, 214, 255, 255), new Color32(224, 250, 232, 255), new Color32(110, 230, 236, 255), new Color32(120, 120, 130, 255)
    };

    /// <summary>
    /// turns counts whole rotations; its fraction picks the frame, so 1.25 and 0.25 both give
    /// frame 4.
    /// </summary>
    internal static Sprite Frame(WorldKind kind, float turns)
    {
        int k = (int)kind;
        Sprite[] frames = sheets[k] ?? (sheets[k] = Bake(k));
        return frames[Mathf.FloorToInt(Mathf.Repeat(turns, 1f) * Count) % Count];
    }

    private static Sprite[] Bake(int k)
    {
        var texture = new Texture2D(Size * Count, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[Size * Size * Count];
        // Storm and Wind show latitude bands, the others patches; the whole surface turns once
        // over the 16 frames.
        bool banded = k == (int)WorldKind.Storm || k == (int)WorldKind.Wind;
        for (int f = 0; f < Count; f++) for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
        {
            float nx = (x - 23.5f) / Radius, ny = (y - 23.5f) / Radius, rr = nx * nx + ny * ny;
            if (rr > 1f) continue;
            float nz = Mathf.Sqrt(1f - rr), lon = Mathf.Atan2(nx, nz) + f * Mathf.PI * 2f / Count, lat = ny * 1.57f;
            float v = banded ? Mathf.Sin(lat * 7f + Mathf.Sin(lon * 2f + k) * .8f) : Mathf.Sin(lon * 3f + k) * Mathf.Cos(lat * 4f + Mathf.Sin(lon * 2f));
            // Lit from the upper left, with a darker rim.
            float light = Mathf.Clamp01(.35f + .65f * (-.45f * nx + .45f * ny + .77f * nz)) * (rr > .84f ? .7f : 1f);
            Color32 c = v > .25f ? feature[k] : ground[k];
            pixels[y * Size * Count + f * Size + x] = new Color32((byte)(c.r * light), (byte)(c.g * light), (byte)(c.b * light), 255);
        }
        texture.SetPixels32(pixels); texture.Apply(false, true);
        var frames = new Sprite[Count];
        for (int f = 0; f < Count; f++) frames[f] = Sprite.Create(texture, new Rect(f * Size, 0, Size, Size), new Vector2(.5f, .5f), Size);
        return frames;
    }
}
