/*
 * Draws small point-filtered pixel-art sprites in code: a cached diamond mote, a round orb, and
 * five icons taken from character grids. Every texture is built pixel by pixel and uploaded with
 * Apply(false, true), so it has no mipmaps and can no longer be read from script. Each is wrapped
 * in a sprite pivoted at its center. Ink maps each grid character to a fixed color, with index
 * choosing alternative shades for 'v' and 's'. MakeOrb and MakeIcon build a new texture on every
 * call, while BloodMote creates its texture only on first use.
 */
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    internal static class FlameArt
    {
        private static Sprite bloodMote;
        internal static Sprite BloodMote
        {
            get
            {
                if (bloodMote != null) return bloodMote;
                Texture2D texture = new Texture2D(7, 7, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
                for (int y = 0; y < 7; ++y) for (int x = 0; x < 7; ++x)
                {
                    // Manhattan distance from the center pixel (3,3) forms a diamond: beyond 3 is
                    // transparent, 3 is the 'm' edge, 2 is the 'r' band, and 0 or 1 is the 'l'
                    // core.
                    int distance = Mathf.Abs(x - 3) + Mathf.Abs(y - 3);
                    texture.SetPixel(x, y, Ink(distance > 3 ? '.' : distance == 3 ? 'm' : distance > 1 ? 'r' : 'l', 2));
                }
                texture.Apply(false, true);
                // At 24 pixels per unit, the 7-pixel mote is about .29 units wide, and the stored
                // sprite is what later reads return.
                return bloodMote = Sprite.Create(texture, new Rect(0, 0, 7, 7), Vector2.one * .5f, 24f);
            }
        }
        // A translucent violet rim, violet body, dark interior,
        // pink wrap and a tiny pale specular point.
        internal static Sprite MakeOrb()
        {
            // center 7.5 falls between pixels 7 and 8 of 16, so the rings are symmetric.
            const int size = 16; const float center = 7.5f;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; ++y) for (int x = 0; x < size; ++x)
            {
                Vector2 p = new Vector2(x - center, y - center); float distance = p.magnitude;
                Color32 color = new Color32(0, 0, 0, 0);
                if (distance < 7.6f) color = new Color32(113, 35, 186, 115);
                if (distance < 6.3f) color = new Color32(177, 61, 233, 255);
                if (distance < 5.0f) color = new Color32(42, 10, 74, 255);
                // Each test overwrites the one before it, so the last matching zone wins. At pixel
                // (7,8), p is (-.5,.5), which lies inside the dark interior; its squared distance
                // to (-1,1) is .5, so it turns pink, and its squared distance to (-1.5,2) is 3.25,
                // so it gets no highlight.
                if ((p - new Vector2(-1, 1)).sqrMagnitude < 8f) color = new Color32(247, 132, 239, 255);
                if ((p - new Vector2(-1.5f, 2f)).sqrMagnitude < 2f) color = new Color32(255, 228, 255, 255);
                pixels[y * size + x] = color;
            }
            texture.SetPixels32(pixels); texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 24f);
        }
        internal static Sprite MakeIcon(int index)
        {
            // Icons 0 to 2 are 18-pixel grids placed on 20 pixels, leaving a one-pixel border for
            // the outline, while icons 3 and 4 fill 16 pixels exactly.
            int size = index < 3 ? 20 : 16; Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // offset centers the grid: (20-18)/2 = 1 for the first three icons and 0 for the rest.
            // It also sets how many outline passes run before the color pass.
            Color32[] pixels = new Color32[size * size]; string[] strokes = Icons[index]; int offset = (size - strokes.Length) / 2;
            // Earlier passes draw a one-pixel pitch outline; the last pass writes the role color.
            for (int outline = offset; outline >= 0; --outline) for (int row = 0; row < strokes.Length; ++row) for (int col = 0; col < strokes[row].Length; ++col)
            {
                char pixel = strokes[row][col]; if (pixel == '.') continue;
                // Strings list the top row first but texture row 0 is the bottom, hence the flip.
                // For example, icon 0, row 0, column 10 lands at (20-1-0-1)*20 + 11 = 371, which
                // is x 11, y 18.
                int target = (size - 1 - row - offset) * size + col + offset;
                // Only drawn pixels are written, so outline cells from the earlier pass survive
                // around them. With offset 0, no outline pass runs.
                if (outline == 0) pixels[target] = Ink(pixel, index);
                else pixels[target + 1] = pixels[target - 1] = pixels[target + size] = pixels[target - size] = Ink('p', index);
            }
            texture.SetPixels32(pixels); texture.Apply(false, true);
            // Setting pixels per unit equal to size makes each icon one unit across.
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), size);
        }
        private static Color32 Ink(char pixel, int index)
        {
            // '.' and any unknown character fall through to transparent, and only index 1 switches
            // 'v' and 's' to other shades.
            switch (pixel)
            {
                case 'p': return new Color32(28, 13, 46, 255);
                case 'd': return new Color32(47, 30, 101, 255);
                case 'v': return index == 1 ? new Color32(122, 106, 234, 255) : new Color32(147, 50, 224, 255);
                case 's': return index == 1 ? new Color32(111, 203, 245, 255) : new Color32(248, 125, 241, 255);
                case 'l': return new Color32(255, 230, 251, 255);
                case 'm': return new Color32(82, 12, 63, 255);
                case 'r': return new Color32(246, 49, 131, 255);
                case 'g': return new Color32(252, 207, 100, 255);
                case 'o': return new Color32(206, 115, 68, 255);
                default: return new Color32(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Five grids of Ink keys, listed top row first: three are 18 by 18 and two are 16 by 16,
        /// matching the sizes MakeIcon chooses.
        /// </summary>
        private static readonly string[][] Icons = new string[][]
        {
            new string[]
            {
                "..........s.......",
                ".........sv.......",
                "........slv...v...",
                ".....v..slvv.sv...",
                "....v..svlvv.vd...",
                "...sv.vslssvvd....",
                "...svvslsgsvvd.v..",
                "..svvslglssvvdsv..",
                "..vvslgllsvdvdsv..",
                ".vdvslglsvvddsv...",
                ".vdvslssvvddsvv.s.",
                ".vddvssvddvsvv..s.",
                "..vddvvdvssv..svv.",
                "..svddvslglgglsv..",
                "...vddslsvvsssvd..",
                "....vvslvdvvvdd...",
                "......vsvddd......",
                "........vv........"
            },
            new string[]
            {
                "........ss........",
                ".....ssvllvss.....",
                "..ssvlsgllgslvss..",
                ".sllsvvsggsvvsvvs.",
                ".slvddvvssvvddvvs.",
                ".sldpddvllvddpdvs.",
                ".sldsvpdssdpvvdvs.",
                "..ldslsspplssvdv..",
                "..slvsglddlgvvvs..",
                "..slvdvsggsvddvs..",
                "...slvdvssvddvs...",
                "...slvddvvddvvs...",
                "....slvdsldvvs....",
                ".....slvssvvs.....",
                "......slvvvs......",
                ".......slvs.......",
                "........ss........",
                ".................."
            },
            new string[]
            {
                "........r.........",
                "........rr........",
                ".v......lr......v.",
                ".sv....rlsr....vs.",
                ".ssvv..rlsr..vvss.",
                "..vlsvrlssrrvslv..",
                "..vdpsrlsrrrspdv..",
                "..svprlsrrmrspvs..",
                "...lprlsrrmmrpl...",
                "...sprlsrrmmrps...",
                "...s.prsrrmmr.s...",
                "....vprrsmmrpv....",
                "....svpprrrpvs....",
                ".....slvppvls.....",
                "......vlslsv......",
                ".......vssv.......",
                "........rr........",
                "........m........."
            },
            new string[]
            {
                "...........pp...",
                "..........pvp...",
                ".........pvsp...",
                "........pvlspp..",
                ".......pvlspp...",
                "......pvlsp.....",
                "....ppvlssppp...",
                "...pvvlllllsp...",
                "..pvsssllsvp....",
                "..ppppvlsp......",
                ".....pvlp.......",
                "....pvlp........",
                "...pvsp.........",
                "..pvp...........",
                ".ppp............",
                "................"
            },
            new string[]
            {
                ".....pppppp.....",
                "...ppvggvvvpp...",
                "..pvvpgdpvdvvp..",
                ".pvpdppgpddpvvp.",
                ".pvddddgpdddsvp.",
                "pvdddddgpdvslvvp",
                "pgpdddogpvslvdvp",
                "pgggggogslvdpgvp",
                "pvdddpslsvddgggp",
                "pvddpslvpddddpvp",
                ".pvpssvpdddpdvp.",
                ".pslsvdddpgpvvp.",
                "pslvppvddpgvvp..",
                "psvp.ppvvggpp...",
                "pvp....pppp.....",
                "pp.............."
            }
        };
    }
}
