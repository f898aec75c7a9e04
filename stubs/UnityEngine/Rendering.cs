// Stand-in for the Unity engine (UnityEngine.dll, not on this machine): textures, sprites, renderers, cameras, audio and input as plain holders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Texture, sprite, renderer, camera, audio and animation types keep their values in plain
    /// fields, and pixel reads, writes and blits are done as array copies on the CPU; most drawing
    /// and playback calls have empty bodies.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Texture : Object
    {
        internal Color32[] data;
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal override void OnCloned() { if (data != null) data = (Color32[])data.Clone(); }
        internal void Resize(int width, int height) { w = width; h = height; data = new Color32[Math.Max(0, width * height)]; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        public bool isReadable { get; internal set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        Color32[] Readable => isReadable ? data : throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4); white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); } return white; } }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        public Color GetPixel(int x, int y) => Readable[Index(x, y)];
        /// <summary>
        /// Out-of-range coordinates are skipped here, whereas Unity's SetPixel clamps or repeats
        /// them according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) data[y * w + x] = color; }
        public Color[] GetPixels() => Readable.Select(c => (Color)c).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = Readable[(y + j) * w + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) { for (int i = 0; i < data.Length && i < colors.Length; i++) data[i] = colors[i]; }
        public Color32[] GetPixels32() => (Color32[])Readable.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, data, Math.Min(colors.Length, data.Length));
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) data[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        /// <summary>
        /// Uploads nothing, while in Unity Apply copies the pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx < rt.w && sy < rt.h) SetPixel(destX + i, destY + j, rt.data[sy * rt.w + sx]);
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its IHDR header; the pixels stay blank.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data passes; Unity's LoadImage also decodes JPG, which returns false here.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Be(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            tex.Resize(Be(16), Be(20));
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { Resize(width, height); this.format = format; }
        /// <summary>
        /// Each call allocates a new texture and ReleaseTemporary does nothing, while Unity pools
        /// and reuses temporary render textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    /// <summary>Blit copies the source's pixels into the destination (nearest sample; the material is not run).</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Copy(source, dest);
        static void Copy(Texture s, Texture d)
        {
            if (s == null || d == null || s.data == null || d.data == null || s.w == 0 || s.h == 0) return;
            for (int y = 0; y < d.h; y++) for (int x = 0; x < d.w; x++) d.data[y * d.w + x] = s.data[y * s.h / d.h * s.w + x * s.w / d.w];
        }
    }

    public static class GL
    {
        public const int QUADS = 7;
        /// <summary>
        /// The immediate-mode calls do nothing here, unlike Unity's GL, which issues geometry to
        /// the GPU.
        /// </summary>
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Never returns null, while Unity's Shader.Find gives null for an unknown shader name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public bool isSupported => true;
    }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source) { shader = source.shader; name = source.name; props = new Dictionary<string, object>(source.props); }
        internal override void OnCloned() => props = new Dictionary<string, object>(props);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        T Get<T>(string n, T d) => props.TryGetValue(n, out var v) && v is T t ? t : d;
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        /// <summary>
        /// True only for properties set on this material, while Unity checks the properties
        /// declared by the shader.
        /// </summary>
        public bool HasProperty(string n) => props.ContainsKey(n);
        public bool SetPass(int pass) => true;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public struct Vector4
    {
        public float x, y, z, w;
    }

    public class Renderer : Component
    {
        bool enabledFlag = true;
        Material shared, own;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        internal override bool enabledSelf => enabledFlag;
        public Material sharedMaterial { get => shared; set { shared = value; own = null; } }
        /// <summary>
        /// Holds a single material, and setting it keeps only the first entry, while Unity
        /// renderers keep the whole array.
        /// </summary>
        public Material[] sharedMaterials { get => shared == null ? new Material[0] : new[] { shared }; set => sharedMaterial = value.FirstOrDefault(); }
        public Material material { get => own ?? (own = shared == null ? null : shared = new Material(shared)); set { shared = own = value; } }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        /// <summary>
        /// Zero-size bounds at the position, while Unity computes world bounds from the rendered
        /// geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        Dictionary<string, object> block = new Dictionary<string, object>();
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values.Clear(); foreach (var kv in block) properties.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<string, object>(properties?.values ?? new Dictionary<string, object>());
    }

    public sealed class MaterialPropertyBlock { internal readonly Dictionary<string, object> values = new Dictionary<string, object>(); }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                var b = sprite.bounds; var t = transform;
                var r = new Bounds(t.TransformPoint(b.min), Vector3.zero);
                r.Encapsulate(t.TransformPoint(b.max)); r.Encapsulate(t.TransformPoint(new Vector3(b.min.x, b.max.y, 0))); r.Encapsulate(t.TransformPoint(new Vector3(b.max.x, b.min.y, 0)));
                return r;
            }
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; }
        public Color[] colors { get; set; }
        public Vector3[] normals { get; set; }
        public int[] triangles { get; set; } = new int[0];
        public Color32[] colors32 { get; set; }
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class MeshRenderer : Renderer { }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                // With no enabled, active camera tagged MainCamera, this creates one at (0, 0,
                // -10), while Unity returns null.
                foreach (var go in EngineLoop.gameObjects) if (go.tag == "MainCamera" && go.activeInHierarchy && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
                var cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
                cam.transform.position = new Vector3(0, 0, -10);
                return cam;
            }
        }
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        float? aspectSet;
        public float aspect { get => aspectSet ?? (float)pixelWidth / pixelHeight; set => aspectSet = value; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        /// <summary>Draws nothing; a solid-colour clear fills the target texture with the background colour.</summary>
        public void Render() { if (targetTexture?.data != null && clearFlags == CameraClearFlags.SolidColor) for (int i = 0; i < targetTexture.data.Length; i++) targetTexture.data[i] = backgroundColor; }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var t = transform;
            // Uses the orthographic mapping even when orthographic is false, unlike Unity, which
            // projects perspective cameras through their field of view.
            return t.position + t.right * ((v.x - 0.5f) * 2f * orthographicSize * aspect) + t.up * ((v.y - 0.5f) * 2f * orthographicSize) + t.forward * v.z;
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var t = transform; var d = p - t.position;
            return new Vector3(Vector3.Dot(d, t.right) / (2f * orthographicSize * aspect) + 0.5f, Vector3.Dot(d, t.up) / (2f * orthographicSize) + 0.5f, Vector3.Dot(d, t.forward));
        }
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed and settable, while Unity's Screen.width and height are read-only and
        /// follow the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>mousePosition is settable here (stand-in only), so a host can aim.</summary>
    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public sealed class Font : Object
    {
        public Material material { get; } = new Material((Shader)null) { name = "Font Material" };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames.FirstOrDefault() };
    }

    public sealed class AudioClip : Object
    {
        float[] samplesData;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, samplesData = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, samplesData, offsetSamples * channels, Math.Min(data.Length, samplesData.Length - offsetSamples * channels)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Plays nothing, unlike Unity.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        /// <summary>
        /// Applies no pose to the object, unlike Unity.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    /// <summary>Play records the state (by hash) and restarts its time; Update advances it by speed.</summary>
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public int layerCount => runtimeAnimatorController == null ? 0 : 1;
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// True for any state ID once a controller is set, while Unity checks that the state
        /// exists.
        /// </summary>
        public bool HasState(int layer, int stateID) => runtimeAnimatorController != null;
        public void Rebind() { stateHash = 0; stateTime = 0; }
        internal int stateHash; internal float stateTime;
        public static int StringToHash(string name) { unchecked { uint h = 2166136261; foreach (char ch in name) h = (h ^ ch) * 16777619; return (int)h; } }
        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer, float normalizedTime = float.NegativeInfinity) { stateHash = stateNameHash; stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime; }
        public void Update(float deltaTime) => stateTime += deltaTime * speed;
    }

    public static class Resources
    {
        /// <summary>
        /// Always null, whereas Unity loads the asset at that path under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.AllObjects(typeof(T), true).Cast<T>().ToArray();
    }
}
