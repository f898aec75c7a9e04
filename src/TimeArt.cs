/*
 * Builds small pixel-art sprites in code from a string key and memoizes each one in a static
 * dictionary, so a key is drawn at most once per run. Sprite is the single entry point. It checks
 * the cache, then the emblem key, then ArcanaPixels.Icon, then TryCreateNewArcanaSprite, and only
 * then falls back to its own per-pixel drawing. Every generator follows the same pattern: allocate
 * an RGBA32 texture, colour each pixel from its offset to the centre, upload it, and wrap it so
 * its pixels-per-unit equals its size. Each sprite is therefore one world unit across.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelveNia
{
    internal static class TimeArt
    {
        /// <summary>
        /// Static cache that lives for the whole process. Entries are never removed, so every
        /// returned sprite is shared by all callers, and a key is only ever added after a failed
        /// lookup.
        /// </summary>
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Shared palette used by Sprite's fallback drawing and also by CreateNewIcon, which reuses
        /// Gold and Light.
        /// </summary>
        private static readonly Color32 Ink = new Color32(38, 19, 57, 255), Brass = new Color32(195, 135, 75, 255);
        private static readonly Color32 Gold = new Color32(255, 214, 118, 255), Glass = new Color32(137, 114, 201, 255);
        private static readonly Color32 Light = new Color32(248, 211, 249, 255);

        /// <summary>
        /// Looks up or builds the sprite for key. Every path that makes a sprite caches it before
        /// returning, so later calls hit the first lookup. Any key not matched by a named branch
        /// falls through to the clock-dial drawing, so no key ever yields null.
        /// </summary>
        internal static Sprite Sprite(string key)
        {
            Sprite cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            // The emblem is checked before ArcanaPixels, so that source can never replace it.
            if (key == "time_emblem") { cached = CreateTimeEmblem(); cache.Add(key, cached); return cached; }
            // TryCreateNewArcanaSprite runs only when Icon gives null, and it returns null for
            // keys it does not know, which sends them on to the drawing below.
            Sprite authored = ArcanaPixels.Icon(key) ?? TryCreateNewArcanaSprite(key);
            if (authored != null) { cache.Add(key, authored); return authored; }
            // The two dial keys get a 160-pixel canvas (centre 79.5, so the radius-78 disc just
            // fits). Everything else is 24 pixels (centre 11.5).
            bool face = key == "face" || key == "sandfield"; int size = face ? 160 : 24;
            // Point filtering keeps hard pixel edges when scaled. Clamp stops edge pixels bleeding
            // across at the border.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size*size]; float c = (size-1)*.5f;
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                // Unity stores rows bottom-up, so dy > 0 is the upper half. Atan2 gives the angle
                // in radians in [-π, π]. Pixels that match no rule keep default(Color32), which is
                // fully transparent.
                float dx=x-c, dy=y-c, d=Mathf.Sqrt(dx*dx+dy*dy), a=Mathf.Atan2(dy,dx); Color32 p=default(Color32);
                if (face)
                {
                    // Later rules in a branch overwrite earlier ones, so the order of these ifs
                    // sets what draws on top.
                    if (d < 78f) p = new Color32(43, 28, 58, 82);
                    if (Mathf.Abs(d - 77f) < 1.3f || Mathf.Abs(d - 61f) < .7f) p = new Color32(190, 145, 102, 190);
                    // There are 60 zeros of sin(30a) around the circle. Near a zero, |sin(30a)|·d
                    // is about 30 times the arc offset, so "< 25" gives about 0.83-pixel-wide
                    // minute ticks.
                    if (d > 66f && d < 74f && Mathf.Abs(Mathf.Sin(a*30f))*d < 25f) p = Brass;
                    // sin(6a) has 12 zeros, giving hour marks about 1.33 pixels to either side.
                    // They are drawn after the minute ticks, so gold wins where the two overlap.
                    if (d > 61f && d < 75f && Mathf.Abs(Mathf.Sin(a*6f))*d < 8f) p = Gold;
                    if (d < 4f) p = Gold;
                    // The sandfield variant repaints the whole disc, including its rings and 24
                    // spokes from sin(12a), and keeps only the outside of the dial from the shared
                    // rules.
                    if (key == "sandfield" && d < 78f)
                    {
                        p = new Color32(86, 28, 153, 115);
                        if (Mathf.Abs(d-75f)<1.8f || Mathf.Abs(d-61f)<1f || (d>62f && Mathf.Abs(Mathf.Sin(a*12f))*d<11f)) p=new Color32(222,164,255,232);
                        else if (Mathf.Abs(d-42f)<1f && Mathf.Sin(a*6f)>0f) p=new Color32(183,101,248,174);
                    }
                }
                else if (key == "hand")
                {
                    // The shaft runs x < 20 and is about 3 pixels tall. The arrowhead's
                    // half-height is .6·(24−x): 3.6 at x=18 and 0.6 at x=23. Combined with the
                    // left-middle pivot below, the sprite rotates about its tail.
                    if ((x < 20 && Mathf.Abs(dy) <= 1.4f) || (x >= 18 && x < 24 && Mathf.Abs(dy) <= .6f*(24-x))) p = Color.white;
                }
                else if (key == "beads")
                {
                    if (Mathf.Abs(d - 6.5f) < 1.4f) p = Brass;
                    for (int i=0;i<3;i++)
                    {
                        // The three beads sit 120° apart (2.0944 rad) starting straight up (1.5708
                        // rad) on the radius-6.5 ring. bd is a squared distance, so the thresholds
                        // are radii of about 3.9, 3 and 1.7.
                        float ang=i*2.0944f+1.5708f, bx=dx-6.5f*Mathf.Cos(ang), by=dy-6.5f*Mathf.Sin(ang), bd=bx*bx+by*by;
                        if (bd<15f) p=Ink; if (bd<9f) p=Glass; if (bd<3f && bx+by>0f) p=Light;
                    }
                }
                else if (key == "mend")
                {
                    if (d<9f) p=d<7f?Glass:Brass;
                    if ((Mathf.Abs(dx)<1.6f && Mathf.Abs(dy)<5f)||(Mathf.Abs(dy)<1.6f && Mathf.Abs(dx)<5f)) p=Light;
                    if (dy>7f && dy<11f && Mathf.Abs(dx)<2f) p=Gold;
                }
                else if (key == "sand")
                {
                    // The ridge peaks at dy=4 over dx=-1 and drops 0.78 per pixel either side,
                    // giving the sand pile's sloped top.
                    float ridge=4f-Mathf.Abs(dx+1f)*.78f;
                    if (dy>=-6f && dy<=ridge && Mathf.Abs(dx)<10f) p=Ink;
                    // (x*7+y*3)%8 < 2 selects 2 of every 8 residues, a fixed dither of gold grains
                    // on brass.
                    if (dy>-5f && dy<=ridge-1f && Mathf.Abs(dx)<9f) p=((x*7+y*3)%8<2)?Gold:Brass;
                    if ((x==11&&y==19)||(x==14&&y==17)) p=Gold;
                }
                else if (key == "hourglass" || key == "glass" || key == "debt")
                {
                    // Half-width grows with distance from the waist: 1 at dy=0 and 6.44 at |dy|=8.
                    // This gives the hourglass taper.
                    float edge=Mathf.Abs(dy)*.68f+1f;
                    if (Mathf.Abs(dy)<=9f&&Mathf.Abs(dx)<=edge) p=Ink;
                    if (Mathf.Abs(dy)<=8f&&Mathf.Abs(dx)<edge-1f) p=Glass;
                    if ((dy<0&&dy<-Mathf.Abs(dx)-2f)||(dy>0&&dy<5f&&Mathf.Abs(dx)<edge-1f)) if(Mathf.Abs(dx)<edge-1f&&dy>=-8f)p=Gold;
                    // For 8 < |dy| < 11, the outer rows (|dy| > 9) are ink and the rows between 8
                    // and 9 are brass, forming the top and bottom caps.
                    if (Mathf.Abs(dy)>8f&&Mathf.Abs(dy)<11f&&Mathf.Abs(dx)<8f) p=(dy>9f||dy<-9f)?Ink:Brass;
                    if (key=="debt"&&x==6&&y>4&&y<11) p=Light;
                }
                else if (key == "shadow" || key == "portal")
                {
                    // The shadow key weights dy by 4, giving an ellipse half as tall as it is
                    // wide. The portal key weights dx by 1.7, making it narrower across.
                    float sq=key=="shadow"?Mathf.Sqrt(dx*dx+dy*dy*4f):Mathf.Sqrt(dx*dx*1.7f+dy*dy);
                    // The ±0.8 sin(6a) term gives the outline six soft lobes. Inside it, sin(sq −
                    // 2a) paints spiral bands.
                    if (sq<10f+Mathf.Sin(a*6f)*.8f) p=Ink;
                    if (sq<8f && Mathf.Sin(sq-a*2f)>.1f) p=Glass;
                }
                else
                {
                    // Default dial used by named keys and by any unrecognised key: an ink disc of
                    // radius 10.5, a coloured rim, and 12 gold marks.
                    if (d <= 10.5f) p = Ink;
                    if (d <= 9.6f && d >= 7.9f) p = key=="spring"||key=="borrow"?Glass:Brass;
                    if (d < 8f && d > 6f && Mathf.Abs(Mathf.Sin(a*6f)) < .35f) p = Gold;
                    // sin(8a) > .25 gives 8 teeth that reach radius 11, just past the ink disc.
                    if (key == "gear" && d < 11f && d > 8f && Mathf.Sin(a*8f) > .25f) p = Gold;
                    if (key=="spring"||key=="borrow")
                    {
                        // cos(d·1.48 − a) keeps the phase constant along a curve where the angle
                        // advances with radius, so the light band traces a spiral.
                        if (d<7f && Mathf.Cos(d*1.48f-a)>.2f) p=Light;
                    }
                    else if (key=="anchor")
                    {
                        if ((Mathf.Abs(dx)<1.4f&&Mathf.Abs(dy)<6f)||(dy<-2f&&Mathf.Abs(d-6f)<1.2f)) p=Light;
                    }
                    else if (key=="replay")
                    {
                        if ((dx>-5f&&dx<4f&&Mathf.Abs(dy+dx*.45f)<1.2f)||(dx<-2f&&Mathf.Abs(dy-1f)<3f)) p=Light;
                    }
                    else if (key!="needleless" && d<7f && ((Mathf.Abs(dx-.3f*dy)<1f&&dy>=0f)||(Mathf.Abs(dy+.35f*dx)<1f&&dx<0f))) p=Gold;
                    if (d < 1.4f) p = Light;
                }
                pixels[y*size+x]=p;
            }
            // Apply(false, true) skips mipmap generation and marks the texture no longer readable.
            // After this, the pixels cannot be read back from script.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            // Pixels-per-unit equals size, so the sprite is one unit wide. Only the hand is
            // pivoted at its left-middle edge.
            cached = UnityEngine.Sprite.Create(texture, new Rect(0,0,size,size), key=="hand"?new Vector2(0,.5f):new Vector2(.5f,.5f), size); cache.Add(key,cached); return cached;
        }
        private static Sprite CreateTimeEmblem()
        {
            // A 32-pixel canvas with centre 15.5. The cross arms reach 14.6, past the 13.6 disc,
            // so they stick out of the rim.
            const int size = 32; var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size]; float c = .5f * (size - 1);
            var ink = new Color32(28, 14, 46, 255); var violet = new Color32(84, 46, 156, 255); var lilac = new Color32(146, 96, 238, 255);
            var gold = new Color32(236, 186, 84, 255); var paleGold = new Color32(255, 234, 150, 255);
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                float dx=x-c, dy=y-c, d=Mathf.Sqrt(dx*dx+dy*dy); bool cross=(Mathf.Abs(dx)<=1.6f&&Mathf.Abs(dy)<=14.6f)||(Mathf.Abs(dy)<=1.6f&&Mathf.Abs(dx)<=14.6f);
                Color32 p = default(Color32); if (d<=13.6f || cross)
                {
                    p = ink;
                    if (d <= 12.3f)
                    {
                        // The ring from 10 to 12.3 is gold. Inside it, the upper half is lilac and
                        // the lower half violet.
                        p = d>=10f ? gold : (dy>0 ? lilac : violet);
                        // dx + dy > 0 limits the pale highlight arc to the upper-right half of the
                        // ring.
                        if (d >= 10.6f && d <= 11.8f && dx+dy > 0f) p = paleGold;
                    }
                    if (cross && d>9.2f && d<=13.5f && (Mathf.Abs(dx)<=1f || Mathf.Abs(dy)<=1f)) p = paleGold;
                    // minuteHand is a vertical hand from the centre up to 8.2. hourHand slopes right and
                    // downward (dy ≈ −.55dx) out to dx = 6.2. The very centre (d ≤ 1.2) is
                    // near-white.
                    bool minuteHand=dy>=-.5f&&dy<=8.2f&&Mathf.Abs(dx)<=1.05f;
                    bool hourHand=dx>=-.4f&&dx<=6.2f&&Mathf.Abs(dy+dx*.55f)<=1.05f;
                    if (minuteHand||hourHand||d<=2.1f) p=d<=1.2f?new Color32(255,250,220,255):paleGold;
                }
                pixels[y*size+x]=p;
            }
            texture.SetPixels32(pixels); texture.Apply(false,true);
            return UnityEngine.Sprite.Create(texture, new Rect(0,0,size,size), new Vector2(.5f,.5f), size);
        }
        private static Sprite TryCreateNewArcanaSprite(string key)
        {
            // Returns null for keys it does not know, which lets Sprite fall through to its own
            // drawing.
            if (key == "space_circle") return CreateSpaceCircle();
            if (key == "rift_slash") return CreateRiftSlash();
            if (key == "reticle") return CreateReticle();
            if (key == "fold_gate") return CreateFoldGate();
            if (key == "foresight" || key == "d4c" || key == "rift_blade" || key == "borrow_pos"
                || key == "mirror_domain" || key == "genesis_sun" || key == "genesis_blackhole"
                || key == "fold_gate_icon" || key == "four_d") return CreateNewIcon(key);
            return null;
        }
        private static Sprite CreateSpaceCircle()
        {
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size*size]; float c = (size - 1) * .5f;
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                float dx=x-c, dy=y-c, d=Mathf.Sqrt(dx*dx+dy*dy); Color32 p=default(Color32);
                // On the 128-pixel canvas (centre 63.5), the fill ends at radius 62. The outer 3.5
                // pixels form a bright rim, then a 3-pixel mid band at alpha 210, then a faint
                // interior at alpha 76.
                if (d <= c - 1.5f)
                {
                    if (d >= c - 5f) p = new Color32(242, 210, 255, 255);
                    else if (d >= c - 8f) p = new Color32(158, 92, 240, 210);
                    else p = new Color32(130, 72, 220, 76);
                }
                pixels[y*size+x] = p;
            }
            texture.SetPixels32(pixels); texture.Apply(false,true);
            return UnityEngine.Sprite.Create(texture, new Rect(0,0,size,size), new Vector2(.5f,.5f), size);
        }
        private static Sprite CreateRiftSlash()
        {
            const int size = 48;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size*size]; float c = (size - 1) * .5f;
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                // The centre is shifted 6 pixels left (to 17.5), so the right-facing arc fits the
                // canvas. Only angles under 1.15 rad either side of +x pass the check below.
                float dx=x-(c-6f), dy=y-c, d=Mathf.Sqrt(dx*dx+dy*dy), a=Mathf.Atan2(dy,dx); Color32 p=default(Color32);
                if (dx > -4f && Mathf.Abs(a) < 1.15f && d >= c - 10.5f && d <= c - .5f)
                {
                    // Half-width tapers from 4.2 at a=0 to about 0.56 at a=1.15, so the slash
                    // narrows to points at its ends.
                    float width = 4.2f * Mathf.Cos(a * 1.25f);
                    float crescent = c - 5f;
                    float band = Mathf.Abs(d - crescent);
                    if (band <= width)
                    {
                        // The outer 1.3 pixels of the band are bright and the core is dark. At
                        // a=0, bands 2.9–4.2 are bright, 1.89–2.9 purple, and below 1.89 dark.
                        // Where width < 1.3, the whole band is bright.
                        if (band >= width - 1.3f) p = new Color32(252, 224, 255, 255);
                        else if (band >= width * .45f) p = new Color32(174, 82, 248, 245);
                        else p = new Color32(42, 12, 78, 255);
                    }
                }
                pixels[y*size+x] = p;
            }
            texture.SetPixels32(pixels); texture.Apply(false,true);
            return UnityEngine.Sprite.Create(texture, new Rect(0,0,size,size), new Vector2(.5f,.5f), size);
        }
        private static Sprite CreateReticle()
        {
            const int size = 32;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size*size]; float c = (size - 1) * .5f;
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                float dx=x-c, dy=y-c, d=Mathf.Sqrt(dx*dx+dy*dy); Color32 p=default(Color32);
                bool ring = d >= 11.2f && d <= 14f;
                // The arms span radius 8 to 15, so they cross the 11.2–14 ring and poke past it.
                // From radius 12.6 outward, ring and arms share the bright colour.
                bool cross = ((Mathf.Abs(dx) <= 1.2f && d >= 8f && d <= 15f) || (Mathf.Abs(dy) <= 1.2f && d >= 8f && d <= 15f));
                if (ring || cross)
                    p = d >= 12.6f ? new Color32(255, 242, 255, 255) : new Color32(176, 108, 255, 235);
                pixels[y*size+x] = p;
            }
            texture.SetPixels32(pixels); texture.Apply(false,true);
            return UnityEngine.Sprite.Create(texture, new Rect(0,0,size,size), new Vector2(.5f,.5f), size);
        }
        private static Sprite CreateFoldGate()
        {
            const int size = 40;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size*size]; float c=(size-1)*.5f;
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                float dx=x-c, dy=y-c; Color32 p=default(Color32);
                // The gate is a 15×35 rectangle on a 40-pixel canvas. The frame is the outer 1.5
                // pixels.
                if (Mathf.Abs(dx) <= 7.5f && Mathf.Abs(dy) <= 17.5f)
                {
                    bool frame = Mathf.Abs(dx) >= 6f || Mathf.Abs(dy) >= 16f;
                    // The checks run frame, then right strip (dx ≥ 3), then centre strip (|dx| ≤
                    // 2.5). The leftover left strip is blue. Reordering them would change which
                    // region wins.
                    bool futureDoor = dx >= 3f && Mathf.Abs(dy) <= 15f;
                    if (frame) p = new Color32(28,14,48,255);
                    else if (futureDoor) p = new Color32(240,238,255,255);
                    else if (Mathf.Abs(dx) <= 2.5f) p = new Color32(148,86,245,240);
                    else p = new Color32(72,184,240,230);
                }
                pixels[y*size+x]=p;
            }
            texture.SetPixels32(pixels); texture.Apply(false,true);
            return UnityEngine.Sprite.Create(texture,new Rect(0,0,size,size),new Vector2(.5f,.5f),size);
        }
        private static Sprite CreateNewIcon(string key)
        {
            const int size = 24; var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size*size]; float c=(size-1)*.5f;
            var cyan=new Color32(76,234,248,255); var green=new Color32(82,238,152,255); var lilac=new Color32(182,102,255,255);
            var dark=new Color32(36,16,62,255); var gold=new Color32(255,192,74,255); var sun=new Color32(255,246,188,255);
            var ember=new Color32(226,102,42,255);
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                float dx=x-c, dy=y-c, d=Mathf.Sqrt(dx*dx+dy*dy), a=Mathf.Atan2(dy,dx); Color32 p=default(Color32);
                if (key=="genesis_sun")
                {
                    if (d<=10.5f && d>=8.6f) p=ember;
                    // sin(8a) > −.2 keeps most of each of eight sectors as rays. The gap between
                    // 6.2 and 6.8 stays transparent, separating the rays from the disc.
                    if (d<=8.6f && d>=6.8f && Mathf.Sin(a*8f)>-.2f) p=gold;
                    if (d<=6.2f) p=gold;
                    if (d<=3.6f) p=sun;
                }
                else if (key=="genesis_blackhole")
                {
                    // sin(6a + .8d) twists six arms as the radius grows. A ring with a Light outer
                    // half surrounds a near-black core.
                    if (d<=10.5f && d>=7.8f && Mathf.Sin(a*6f+d*.8f)>.1f) p=lilac;
                    if (d<=7.8f && d>=5.6f) p=d>=6.8f?Light:lilac;
                    if (d<5.6f) p=new Color32(14,6,24,255);
                }
                else if (key=="foresight")
                {
                    // Three overlapping rectangles step from lower-left to upper-right. Each later
                    // one is drawn over the earlier.
                    if (Mathf.Abs(dx+5f)<=2.4f && Mathf.Abs(dy+3f)<=4.5f) p=cyan;
                    if (Mathf.Abs(dx)<=2.4f && Mathf.Abs(dy)<=4.8f) p=green;
                    if (Mathf.Abs(dx-5f)<=2.4f && Mathf.Abs(dy-3f)<=4.8f) p=lilac;
                }
                else if (key=="d4c")
                {
                    if (d<=10.2f && d>=8.5f) p=dark;
                    // |dx−4.5| + |dy−4.5| ≤ 3.4 is a diamond. The four diamonds sit at the
                    // diagonal offsets ±4.5 inside a dark ring.
                    if (Mathf.Abs(dx-4.5f)+Mathf.Abs(dy-4.5f)<=3.4f) p=cyan;
                    if (Mathf.Abs(dx+4.5f)+Mathf.Abs(dy-4.5f)<=3.4f) p=lilac;
                    if (Mathf.Abs(dx-4.5f)+Mathf.Abs(dy+4.5f)<=3.4f) p=green;
                    if (Mathf.Abs(dx+4.5f)+Mathf.Abs(dy+4.5f)<=3.4f) p=Gold;
                    if (d<=2.2f) p=Light;
                }
                else if (key=="rift_blade")
                {
                    // These are coordinates rotated 45°, so the blade lies along the dx = dy
                    // diagonal. Its half-width shrinks from 2.8 at the centre to 0.9 at |ux| =
                    // 9.5.
                    float ux=(dx+dy)*.707f, uy=(dy-dx)*.707f;
                    if (Mathf.Abs(ux)<=9.5f && Mathf.Abs(uy)<=2.8f-Mathf.Abs(ux)*.2f) p=Mathf.Abs(uy)<=1f?Light:lilac;
                    // The ring is drawn after the blade, so it covers the blade's tips.
                    if (d<=10.2f && d>=9f) p=dark;
                }
                else if (key=="borrow_pos")
                {
                    if (d<=9.8f && d>=8.2f) p=dark;
                    if (Mathf.Abs(dy-3.5f)<=1.4f && Mathf.Abs(dx)<=6f) p=cyan;
                    if (Mathf.Abs(dy+3.5f)<=1.4f && Mathf.Abs(dx)<=6f) p=lilac;
                    // The triangle's half-height is 6.5 − dx: 3.5 at dx=3, reaching 0 at 6.5. This
                    // gives a right-pointing head on the upper cyan bar. The next line mirrors it
                    // as a left-pointing head on the lower lilac bar.
                    if (dx>3f && Mathf.Abs(dy-3.5f)<=6.5f-dx) p=Light;
                    if (dx<-3f && Mathf.Abs(dy+3.5f)<=6.5f+dx) p=Light;
                }
                else if (key=="mirror_domain")
                {
                    // Two circles of radius 6.6 centred at dx = ±3.2. Where both interiors
                    // overlap, the lens between them is filled.
                    float s1=Mathf.Sqrt((dx+3.2f)*(dx+3.2f)+dy*dy), s2=Mathf.Sqrt((dx-3.2f)*(dx-3.2f)+dy*dy);
                    if (Mathf.Abs(s1-6.6f)<=1.2f) p=cyan;
                    if (Mathf.Abs(s2-6.6f)<=1.2f) p=lilac;
                    if (s1<6.2f && s2<6.2f) p=new Color32(236,198,255,220);
                }
                else if (key=="fold_gate_icon")
                {
                    if (Mathf.Abs(dx+6.5f)<=2f && Mathf.Abs(dy)<=8.5f) p=cyan;
                    if (Mathf.Abs(dx-6.5f)<=2f && Mathf.Abs(dy)<=8.5f) p=lilac;
                    // A sine-shaped light strip joins the two pillars, about 2.6 pixels thick and
                    // swinging ±2.2.
                    if (Mathf.Abs(dx)<=4.8f && Mathf.Abs(dy-Mathf.Sin(dx*.9f)*2.2f)<=1.3f) p=Light;
                }
                else if (key=="four_d")
                {
                    bool outerFrame = Mathf.Abs(dx) <= 9f && Mathf.Abs(dy) <= 9f && (Mathf.Abs(dx) >= 7.5f || Mathf.Abs(dy) >= 7.5f);
                    bool innerFrame = Mathf.Abs(dx) <= 4.5f && Mathf.Abs(dy) <= 4.5f && (Mathf.Abs(dx) >= 3.2f || Mathf.Abs(dy) >= 3.2f);
                    // transit selects pixels near the diagonals |dx| = |dy| between 3.5 and 8.5,
                    // joining the inner and outer square frames corner to corner. innerFrame is
                    // drawn last, so it sits on top.
                    bool transit = Mathf.Abs(Mathf.Abs(dx) - Mathf.Abs(dy)) <= 1f && Mathf.Abs(dx) >= 3.5f && Mathf.Abs(dx) <= 8.5f;
                    if (outerFrame) p = lilac;
                    if (transit) p = cyan;
                    if (innerFrame) p = Light;
                }
                pixels[y*size+x]=p;
            }
            texture.SetPixels32(pixels); texture.Apply(false,true);
            return UnityEngine.Sprite.Create(texture,new Rect(0,0,size,size),new Vector2(.5f,.5f),size);
        }
    }
}
