/*
 * Plays a time-stop effect, draws the clock encounter's sprites in code, and rewrites a looping
 * NPC's dialogue so the player can choose a duel. StartEffect must run first on a
 * ChronoStopEffect: it binds a ChronoPalettePass to the main camera, builds three shared sound
 * clips and fires opening pulses. FinishEffect then switches it to release mode, and Update
 * destroys the object once Age passes 0.58. ClockElderArt draws each sprite on first use and keeps
 * it. ClockElderChoice.Prepare runs after LoopNpc.Start and registers dialogue entries under
 * IntroId; the Npc.Update patches set choseDuel on a cancel, and the Exiting patch consumes it to
 * begin ClockElderTrial.
 */
using BepInEx;
using HarmonyLib;
using Rewired;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TelveNia
{
    /// <summary>
    /// One instance per cast. It owns its AudioSource and afterimage controller, and it uses the
    /// camera pass only while it is that pass's Owner.
    /// </summary>
    public sealed class ChronoStopEffect : MonoBehaviour
    {
        /// <summary>
        /// Static, so the three clips are synthesized on the first StartEffect and shared by every
        /// later effect.
        /// </summary>
        static AudioClip attack;
        static AudioClip release;
        static AudioClip tick;

        AudioSource sound;
        Player caster;
        Player partner;
        ChronoPalettePass screen;
        RainbowTrailController afterimages;
        /// <summary>
        /// Time.time stamps; Age counts from began until FinishEffect sets ended.
        /// </summary>
        float began;
        float ended;
        /// <summary>
        /// First tick comes one second after began, and each later tick is exactly one second on,
        /// so a late frame does not shift the ticks that follow.
        /// </summary>
        float nextTick;

        internal bool Paired { get { return partner != null; } }
        internal Vector3 OtherOrigin { get; private set; }
        internal bool EchoCast { get; private set; }
        internal bool Releasing { get; private set; }
        internal Vector3 WaveOrigin { get; private set; }
        internal float Age
        {
            get
            {
                // Seconds since start, or since release once Releasing is set, halved for echo
                // casts. An echo cast released 0.8 s ago reads 0.4, so the 0.58 destroy threshold
                // comes after 1.16 s instead of 0.58 s.
                return (Time.time - (Releasing ? ended : began)) * (EchoCast ? 0.5f : 1f);
            }
        }

        /// <summary>
        /// The only initializer: sound, timestamps and the camera pass all start here. Before it
        /// runs, Update and Play do nothing useful because sound is null.
        /// </summary>
        internal void StartEffect(Player owner, Player other = null, bool echoCast = false)
        {
            caster = owner;
            partner = other;
            EchoCast = echoCast;
            began = Time.time;
            nextTick = began + 1f;
            sound = gameObject.AddComponent<AudioSource>();
            sound.playOnAwake = false;
            sound.spatialBlend = 0f;
            // Routes output to the game's "Master/SFX/Game" mixer group when one is found;
            // otherwise the source plays without a mixer group.
            if (SoundManager.Instance != null && SoundManager.Instance.masterMixer != null)
            {
                AudioMixerGroup[] groups = SoundManager.Instance.masterMixer.FindMatchingGroups("Master/SFX/Game");
                if (groups.Length > 0) sound.outputAudioMixerGroup = groups[0];
            }
            // All three clips are assigned together, so one null check covers them. Kinds 0, 1 and
            // 2 give the attack, release and tick; the second argument is the length in seconds.
            if (attack == null)
            {
                attack = Synthesize(0, 0.85f);
                release = Synthesize(1, 0.51f);
                tick = Synthesize(2, 0.14f);
            }
            Play(attack, 0.52f);
            BindCamera();
            // Echo casts get no afterimages. FinishEffect and OnDestroy both accept a null trail.
            if (!EchoCast)
            {
                afterimages = RainbowTrailController.Attach(caster, 0.055f, 0.24f);
            }
            ArcanaPulse(true);
        }

        /// <summary>
        /// Records WaveOrigin 0.45 units above the caster, and OtherOrigin above the partner when
        /// paired, then shakes the camera harder on opening than on release.
        /// </summary>
        void ArcanaPulse(bool opening)
        {
            if (caster == null) return;
            WaveOrigin = caster.transform.position + Vector3.up * 0.45f;
            PulseAt(WaveOrigin, opening);
            if (Paired)
            {
                OtherOrigin = partner.transform.position + Vector3.up * 0.45f;
                PulseAt(OtherOrigin, opening);
            }
            CameraController.ShakeCamera(opening ? 0.23f : 0.14f);
        }

        static void PulseAt(Vector3 point, bool opening)
        {
            // Pool lookups can return null; each effect is skipped on its own. Opening uses
            // "Depart", 4 lightning particles and 7 bursts; release uses "Spawn", 2 and 4.
            AnimEffect rune = PoolManager.GetPoolItem<AnimEffect>("ChaosPortal");
            if (rune != null) rune.Play(point, opening ? "Depart" : "Spawn", 0f, default(Vector2), opening ? 1.25f : 1.45f);
            ParticleEffect lightning = PoolManager.GetPoolItem<ParticleEffect>("ChaosLightningBurst");
            if (lightning != null) lightning.Emit(opening ? 4 : 2, point);
            ChaosBurst.Spawn(point, opening ? 7 : 4);
        }

        internal void FinishEffect()
        {
            // From here Age counts from ended, and Update stops rebinding the camera and ticking.
            // The object stays alive for 0.58 s of Age so the release visuals can play.
            Releasing = true;
            ended = Time.time;
            if (afterimages != null)
            {
                afterimages.StopAndDestroy();
                afterimages = null;
            }
            ArcanaPulse(false);
            Play(release, 0.45f);
        }

        void BindCamera()
        {
            Camera target = Camera.main;
            // Runs every frame while active, so the tint follows a change of Camera.main. It
            // returns early when already bound to the current camera.
            if (target == null || (screen != null && screen.gameObject == target.gameObject)) return;
            DetachCamera();
            // Reuses a pass already on the camera, or adds one, and takes ownership of it.
            screen = target.GetComponent<ChronoPalettePass>() ?? target.gameObject.AddComponent<ChronoPalettePass>();
            screen.Owner = this;
        }

        void DetachCamera()
        {
            // Destroys the pass only while this effect is still its Owner. If another effect has
            // taken it over, only the local reference is dropped.
            if (screen != null && screen.Owner == this)
            {
                screen.Owner = null;
                Destroy(screen);
            }
            screen = null;
        }

        void Update()
        {
            if (Releasing)
            {
                if (Age > 0.58f) Destroy(gameObject);
                return;
            }
            BindCamera();
            // No tick once ChaosTimeStop.Remaining is 0.1 s or less, so the last fraction of the
            // stop stays silent.
            if (Time.time >= nextTick && ChaosTimeStop.Remaining > 0.1f)
            {
                nextTick += 1f;
                Play(tick, 0.22f);
            }
        }

        /// <summary>
        /// Covers destruction before FinishEffect runs, so the trail and the camera pass are still
        /// released.
        /// </summary>
        void OnDestroy()
        {
            if (afterimages != null)
            {
                afterimages.StopAndDestroy();
                afterimages = null;
            }
            DetachCamera();
        }

        void Play(AudioClip clip, float volume)
        {
            // Skipped while the game's audio is muted.
            if (!SoundManager.muteAudio && sound != null && clip != null) sound.PlayOneShot(clip, volume);
        }

        static AudioClip Synthesize(int kind, float duration)
        {
            const int rate = 22050;
            // Mono clip at 22050 Hz. A 0.14 s tick gives 0.14 × 22050 = 3087 samples.
            int count = Mathf.RoundToInt(duration * rate);
            float[] wave = new float[count];
            double body = 0;
            double brass = 0;
            // Fixed seed, so the noise, and with it every clip, comes out identical on every run.
            uint random = 42711;
            for (int index = 0; index < count; index++)
            {
                double time = index / (double)rate;
                double phase = time / duration;
                // Linear congruential step; uint arithmetic wraps on overflow, and the next line
                // maps the state into -1..1.
                random = random * 1664525u + 1013904223u;
                double noise = random / 4294967295.0 * 2 - 1;
                // Body pitch: the release rises from 48 Hz by 530·phase², so halfway through it is
                // 48 + 132.5 = 180.5 Hz. The other kinds fall from 374 Hz toward 34 Hz. Phase is
                // accumulated per sample, so pitch changes do not cause jumps in the waveform.
                double pitch = kind == 1 ? 48 + 530 * phase * phase : 34 + 340 * Math.Exp(-9 * time);
                body += 2 * Math.PI * pitch / rate;
                // Second oscillator: it falls from 1300 to 880 Hz for the release, or decays from
                // 2020 toward 420 Hz. It feeds the frequency-modulated bell_ring on the next line.
                brass += 2 * Math.PI * (kind == 1 ? 1300 - 420 * phase : 420 + 1600 * Math.Exp(-5 * time)) / rate;
                double bell_ring = Math.Sin(brass + 1.9 * Math.Sin(1.39 * brass));
                // The tick is a 1260 Hz tone plus noise that dies away fast. The other kinds mix
                // the body, the bell ring and a short noise burst, each with its own decay.
                double value = kind == 2
                    ? (0.6 * Math.Sin(time * 2 * Math.PI * 1260) + 0.4 * noise) * Math.Exp(-44 * time)
                    : 0.62 * Math.Sin(body) * Math.Exp(-2.8 * time) + 0.22 * bell_ring * Math.Exp(-6 * time) + 0.18 * noise * Math.Exp(-30 * time);
                // 4 ms fade-in and 70 ms fade-out. At 0.002 s the gain is 0.5; for the 0.14 s tick
                // the fade-out starts at 0.07 s.
                double envelope = Math.Min(time / 0.004, 1) * Math.Min((duration - time) / 0.07, 1);
                wave[index] = (float)(value * envelope);
            }
            AudioClip clip = AudioClip.Create("Chaos clock " + kind, count, 1, rate, false);
            clip.SetData(wave, 0);
            return clip;
        }
    }

    // Procedural pixel art for the clock encounter. Nothing is downloaded or
    // bundled: every sprite in the set is computed once and cached.
    internal static class ClockElderArt
    {
        /// <summary>
        /// Each stays null until its property is first read.
        /// </summary>
        static Sprite dial, glass, hand, mark, gate, hour, hub, ring;
        internal static Sprite Dial { get { return dial ?? (dial = Draw(0)); } }
        internal static Sprite Glass { get { return glass ?? (glass = Draw(1)); } }
        internal static Sprite Hand { get { return hand ?? (hand = Needle(false)); } }
        internal static Sprite Hour { get { return hour ?? (hour = Needle(true)); } }
        internal static Sprite Hub { get { return hub ?? (hub = Round(false)); } }
        internal static Sprite Ring { get { return ring ?? (ring = Round(true)); } }

        /// <summary>
        /// Point filtering keeps the pixel edges hard, and clamping stops the edges from wrapping.
        /// Apply(false, true) uploads the pixels and makes the texture no longer readable.
        /// Pixels-per-unit equals w, so the sprite is one world unit wide.
        /// </summary>
        static Sprite Finish(Color32[] pixels, int w, int h, Vector2 pivot)
        {
            Texture2D art = new Texture2D(w, h, TextureFormat.RGBA32, false);
            art.filterMode = FilterMode.Point;
            art.wrapMode = TextureWrapMode.Clamp;
            art.SetPixels32(pixels);
            art.Apply(false, true);
            return Sprite.Create(art, new Rect(0, 0, w, h), pivot, w);
        }

        // Clock hand pivoting at its left end, with an arrowed tip at the far end.
        static Sprite Needle(bool heavy)
        {
            // The heavy hour hand is 124 px long against 184 px; both are 18 px tall. col counts
            // from the pivot end, and along counts back from the tip.
            int w = heavy ? 124 : 184, h = 18;
            Color32[] p = new Color32[w * h];
            Color32 outline = new Color32(34, 23, 48, 255);
            Color32 shade = new Color32(88, 55, 76, 255);
            Color32 gold = new Color32(202, 153, 87, 255);
            Color32 shine = new Color32(241, 204, 135, 255);
            Color32 iron = new Color32(110, 75, 136, 255);
            Color32 high = new Color32(194, 151, 219, 255);
            for (int col = 0; col < w; col++)
                for (int row = 0; row < h; row++)
                {
                    // across is the signed offset from the centre row, and half is the shape's
                    // half-width at this column. The shaft starts at 3 or 2; the first 15 columns
                    // taper from 6 to about 3.3; within 37 px of the tip there is a swelling that
                    // peaks at 7 when along is 20; the last 16 px narrow to a point (along 10
                    // gives 3.5); collars at along 39 and col 17 add 1.5. Pixels wider than half +
                    // 1.3 keep the default transparent value.
                    float across = row + 0.5f - h / 2f;
                    float a = Mathf.Abs(across);
                    float along = w - 1 - col;
                    float half = heavy ? 3f : 2f;
                    if (col < 15) half = 6f - col * 0.19f;
                    if (along < 37) half = Mathf.Max(half, 7f - Mathf.Abs(along - 20f) * 0.36f);
                    if (along < 16) half = along * 0.31f + 0.4f;
                    if (Mathf.Abs(along - 39f) < 2f || Mathf.Abs(col - 17) < 2) half += 1.5f;
                    if (a > half + 1.3f) continue;
                    // Colours are layered by overwriting in order: outline rim, a two-tone edge
                    // with shade on one side and shine on the other, core, centre line, then the
                    // diamond near along 20, and finally the tip region.
                    Color32 c = outline;
                    if (a <= half) c = across < 0 ? shade : shine;
                    if (a <= half - 1f) c = heavy ? gold : iron;
                    if (a < 1f) c = heavy ? shade : high;
                    // Diamond distance centred at along 20: under 4.5 it draws as outline, under 3
                    // it is filled.
                    float arrow = Mathf.Abs(along - 20f) * 0.5f + a;
                    if (arrow < 4.5f) c = outline;
                    if (arrow < 3f) c = heavy ? high : gold;
                    if (along < 13 && a <= half) c = across > 0 ? shine : gold;
                    p[row * w + col] = c;
                }
            // Pivot at the left middle, so rotating the renderer turns the hand about its base.
            return Finish(p, w, h, new Vector2(0.0f, 0.5f));
        }

        // Either the translucent outer ring or the small hub drawn over the hands.
        static Sprite Round(bool outline)
        {
            // 96 px ring or 24 px hub; distances are measured from pixel centres.
            int s = outline ? 96 : 24;
            Color32[] p = new Color32[s * s];
            for (int row = 0; row < s; row++)
                for (int col = 0; col < s; col++)
                {
                    float x = col + 0.5f - s * 0.5f;
                    float y = row + 0.5f - s * 0.5f;
                    float distance = Mathf.Sqrt(x * x + y * y);
                    if (outline)
                    {
                        // Inside 44.8 the fill has alpha 78, then a bright band to 46 and a dark
                        // rim to 47; everything beyond stays transparent.
                        if (distance < 47f)
                            p[row * s + col] = distance < 44.8f ? new Color32(86, 37, 119, 78) :
                                distance < 46f ? new Color32(200, 142, 240, 255) : new Color32(65, 28, 94, 255);
                    }
                    else if (distance < 12f)
                    {
                        // Concentric bands from the outside in. The innermost disc is split along
                        // the diagonal by the sign of x - y into two tones.
                        p[row * s + col] = distance > 10.6f ? new Color32(33, 23, 46, 255) :
                            distance > 8f ? new Color32(185, 132, 82, 255) :
                            distance > 6f ? new Color32(247, 208, 143, 255) :
                            distance > 4f ? new Color32(59, 35, 72, 255) :
                            x - y < 0f ? new Color32(212, 171, 231, 255) : new Color32(130, 77, 154, 255);
                    }
                }
            return Finish(p, s, s, Vector2.one * 0.5f);
        }

        internal static Sprite Mark { get { return mark ?? (mark = Draw(3)); } }
        internal static Sprite Gate { get { return gate ?? (gate = Draw(4)); } }

        static Sprite Draw(int kind)
        {
            // Kind 0 is the 512 px dial; every other kind is 32 px. Kinds 1 and 3 have their own
            // branches, and any other kind takes the last branch.
            int s = kind == 0 ? 512 : 32;
            Color32[] p = new Color32[s * s];
            Color32 copper = new Color32(177, 138, 79, 255);
            Color32 bright = new Color32(224, 192, 124, 255);
            Color32 iron = new Color32(55, 42, 65, 255);
            Color32 aqua = new Color32(110, 156, 162, 255);
            for (int row = 0; row < s; row++)
                for (int col = 0; col < s; col++)
                {
                    // Offsets from the sprite centre, with radius r and angle in radians from
                    // Atan2.
                    float x = col + 0.5f - s / 2f, y = row + 0.5f - s / 2f;
                    float r = Mathf.Sqrt(x * x + y * y), angle = Mathf.Atan2(y, x);
                    Color32 c = new Color32(0, 0, 0, 0);
                    if (kind == 0)
                    {
                        // ray is the angular distance to the nearest of 12 spokes, scaled by t =
                        // r/4 so it grows with radius; dot does the same for 60 divisions. At r =
                        // 56, t is 14, so a pixel 0.02 rad off a spoke gives ray 0.28, under 0.66,
                        // and is drawn as a bright spoke.
                        float t = r * 0.25f;
                        float ray = Mathf.Abs(Mathf.Repeat(angle + Mathf.PI / 12, Mathf.PI / 6) - Mathf.PI / 12) * t;
                        float dot = Mathf.Abs(Mathf.Repeat(angle + Mathf.PI / 60, Mathf.PI / 30) - Mathf.PI / 60) * t;
                        // True near the four axis directions, where |cos 2θ| exceeds 0.9; those
                        // get the larger markers.
                        bool long_tick = Mathf.Abs(Mathf.Cos(angle * 2)) > 0.9f;
                        Color32 tick_face = new Color32(100, 73, 85, 255);
                        Color32 well = new Color32(64, 47, 83, 240);
                        // Each later test overwrites c, so the order of these lines decides which
                        // layer shows on top.
                        if (r < 62) c = new Color32(34, 25, 53, 72);
                        if (r <= 62 && r > 55) c = well;
                        if (r < 62 && r > 60.6f) c = r > 61.4f ? tick_face : copper;
                        if (Mathf.Abs(r - 59.7f) < 0.18f || Mathf.Abs(r - 55.4f) < 0.26f) c = copper;
                        if (r < 59.7f && r > 57 && dot < 0.29f) c = bright;
                        if (r < 60 && r > 52 && ray < 0.66f) c = bright;
                        if (Mathf.Abs(r - 49.5f) < 0.18f && ray > 2.7f) c = tick_face;
                        // Combines the distance from radius 52.5 with the spoke offset, so each
                        // hour marker forms a lens around its spoke. Long markers reach 6.1
                        // against 4.
                        float outer = Mathf.Abs(r - 52.5f) + ray * 1.6f;
                        float tick = long_tick ? 6.1f : 4f;
                        if (outer < tick) c = copper;
                        if (outer < tick - 1) c = iron;
                        if (outer < tick - 2.2f) c = long_tick ? new Color32(189, 147, 225, 255) : bright;
                        if (outer < tick - 2.4f && y > 0 && r < 52) c = new Color32(125, 86, 154, 255);
                        // cos 12θ gives two wavy rings around radius 43 that cross wherever the
                        // cosine is zero, 24 times around the dial.
                        float ripple = Mathf.Cos(angle * 12);
                        if (Mathf.Abs(r - 43 - 3.3f * ripple) < 0.21f || Mathf.Abs(r - 43 + 3.3f * ripple) < 0.21f)
                            c = new Color32(153, 113, 165, 128);
                        if (Mathf.Abs(r - 38.6f) < 0.28f || Mathf.Abs(r - 37.5f) < 0.17f)
                            c = new Color32(186, 143, 104, 168);
                        if (Mathf.Abs(r - 38f) + ray < 1.3f) c = bright;
                        if (Mathf.Abs(r - 15 - 4 * ripple) < 0.22f || Mathf.Abs(r - 23f) < 0.2f)
                            c = new Color32(155, 124, 184, 105);
                        // Nested discs form the centre boss and overwrite everything beneath them.
                        if (r < 8) c = r > 7.4f ? copper : well;
                        if (r < 5) c = r > 4.3f ? bright : tick_face;
                        if (r < 2.5f) c = bright;
                    }
                    else if (kind == 1)
                    {
                        // Caps sit between |y| 11 and 14 with a bright inner band. The body is two
                        // triangles meeting at the centre (|x| < 0.78|y| + 1), with an aqua edge
                        // and bright fill in the upper band, below a slope in the lower half, and
                        // along the centre line.
                        if (Mathf.Abs(y) > 11 && Mathf.Abs(y) < 14 && Mathf.Abs(x) < 10) c = copper;
                        if (Mathf.Abs(y) > 10 && Mathf.Abs(y) < 12 && Mathf.Abs(x) < 9) c = bright;
                        if (Mathf.Abs(y) < 11 && Mathf.Abs(x) < Mathf.Abs(y) * 0.78f + 1)
                        {
                            c = iron;
                            if (Mathf.Abs(x) > Mathf.Abs(y) * 0.78f - 1) c = aqua;
                            else if ((y > 0 && y < 7) || (y < 0 && -y > 6 + Mathf.Abs(x) * 0.55f) || Mathf.Abs(x) < 0.8f) c = bright;
                        }
                    }
                    else if (kind == 3)
                    {
                        // A faint disc of radius 14, a bright ring at 13 and a small centre
                        // diamond where |x| + |y| < 4.
                        if (r < 14) c = new Color32(133, 74, 64, 80);
                        if (Mathf.Abs(r - 13) < 1 || Mathf.Abs(x) + Mathf.Abs(y) < 4) c = bright;
                    }
                    else
                    {
                        // Weighted elliptical distance: the outer edge at 12.9 reaches about 10.0
                        // px in x but 15.2 px in y. A spiral streak comes from sin(2θ + 0.64a),
                        // and diamonds at y = ±13.5 cap the top and bottom.
                        float a = Mathf.Sqrt(x * x * 1.650f + y * y * 0.72f);
                        if (a < 12.9f) c = new Color32(39, 29, 49, 248);
                        if (a < 10.4f) c = new Color32(68, 45, 91, 245);
                        if (a < 9 && Mathf.Abs(Mathf.Sin(angle * 2 + a * 0.64f)) < 0.35f) c = new Color32(106, 79, 135, 220);
                        if (Mathf.Abs(a - 10.3f) < 0.52f) c = new Color32(151, 117, 188, 255);
                        if (Mathf.Abs(a - 12) < 0.58f) c = x < 0 ? copper : new Color32(136, 99, 70, 255);
                        if (a > 10.6f && a < 13.2f && Mathf.Abs(Mathf.Sin(angle * 6)) < 0.27f) c = bright;
                        if (Mathf.Abs(x) + Mathf.Abs(Mathf.Abs(y) - 13.5f) < 2.4f) c = copper;
                        if (Mathf.Abs(x) + Mathf.Abs(Mathf.Abs(y) - 13.5f) < 1.1f) c = new Color32(203, 162, 243, 255);
                    }
                    p[row * s + col] = c;
                }
            // Same texture settings as Finish, but Apply() leaves this texture readable.
            Texture2D art = new Texture2D(s, s, TextureFormat.RGBA32, false);
            art.filterMode = FilterMode.Point;
            art.wrapMode = TextureWrapMode.Clamp;
            art.SetPixels32(p);
            art.Apply();
            return Sprite.Create(art, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), s);
        }

        internal static SpriteRenderer Place(Transform parent, string label, Sprite sprite,
            Vector2 pos, float width, bool floor, int order)
        {
            // Created at pos and then reparented with world position kept. Floor sprites go on the
            // "FloorDoodad2" sorting layer and all others on "Overlay", with order giving the
            // order within the layer.
            SpriteRenderer renderer = TimeSkillIds.Art(label, pos, sprite, Color.white, width);
            renderer.transform.SetParent(parent, true);
            renderer.sortingLayerName = floor ? "FloorDoodad2" : "Overlay";
            renderer.sortingOrder = order;
            return renderer;
        }
    }

    /// <summary>
    /// Sits on the NPC and carries the duel choice from the dialogue patches to the exit patch; its
    /// static methods register and play the duel dialogue.
    /// </summary>
    internal sealed class ClockElderChoice : MonoBehaviour
    {
        /// <summary>
        /// Key of the greeting entry and prefix of every other entry registered here.
        /// </summary>
        const string IntroId = "TelveNia.ClockElder.Duel";
        internal bool choseDuel;
        internal static string Text(string zh, string en)
        {
            // Chinese only for ChaosLang.Chinese; every other language gets English.
            return TextManager.currentLanguage == ChaosLang.Chinese ? zh : en;
        }

        internal static void Prepare(LoopNpc npc)
        {
            // Skips the NPC if it is inactive, its dialogue is not registered, or it has fewer
            // than 6 messages.
            if (!npc.isActiveAndEnabled || !DialogManager.dialogDict.TryGetValue(npc.myDialogID, out DialogEntry dialog) || dialog.messages.Length < 6) return;
            // Edits message 2 of the NPC's registered entry in place: confirm keeps the paid
            // rewind, and cancel becomes the duel.
            DialogMessage option = dialog.messages[2];
            option.message = Text("我可以送你回到过去。还是说，你想亲手打破这个循环？", "I can turn back time for you. Or would you rather break the cycle?");
            option.confirmText = Text("回到过去（25宝石）", "Turn back (25 gems)");
            option.cancelText = Text("我想打破循环", "Break the cycle");
            // Built from message 0 and used as the template for every message created below.
            DialogMessage speaker = new DialogMessage(dialog.messages[0]);
            if (speaker.LeftSpeaker != null)
            {
                // object.MemberwiseClone makes a shallow clone, so renaming it leaves the original
                // speaker record untouched. The clone is registered under IntroId.
                DialogSpeakerInfo info = (DialogSpeakerInfo)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(speaker.LeftSpeaker, null);
                info.displayName = Text("时间老人", "Father Time");
                info.speakerID = IntroId;
                DialogManager.speakerDict[IntroId] = info;
                speaker.leftSpeakerID = IntroId;
                // Private flag cleared after leftSpeakerID is changed, so it does not stay set
                // from the template message.
                typeof(DialogMessage).GetField("leftSpeakerInitialized", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(speaker, false);
            }
            speaker.message = Text("贪婪的试炼者，你永远走不出这个循环。时间是永恒，命运是既定的。", "Greedy challenger, you will never escape this cycle. Time is eternal. Fate is sealed.");
            // Each entry is built, initialized, reset and then stored with the indexer. A second
            // Prepare call therefore replaces the entries instead of failing on a duplicate key.
            DialogEntry intro = new DialogEntry(-1) { ID = IntroId, messages = new DialogMessage[] { speaker } };
            intro.Initialize();
            intro.Reset();
            DialogManager.dialogDict[IntroId] = intro;
            // Registers the .Twins, .Rewind and .Last entries read by Between, one message per
            // string.
            Transition(".Twins", speaker,
                Text("你敲碎了我的沙漏。可你听，钟还在走。", "You shattered my hourglasses. But listen. The clock still ticks."),
                Text("回头看看。一个是昨日的你，另一个……已经见过你的结局。", "Look behind you. One shadow is your past. The other… has already seen your end."));
            Transition(".Rewind", speaker, Text("命运注定的事，又为何抗拒呢？", "Why resist what fate has already decreed?"));
            Transition(".Last", speaker,
                Text("篡改时间，过着偷来的未来", "To rewrite time and live out a stolen future…"),
                Text("不会是你想要的！！！", "Is that truly what you want?!"));
            // The .End and .Home entries below have fixed IDs that Farewell and Homecoming play.
            DialogMessage end = new DialogMessage(speaker) { message = Text("你永远无法逃离你的命运。", "You can never escape your fate.") };
            DialogEntry ending = new DialogEntry(-1) { ID = "TelveNia.ClockElder.Duel.End", messages = new DialogMessage[] { end } };
            ending.Initialize();
            ending.Reset();
            DialogManager.dialogDict[ending.ID] = ending;
            DialogEntry home = new DialogEntry(-1) { ID = "TelveNia.ClockElder.Duel.Home", messages = new DialogMessage[] {
                new DialogMessage(speaker) { message = Text("够了，你永远逃不出循环。", "Enough. You will never escape the cycle.") },
                new DialogMessage(speaker) { message = Text("这些议员的死亡是无法挽回的。过去已成过去。", "The council members cannot be brought back. What is past is past.") }
            } };
            home.Initialize();
            home.Reset();
            DialogManager.dialogDict[home.ID] = home;
            // Added only once per NPC object, so repeated Prepare calls keep a single choice flag.
            if (npc.GetComponent<ClockElderChoice>() == null) npc.gameObject.AddComponent<ClockElderChoice>();
        }

        static void Transition(string suffix, DialogMessage speaker, params string[] text)
        {
            // One message per line, in order, each built from the speaker template.
            DialogEntry entry = new DialogEntry(-1) { ID = IntroId + suffix, messages = Array.ConvertAll(text, line =>
                new DialogMessage(speaker) { message = line }) };
            entry.Initialize();
            entry.Reset();
            DialogManager.dialogDict[entry.ID] = entry;
        }

        internal static bool Between(int phase)
        {
            // Phase 1 maps to .Twins, phase 2 to .Rewind, and any other value to .Last.
            string suffix = phase == 2 ? ".Rewind" : phase == 1 ? ".Twins" : ".Last";
            string id = IntroId + suffix;
            // Returns true without showing anything when the entry was never registered, for
            // example when Prepare bailed out; otherwise it returns HandleDialog's result.
            return !DialogManager.dialogDict.ContainsKey(id) ||
                GameUI.dialogManager.HandleDialog(id, true, false, 0.25f);
        }
        internal static bool Homecoming()
        {
            return GameUI.dialogManager.HandleDialog("TelveNia.ClockElder.Duel.Home", true, false, 0.25f);
        }
        internal static bool Farewell()
        {
            return GameUI.dialogManager.HandleDialog("TelveNia.ClockElder.Duel.End", true, false, 0.25f);
        }
        internal static bool AdvanceGreeting()
        {
            // The only call here that passes true as the third argument.
            return GameUI.dialogManager.HandleDialog(IntroId, true, true, 0.25f);
        }
    }

    [HarmonyPatch(typeof(LoopNpc), "Start")]
    static class ClockElderGreeting
    {
        /// <summary>
        /// Runs after LoopNpc.Start, so the NPC's own setup is done before its dialogue is
        /// rewritten.
        /// </summary>
        static void Postfix(LoopNpc __instance)
        {
            ClockElderChoice.Prepare(__instance);
        }
    }

    [HarmonyPatch(typeof(Npc), "Update")]
    static class ClockElderDecision
    {
        static void Prefix(Npc __instance, Player ___player, ref bool __state)
        {
            // Harmony fills ___player from the private field. Leaves __state false unless this is
            // a LoopNpc in its own active dialogue.
            if (!(__instance is LoopNpc) || ___player == null || ___player.inputDevice == null ||
                !GameUI.dialogManager.IsActive || DialogManager.currentDialogID != __instance.myDialogID) return;
            // Sampled before Update runs, because Update may move the dialogue index once the
            // button is handled.
            __state = __instance.CurrentDialogIndex == 3 && ___player.inputDevice.GetButtonUp("Cancel");
        }

        static void Postfix(Npc __instance, bool __state, bool ___playerLeavingDialog)
        {
            // Marks the duel only when the same Update also left the private playerLeavingDialog
            // flag set.
            if (!__state || !___playerLeavingDialog) return;
            ClockElderChoice choice = __instance.GetComponent<ClockElderChoice>();
            if (choice != null) choice.choseDuel = true;
        }
    }

    [HarmonyPatch(typeof(LoopNpc), "Exiting")]
    static class ClockElderDeparture
    {
        static void Postfix(LoopNpc __instance)
        {
            ClockElderChoice choice = __instance.GetComponent<ClockElderChoice>();
            // Reached after every exit; it acts only when the cancel choice was recorded.
            if (choice == null || !choice.choseDuel) return;
            // Cleared before Begin, so a second Exiting does not start the trial again.
            choice.choseDuel = false;
            ClockElderTrial.Begin(__instance);
        }
    }
}
