/*
 * Draws an hourglass over a flattened shadow, stepping through emptier glass frames as health
 * falls, then shatters into six shards and destroys itself. Frames are built once and shared by
 * every seal: the source glass sprite is rendered into a small texture, qualifying pixels are
 * recoloured one at a time, and each stage is stored as a tile in one strip texture. Instances
 * must come from Create, which runs Load and sets the maximum that SetLife divides by. SetLife
 * moves the frames and starts a short shake and tint that Update plays out, and at zero health it
 * calls Break, which runs the Crack coroutine.
 */
using Rewired;
using UnityEngine;

namespace TelveNia;

internal sealed class SandSeal : MonoBehaviour
{
    /// <summary>
    /// levels runs from emptiest at index 0 to full at the last index; pieces are cut from the
    /// emptiest tile.
    /// </summary>
    private static Sprite[] levels, pieces;
    private static Sprite shade;
    private SpriteRenderer glass, shadow;
    private int maximum, last;
    private float flash;
    private bool broken;

    /// <summary>
    /// Returns the sprite as 240 pixels in bottom-up row order, so pixel (x, y) is at index y * 12
    /// + x.
    /// </summary>
    private static Color32[] ReadGlass(Sprite original)
    {
        RenderTexture target = RenderTexture.GetTemporary(12, 20, 16, RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        SpriteRenderer sprite = new GameObject("Glass sample").AddComponent<SpriteRenderer>();
        Camera camera = new GameObject("Glass sampler").AddComponent<Camera>();
        Texture2D source = new Texture2D(12, 20, TextureFormat.ARGB32, false);

        try
        {
            sprite.sprite = original;
            sprite.transform.position = new Vector3(1024f, 1024f, 0f);
            camera.enabled = false;
            camera.orthographic = true;
            // A half-height of 0.625 and aspect of 0.6 give a 0.75 by 1.25 unit view, which at 16
            // pixels per unit is exactly the 12 by 20 target, one texel per sprite pixel at that
            // density; the 0.0625 lift below is one such pixel.
            camera.orthographicSize = 0.625f;
            camera.aspect = 0.6f;
            camera.transform.position = sprite.transform.position + new Vector3(0f, 0.0625f, -5f);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels copies from the active render texture, so this must be set first; the
            // finally block restores the previous one and frees every temporary object even if
            // rendering throws.
            RenderTexture.active = target;
            source.ReadPixels(new Rect(0f, 0f, 12f, 20f), 0, 0);
            source.Apply();
            return source.GetPixels32();
        }
        finally
        {
            camera.targetTexture = null;
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            Destroy(source);
            Destroy(camera.gameObject);
            Destroy(sprite.gameObject);
        }
    }

    private static void Load()
    {
        // The levels[0] null check also catches sprites Unity has destroyed, so the frames are
        // rebuilt then.
        if (levels != null && levels[0] != null) return;

        Sprite original = KeeperRig.Glass;
        // Without a source sprite there is a single frame and no shards, so SetLife always shows
        // index 0 and Crack animates nothing.
        if (original == null)
        {
            levels = new[] { ClockElderArt.Glass };
            pieces = new Sprite[0];
            return;
        }
        Color32[] pixels = ReadGlass(original);
        System.Collections.Generic.List<int> removable = new System.Collections.Generic.List<int>();
        // Scans rows 13 down to 4 and columns 2 to 9, skipping rows 8 and 9, for opaque pixels
        // with more red than blue; top-to-bottom order makes the glass empty from the top first.
        for (int y = 13; y >= 4; y--)
            for (int x = 2; x < 10; x++)
            {
                Color32 pixel = pixels[y * 12 + x];
                if (pixel.a > 128 && pixel.r > pixel.b && (y > 9 || y < 8)) removable.Add(y * 12 + x);
            }

        Texture2D texture = new Texture2D(12 * (removable.Count + 1), 20, TextureFormat.ARGB32, false);
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        levels = new Sprite[removable.Count + 1];
        for (int i = 0; i <= removable.Count; i++)
        {
            // Tile i is written before pixel i is recoloured, so it has i pixels changed and lands
            // at levels[Count - i]; with 30 pixels, tile 0 is the full glass at levels[30] and
            // tile 30 is the empty glass at levels[0].
            texture.SetPixels32(12 * i, 0, 12, 20, pixels);
            levels[removable.Count - i] = Sprite.Create(texture, new Rect(12 * i, 0, 12, 20), new Vector2(0.5f, 0.45f), 16f);
            if (i < removable.Count) pixels[removable[i]] = new Color32(87, 117, 136, 132);
        }
        // The second argument makes the texture unreadable afterwards, so every SetPixels32 call
        // has to come before this.
        texture.Apply(false, true);

        // The six shards tile the last 12 by 20 tile as two columns of 6 pixels with rows starting
        // at 0, 6 and 12, the top row 8 pixels tall.
        pieces = new Sprite[6];
        for (int i = 0; i < pieces.Length; i++)
            pieces[i] = Sprite.Create(texture, new Rect(12 * removable.Count + (i % 2) * 6, (i / 2) * 6, 6, i >= 4 ? 8 : 6), Vector2.one * .5f, 16);
    }

    internal static SandSeal Create(Transform root, Vector2 pos, int hp)
    {
        // Load must run before any SetLife or Crack reads levels or pieces.
        Load();
        GameObject gameObject = new GameObject("Sand seal");
        gameObject.transform.position = pos;
        SandSeal seal = gameObject.AddComponent<SandSeal>();
        // The position is set in world space first and kept when parenting, so pos stays the world
        // location under any root.
        gameObject.transform.SetParent(root, true);
        // maximum is the divisor in SetLife, and last starts equal to hp so an initial full-health
        // SetLife does nothing.
        seal.last = seal.maximum = hp;
        seal.glass = ElderArt.Part(gameObject.transform, "Hourglass", KeeperRig.Glass ?? ClockElderArt.Glass, pos + Vector2.up * .74f, 1.08f, 5, false);
        // The shadow sprite is looked up once from the first LoopNpc found, inactive ones
        // included, and kept for all seals; if none is found the lookup runs again on the next
        // Create.
        if (shade == null)
        {
            LoopNpc[] loops = Resources.FindObjectsOfTypeAll<LoopNpc>();
            if (loops.Length != 0)
            {
                SpriteRenderer[] renderers = loops[0].GetComponentsInChildren<SpriteRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                    if (renderers[i].name == "NpcHourglassShadowSprite") shade = renderers[i].sprite;
            }
        }
        seal.shadow = ElderArt.Part(gameObject.transform, "Glass shadow", shade ?? ClockElderArt.Mark, pos, 1.24f, 13, true);
        Vector3 scale = seal.shadow.transform.localScale;
        scale.y *= .4f;
        seal.shadow.transform.localScale = scale;
        seal.shadow.color = new Color(.06f, .04f, .1f, .64f);
        return seal;
    }

    internal void SetLife(int health)
    {
        // Repeated values and calls after breaking are ignored, so the flash restarts only on a
        // real change.
        if (broken || last == health) return;
        last = health;
        flash = .12f;
        // The frame index is ceil(stages * health / maximum): with 31 frames and maximum 10,
        // health 7 picks levels[21] and health 1 picks levels[3], so only zero health or less
        // shows the empty glass.
        glass.sprite = levels[Mathf.Clamp(Mathf.CeilToInt((float)((levels.Length - 1) * health) / maximum), 0, levels.Length - 1)];
        if (health <= 0) Break();
    }

    private void Update()
    {
        if (broken || flash <= 0f) return;
        // flash counts down from 0.12 seconds; the sideways shake shrinks with it, and the tint,
        // whose channels exceed 1, fades to white as it reaches zero.
        flash = Mathf.Max(0f, flash - Time.deltaTime);
        glass.transform.localPosition = new Vector3(Mathf.Sin(flash * 92f) * flash * .72f, .74f, 0f);
        glass.color = Color.Lerp(Color.white, new Color(1.6f, 1.34f, 1.85f), flash / .12f);
    }

    internal void Break()
    {
        // Break can be reached from SetLife or called directly, and this flag keeps it to a single
        // run.
        if (broken) return;
        broken = true;
        // Unparenting means moving or destroying the former root no longer moves or removes the
        // seal while its shards play.
        transform.SetParent(null, true);
        glass.enabled = false;
        shadow.enabled = false;
        SoundManager.PlayWithDistAndSPR("ImpactChaos", transform.position, .4f);
        StartCoroutine(Crack());
    }

    private System.Collections.IEnumerator Crack()
    {
        SpriteRenderer[] shards = new SpriteRenderer[pieces.Length];
        // Shards are children of the seal, so the final Destroy removes them too.
        for (int i = 0; i < shards.Length; i++)
            shards[i] = ElderArt.Part(transform, "Shards", pieces[i], transform.position, .54f, 7, false);

        // Over 0.47 seconds, even shards fly left and odd ones right, higher rows faster and
        // spinning harder; the height term 2t - 10t² rises until t = 0.1 and then falls.
        for (float age = 0f; age < .47f; age += Time.deltaTime)
        {
            for (int i = 0; i < shards.Length; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                float row = i / 2;
                SpriteRenderer shard = shards[i];
                shard.transform.localPosition = new Vector3(side * (.27f + age * (1.3f + .65f * row)), .18f + .55f * row + 2f * age - 10f * age * age, 0f);
                shard.transform.rotation = Quaternion.Euler(0f, 0f, -side * age * (160f + 90f * row));
                // Alpha stays at 1 until about 0.22 seconds, then fades linearly to 0 at 0.47.
                shard.color = new Color(1f, 1f, 1f, Mathf.Clamp01((.47f - age) * 4f));
            }
            yield return null;
        }
        Destroy(gameObject);
    }
}
