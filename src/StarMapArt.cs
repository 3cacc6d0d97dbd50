/*
 * Builds every picture the star map draws and keeps each one cached for reuse. Moon and body
 * sprites go through GetPlanetSprite or GetBodySprite. Each first tries a sprite or image file
 * from custom data. Otherwise it builds a PlanetStyle from a fixed palette, a hash-derived style
 * or authored fields merged in by ApplyCustomStyle, and passes it to RenderPlanetSprite, which
 * paints a 128x128 texture pixel by pixel with the shared noise, hash and compositing helpers.
 * Weather icons are drawn once per archetype, and cursor, pin, ship, starfield and scanline art is
 * built on first call and kept in static fields with no locking; only ClearPlanetCache ever
 * empties anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace ZenlaVex
{
    // Procedural / optional-file visual assets for the star map.
    // Planets, weather icons and UI sprites are synthesized in code (Texture2D pixel buffers baked into
    // Sprites) unless custom data points at an image file. Textures are hideFlags=HideAndDontSave so they
    // are never serialized into the scene; everything is cached and reused.
    internal static class StarMapArt
    {
        /// <summary>
        /// Everything RenderPlanetSprite needs to paint one body. It is built by a fixed palette
        /// entry, ProceduralStyle, GetBodySprite or GetLockedSprite, and ApplyCustomStyle may edit
        /// it. A default instance has transparent black colours, StyleKind 0 and no ring.
        /// </summary>
        private struct PlanetStyle
        {
            public Color BaseA;       // dominant body tone
            public Color BaseB;       // shadow tone
            public Color Accent;      // feature accents (bands, craters, continents, caps)
            public Color Rim;         // atmosphere halo / rim-light tint
            public int StyleKind;     // 0 banded · 1 cratered · 2 continents · 3 ice · 4 volcanic · 5 gas · 6 company · 7 locked · 8 star · 9 ocean · 10 desert · 11 acid · 12 metallic · 13 black hole · 14 pulsar
            public bool HasRing;
            public Color RingColor;
            public float RingTilt;    // radians
        }

        /// <summary>
        /// Holds moon sprites under their short name (or the company key) and data bodies under a
        /// "BODY::" prefix, compared case-insensitively, so "vow" and "Vow" share one entry.
        /// Entries live until ClearPlanetCache.
        /// </summary>
        private static readonly Dictionary<string, Sprite> PlanetCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by weather archetype rather than weather name, so every weather that maps to one
        /// archetype reuses one icon. Nothing in this class ever clears it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> WeatherCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fixed looks matched case-insensitively against the planet cache key. A moon whose key is
        /// listed skips ProceduralStyle, though custom data can still override its fields. Entries
        /// without HasRing leave RingColor at transparent black, which ApplyCustomStyle treats as
        /// unset.
        /// </summary>
        private static readonly Dictionary<string, PlanetStyle> KnownPalettes = new Dictionary<string, PlanetStyle>(StringComparer.OrdinalIgnoreCase)
        {
            { "Gordion",        new PlanetStyle { BaseA = Hex(0xEAEFF2), BaseB = Hex(0xB8C4CC), Accent = Hex(0xFFFFFF), Rim = Hex(0xFFFFFF), StyleKind = 6 } },
            { "Experimentation",new PlanetStyle { BaseA = Hex(0xB89A55), BaseB = Hex(0x786234), Accent = Hex(0xD8BD75), Rim = Hex(0xD8C27A), StyleKind = 1 } },
            { "Assurance",      new PlanetStyle { BaseA = Hex(0xC95A3A), BaseB = Hex(0x7A2F1D), Accent = Hex(0xE88A5A), Rim = Hex(0xEA774E), StyleKind = 1 } },
            { "Vow",            new PlanetStyle { BaseA = Hex(0x2F9654), BaseB = Hex(0x1B5733), Accent = Hex(0x62C97E), Rim = Hex(0x52D07A), StyleKind = 2 } },
            { "Offense",        new PlanetStyle { BaseA = Hex(0xC25A2E), BaseB = Hex(0x6E2E18), Accent = Hex(0xE0844A), Rim = Hex(0xE0743A), StyleKind = 1 } },
            { "March",          new PlanetStyle { BaseA = Hex(0x3B8A5E), BaseB = Hex(0x204F3A), Accent = Hex(0x78C294), Rim = Hex(0x62B888), StyleKind = 2 } },
            { "Adamance",       new PlanetStyle { BaseA = Hex(0x26A85B), BaseB = Hex(0x165E35), Accent = Hex(0x5EE088), Rim = Hex(0x4EE882), StyleKind = 2 } },
            { "Rend",           new PlanetStyle { BaseA = Hex(0x78C4D4), BaseB = Hex(0x3E7485), Accent = Hex(0xC8F0FA), Rim = Hex(0x98E4F8), StyleKind = 3 } },
            { "Dine",           new PlanetStyle { BaseA = Hex(0x68A8C4), BaseB = Hex(0x30586E), Accent = Hex(0xB8E2F2), Rim = Hex(0x88CCF0), StyleKind = 3 } },
            { "Titan",          new PlanetStyle { BaseA = Hex(0x7EA4B8), BaseB = Hex(0x3D5566), Accent = Hex(0xCCE4F0), Rim = Hex(0x9EC8E0), StyleKind = 3, HasRing = true, RingColor = new Color(0.75f, 0.90f, 0.98f, 0.55f), RingTilt = -0.26f } },
            { "Artifice",       new PlanetStyle { BaseA = Hex(0x8C7D4A), BaseB = Hex(0x484028), Accent = Hex(0xD4B65E), Rim = Hex(0xE6C255), StyleKind = 0, HasRing = true, RingColor = new Color(0.95f, 0.80f, 0.42f, 0.48f), RingTilt = 0.22f } },
            { "Embrion",        new PlanetStyle { BaseA = Hex(0x6E3B96), BaseB = Hex(0x2E1645), Accent = Hex(0xC86BFF), Rim = Hex(0xB85EFF), StyleKind = 4 } },
            { "Submersion",     new PlanetStyle { BaseA = Hex(0x2462D4), BaseB = Hex(0x122C70), Accent = Hex(0x66A8FF), Rim = Hex(0x4E96FF), StyleKind = 2 } },
            { "Icebound",       new PlanetStyle { BaseA = Hex(0x5EC4D8), BaseB = Hex(0x2A6A7C), Accent = Hex(0xC2F4FF), Rim = Hex(0x88E8FA), StyleKind = 3 } },
            { "Devastation",    new PlanetStyle { BaseA = Hex(0x7A2EA8), BaseB = Hex(0x381254), Accent = Hex(0xD066FF), Rim = Hex(0xBE55F0), StyleKind = 4 } },
            { "Vertigo",        new PlanetStyle { BaseA = Hex(0xBA4E2A), BaseB = Hex(0x5E2010), Accent = Hex(0xFF8844), Rim = Hex(0xF06A35), StyleKind = 4 } },
            { "Auralis",        new PlanetStyle { BaseA = Hex(0x48C2BA), BaseB = Hex(0x1C5A66), Accent = Hex(0xA4FFF4), Rim = Hex(0x74F2E8), StyleKind = 5, HasRing = true, RingColor = new Color(0.55f, 0.98f, 0.92f, 0.55f), RingTilt = 0.28f } },
            { "Ultimatum",      new PlanetStyle { BaseA = Hex(0xCC2C3A), BaseB = Hex(0x54101A), Accent = Hex(0xFF7A52), Rim = Hex(0xFF424E), StyleKind = 4, HasRing = true, RingColor = new Color(1.00f, 0.42f, 0.35f, 0.52f), RingTilt = -0.32f } },
            { "CaltPrime",      new PlanetStyle { BaseA = Hex(0xD46828), BaseB = Hex(0x5C2410), Accent = Hex(0xFFC258), Rim = Hex(0xFF8C38), StyleKind = 5, HasRing = true, RingColor = new Color(1.00f, 0.72f, 0.36f, 0.52f), RingTilt = 0.18f } },
            { "Lithium",        new PlanetStyle { BaseA = Hex(0x90A8C8), BaseB = Hex(0x3C4860), Accent = Hex(0xE0F0FF), Rim = Hex(0xA6CCF8), StyleKind = 0, HasRing = true, RingColor = new Color(0.82f, 0.90f, 1.00f, 0.45f), RingTilt = -0.2f } }
        };

        /// <summary>
        /// Splits a 0xRRGGBB integer into three bytes and scales each to 0..1 with full alpha, so
        /// 0xFF8000 gives (1, 0.502, 0, 1). Bits above the low 24 are ignored.
        /// </summary>
        private static Color Hex(uint rgb)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        // Moon sprites are cached by short name.
        internal static void ClearPlanetCache()
        {
            // Drops moon and body entries together because they share this dictionary. Sprites
            // already handed out keep their textures, since nothing is destroyed here, and the
            // next lookup renders or loads again. SpritesMade and the single-sprite fields are not
            // reset.
            PlanetCache.Clear();
        }

        // Diagnostic: count of procedural planet textures rendered (cached planets don't add to it)
        internal static int SpritesMade;

        // Planet sprite for a moon row: direct sprite or image file from custom data, then the data-driven
        // visual spec applied over the hardcoded/procedural planet render.
        internal static Sprite GetPlanetSprite(StarMapMoon entry)
        {
            // Locked or missing entries never touch the cache and all share the one locked sprite,
            // so a moon that becomes unlocked shows its real look on the next call.
            if (entry == null || entry.IsLocked) return GetLockedSprite();
            // The key sets both cache identity and the hash seed. Every company entry maps to the
            // fixed company key; otherwise the short name is used, then the full name, then a
            // literal fallback, so two unnamed moons share one sprite.
            string key = entry.IsCompany ? "Gordion" : (entry.ShortName ?? entry.FullName ?? "Unknown");
            Sprite cached;
            // A cached value equal to null is ignored and rebuilt. This includes a Unity object
            // that has since been destroyed, because such objects compare equal to null.
            if (PlanetCache.TryGetValue(key, out cached) && cached != null) return cached;
            // custom visual spec from the star map's custom data (name-keyed, case-insensitive)
            CustomMoonSpec spec;
            // Custom data is looked up by both names, separately from the cache key. A direct
            // sprite wins over an image file, and a file that fails to load falls through to the
            // procedural render instead of failing the call.
            if (StarMapCustom.TryGetMoon(entry.ShortName, entry.FullName, out spec))
            {
                if (spec.DirectSprite != null) { PlanetCache[key] = spec.DirectSprite; return spec.DirectSprite; }
                if (!string.IsNullOrEmpty(spec.IconPath))
                {
                    Sprite file = LoadExternalSprite(spec.IconPath);
                    if (file != null) { PlanetCache[key] = file; return file; }
                }
            }
            // The base look comes from the fixed palette for known keys, or else from the key hash
            // and tier. Authored colour, style and ring fields are then merged on top, so a spec
            // whose image file failed to load still has its other fields applied.
            PlanetStyle style = KnownPalettes.TryGetValue(key, out PlanetStyle known) ? known : ProceduralStyle(key, entry.Tier);
            if (spec != null) style = ApplyCustomStyle(style, spec);
            // The seed is the same case-insensitive hash as the key, so the surface pattern is
            // identical across runs and after ClearPlanetCache.
            Sprite sprite = RenderPlanetSprite(style, StableHash(key));
            PlanetCache[key] = sprite;
            return sprite;
        }
        // Planet/sun sprite for a data-authored body (visual node or sun). Same precedence as GetPlanetSprite:
        // direct sprite > image file > procedural spec render.
        internal static Sprite GetBodySprite(StarMapBody body)
        {
            if (body == null) return null;
            // The prefix keeps a body that shares a moon's name from colliding with that moon's
            // entry in the shared cache. A null name falls back to one shared key.
            string key = "BODY::" + (body.Name ?? "Unknown");
            Sprite cached;
            if (PlanetCache.TryGetValue(key, out cached) && cached != null) return cached;
            if (body.DirectSprite != null) { PlanetCache[key] = body.DirectSprite; return body.DirectSprite; }
            if (!string.IsNullOrEmpty(body.IconPath))
            {
                Sprite file = LoadExternalSprite(body.IconPath);
                if (file != null) { PlanetCache[key] = file; return file; }
            }
            // Bodies have no palette or hash-derived style; the look comes wholly from their own
            // fields. Rim is the body colour moved 35% toward white, so (0.2, 0.4, 0.8) becomes
            // (0.48, 0.61, 0.87). A ring colour with alpha at or below 0.05 counts as unset and is
            // drawn at 0.62 alpha, so a ring colour authored without alpha still shows.
            PlanetStyle style = new PlanetStyle
            {
                BaseA = body.Color, BaseB = body.ColorDark, Accent = body.Accent,
                Rim = Color.Lerp(body.Color, Color.white, 0.35f),
                StyleKind = ParseStyleKind(body.Style, defaultStyle: 5), // bodies default to gas-like procedural shading
                HasRing = body.HasRing,
                RingColor = new Color(body.RingColor.r, body.RingColor.g, body.RingColor.b, body.RingColor.a > 0.05f ? body.RingColor.a : 0.62f),
                RingTilt = body.RingTilt
            };
            Sprite sprite = RenderPlanetSprite(style, StableHash(key));
            PlanetCache[key] = sprite;
            return sprite;
        }

        private static int ParseStyleKind(string style, int defaultStyle)
        {
            // Names are trimmed and compared case-insensitively. Unknown names, like empty ones,
            // return the given default, so an unrecognised style in ApplyCustomStyle keeps the
            // current kind and a body keeps gas shading. Kind 7 has no name and cannot be chosen
            // from data.
            if (string.IsNullOrEmpty(style)) return defaultStyle;
            switch (style.Trim().ToLowerInvariant())
            {
                case "banded": return 0;
                case "cratered": return 1;
                case "continents": return 2;
                case "ice": return 3;
                case "volcanic": return 4;
                case "gas": return 5;
                case "company": return 6;
                case "whitedwarf":
                case "star":
                case "dwarf": return 8;
                case "ocean":
                case "water": return 9;
                case "desert":
                case "arid":
                case "sand": return 10;
                case "acid":
                case "toxic":
                case "swamp": return 11;
                case "metallic":
                case "artificial":
                case "station": return 12;
                case "blackhole":
                case "singularity": return 13;
                case "pulsar": return 14;
                default: return defaultStyle;
            }
        }

        private static Sprite LoadExternalSprite(string path)
        {
            // Reads the file and decodes it with ImageConversion.LoadImage into a clamped,
            // bilinear sprite sized to the image, pivot centred, at 100 pixels per unit. Any
            // exception, such as a missing file or a bad path, and any failed decode return null,
            // so callers fall back to procedural art.
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // LoadImage replaces the 2x2 size with the decoded image's own size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
                // The final true tells LoadImage to drop the CPU-side pixel copy after upload, so
                // the texture cannot be read back later. On a failed decode the texture is
                // destroyed here because no sprite will own it.
                if (!ImageConversion.LoadImage(tex, bytes, true))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch { return null; }
        }

        // merge a data-authored visual spec over the derived palette: anything unset stays derived, so an
        // entry naming only a color still reads as an authored variation of the planet's own style
        private static PlanetStyle ApplyCustomStyle(PlanetStyle s, CustomMoonSpec c)
        {
            // A base colour alone derives the rest: dark is 42% of it, accent is 45% toward white
            // and rim 25% toward white. For (1, 0.5, 0) that gives dark (0.42, 0.21, 0), accent
            // (1, 0.725, 0.45) and rim (1, 0.625, 0.25). Rim is always re-tinted, even when dark
            // or accent were authored.
            if (c.HasColor)
            {
                s.BaseA = c.Color;
                if (!c.HasColorDark) s.BaseB = new Color(c.Color.r * 0.42f, c.Color.g * 0.42f, c.Color.b * 0.42f, 1f);
                if (!c.HasAccent) s.Accent = Color.Lerp(c.Color, Color.white, 0.45f);
                s.Rim = Color.Lerp(c.Color, Color.white, 0.25f);   // re-tint rim/atmosphere to the new base
            }
            // Authored dark and accent colours are applied after the derivation, so they win
            // whether or not a base colour was also given.
            if (c.HasColorDark) s.BaseB = c.ColorDark;
            if (c.HasAccent) s.Accent = c.Accent;
            if (!string.IsNullOrEmpty(c.Style)) s.StyleKind = ParseStyleKind(c.Style, s.StyleKind);
            // HasRing means the spec states the ring either way, so it can also remove a palette
            // ring. Turning a ring on with no authored colour keeps any existing ring colour. Only
            // a transparent one, as in palette entries without a ring, is replaced by the current
            // accent at 0.55 alpha, and that accent already includes any authored accent from
            // above.
            if (c.HasRing)
            {
                s.HasRing = c.Ring;
                if (c.Ring && !c.HasRingColor && s.RingColor.a <= 0.01f) s.RingColor = new Color(s.Accent.r, s.Accent.g, s.Accent.b, 0.55f);
            }
            // An authored ring colour always gets 0.58 alpha, whatever alpha the data carried, and
            // it overrides the colour chosen above.
            if (c.HasRingColor) s.RingColor = new Color(c.RingColor.r, c.RingColor.g, c.RingColor.b, 0.58f);
            if (c.HasRingTilt) s.RingTilt = c.RingTilt;
            return s;
        }

        internal static Sprite GetLockedSprite()
        {
            // Built once and kept for the life of the process; ClearPlanetCache does not reset it.
            // The fixed seed makes every locked moon look the same. Kind 7 lands in the neutral
            // surface branch with darker ambient and weaker rim light.
            if (_lockedSprite != null) return _lockedSprite;
            _lockedSprite = RenderPlanetSprite(new PlanetStyle
            {
                BaseA = new Color(0.38f, 0.41f, 0.44f, 1f),
                BaseB = new Color(0.14f, 0.16f, 0.18f, 1f),
                Accent = new Color(0.52f, 0.56f, 0.6f, 1f),
                Rim = new Color(0.42f, 0.46f, 0.5f, 1f),
                StyleKind = 7
            }, 7171);
            return _lockedSprite;
        }

        private static PlanetStyle ProceduralStyle(string name, int tier)
        {
            // Every choice comes from one case-insensitive hash of the name, so a given name
            // always gets the same look. The kind 0..5 picks banded, cratered, continents, ice,
            // volcanic or gas, and the hue is the low 16 bits scaled to 0..1.
            int h = StableHash(name);
            int kind = Math.Abs(h) % 6;
            float hue = ((h & 0xFFFF) / 65535f);
            // nudge by keyword so a moon with a theme in its name gets a fitting render
            string lower = name.ToLowerInvariant();
            // Keyword groups are tested in order and the first hit wins, replacing both kind and
            // hue with a themed base plus a small hash-driven offset. "Ashen Forest" matches the
            // forest group before the ash group, so it renders as continents with a hue near 0.35.
            // Names with no keyword keep the hashed kind and hue.
            if (lower.Contains("ice") || lower.Contains("frost") || lower.Contains("snow") || lower.Contains("cryo") || lower.Contains("glac") || lower.Contains("baykal")) { kind = 3; hue = 0.54f + (h % 100) / 1000f; }
            else if (lower.Contains("forest") || lower.Contains("verd") || lower.Contains("moss") || lower.Contains("green") || lower.Contains("jung") || lower.Contains("wood") || lower.Contains("veld")) { kind = 2; hue = 0.35f + (h % 80) / 1000f; }
            else if (lower.Contains("volc") || lower.Contains("lava") || lower.Contains("infer") || lower.Contains("ash") || lower.Contains("ember") || lower.Contains("crim") || lower.Contains("hell") || lower.Contains("harloth")) { kind = 4; hue = 0.02f + (h % 60) / 1000f; }
            else if (lower.Contains("aqua") || lower.Contains("ocean") || lower.Contains("sea") || lower.Contains("thal") || lower.Contains("hydro") || lower.Contains("subm")) { kind = 2; hue = 0.59f + (h % 60) / 1000f; }
            else if (lower.Contains("void") || lower.Contains("neb") || lower.Contains("cosm") || lower.Contains("shad") || lower.Contains("acher")) { kind = 4; hue = 0.76f + (h % 80) / 1000f; }
            // Ice worlds get lower saturation. All four colours share the hue: base at value 0.78,
            // shadow shifted +0.04 in hue and much darker, accent shifted the other way (+0.95
            // wraps round to −0.05) at near full value, and rim a little more saturated and
            // bright.
            float sat = kind == 3 ? 0.42f : 0.62f;
            Color baseA = Color.HSVToRGB(hue % 1f, sat, 0.78f);
            Color baseB = Color.HSVToRGB((hue + 0.04f) % 1f, Mathf.Min(1f, sat + 0.12f), 0.34f);
            Color accent = Color.HSVToRGB((hue + 0.95f) % 1f, Mathf.Max(0.2f, sat - 0.18f), 0.96f);
            Color rim = Color.HSVToRGB(hue % 1f, Mathf.Min(1f, sat + 0.10f), 0.95f);
            // A ring appears for tier 2 and up in about one case in three, based on the bits from
            // 8 up. For any tier it also appears in about one case in seven, based on the bits
            // from 12 up. Its colour is the accent at half alpha.
            bool ring = (tier >= 2 && Math.Abs((h >> 8) % 3) == 0) || (Math.Abs((h >> 12) % 7) == 0);
            float tilt = (((h >> 4) & 0xFF) / 255f - 0.5f) * 0.65f; // ±0.32 rad
            return new PlanetStyle { BaseA = baseA, BaseB = baseB, Accent = accent, Rim = rim, StyleKind = kind,
                HasRing = ring, RingColor = new Color(accent.r, accent.g, accent.b, 0.50f), RingTilt = tilt };
        }

        // ──────── procedural planet rendering ────────
        private static Sprite RenderPlanetSprite(PlanetStyle style, int seed)
        {
            // Counts every render, including locked and body sprites, but not cache hits or file
            // loads. Each kind paints a 128x128 straight-alpha buffer sampled at pixel centres
            // around (64, 64). Kinds 13, 14 and 8 return early with their own painters, and all
            // other kinds use the shaded sphere below; every branch darkens rows where iy % 4 ==
            // 0.
            SpritesMade++;
            const int W = 128, H = 128;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Starts fully transparent. Each branch composites its layers back to front with
            // AlphaOver, so the order of the ifs is the draw order.
            var pixels = new Color32[W * H];

            // canvas centre; every 4th row is dimmed slightly for a scanline look
            float cx = W / 2f;

            if (style.StyleKind == 13)
            {
                // Black hole. The radii are fractions of the 64-pixel half-width: the hole is
                // 26.88, the disk runs from 30.1 (hole × 1.12) to 60.16, and the glow reaches
                // 61.44. With no authored tilt the disk leans 0.26 rad.
                const float holeR = 26.88f, diskOuterR = 60.16f, haloR = 61.44f;
                float tilt = Mathf.Abs(style.RingTilt) > 0.01f ? style.RingTilt : 0.26f;
                float st = Mathf.Sin(tilt), ct = Mathf.Cos(tilt);
                // Near-black base or accent colours (channel sum at or below 0.2) are swapped for
                // fixed hot and glow tones, so the disk stays visible even when a body's colours
                // are left unset.
                Color hot = (style.BaseA.r + style.BaseA.g + style.BaseA.b) > 0.2f ? style.BaseA : new Color(1f, 0.56f, 0.18f, 1f);
                Color glow = (style.Accent.r + style.Accent.g + style.Accent.b) > 0.2f ? style.Accent : new Color(1f, 0.9f, 0.65f, 1f);

                for (int iy = 0; iy < H; iy++)
                {
                    float dy = iy + 0.5f - cx;
                    float scanShade = (iy % 4 == 0) ? 0.93f : 1f;
                    for (int ix = 0; ix < W; ix++)
                    {
                        float dx = ix + 0.5f - cx;
                        float rr = Mathf.Sqrt(dx * dx + dy * dy);
                        Color c = new Color(0f, 0f, 0f, 0f);

                        // Rotates into the disk's frame and stretches the cross axis by 3.4, so a
                        // constant umag traces a flat ellipse. front selects the half of the
                        // canvas on one side of the disk's major axis, which is drawn as nearer
                        // the viewer.
                        float udx = dx * ct - dy * st;
                        float udy = (dx * st + dy * ct) * 3.4f;
                        float umag = Mathf.Sqrt(udx * udx + udy * udy);
                        bool inDisk = umag > holeR * 1.12f && umag < diskOuterR;
                        bool front = dx * st + dy * ct < 0f;

                        // Draw order is the soft halo, then the far half of the disk, then the
                        // bright photon ring at 1.08 × hole radius (±3.6 px), then the dark hole,
                        // then the near half of the disk. The near half goes last so it crosses in
                        // front of the shadow.
                        if (rr < haloR)
                        {
                            float h = Mathf.Pow(Mathf.Clamp01(1f - rr / haloR), 2.5f) * 0.35f;
                            c = new Color(hot.r, hot.g, hot.b, h);
                        }
                        if (inDisk && !front)
                        {
                            // prox is 1 at the inner disk edge and 0 at the outer edge, and the
                            // sine adds concentric brightness ripples. At umag 45, prox = 1 − (45
                            // − 30.1) / (60.16 − 30.1) ≈ 0.50.
                            float prox = 1f - Mathf.Clamp01((umag - holeR * 1.12f) / (diskOuterR - holeR * 1.12f));
                            float pulse = Mathf.Sin((umag / holeR) * 16f) * 0.25f + 0.75f;
                            Color tint = Color.Lerp(hot, glow, prox * pulse);
                            c = AlphaOver(new Color(tint.r * scanShade, tint.g * scanShade, tint.b * scanShade, prox * 0.82f), c);
                        }
                        float photonDist = Mathf.Abs(rr - holeR * 1.08f);
                        if (photonDist < 3.6f)
                        {
                            float photonAlpha = Mathf.Pow(1f - photonDist / 3.6f, 1.8f);
                            c = AlphaOver(new Color(glow.r, glow.g, glow.b, photonAlpha * 0.95f), c);
                        }
                        if (rr <= holeR)
                        {
                            // Opacity ramps from 0 at the hole's edge to 1 about 0.7 px inside it,
                            // which softens the edge against the photon ring.
                            float holeAlpha = Mathf.Clamp01((holeR - rr) * 1.4f);
                            c = AlphaOver(new Color(0.01f, 0.01f, 0.02f, holeAlpha), c);
                        }
                        if (inDisk && front)
                        {
                            float prox = 1f - Mathf.Clamp01((umag - holeR * 1.12f) / (diskOuterR - holeR * 1.12f));
                            float pulse = Mathf.Sin((umag / holeR) * 16f) * 0.22f + 0.78f;
                            Color tint = Color.Lerp(hot, glow, prox * pulse);
                            // The near half of the disk is brighter and more opaque than the far
                            // half, with alpha capped at 1.
                            c = AlphaOver(new Color(tint.r * scanShade, tint.g * scanShade, tint.b * scanShade, Mathf.Min(1f, prox * 1.05f)), c);
                        }
                        pixels[iy * W + ix] = c;
                    }
                }
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            }

            if (style.StyleKind == 14)
            {
                // Pulsar: a 17.92 px core, a faint halo out to 53.76 px in the shadow colour, and
                // two accent beams along the tilt axis. The tilt defaults to 0.42 rad when none is
                // set.
                const float coreR = 0.28f * 64f;
                float tilt = Mathf.Abs(style.RingTilt) > 0.01f ? style.RingTilt : 0.42f;
                float st = Mathf.Sin(tilt), ct = Mathf.Cos(tilt);
                for (int iy = 0; iy < H; iy++)
                {
                    float dy = iy + 0.5f - cx;
                    float scanShade = (iy % 4 == 0) ? 0.93f : 1f;
                    for (int ix = 0; ix < W; ix++)
                    {
                        float dx = ix + 0.5f - cx;
                        float rr = Mathf.Sqrt(dx * dx + dy * dy);
                        Color c = new Color(0f, 0f, 0f, 0f);

                        // along is the distance along the beam axis and across the distance from
                        // it. The beam's half-width grows with distance: 2.4 px at the core and
                        // 2.4 + 0.11 × 40 = 6.8 px at 40 px out. Both ends fade to nothing by
                        // 61.44 px.
                        float along = Mathf.Abs(dx * st + dy * ct);
                        float across = Mathf.Abs(dx * ct - dy * st);
                        float half = 2.4f + along * 0.11f;
                        if (across < half && along < 64f * 0.96f)
                        {
                            float fade = (1f - across / half) * Mathf.Pow(1f - along / (64f * 0.96f), 1.3f);
                            c = new Color(style.Accent.r, style.Accent.g, style.Accent.b, fade * 0.8f);
                        }
                        if (rr < 0.84f * 64f)
                        {
                            float haloAlpha = Mathf.Pow(1f - rr / (0.84f * 64f), 2.6f) * 0.55f;
                            c = AlphaOver(new Color(style.BaseB.r, style.BaseB.g, style.BaseB.b, haloAlpha), c);
                        }
                        if (rr <= coreR)
                        {
                            // The core shades from the base colour at its edge to white at its
                            // centre, and its alpha reaches 1 about 0.7 px inside the edge.
                            float t = Mathf.Clamp01(1f - rr / coreR);
                            Color tone = Color.Lerp(style.BaseA, Color.white, Mathf.Pow(t, 0.7f));
                            Color pix = new Color(tone.r * scanShade, tone.g * scanShade, tone.b * scanShade, Mathf.Clamp01((coreR - rr) * 1.4f));
                            c = AlphaOver(pix, c);
                        }
                        pixels[iy * W + ix] = c;
                    }
                }
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            }

            if (style.StyleKind == 8)
            {
                // Star: a 24.32 px disc, a glow in the shadow colour out to 61.44 px, and a
                // four-pointed cross of accent spikes. The spikes are 2.2 px thick along the
                // canvas axes and each fades over 56.32 px.
                float starR = 24.32f;
                for (int iy = 0; iy < H; iy++)
                {
                    float dy = iy + 0.5f - cx;
                    float scanShade = (iy % 4 == 0) ? 0.93f : 1f;
                    for (int ix = 0; ix < W; ix++)
                    {
                        float dx = ix + 0.5f - cx;
                        float rr = Mathf.Sqrt(dx * dx + dy * dy);
                        Color c = new Color(0f, 0f, 0f, 0f);
                        if (rr < 61.44f)
                        {
                            float h = Mathf.Pow(1f - rr / 61.44f, 2.8f) * 0.52f;
                            c = new Color(style.BaseB.r, style.BaseB.g, style.BaseB.b, h);
                        }
                        float adx = Mathf.Abs(dx), ady = Mathf.Abs(dy);
                        if (adx < 2.2f && ady < 64f * 0.88f)
                        {
                            float hz = (1f - adx / 2.2f) * Mathf.Pow(1f - ady / (64f * 0.88f), 1.6f) * 0.55f;
                            c = AlphaOver(new Color(style.Accent.r, style.Accent.g, style.Accent.b, hz), c);
                        }
                        if (ady < 2.2f && adx < 64f * 0.88f)
                        {
                            float hv = (1f - ady / 2.2f) * Mathf.Pow(1f - adx / (64f * 0.88f), 1.6f) * 0.55f;
                            c = AlphaOver(new Color(style.Accent.r, style.Accent.g, style.Accent.b, hv), c);
                        }
                        if (rr <= starR)
                        {
                            float t = Mathf.Clamp01(1f - rr / starR);
                            // Shading runs from shadow at the limb through base to near white at
                            // the centre. The scanline factor is then applied and each channel
                            // clamped.
                            Color tone = Color.Lerp(style.BaseB, style.BaseA, Mathf.Pow(t, 0.45f));
                            tone = Color.Lerp(tone, Color.white, Mathf.Pow(t, 1.4f) * 0.85f);
                            tone.r = Mathf.Clamp01(tone.r * scanShade); tone.g = Mathf.Clamp01(tone.g * scanShade); tone.b = Mathf.Clamp01(tone.b * scanShade);
                            tone.a = Mathf.Clamp01((starR - rr) * 1.4f);
                            c = AlphaOver(tone, c);
                        }
                        pixels[iy * W + ix] = c;
                    }
                }
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            }

            // Ringed planets shrink to 32.64 px so the ring's outer edge at 1.8 × r (58.75 px)
            // fits the canvas. Unringed planets use 47.36 px, leaving room for the halo out to 1.3
            // × r (61.57 px).
            float r = style.HasRing ? 32.64f : 47.36f;
            // light direction (from the upper left, towards the viewer)
            Vector3 lightDir = new Vector3(-0.48f, 0.52f, 0.71f).normalized;
            float tiltSin = Mathf.Sin(style.RingTilt), tiltCos = Mathf.Cos(style.RingTilt);
            // The low two bytes of the seed shift where the noise field is sampled, so two names
            // with the same palette and kind still get different surfaces. The light direction is
            // fixed, so every planet is lit from the same side.
            float lonOffset = (seed & 0xFF) / 255f * 19.3f;
            float latOffset = ((seed >> 8) & 0xFF) / 255f * 23.7f;

            for (int iy = 0; iy < H; iy++)
            {
                float dy = iy + 0.5f - cx;
                float scanShade = (iy % 4 == 0) ? 0.92f : 1f;
                for (int ix = 0; ix < W; ix++)
                {
                    float dx = ix + 0.5f - cx;
                    float rr = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = new Color(0f, 0f, 0f, 0f);

                    // ring: draw BEFORE the planet disc, then sphere shader, so the planet body occludes parts of the ring
                    float ux = dx * tiltCos - dy * tiltSin;
                    // Uses the same flattened-ellipse frame as the black hole disk, with a 3.1
                    // stretch. The band spans 1.24r to 1.8r, which is 40.5 to 58.8 px for a ringed
                    // planet.
                    float uy = (dx * tiltSin + dy * tiltCos) * 3.1f;
                    float ringDist = Mathf.Sqrt(ux * ux + uy * uy);
                    bool inRingBand = style.HasRing && ringDist > r * 1.24f && ringDist < r * 1.8f;
                    bool ringFront = (dx * tiltSin + dy * tiltCos) < 0f;
                    if (inRingBand && !ringFront)
                    {
                        // Ripples the ring into bands and fades both edges over 4 px. It also
                        // darkens the far half to 45% where it lies on the +ux side within 0.85r
                        // vertically, which reads as the planet's shadow on the ring.
                        float bands = Mathf.Sin((ringDist / r) * 22f) * 0.25f + 0.75f;
                        float alphaEdge = Mathf.SmoothStep(0f, 1f, Mathf.Min((ringDist - r * 1.24f) / 4f, (r * 1.8f - ringDist) / 4f));
                        float shadow = (ux > 0.2f * r && Math.Abs(dy) < r * 0.85f) ? 0.45f : 1f;
                        Color rc = style.RingColor;
                        c = new Color(rc.r * bands * shadow, rc.g * bands * shadow, rc.b * bands * shadow, rc.a * alphaEdge);
                    }

                    // atmosphere halo
                    if (rr >= r - 1f && rr < r * 1.3f)
                    {
                        // t falls from 1 at r − 1 to 0 at 1.3r and is then squared, so the glow
                        // hugs the limb; the company style gets a stronger halo. At rr = r on a
                        // 47.36 px planet, t ≈ 1 − 1/15.2 ≈ 0.93, giving alpha 0.93² × 0.22 ≈
                        // 0.19.
                        float t = 1f - (rr - (r - 1f)) / (r * 0.3f + 1f);
                        t = t * t * (style.StyleKind == 6 ? 0.42f : 0.22f);
                        c = AlphaOver(new Color(style.Rim.r, style.Rim.g, style.Rim.b, t), c);
                    }

                    if (rr <= r)
                    {
                        // surface coordinates in unit sphere
                        float nx = dx / r, ny = dy / r;
                        // Treats the disc as the front of a unit sphere, and the Max guards the
                        // edge where rounding can push the sum just over 1. Longitude and latitude
                        // feed two Fbm samples: n1 for large shapes and n2, at 2.5 times the
                        // frequency, for detail.
                        float nz = Mathf.Sqrt(Mathf.Max(0f, 1f - nx * nx - ny * ny));
                        float lon = Mathf.Atan2(nx, nz) * 1.2f + lonOffset;   // longitude plus per-seed offset
                        float lat = ny * 2.4f + latOffset;
                        float n1 = Fbm(lon * 1.6f, lat * 1.6f);     // large features
                        float n2 = Fbm(lon * 4f + 5.2f, lat * 4f - 3.1f); // fine detail

                        Color surf;
                        // Each kind turns n1, n2 and ny into an unlit surface colour between
                        // shadow and base, using accent for features. Kind 7 and any unlisted
                        // number fall to the neutral default; kinds 8, 13 and 14 never reach this
                        // switch because of the early returns.
                        switch (style.StyleKind)
                        {
                            case 0: // banded
                            {
                                float bands = Mathf.Sin(ny * 10f + n1 * 2.2f) * 0.5f + 0.5f;
                                surf = Color.Lerp(style.BaseB, style.BaseA, bands * 0.75f + n2 * 0.25f);
                                if (n2 > 0.72f) surf = Color.Lerp(surf, style.Accent, 0.5f);
                                break;
                            }
                            case 1: // cratered
                            {
                                float warp = Mathf.Sin(ny * 8f + n1 * 1.8f) * 0.5f + 0.5f;
                                // Craters are the thin contour where n2 lies within 0.06 of 0.5,
                                // darkened to 72%. Elsewhere, high n1 picks up accent.
                                surf = Color.Lerp(style.BaseB, style.BaseA, warp * 0.65f + n1 * 0.35f);
                                // impact craters: slightly darker basins
                                if (Mathf.Abs(n2 - 0.5f) < 0.06f) surf *= 0.72f;
                                else if (n1 > 0.68f) surf = Color.Lerp(surf, style.Accent, 0.4f);
                                break;
                            }
                            case 2: // continents (terran/ocean)
                            {
                                // Land is where the noise mix crosses 0.42..0.58, which gives
                                // sharp coastlines. A third noise sample adds accent patches where
                                // it exceeds 0.66, reaching at most 68% accent because Fbm never
                                // goes above 1.
                                float land = Mathf.SmoothStep(0.42f, 0.58f, n1 * 0.75f + n2 * 0.25f);
                                surf = Color.Lerp(style.BaseB, style.BaseA, land);
                                float deep = Fbm(lon * 2.6f + 11f, lat * 3.8f + 4f);
                                if (deep > 0.66f) surf = Color.Lerp(surf, style.Accent, (deep - 0.66f) * 2f);
                                break;
                            }
                            case 3: // ice / frost
                            {
                                surf = Color.Lerp(style.BaseB, style.BaseA, n1 * 0.6f + n2 * 0.4f);
                                // polar caps
                                float cap = Mathf.SmoothStep(0.55f, 0.92f, Mathf.Abs(ny) + (n2 - 0.5f) * 0.25f);
                                // The caps grow with |ny|, so both poles whiten, and n2 roughens
                                // the cap edge; the result is at most 85% accent.
                                surf = Color.Lerp(surf, style.Accent, cap * 0.85f);
                                break;
                            }
                            case 4: // volcanic
                            {
                                surf = Color.Lerp(style.BaseB, style.BaseA, n1);
                                float fissure = Mathf.Abs(n2 - 0.5f);
                                // Fissures are the narrow n2 contour around 0.5, drawn almost
                                // entirely in accent so they read as thin lava lines.
                                if (fissure < 0.055f) surf = Color.Lerp(surf, style.Accent, 0.9f);
                                break;
                            }
                            case 5: // gas giant banded
                            {
                                float bands = Mathf.Sin(ny * 15f + n1 * 2.4f) * 0.5f + 0.5f;
                                float fine = Mathf.Sin(ny * 28f - n2 * 1.6f) * 0.5f + 0.5f;
                                surf = Color.Lerp(style.BaseB, style.BaseA, bands * 0.72f + fine * 0.28f);
                                if (bands > 0.72f) surf = Color.Lerp(surf, style.Accent, (bands - 0.72f) * 2.2f);
                                // long-lived cloud vortex
                                float vx = (nx - 0.18f) * 2.6f, vy = (ny + 0.22f) * 4.4f;
                                // The vortex is an ellipse centred at (0.18, −0.22) in disc units,
                                // with half-widths of about 0.38 across and 0.23 down. It blends
                                // toward accent where vort exceeds 0.25.
                                float vort = 1f - Mathf.Clamp01(Mathf.Sqrt(vx * vx + vy * vy));
                                if (vort > 0.25f) surf = Color.Lerp(surf, style.Accent, (vort - 0.25f) * 0.65f);
                                break;
                            }
                            case 6: // company: soft haze bands
                            {
                                float haze = Mathf.Sin(ny * 12f) * 0.12f + 0.88f;
                                // Mostly base with a gentle latitude ripple. n1 only nudges the
                                // blend, so this kind shows the least noise.
                                surf = Color.Lerp(style.BaseB, style.BaseA, haze * (0.78f + n1 * 0.22f));
                                break;
                            }
                            case 9: // ocean world: deep-water base, sparse pale reefs/islands
                            {
                                // Ocean blends 35..80% toward base. Islands come from a separate
                                // sample warped by a sine of latitude and reach full accent once
                                // that sample is about 0.98.
                                surf = Color.Lerp(style.BaseB, style.BaseA, 0.35f + n1 * 0.45f);
                                float isle = Fbm(lon * 2.4f + Mathf.Sin(lat * 2f) * 0.7f, lat * 3f);
                                if (isle > 0.6f) surf = Color.Lerp(surf, style.Accent, Mathf.Clamp01((isle - 0.6f) * 2.6f));
                                break;
                            }
                            case 10: // desert world: dune ripples with dark troughs
                            {
                                float dunes = Mathf.Sin(ny * 18f + n1 * 3f) * 0.5f + 0.5f;
                                surf = Color.Lerp(style.BaseB, style.BaseA, dunes * 0.65f + n1 * 0.35f);
                                // Dark troughs are the narrow n2 contour near 0.5, darkened to
                                // 62%. Only the tallest dune crests (above 0.78) take accent.
                                if (Mathf.Abs(n2 - 0.5f) < 0.042f) surf *= 0.62f;
                                else if (dunes > 0.78f) surf = Color.Lerp(surf, style.Accent, 0.45f);
                                break;
                            }
                            case 11: // acid world: streaked bands with bright toxic pools
                            {
                                float streaks = Mathf.Sin(ny * 11f + n1 * 3.8f) * 0.5f + 0.5f;
                                surf = Color.Lerp(style.BaseB, style.BaseA, streaks * 0.6f + n2 * 0.4f);
                                if (n2 > 0.7f) surf = Color.Lerp(surf, style.Accent, (n2 - 0.7f) * 3f);
                                break;
                            }
                            case 12: // metallic world: alloy gradient with panel seams and an equatorial light strip
                            {
                                // Panel seams are where the sine of longitude or latitude is near
                                // zero, darkened to 62%. The equatorial strip (|ny| < 0.11) is
                                // darkened to 72% and carries accent lights where n2 > 0.68.
                                float gridA = Mathf.Abs(Mathf.Sin(lon * 7.5f)), gridB = Mathf.Abs(Mathf.Sin(lat * 6.5f));
                                float seam = (gridA < 0.09f || gridB < 0.09f) ? 0.62f : 1f;
                                float strip = Mathf.Abs(ny) < 0.11f ? 0.72f : 1f;
                                surf = Color.Lerp(style.BaseB, style.BaseA, 0.45f + n1 * 0.35f) * seam * strip;
                                if (Mathf.Abs(ny) < 0.09f && n2 > 0.68f) surf = Color.Lerp(surf, style.Accent, 0.95f);
                                break;
                            }
                            default: // locked / neutral
                                surf = Color.Lerp(style.BaseB, style.BaseA, n1 * 0.7f);
                                break;
                        }

                        // diffuse lighting + terminator + cel-shaded steps + rim
                        // sphere surface normal
                        Vector3 normal = new Vector3(nx, ny, Mathf.Sqrt(Mathf.Max(0f, 1f - nx * nx - ny * ny)));
                        // A diffuse term against the fixed light, remapped by SmoothStep so the
                        // terminator is soft, then lifted by ambient: brighter for the company
                        // style and darker for locked.
                        float ndotl = normal.x * lightDir.x + normal.y * lightDir.y + normal.z * lightDir.z;
                        float day = Mathf.SmoothStep(-0.22f, 0.88f, ndotl);
                        float ambient = (style.StyleKind == 6) ? 0.34f : (style.StyleKind == 7) ? 0.14f : 0.18f;
                        // With lit at 0.5, the banding below gives floor(4.5 + 0.5) / 9 ≈ 0.556,
                        // so nearby values snap to one of ten levels.
                        float lit = ambient + day * (1f - ambient);
                        lit = Mathf.Floor(lit * 9f + 0.5f) / 9f; // 9-step cel banding
                        // A tight highlight with exponent 14 plus a rim light that grows toward
                        // the limb on the lit side. The highlight is added uncoloured and the rim
                        // in the rim tint, then the sum is scaled by the scanline factor and
                        // clamped per channel.
                        float spec = Mathf.Pow(Mathf.Max(0f, ndotl), 14f) * ((style.StyleKind == 6) ? 0.35f : 0.16f);
                        float rim = Mathf.Pow(1f - normal.z, 2.6f) * Mathf.Clamp01(ndotl + 0.45f) * ((style.StyleKind == 7) ? 0.18f : 0.48f);
                        Color col = new Color(Mathf.Clamp01((surf.r * lit + style.Rim.r * rim + spec) * scanShade),
                                              Mathf.Clamp01((surf.g * lit + style.Rim.g * rim + spec) * scanShade),
                                              Mathf.Clamp01((surf.b * lit + style.Rim.b * rim + spec) * scanShade),
                                              Mathf.Clamp01((r - rr) * 1.4f));   // anti-aliased disc edge
                        // The disc's alpha (r − rr) × 1.4 reaches 1 about 0.7 px inside the edge.
                        // The disc covers the halo and the far half of the ring drawn before it.
                        c = AlphaOver(col, c);
                    }

                    // ring in front of planet
                    if (inRingBand && ringFront)
                    {
                        float bands = Mathf.Sin((ringDist / r) * 22f) * 0.25f + 0.75f;
                        float alphaEdge = Mathf.SmoothStep(0f, 1f, Mathf.Min((ringDist - r * 1.24f) / 4f, (r * 1.8f - ringDist) / 4f));
                        Color rc = style.RingColor;
                        // The near half of the ring is drawn last, with 15% more alpha and no
                        // shadow, so it passes over the planet body.
                        Color front = new Color(rc.r * bands, rc.g * bands, rc.b * bands, rc.a * alphaEdge * 1.15f);
                        c = AlphaOver(front, c);
                    }

                    pixels[iy * W + ix] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
        }

        // ──────── weather icons ────────
        internal static Sprite GetWeatherIcon(StarMapMoon entry)
        {
            // Returns null for clear, hidden or locked weather, so no icon is produced. Names are
            // matched by lower-case substrings in a fixed order and the first group wins, so
            // "sandstorm" is Stormy because storm is tested before sand. Anything unmatched,
            // including a null name, gets the Custom icon.
            if (entry == null || entry.IsClearWeather || entry.WeatherHidden || entry.IsLocked) return null;
            string name = (entry.WeatherName ?? "").ToLowerInvariant();
            string arch = "Custom";
            if (name.Contains("storm") || name.Contains("lightn") || name.Contains("thund")) arch = "Stormy";
            else if (name.Contains("rain") || name.Contains("showe") || name.Contains("driz")) arch = "Rainy";
            else if (name.Contains("flood") || name.Contains("tsun") || name.Contains("tide")) arch = "Flooded";
            else if (name.Contains("fog") || name.Contains("mist") || name.Contains("haze") || name.Contains("smog")) arch = "Foggy";
            else if (name.Contains("eclip") || name.Contains("blood") || name.Contains("forsak")) arch = "Eclipsed";
            else if (name.Contains("dust") || name.Contains("sand") || name.Contains("wind")) arch = "DustClouds";
            else if (name.Contains("mine")) arch = "Minefield";
            else if (name.Contains("quake")) arch = "Earthquakes";
            else if (name.Contains("hurri")) arch = "Hurricane";
            else if (name.Contains("snow") || name.Contains("blizz")) arch = "Snowfall";
            else if (name.Contains("heat") || name.Contains("solar")) arch = "Heatwave";
            // Cached by archetype, so only the first call for each archetype renders and later
            // calls reuse the result.
            if (WeatherCache.TryGetValue(arch, out Sprite cached) && cached != null) return cached;
            Sprite s = RenderWeatherSprite(arch);
            WeatherCache[arch] = s;
            return s;
        }

        private static Sprite RenderWeatherSprite(string archetype)
        {
            // A 24x24 point-filtered icon in white and translucent white. Unity puts row 0 at the
            // bottom, so larger y is higher on screen. Later shapes overwrite earlier pixels, and
            // the dark colour relies on this to cut holes.
            const int W = 24, H = 24;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[W * H];
            Color32 W32 = new Color32(255, 255, 255, 255);
            Color32 G32 = new Color32(255, 255, 255, 195);
            Color32 D32 = new Color32(15, 15, 18, 255);

            // Plot clips to the canvas, so shapes may run past the edges without index errors.
            void Plot(int x, int y, Color32 col) { if (x >= 0 && x < W && y >= 0 && y < H) px[y * W + x] = col; }
            void FillRect(int x0, int y0, int w, int h, Color32 col)
            {
                for (int y = y0; y < y0 + h; y++) for (int x = x0; x < x0 + w; x++) Plot(x, y, col);
            }
            void FillCircle(float cx, float cy, float rad, Color32 col)
            {
                // exact per-pixel check over the 24x24 canvas
                for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                {
                    float ddx = x - cx, ddy = y - cy;
                    if (ddx * ddx + ddy * ddy <= rad * rad) Plot(x, y, col);
                }
            }

            switch (archetype)
            {
                case "Stormy":
                    // zap bolt
                    for (int i = 0; i < 10; i++) FillRect(14 - i / 2, 21 - i, 3, 2, W32);
                    FillRect(7, 11, 10, 3, W32);
                    for (int i = 0; i < 10; i++) FillRect(13 - i / 2, 11 - i, 3, 2, W32);
                    break;
                case "Rainy":
                    FillCircle(9, 15, 4.2f, W32); FillCircle(14, 16, 4.5f, W32); FillCircle(17, 14, 3.2f, W32);
                    FillRect(7, 12, 11, 4, W32);
                    // Three columns of rain, at x 7, 11 and 15, each made of five short dashes
                    // slanting down-left beneath the cloud.
                    for (int i = 0; i < 3; i++) for (int j = 0; j < 5; j++) FillRect(7 + i * 4 - j / 2, 9 - j, 2, 1, G32);
                    break;
                case "Flooded":
                    for (int row = 0; row < 3; row++)
                    {
                        int rowY = 6 + row * 5;
                        for (int x = 3; x <= 20; x++) FillRect(x, rowY + Mathf.RoundToInt(Mathf.Sin((x + row * 2) * 0.65f) * 1.6f), 1, 2, row == 2 ? W32 : G32);
                    }
                    break;
                case "Foggy":
                    FillRect(4, 17, 15, 2, W32); FillRect(6, 13, 14, 2, G32);
                    FillRect(3, 9, 16, 2, W32); FillRect(7, 5, 11, 2, G32);
                    break;
                case "Eclipsed":
                    // A translucent disk, then a white disk, then a dark disk leave a white ring
                    // from radius 5.2 to 7.2 with a faint outer edge. Four rays are added at the
                    // canvas edges.
                    FillCircle(12, 12, 8.8f, G32);
                    FillCircle(12, 12, 7.2f, W32);
                    FillCircle(12, 12, 5.2f, D32);
                    FillRect(11, 21, 2, 3, W32); FillRect(11, 0, 2, 3, W32); FillRect(21, 11, 3, 2, W32); FillRect(0, 11, 3, 2, W32);
                    break;
                case "DustClouds":
                    FillRect(4, 16, 13, 2, W32); FillRect(16, 17, 2, 2, W32);
                    FillRect(3, 11, 16, 2, G32); FillRect(18, 12, 2, 2, G32);
                    FillRect(6, 6, 12, 2, W32);
                    Plot(19, 15, W32); Plot(5, 14, G32); Plot(19, 8, W32);
                    break;
                case "Minefield":
                    FillCircle(12, 12, 6.2f, W32);
                    // The dark centre turns the white disk into a thick ring, and the four arms
                    // give it a spiked look.
                    FillCircle(12, 12, 2.2f, D32);
                    FillRect(11, 19, 2, 4, W32); FillRect(11, 1, 2, 4, W32); FillRect(19, 11, 4, 2, W32); FillRect(1, 11, 4, 2, W32);
                    break;
                case "Earthquakes":
                    // zigzag fault line
                    for (int i = 0; i < 6; i++) FillRect(3 + i, 15 - i, 2, 2, W32);
                    for (int i = 0; i < 6; i++) FillRect(8 + i, 10 + i, 2, 2, W32);
                    for (int i = 0; i < 7; i++) FillRect(13 + i, 15 - i, 2, 2, W32);
                    FillRect(3, 4, 18, 2, G32);
                    break;
                case "Hurricane":
                    // A spiral whose radius grows 0.85 px per radian, from 1.6 to about 9.7 over
                    // 9.5 rad. The inner turns are translucent and the outer part, from t 4 on, is
                    // solid.
                    for (float t = 0; t < 9.5f; t += 0.14f)
                    {
                        float rad = 1.6f + t * 0.85f;
                        int px0 = Mathf.RoundToInt(12 + Mathf.Cos(t) * rad), py0 = Mathf.RoundToInt(12 + Mathf.Sin(t) * rad);
                        FillRect(px0, py0, 2, 2, t > 4f ? W32 : G32);
                    }
                    break;
                case "Snowfall":
                    FillRect(11, 3, 2, 18, W32);
                    FillRect(3, 11, 18, 2, W32);
                    // Diagonal arms running from −6 to 6 around the centre complete an eight-armed
                    // flake with the two straight bars.
                    for (int i = -6; i <= 6; i++) { FillRect(12 + i, 12 + i, 2, 2, G32); FillRect(12 + i, 12 - i, 2, 2, G32); }
                    break;
                case "Heatwave":
                    FillCircle(12, 12, 5.2f, W32);
                    FillRect(11, 19, 2, 4, W32); FillRect(11, 1, 2, 4, W32); FillRect(19, 11, 4, 2, W32); FillRect(1, 11, 4, 2, W32);
                    FillRect(17, 17, 3, 3, G32); FillRect(4, 17, 3, 3, G32); FillRect(17, 4, 3, 3, G32); FillRect(4, 4, 3, 3, G32);
                    break;
                default: // Custom — filled diamond with crosshair
                    // Custom: a diamond of Manhattan radius 7 with a white core of radius 4, plus
                    // 3 px wide crosshair arms reaching 10 px from the centre.
                    for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                    {
                        int dx = Math.Abs(x - 12), dy = Math.Abs(y - 12);
                        if (dx + dy <= 7 || (dx <= 1 && dy <= 10) || (dy <= 1 && dx <= 10)) Plot(x, y, (dx + dy <= 4) ? W32 : G32);
                    }
                    break;
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
        }

        // ──────── UI sprites ────────
        internal static Sprite GetReticleSprite()
        {
            // Built on first call and kept for the process lifetime. The brackets hug the four
            // corners of the 64x64 canvas as one horizontal and one vertical bar each; the
            // bottom-left pair covers x 0..13 at y 0..2 and y 0..13 at x 0..2.
            if (_reticleSprite != null) return _reticleSprite;
            const int W = 64, H = 64;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp; tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[W * H];
            Color32 W32 = new Color32(255, 255, 255, 255);
            void Rect(int x0, int y0, int rw, int rh)
            {
                for (int y = y0; y < y0 + rh; y++) for (int x = x0; x < x0 + rw; x++) if (x >= 0 && x < W && y >= 0 && y < H) px[y * W + x] = W32;
            }
            // four corner brackets, 14px arms, 3px thick
            Rect(0, 0, 14, 3);   Rect(0, 0, 3, 14);
            Rect(50, 0, 14, 3);  Rect(61, 0, 3, 14);
            Rect(0, 61, 14, 3);  Rect(0, 50, 3, 14);
            Rect(50, 61, 14, 3); Rect(61, 50, 3, 14);
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _reticleSprite = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            return _reticleSprite;
        }

        internal static Sprite GetSitePinSprite()
        {
            // A white diamond of Manhattan radius 4 centred at (8, 8), surrounded by a two-pixel
            // ring at distances 5 and 6 in a near-black, slightly translucent colour. Everything
            // else stays transparent.
            if (_sitePinSprite != null) return _sitePinSprite;
            const int W = 16, H = 16;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp; tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[W * H];
            Color32 W32 = new Color32(255, 255, 255, 255);
            Color32 D32 = new Color32(8, 12, 10, 235);
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
            {
                int d = Math.Abs(x - 8) + Math.Abs(y - 8);            // diamond
                if (d <= 4) px[y * W + x] = W32;
                else if (d == 5 || d == 6) px[y * W + x] = D32;        // dark halo for contrast on busy stars
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _sitePinSprite = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            return _sitePinSprite;
        }

        internal static Sprite GetShipSprite()
        {
            if (_shipSprite != null) return _shipSprite;
            const int W = 24, H = 24;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp; tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[W * H];
            Color32 W32 = new Color32(255, 255, 255, 255);
            Color32 G32 = new Color32(255, 255, 255, 165);
            // chevron pointing up
            for (int y = 4; y < H - 3; y++)
            {
                // Rows 4..20 narrow toward the top, since y grows upward. At y 4, half is 8 and x
                // spans 4..20; at y 20, half is 0. Below y 9 the middle is cut out: at y 4 the
                // notch is 5, which leaves x 4..6 and 18..20 as the tails.
                int half = (H - 3 - y) / 2;               // wide at bottom
                int notch = Mathf.Max(0, half - 3);
                for (int x = 12 - half; x <= 12 + half; x++)
                {
                    if (y < 9 && Math.Abs(x - 12) <= notch) continue; // V notch
                    if (x < 0 || x >= W) continue;
                    // The outermost two pixels on each side of a row are solid white, and the
                    // interior is translucent.
                    px[y * W + x] = (Math.Abs(x - 12) >= half - 1) ? W32 : G32;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _shipSprite = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            return _shipSprite;
        }

        // 256x256 wrap-sampled tiling starfield (sparse 1px stars over black)
        internal static Texture2D GetStarfieldTexture()
        {
            // Built once. Repeat wrap lets the 256x256 field tile across any area, and the fixed
            // seed gives the same stars every run. A repeated position simply overwrites, so fewer
            // than 130 distinct pixels may be lit.
            if (_starfieldTex != null) return _starfieldTex;
            const int N = 256;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Repeat; tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[N * N];
            var rng = new System.Random(198471);   // fixed seed -> identical field every time
            int stars = 130;
            for (int i = 0; i < stars; i++)
            {
                int x = rng.Next(N), y = rng.Next(N);
                // The brightness 40..149 is also used as alpha, so dim stars are more transparent
                // as well as darker.
                byte v = (byte)(rng.Next(40, 150));
                px[y * N + x] = new Color32(v, v, v, v);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _starfieldTex = tex;
            return _starfieldTex;
        }

        // 4x4 wrap CRT scanline texel: full transparency rows + one row at ~11% alpha
        internal static Texture2D GetScanlineTexture()
        {
            // Row 0 has alpha 28/255, about 11%, and rows 1..3 are transparent, so tiling gives
            // one faint dark line every four pixels.
            if (_scanlineTex != null) return _scanlineTex;
            const int N = 4;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Repeat; tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                byte a = (y == 0) ? (byte)28 : (byte)0;
                for (int x = 0; x < N; x++) px[y * N + x] = new Color32(0, 0, 0, a);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _scanlineTex = tex;
            return _scanlineTex;
        }

        /// <summary>
        /// Filled lazily by their getters and never reset, unlike PlanetCache.
        /// </summary>
        private static Sprite _lockedSprite;
        private static Sprite _reticleSprite;
        private static Sprite _shipSprite;
        private static Sprite _sitePinSprite;
        private static Texture2D _starfieldTex;
        private static Texture2D _scanlineTex;

        private static Color AlphaOver(Color src, Color dst)
        {
            // Straight-alpha "over": the result alpha is αs + αd(1 − αs), and the colours are
            // weighted by coverage and then divided by that alpha. Red at 0.5 over opaque blue
            // gives (0.5, 0, 0.5, 1). When both inputs are transparent it returns transparent
            // black instead of dividing by zero.
            float a = src.a + dst.a * (1f - src.a);
            if (a <= 0.0001f) return new Color(0f, 0f, 0f, 0f);
            return new Color((src.r * src.a + dst.r * dst.a * (1f - src.a)) / a,
                             (src.g * src.a + dst.g * dst.a * (1f - src.a)) / a,
                             (src.b * src.a + dst.b * dst.a * (1f - src.a)) / a, a);
        }

        // fractal value noise 0..1 (3 octaves)
        private static float Fbm(float x, float y)
        {
            // Three octaves, with frequency ×2.15 and amplitude ×0.48 each step. The weights 0.55,
            // 0.264 and 0.127 sum to about 0.94, and each octave lies in 0..1, so the clamp never
            // changes the result.
            float sum = 0f, amp = 0.55f, freq = 1f;
            for (int o = 0; o < 3; o++)
            {
                sum += ValueNoise(x * freq, y * freq) * amp;
                freq *= 2.15f; amp *= 0.48f;
            }
            return Mathf.Clamp01(sum);
        }

        private static float ValueNoise(float x, float y)
        {
            // Hashes the four lattice corners around the point and eases the fractional offsets
            // with 3f² − 2f³, so slopes are zero at cell edges, then blends bilinearly. For fx =
            // 0.25 the eased weight is 0.156.
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash2(x0, y0), b = Hash2(x0 + 1, y0), c = Hash2(x0, y0 + 1), d = Hash2(x0 + 1, y0 + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        private static float Hash2(int x, int y)
        {
            // Mixes the two coordinates with multiplies and shifts; unchecked makes overflow wrap
            // instead of throwing. It keeps the low 31 bits, giving a repeatable value in 0..1 for
            // each lattice point.
            unchecked
            {
                int key = x * 374761393 + y * 668265263;
                key = (key ^ (key >> 13)) * 1274126177;
                key = key ^ (key >> 16);
                return (key & 0x7FFFFFFF) / 2147483647f;
            }
        }

        internal static int StableHash(string s)
        {
            // Lower-cases each character before mixing, matching the case-insensitive caches, so
            // "Vow" and "VOW" get the same seed and look. A null or empty string returns the
            // starting constant. Because it is plain arithmetic on the characters, it gives the
            // same value on every run.
            unchecked
            {
                int h = (int)2166136261u;
                if (s != null) for (int i = 0; i < s.Length; i++) { h ^= char.ToLowerInvariant(s[i]); h *= 16777619; }
                return h;
            }
        }
    }
}
