/*
 * Rebuilds the star map's whole mesh from a StarMapLayoutResult each time Unity repopulates this
 * graphic: region frames, supply links, orbit rings, asteroid belts, then routing edges, appended
 * in that order. Every shape ends up as quads from AddSolidLine or AddDot, and dashed lines and
 * ellipses are runs of those quads. Moon positions come from the layout's Live array when it is
 * set, else its Positions. Each index into them is range-checked, so an entry that points past the
 * array is skipped rather than throwing. The fields are read only during a rebuild, so a change
 * shows once the mesh is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZenlaVex
{
    // Draws everything in StarMapLayout's node-space as crisp vector lines.
    internal sealed class StarMapVectorLayer : MaskableGraphic
    {
        /// <summary>
        /// Read on every rebuild; while it or its Positions is null the mesh stays empty.
        /// </summary>
        internal StarMapLayoutResult Layout;
        internal Color AccentColor = new Color(0.20f, 1.00f, 0.42f, 1f);
        internal float PlanetRadius = 14f;
        internal float LineScale = 1f;     // thinner lines when zoomed out
        /// <summary>
        /// NodeScale only scales the moon radii used to clip routing edges. LineScale multiplies
        /// every stroke width, dash, gap, clip margin and belt dot size.
        /// </summary>
        internal float NodeScale = 1f;
        /// <summary>
        /// Turned into a rotation of Time * 0.02 radians added to every belt dot's angle; for
        /// example, Time 100 turns the belts by 2 radians.
        /// </summary>
        internal float Time;               // belt rotation phase
        /// <summary>
        /// Index into Layout.OrbitRings, and -1 matches none. The lit ring is drawn even with
        /// ShowRings off, with a wider, solid, brighter stroke.
        /// </summary>
        internal int HighlightRing = -1;   // orbit ring to brighten (planet info)
        internal bool ShowFrames;          // region boxes (no supply lines)
        internal bool ShowRings = true;

        // Line alphas — one place to look at when tuning.
        const float FrameAlpha = 0.09f;
        const float SystemLinkAlpha = 0.10f;
        const float OrbitAlpha = 0.08f;
        const float HighlightAlpha = 0.38f;
        const float LinkAlpha = 0.14f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Clearing first means every early return leaves an empty mesh rather than the
            // previous one.
            vh.Clear();
            if (Layout == null || Layout.Positions == null) return;
            // moonPos serves every moon index below: supply-link starts, ring hosts and edge ends.
            Vector2[] moonPos = Layout.Live ?? Layout.Positions;

            // 1. Region frames.
            if (ShowFrames && Layout.ZoneBoxes != null)
                for (int i = 0; i < Layout.ZoneBoxes.Count; i++)
                {
                    var zb = Layout.ZoneBoxes[i];
                    Rect r = zb.Rect;
                    // Tint toward the accent so it fits the theme while keeping
                    // the region hue — saturation reads much brighter.
                    Color fr = Color.Lerp(AccentColor, zb.Color, 0.35f);
                    Color sc = new Color(fr.r, fr.g, fr.b, FrameAlpha);
                    // Frames use the thinnest stroke on the map: 0.55 units at LineScale 1.
                    float w = 0.55f * LineScale;
                    AddSolidLine(vh, new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), w, sc);
                    AddSolidLine(vh, new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), w, sc);
                    AddSolidLine(vh, new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), w, sc);
                    AddSolidLine(vh, new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), w, sc);
                }

            // 2. Supply lines between winning regions, clipped to whichever end
            //    is a moon (stars and planets sit in the middle of their cluster).
            if (Layout.SystemLinks != null)
            {
                foreach (var sl in Layout.SystemLinks)
                {
                    // A valid MoonA makes the link start at that moon's current position, else at
                    // the fixed point A. The B end is always the fixed sl.B. ClipA and ClipB trim
                    // each end, each capped at 35% of the length.
                    Vector2 a = sl.MoonA >= 0 && sl.MoonA < moonPos.Length ? moonPos[sl.MoonA] : sl.A;
                    // Links take the region's color, faded down.
                    Color c = new Color(sl.Color.r, sl.Color.g, sl.Color.b, SystemLinkAlpha);
                    AddDashedLine(vh, a, sl.B, 0.65f * LineScale, 3.5f * LineScale, 7f * LineScale,
                                  sl.ClipA, sl.ClipB, c);
                }
            }

            // 3. Orbit rings.
            if (Layout.OrbitRings != null)
            {
                for (int i = 0; i < Layout.OrbitRings.Count; i++)
                {
                    var ring = Layout.OrbitRings[i];
                    if (ring.Hidden) continue;
                    bool lit = i == HighlightRing;
                    // Rings under radius 4 are never drawn, even when highlighted. Any other ring
                    // needs ShowRings on or to be the lit one; Hidden rings were already skipped,
                    // lit or not.
                    if (ring.Radius < 4f || !(ShowRings || lit)) continue;
                    // Rings run through the colour system: region tint, then the
                    // planet's own hue nudged in, so each reads as its regions.
                    // Lightened first — dark pastels vanish against the black map.
                    Color regionC = Color.Lerp(Color.Lerp(AccentColor, Color.white, 0.25f),
                                               ring.Color, 0.42f);
                    // Vivid wash, stronger than the orbit lines so "which moons are
                    // hovered" stays readable. Alpha — not brightening — is what
                    // keeps it crisp.
                    Color col = lit
                        ? new Color(Mathf.Lerp(regionC.r, 1f, 0.3f), Mathf.Lerp(regionC.g, 1f, 0.3f),
                                    Mathf.Lerp(regionC.b, 1f, 0.3f), HighlightAlpha)
                        : new Color(regionC.r, regionC.g, regionC.b, OrbitAlpha);
                    Vector2 c;
                    // The centre follows a moving host when it can: the host moon's position, else
                    // the host body's Live position, else the ring's fixed Center.
                    if (ring.HostIndex >= 0 && ring.HostIndex < moonPos.Length) c = moonPos[ring.HostIndex];
                    else if (ring.HostBody >= 0 && ring.HostBody < Layout.Bodies.Count) c = Layout.Bodies[ring.HostBody].Live;
                    else c = ring.Center;
                    // A lit ring gets width 0.85 instead of 0.5 and is never drawn dashed.
                    AddOrbitEllipse(vh, c, ring.Radius, ring.Flat,
                                    (lit ? 0.85f : 0.5f) * LineScale, col,
                                    ring.Dashed && !lit);
                }
            }

            // 4. Asteroid belts — a scatter of dots round each belt's star,
            //    slowly turning with Time.
            if (Layout.Belts != null)
                foreach (var belt in Layout.Belts)
                {
                    if (belt.Star < 0 || belt.Star >= Layout.Bodies.Count) continue;
                    Vector2 c = Layout.Bodies[belt.Star].Live;
                    // About 1.4 dots per unit of radius, kept between 40 and 140. Radius 50 gives
                    // 70 dots, radius 20 gives 28, raised to 40, and radius 200 gives 280, cut to
                    // 140.
                    int count = Mathf.Clamp(Mathf.RoundToInt(belt.Radius * 1.4f), 40, 140);
                    float rot = Time * 0.02f;
                    for (int j = 0; j < count; j++)
                    {
                        // h depends only on the belt's Seed and the dot index, so each dot keeps
                        // the same jitter, size and brightness on every rebuild and only rot moves
                        // it. Separate bit fields feed each property, and the masks keep each
                        // field in range even when h is negative.
                        int h = belt.Seed * 31 + j * 2654435;
                        // The low byte sets an angle offset of ±0.025 radians, and the next byte
                        // sets a radius offset of ±1.75 units.
                        float jitter = ((h & 0xFF) / 255f - 0.5f) * 0.05f;          // angle
                        float rj = (((h >> 8) & 0xFF) / 255f - 0.5f) * 3.5f;        // radius
                        float ang = j * Mathf.PI * 2f / count + jitter + rot;
                        Vector2 p = c + StarMapLayout.OnEllipse(ang, belt.Radius + rj, belt.Flat);
                        // Two bits give a half-size from 0.5 to 1.16 (0.5 + 3 × 0.22), and two
                        // more give an alpha from 0.18 to 0.36.
                        float size = (0.5f + ((h >> 16) & 0x3) * 0.22f) * LineScale;
                        float bright = 0.18f + (((h >> 18) & 0x3) * 0.06f);
                        AddDot(vh, p, size, new Color(belt.Color.r, belt.Color.g, belt.Color.b, bright));
                    }
                }

            // 5. Routing edges between moons, clipped clear of each moon's disc.
            if (Layout.Edges == null) return;
            for (int i = 0; i < Layout.Edges.Count; i++)
            {
                var e = Layout.Edges[i];
                // An edge with either end outside moonPos is dropped.
                if (e.IndexA < 0 || e.IndexB < 0 || e.IndexA >= moonPos.Length || e.IndexB >= moonPos.Length) continue;
                var c = new Color(e.Color.r, e.Color.g, e.Color.b, LinkAlpha);
                // Each end is clipped by that moon's radius, or PlanetRadius when MoonRadii has no
                // entry for it, times NodeScale, plus a 4-unit margin. A radius of 10 at both
                // scales 1 clips 14 units.
                float rA = (Layout.MoonRadii != null && e.IndexA < Layout.MoonRadii.Length ? Layout.MoonRadii[e.IndexA] : PlanetRadius) * NodeScale + 4f * LineScale;
                float rB = (Layout.MoonRadii != null && e.IndexB < Layout.MoonRadii.Length ? Layout.MoonRadii[e.IndexB] : PlanetRadius) * NodeScale + 4f * LineScale;
                AddDashedLine(vh, moonPos[e.IndexA], moonPos[e.IndexB], 0.7f * LineScale, 3.5f * LineScale, 7f * LineScale,
                              rA, rB, c);
            }
        }

        // --- tessellation helpers ---

        private static void AddOrbitEllipse(VertexHelper vh, Vector2 center, float radius, float flat, float width, Color col, bool subtleDash)
        {
            // Segment count scales with size, so a small ring keeps a small
            // count and large ellipses stay smooth.
            int seg = Mathf.Clamp(Mathf.RoundToInt(radius * 1.15f), 40, 96);
            // Radius 60 gives 69 segments, and radius 100 gives 115, cut to 96. Each segment spans
            // an equal angle step.
            float step = Mathf.PI * 2f / seg;
            for (int k = 0; k < seg; k++)
            {
                // Dropping every fourth segment leaves a three-on, one-off pattern.
                if (subtleDash && k % 4 == 3) continue; // only the greyed-out rings
                Vector2 p = center + StarMapLayout.OnEllipse(k * step, radius, flat);
                // For the last segment, (k + 1) × step reaches a full turn, so the loop closes on
                // its first point.
                Vector2 q = center + StarMapLayout.OnEllipse((k + 1) * step, radius, flat);
                AddSolidLine(vh, p, q, width, col);
            }
        }

        // Axis-aligned quad dot (satellite/hazard/meteor icons).
        private static void AddDot(VertexHelper vh, Vector2 p, float size, Color col)
        {
            // Indexes are taken from the current vertex count, so the two triangles use the four
            // vertices added here whatever is already in the helper. The dot is a square of side 2
            // × size.
            int i = vh.currentVertCount;
            UIVertex v = UIVertex.simpleVert;
            v.color = col;
            v.position = p + new Vector2(-size, -size); vh.AddVert(v);
            v.position = p + new Vector2(-size, size); vh.AddVert(v);
            v.position = p + new Vector2(size, size); vh.AddVert(v);
            v.position = p + new Vector2(size, -size); vh.AddVert(v);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        // Dashed line, clipped at each end by up to 35% of its length.
        private static void AddDashedLine(VertexHelper vh, Vector2 a, Vector2 b, float width, float dashLen, float gapLen, float clipA, float clipB, Color col)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Lines shorter than one unit are not drawn at all.
            if (len < 1f) return;
            Vector2 dir = d / len;
            // Each clip is capped at 35% of the length, so at least 30% stays. With a length of
            // 100, clipA 20 and clipB 50, the drawn span is 20 to 65.
            float t0 = Mathf.Min(clipA, len * 0.35f);
            float t1 = len - Mathf.Min(clipB, len * 0.35f);
            // Nothing is drawn unless more than one unit remains between the clips.
            if (t1 <= t0 + 1f) return;
            float period = dashLen + gapLen;
            // At LineScale 1 the pattern repeats every 10.5 units: a 3.5-unit dash, then a 7-unit
            // gap.
            for (float t = t0; t < t1; t += period)
            {
                float e = Mathf.Min(t1, t + dashLen);
                // The last dash is cut at t1, and a stub of 0.5 units or less is dropped.
                if (e > t + 0.5f) AddSolidLine(vh, a + dir * t, a + dir * e, width, col);
            }
        }

        // Quad, butt joints between segments — overlap reads as a solid pen stroke.
        private static void AddSolidLine(VertexHelper vh, Vector2 a, Vector2 b, float width, Color col)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return;
            // n is perpendicular to the line with length width/2. From (0,0) to (10,0) at width 2,
            // n is (0,1), giving corners (0,-1), (0,1), (10,1) and (10,-1).
            Vector2 n = new Vector2(-d.y, d.x) * (width * 0.5f / len);
            int i = vh.currentVertCount;
            UIVertex v = UIVertex.simpleVert;
            v.color = col;
            v.position = a - n; vh.AddVert(v);
            v.position = a + n; vh.AddVert(v);
            v.position = b + n; vh.AddVert(v);
            v.position = b - n; vh.AddVert(v);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
