/*
 * Computes where every destination site, the bodies it orbits and the chart decorations of a
 * terminal star map are drawn, and returns it all in one StarMapLayoutResult. Compute first sets
 * up per-site arrays and folds sites that share a body onto one host. It then picks a layout. When
 * any site or active body carries a custom position, it uses a hand-placed layout. Otherwise it
 * splits sites into sectors, arranges the sector cells and builds a star with orbital lanes in
 * each. After either layout, host values are copied to sibling sites and custom connection edges
 * are added. Positions keep the resting map, and AdvanceOrbits later moves Live copies using the
 * stored orbit centres, radii, start angles and speeds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZenlaVex
{
    /// <summary>
    /// The class keeps no state of its own. Everything flows through the StarMapLayoutResult passed
    /// between methods, plus settings read from StarMap, StarMapCustom and StarMapCatalog.
    /// </summary>
    static class StarMapLayout
    {
        /// <summary>
        /// Used as a base start angle in degrees for the items on star lane 0. Each further lane
        /// adds 137.5 degrees to it.
        /// </summary>
        const float FirstLaneStartAngle = 150f;

        /// <summary>
        /// vw and vh are the chart's width and height with the origin at its centre, as all the
        /// cell and bound arithmetic assumes. planetSize and companySize are marker diameters, and
        /// labelW and labelH are the label box size.
        /// </summary>
        internal static StarMapLayoutResult Compute(
            List<StarMapMoon> moons, Dictionary<string, StarMapBody> availableBodies, bool hideMoonLabels, float vw, float vh,
            float planetSize, float companySize, float labelW, float labelH)
        {
            int n = moons.Count;
            // Every per-site array has one slot per entry of moons at the same index, so index i
            // means moons[i] throughout the result.
            var res = new StarMapLayoutResult
            {
                Positions = new Vector2[n],
                MoonRadii = new float[n],
                MoonSystem = new int[n],
                SameBodyHost = new int[n],
                SiteSiblings = new List<int>[n],
                OrbitCenter = new Vector2[n],
                OrbitRadius = new float[n],
                OrbitAngle0 = new float[n],
                OrbitSpeed = new float[n],
                OrbitFlat = new float[n],
                OrbitHost = new int[n],
                OrbitBodyIdx = new int[n],
                OrbitRing = new int[n],
                CenterOffset = Vector2.zero
            };
            for (int i = 0; i < n; i++)
            {
                // -1 marks "none" for system, host, orbit host, body and ring, and later code
                // tests >= 0 before indexing. OrbitFlat starts at 1, so an orbit that is never set
                // stays a circle.
                res.MoonSystem[i] = -1;
                res.SameBodyHost[i] = -1;
                res.OrbitHost[i] = -1;
                res.OrbitBodyIdx[i] = -1;
                res.OrbitRing[i] = -1;
                res.OrbitFlat[i] = 1f;
                // The radius is half the scaled diameter. For example, planetSize 20 with
                // SizeScale 1.5 gives 30 across and a radius of 15. The company uses companySize
                // instead.
                float diameter = (moons[i].IsCompany ? companySize : planetSize) * moons[i].SizeScale;
                res.MoonRadii[i] = diameter * 0.5f;
            }
            // With no sites, the result comes back with an empty Live array and no layout runs.
            if (n == 0) { res.Live = new Vector2[0]; return res; }
            // This must run before any layout, because the layouts skip sibling sites and only
            // place their hosts.
            ResolveSameBodySites(res, moons);

            // When labels are hidden, the layout reserves a token 2 units of height and about one
            // planet of width instead of the label box.
            float reservedLabelH = hideMoonLabels ? 2f : labelH;
            float reservedLabelW = hideMoonLabels ? planetSize * 1.1f : labelW;

            // A single custom-positioned site or active body is enough to switch the whole chart
            // to the hand-placed path.
            bool anyMoonHasCustom = false;
            for (int i = 0; i < n; i++)
                if (moons[i].HasCustomPosition) { anyMoonHasCustom = true; break; }

            // Only bodies that pass the join rules in CollectActiveBodies can become nodes or
            // orbit hosts.
            var activeBodies = CollectActiveBodies(moons, availableBodies);
            bool anyBodyHasCustom = false;
            for (int i = 0; i < activeBodies.Count; i++)
                if (activeBodies[i].HasCustomPosition) { anyBodyHasCustom = true; break; }
            if (anyMoonHasCustom || anyBodyHasCustom)
            {
                // Order matters here. Sites and body nodes get positions first, BuildOrbitRings
                // then measures orbits from those positions, and BuildFallbackSystems reads the
                // OrbitBodyIdx values that BuildOrbitRings wrote.
                ComputeCustomOrHybridLayout(res, moons, activeBodies, vw, vh, planetSize, reservedLabelW, reservedLabelH);
                // A site farther than 40% of the smaller chart side from its host is left without
                // an orbit.
                BuildOrbitRings(res, moons, Mathf.Min(vw, vh) * 0.4f);
                BuildFallbackSystems(res, moons, vw, vh);
            }
            else
                ComputeSolarSystems(res, moons, activeBodies, vw, vh, planetSize, companySize, reservedLabelH, reservedLabelW);

            // Host values are mirrored onto siblings only after every placement step has finished.
            SyncSharedSitePositions(res);
            ApplyConnectionModeAndCustomLinks(res, moons);
            // Live starts as a copy of the resting positions, so the chart draws correctly before
            // AdvanceOrbits is first called.
            res.Live = (Vector2[])res.Positions.Clone();
            foreach (var node in res.Bodies) node.Live = node.Position;
            return res;
        }

        // --- Same-body site resolution --------------------------------------------------

        // Every moon with SameBodyAs pinned to another site rides on that host's marker:
        // same position, same size, one tile per body with the sibling list. Call before
        // laying out, then SyncSharedSitePositions after.
        static void ResolveSameBodySites(StarMapLayoutResult res, List<StarMapMoon> moons)
        {
            int n = moons.Count;
            for (int i = 0; i < n; i++)
            {
                // SameBodyAs may name the host by short or full name, compared without case. The
                // company is never folded onto another site.
                string hostName = moons[i].SameBodyAs;
                if (string.IsNullOrWhiteSpace(hostName) || moons[i].IsCompany) continue;
                int host = -1;
                for (int k = 0; k < n; k++)
                {
                    if (k == i) continue;
                    if (string.Equals(moons[k].ShortName, hostName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(moons[k].FullName, hostName, StringComparison.OrdinalIgnoreCase)) { host = k; break; }
                }
                // A name that matches no other site leaves this site standalone.
                if (host < 0) continue;
                // Chase the host's own host: site chains always collapse onto the root.
                int guard = 0;
                while (res.SameBodyHost[host] >= 0 && guard++ < 8) host = res.SameBodyHost[host];
                // If the chase ends back at this site, it stays standalone. The guard above stops
                // the chase after eight hops.
                if (host == i) continue;
                res.SameBodyHost[i] = host;
                // The sibling list starts with the host itself, so readers skip entry 0 when
                // listing extra sites. For example, B and C both naming A give SiteSiblings[A] =
                // {A, B, C}.
                if (res.SiteSiblings[host] == null)
                    res.SiteSiblings[host] = new List<int> { host };
                res.SiteSiblings[host].Add(i);
                // Sites that named this one earlier move with it onto the root.
                if (res.SiteSiblings[i] == null) continue;
                for (int s = 1; s < res.SiteSiblings[i].Count; s++)
                {
                    res.SameBodyHost[res.SiteSiblings[i][s]] = host;
                    res.SiteSiblings[host].Add(res.SiteSiblings[i][s]);
                }
                res.SiteSiblings[i] = null;
            }
        }

        // Copy the root's position (and orbit/size bookkeeping) onto its siblings;
        // every layout algorithm fills the hosts, this mirrors it out.
        static void SyncSharedSitePositions(StarMapLayoutResult res)
        {
            // The radius is copied as well, so a sibling draws at its host's size. The range check
            // skips any host index outside the arrays.
            int n = res.Positions.Length;
            for (int i = 0; i < n; i++)
            {
                int host = res.SameBodyHost[i];
                if (host < 0 || host >= n) continue;
                res.Positions[i] = res.Positions[host];
                res.MoonRadii[i] = res.MoonRadii[host];
                res.MoonSystem[i] = res.MoonSystem[host];
                res.OrbitBodyIdx[i] = res.OrbitBodyIdx[host];
                res.OrbitRing[i] = res.OrbitRing[host];
                res.OrbitCenter[i] = res.OrbitCenter[host];
                res.OrbitRadius[i] = res.OrbitRadius[host];
                res.OrbitAngle0[i] = res.OrbitAngle0[host];
                res.OrbitSpeed[i] = res.OrbitSpeed[host];
                res.OrbitFlat[i] = res.OrbitFlat[host];
            }
        }

        // Stand-in system data for the layouts (Custom, Hybrid, Group Only) that never
        // build real ones: one synthetic system holding every body and standalone site,
        // its nav grouping orbit-linked children like the solar layout, so search,
        // jump, and Sites... all work in a hand-placed chart too.
        static void BuildFallbackSystems(StarMapLayoutResult res, List<StarMapMoon> moons, float vw, float vh)
        {
            // Any systems already in the result are replaced by this single synthetic one.
            res.Systems.Clear();
            var sys = new StarMapSystemInfo { SystemId = 0, Name = "CUSTOM CHART", Color = Color.white,
                CellRect = new Rect(-vw * 0.5f, -vh * 0.5f, vw, vh) };
            var claimed = new HashSet<int>(); // sites (root + siblings) hung under a body node
            // For each body node, the children are the hosts that BuildOrbitRings tied to that
            // body, followed by their extra siblings. SiteSiblings entry 0 is the host itself and
            // has already been added.
            for (int b = 0; b < res.Bodies.Count; b++)
            {
                var node = res.Bodies[b];
                var kids = new List<int>();
                for (int i = 0; i < moons.Count; i++)
                {
                    if (res.SameBodyHost[i] >= 0) continue;
                    if (res.OrbitBodyIdx[i] != b) continue;
                    kids.Add(i); claimed.Add(i);
                    if (res.SiteSiblings[i] != null)
                        for (int s = 1; s < res.SiteSiblings[i].Count; s++) { kids.Add(res.SiteSiblings[i][s]); claimed.Add(res.SiteSiblings[i][s]); }
                }
                if (kids.Count == 0) continue; // bodies nothing orbits fall through as singles
                // The nav label falls back to the upper-cased body name when the body has no
                // label.
                var nav = new StarMapNavBody
                {
                    Label = string.IsNullOrEmpty(node.Body.Label) ? node.Body.Name.ToUpperInvariant() : node.Body.Label,
                    Color = node.Body.OrbitColor,
                    BodyIdx = b
                };
                nav.ChildMoons.AddRange(kids);
                sys.Bodies.Add(nav);
            }
            // Every site, sibling or not, goes into AllMoons with system 0. Only sites not claimed
            // by a body and not riding a host get a nav entry of their own.
            for (int i = 0; i < moons.Count; i++)
            {
                sys.AllMoons.Add(i);
                res.MoonSystem[i] = 0;
                if (claimed.Contains(i) || res.SameBodyHost[i] >= 0) continue;
                var nav = new StarMapNavBody
                {
                    Label = moons[i].ShortName.ToUpperInvariant(),
                    Color = moons[i].TierColor,
                    MoonIdx = i
                };
                // A host with more than one entry in its sibling list becomes a multi-site entry
                // listing itself and its siblings.
                if (res.SiteSiblings[i] != null && res.SiteSiblings[i].Count > 1)
                {
                    nav.IsMultiSite = true;
                    nav.ChildMoons.AddRange(res.SiteSiblings[i]);
                }
                sys.Bodies.Add(nav);
            }
            // The system is only kept when at least one site exists.
            if (sys.AllMoons.Count > 0) res.Systems.Add(sys);
        }

        // --- Shared helpers -------------------------------------------------------------

        static List<StarMapBody> CollectActiveBodies(
            List<StarMapMoon> moons, Dictionary<string, StarMapBody> availableBodies)
        {
            var active = new List<StarMapBody>();
            // With no known bodies the list is empty, so no body nodes or body orbits appear.
            if (availableBodies == null || availableBodies.Count == 0) return active;
            var refs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var customOrbitRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The first pass counts how many non-company sites name each body, records names used
            // by custom orbits and gathers every site group label.
            for (int i = 0; i < moons.Count; i++)
            {
                var m = moons[i];
                if (m.IsCompany) continue;
                if (!string.IsNullOrEmpty(m.ClusterLabel)) groups.Add(m.ClusterLabel);
                if (string.IsNullOrWhiteSpace(m.OrbitBody)) continue;
                // Counts are keyed without case, so differently cased spellings of one body add to
                // one tally.
                refs[m.OrbitBody] = refs.TryGetValue(m.OrbitBody, out int c) ? c + 1 : 1;
                if (m.HasCustomOrbit) customOrbitRefs.Add(m.OrbitBody);
            }
            // Each body name joins at most once, even if several dictionary entries carry it.
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in availableBodies)
            {
                var b = kvp.Value;
                if (b == null || string.IsNullOrWhiteSpace(b.Name)) continue;
                refs.TryGetValue(b.Name, out int refCount);
                bool isCustomOrbitBody = customOrbitRefs.Contains(b.Name);
                // A body whose group matches a site group joins as part of that system.
                bool isCustomSystemBody = !string.IsNullOrWhiteSpace(b.Group) && groups.Contains(b.Group);
                // Lore bodies and mod system bodies never auto-join on their own weight.
                bool autoCandidate = !b.IsBuiltInLore && !b.IsModSystemBody;
                // A body named by two or more sites always joins. A body named once joins if a
                // custom orbit names it or its Group matches a site group. A body that is neither
                // lore nor a mod system body also joins on a group match or a custom position
                // alone. A lore body named once, with no custom orbit and no group match, stays
                // out.
                if (refCount >= 2 || isCustomOrbitBody || (refCount >= 1 && isCustomSystemBody)
                    || (autoCandidate && (isCustomSystemBody || b.HasCustomPosition)))
                    if (added.Add(b.Name)) active.Add(b);
            }
            return active;
        }

        // --- Custom Positions + Planet Level Grouping ------------------------------------

        static void ComputeCustomOrHybridLayout(
            StarMapLayoutResult res, List<StarMapMoon> moons, List<StarMapBody> activeBodies,
            float vw, float vh, float planetSize, float labelW, float labelH)
        {
            int n = moons.Count;
            // xMargin keeps half a label or planet clear of the side edges. boundX and boundY are
            // the half-extents that custom coordinates scale against, floored at 60 and 45.
            float xMargin = Mathf.Max(planetSize * 0.65f + 8f, labelW * 0.5f + 4f);
            // yPad reserves room above a marker and yBelowSpace reserves room below it for the
            // label. The usable height is what remains between them.
            float yPad = (planetSize * 0.65f) + 12f, yBelowSpace = (planetSize * 0.55f) + labelH + 6f;
            float boundX = Mathf.Max(60f, vw * 0.5f - xMargin), boundY = Mathf.Max(45f, (vh - yPad - yBelowSpace) * 0.5f);
            // The centre shifts to balance the extra room below. For example, planetSize 20 and
            // labelH 24 give yPad 25 and yBelowSpace 41, so the offset is 8.
            float offsetY = (yBelowSpace - yPad) * 0.5f;
            res.CenterOffset = new Vector2(0f, offsetY);

            // Assign the site positions
            for (int i = 0; i < n; i++)
            {
                // Custom coordinates are fractions of the bounds. CustomX 1 puts a site boundX
                // right of centre, and CustomX -0.5 puts it halfway to the left bound. Y is
                // measured from the shifted centre.
                if (moons[i].HasCustomPosition) res.Positions[i] = new Vector2(moons[i].CustomX * boundX, offsetY + moons[i].CustomY * boundY);
                else if (moons[i].IsCompany) res.Positions[i] = res.CenterOffset;
                else
                {
                    // Sites without a custom position are stepped evenly by index around an
                    // ellipse at 72% of the bounds, starting from a fixed angle. The company sits
                    // at the shifted centre instead.
                    float angle = 2.042035f - (6.2831855f * i / Math.Max(1, n));
                    res.Positions[i] = res.CenterOffset + new Vector2(Mathf.Cos(angle) * boundX * 0.72f, Mathf.Sin(angle) * boundY * 0.72f);
                }
            }
            // Assign the custom planet nodes
            for (int i = 0; i < activeBodies.Count; i++)
            {
                var b = activeBodies[i];
                Vector2 pos;
                // Body nodes use the same fractional scale. Otherwise a body sits at the average
                // position of the sites naming it, or at the centre if none do. This reads
                // res.Positions, so the site loop must run first.
                if (b.HasCustomPosition) pos = new Vector2(b.CustomX * boundX, offsetY + b.CustomY * boundY);
                else
                {
                    Vector2 sum = Vector2.zero; int count = 0;
                    for (int j = 0; j < n; j++)
                    {
                        if (string.Equals(moons[j].OrbitBody, b.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            sum += res.Positions[j]; count++;
                        }
                    }
                    pos = count > 0 ? sum / count : res.CenterOffset;
                }
                // Body size is at least one planet and at most 40% of the smaller chart side,
                // whatever SizeScale says.
                float bodySize = Mathf.Clamp(planetSize * b.SizeScale, planetSize * 1.0f, Mathf.Min(vw, vh) * 0.4f);
                res.Bodies.Add(new StarMapBodyNode { Body = b, Position = pos, Size = bodySize, ShowTitle = true });
            }
        }

        static void BuildOrbitRings(StarMapLayoutResult res, List<StarMapMoon> moons, float maxRadius)
        {
            // Maps body names to node indexes, so a site's OrbitBody is resolved to a body node
            // before falling back to another site.
            var bodyIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < res.Bodies.Count; i++) bodyIndex[res.Bodies[i].Body.Name] = i;
            // This default gives one turn every 120 seconds, scaled per site by OrbitSpeedMult.
            const float defaultSpeed = Mathf.PI * 2f / 120f;
            for (int i = 0; i < moons.Count; i++)
            {
                var m = moons[i];
                if (m.IsCompany || string.IsNullOrWhiteSpace(m.OrbitBody)) continue;
                Vector2 hostPos; Color orbitHint; int hostMoon = -1, hostBody = -1;
                if (bodyIndex.TryGetValue(m.OrbitBody, out hostBody))
                { hostPos = res.Bodies[hostBody].Position; orbitHint = res.Bodies[hostBody].Body.OrbitColor; }
                else
                {
                    hostBody = -1;
                    // When OrbitBody names no body node, the first other site matching by short or
                    // full name becomes the host. With no match the site gets no orbit.
                    for (int j = 0; j < moons.Count; j++) if (j != i && (string.Equals(moons[j].ShortName, m.OrbitBody, StringComparison.OrdinalIgnoreCase) || string.Equals(moons[j].FullName, m.OrbitBody, StringComparison.OrdinalIgnoreCase))) { hostMoon = j; break; }
                    if (hostMoon < 0) continue;
                    hostPos = res.Positions[hostMoon]; orbitHint = m.TierColor;
                }
                Vector2 delta = res.Positions[i] - hostPos;
                float radius = delta.magnitude;
                // An orbit is only recorded when the host is between 6 and maxRadius away. For
                // example, with maxRadius 120 a site 130 units away stays static, and so does one
                // sitting on its host.
                if (radius < 6f || radius > maxRadius) continue;
                res.OrbitCenter[i] = hostPos;
                res.OrbitRadius[i] = radius;
                // The start angle is the declared Phase in degrees if there is one. Otherwise it
                // is the current bearing from host to site, so the animation begins at the placed
                // spot.
                res.OrbitAngle0[i] = moons[i].HasPhase ? moons[i].Phase * Mathf.Deg2Rad : Mathf.Atan2(delta.y, delta.x);
                res.OrbitSpeed[i] = defaultSpeed * moons[i].OrbitSpeedMult;
                // Exactly one of OrbitHost and OrbitBodyIdx is set here. AdvanceOrbits uses that
                // to choose the moving centre.
                res.OrbitHost[i] = hostMoon;
                res.OrbitBodyIdx[i] = hostBody;
                // The site's own orbit colour wins. Otherwise a body host lends its OrbitColor,
                // and a site host falls back to this site's tier colour.
                var orbitColor = moons[i].HasOrbitColor ? moons[i].OrbitColor : orbitHint;
                res.OrbitRing[i] = AddRing(res, hostPos, radius, 1f, orbitColor, hostMoon, hostBody, moons[i].HideOrbit);
            }
        }
        /// <summary>
        /// Returns an index into res.OrbitRings. An existing ring is reused when its host, hidden
        /// flag and flattening match, its centre is within about 1.41 units and its radius is
        /// within 2.5. Dashed is not compared, so the first ring's style is kept.
        /// </summary>
        internal static int AddRing(StarMapLayoutResult res, Vector2 center, float radius, float flat, Color color,
            int hostIdx, int hostBody, bool hidden = false, bool dashed = true)
        {
            // Custom orbit declarations can name the same body several times; each one
            // would draw its own congruent ring. Reuse one that already matches.
            for (int i = 0; i < res.OrbitRings.Count; i++)
            {
                var existing = res.OrbitRings[i];
                if (existing.Hidden == hidden && existing.HostIndex == hostIdx && existing.HostBody == hostBody
                    && Mathf.Abs(existing.Flat - flat) < 0.01f
                    && (existing.Center - center).sqrMagnitude < 2f
                    && Mathf.Abs(existing.Radius - radius) < 2.5f) return i;
            }
            res.OrbitRings.Add(new StarMapOrbitRing { Center = center, Radius = radius, Flat = flat, Color = color, HostIndex = hostIdx, HostBody = hostBody, Hidden = hidden, Dashed = dashed });
            return res.OrbitRings.Count - 1;
        }

        /// <summary>
        /// Gives an offset from an orbit centre. X uses the full radius and y is squashed by flat,
        /// so flat 0.5 at an angle of half pi gives (0, r * 0.5).
        /// </summary>
        internal static Vector2 OnEllipse(float angle, float radius, float flat)
        { return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * flat); }

        // Moves bodies and sites along their orbits into Live; Positions keep the resting map.
        internal static void AdvanceOrbits(StarMapLayoutResult res, float seconds)
        {
            // Nodes are walked in list order, so a parent must already be in res.Bodies before its
            // children, as LayoutSolarSystem adds them. A node with a negative Parent rests at its
            // Position.
            for (int i = 0; i < res.Bodies.Count; i++)
            {
                var node = res.Bodies[i];
                if (node.Parent < 0) { node.Live = node.Position; continue; }
                float angle = node.OrbitAngle0 + node.OrbitSpeed * seconds;
                node.Live = res.Bodies[node.Parent].Live + OnEllipse(angle, node.OrbitRadius, node.OrbitFlat);
            }
            int n = res.Positions.Length;
            for (int pass = 0; pass < 2; pass++) // bodies before their moons
            {
                for (int i = 0; i < n; i++)
                {
                    if (res.SameBodyHost != null && res.SameBodyHost[i] >= 0) continue; // rides its host below
                    // Sites with no recorded radius never move. Pass 0 handles sites circling a
                    // body or a fixed centre. Pass 1 handles sites circling another site, whose
                    // Live value pass 0 has already updated.
                    if (res.OrbitRadius[i] <= 0f || (res.OrbitHost[i] >= 0) != (pass == 1)) continue;
                    // The centre is chosen in this order: the host site's live spot, then the
                    // body's live spot, then the stored static centre.
                    Vector2 c = res.OrbitHost[i] >= 0 ? res.Live[res.OrbitHost[i]]
                        : res.OrbitBodyIdx[i] >= 0 ? res.Bodies[res.OrbitBodyIdx[i]].Live : res.OrbitCenter[i];
                    float angle = res.OrbitAngle0[i] + res.OrbitSpeed[i] * seconds;
                    res.Live[i] = c + OnEllipse(angle, res.OrbitRadius[i], res.OrbitFlat[i]);
                }
            }
            // Siblings share the host's marker, resting or animated alike.
            if (res.SameBodyHost != null)
                for (int i = 0; i < n; i++)
                {
                    int host = res.SameBodyHost[i];
                    if (host >= 0 && host < n) res.Live[i] = res.Live[host];
                }
        }

        // --- Connection Modes & Hub Links ------------------------------------------------
        static void ApplyConnectionModeAndCustomLinks(StarMapLayoutResult res, List<StarMapMoon> moons)
        {
            // Edges are rebuilt on every call. Mode None also drops system links, while other
            // modes keep the SystemLinks that ComputeSolarSystems added.
            res.Edges.Clear();
            if (StarMap.EffectiveConnections == StarMapConnections.None) { res.SystemLinks.Clear(); return; }

            // Each custom connection names two sites by short or full name. Pairs with an unknown
            // name, or naming the same site twice, are skipped.
            var links = StarMapCustom.Connections;
            if (links == null || links.Count == 0) return;
            int n = moons.Count;
            int FindMoon(string name)
            {
                for (int i = 0; i < n; i++)
                    if (string.Equals(moons[i].ShortName, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(moons[i].FullName, name, StringComparison.OrdinalIgnoreCase)) return i;
                return -1;
            }
            for (int k = 0; k < links.Count; k++)
            {
                var cl = links[k];
                int a = FindMoon(cl.FromMoon), b = FindMoon(cl.ToMoon);
                if (a < 0 || b < 0 || a == b) continue;
                // Direction is ignored, so A-B and B-A count as one edge and the first one listed
                // wins.
                if (res.Edges.Exists(e => (e.IndexA == a && e.IndexB == b) || (e.IndexA == b && e.IndexB == a))) continue;
                // Without an explicit colour, the edge takes the tier colour of its non-company
                // end, so a link from the company borrows the other site's colour.
                var color = cl.HasColor ? cl.Color : (moons[a].IsCompany ? moons[b].TierColor : moons[a].TierColor);
                res.Edges.Add(new StarMapEdge { IndexA = a, IndexB = b, Color = color, IsHubBridge = false });
            }
        }

        // Danger ranking for cross-system placement.
        internal static float RiskOf(StarMapMoon m)
        {
            // Locked sites rank by tier alone: tier 2 gives 0.5, and tier 4 or above gives 1.
            if (m.IsLocked) return Mathf.Clamp01(m.Tier / 4f);
            // Grades are trimmed and upper-cased, and test order matters. "SAFE" is checked before
            // the S grades so it scores 0, and "S" and "S+" are matched exactly before any other
            // S-prefixed grade scores 1.
            string g = (m.RiskGrade ?? "").Trim().ToUpperInvariant();
            if (g.StartsWith("SAFE") || g.StartsWith("D")) return 0f;
            if (g.StartsWith("C")) return 0.15f;
            if (g.StartsWith("B")) return 0.35f;
            if (g.StartsWith("A")) return 0.55f;
            if (g == "S") return 0.75f;
            if (g == "S+") return 0.85f;
            if (g.StartsWith("S")) return 1f;
            // Unknown or empty grades fall back to price: 750 gives 0.5, and 1500 or more gives 1.
            return Mathf.Clamp01(m.Price / 1500f);
        }

        // Star-like styles count as a system's natural sun
        static bool IsStarStyle(StarMapBody b)
        {
            // A null body or style counts as not a star. Matching ignores case and surrounding
            // spaces.
            string st = (b?.Style ?? "").Trim().ToLowerInvariant();
            return st == "whitedwarf" || st == "star" || st == "dwarf"
                || st == "blackhole" || st == "singularity" || st == "pulsar";
        }

        // Short in-system label: "71 GORDION · PICKUP/MACHINERY" -> "71 GORDION",
        // "GAS GIANT: Chong" -> "Chong".
        static string ShortSystemLabel(string label)
        {
            // A blank label becomes "SECTOR".
            if (string.IsNullOrWhiteSpace(label)) return "SECTOR";
            string l = label.Trim();
            // The prefix is ten characters long, so Substring(10) keeps only what follows it.
            if (l.StartsWith("GAS GIANT:", StringComparison.OrdinalIgnoreCase))
                return l.Substring(10).Trim();
            // Only a separator after the first character cuts the label, so a label that starts
            // with one is kept whole.
            int dot = l.IndexOf(" · ", StringComparison.Ordinal);
            return dot > 0 ? l.Substring(0, dot).Trim() : l;
        }

        static void ComputeSolarSystems(
            StarMapLayoutResult res, List<StarMapMoon> moons, List<StarMapBody> activeBodies, float vw, float vh,
            float planetSize, float companySize, float labelH, float labelW)
        {
            int n = moons.Count;
            // company is -1 when no site is the company. The company is kept out of every cluster
            // and placed on its own.
            int company = moons.FindIndex(m => m.IsCompany);
            // An unset ShowOrbitalSystems setting counts as on.
            bool forceSystems = StarMap.ShowOrbitalSystems == null || StarMap.ShowOrbitalSystems.Value;
            var bodyByName = new Dictionary<string, StarMapBody>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in activeBodies) bodyByName[b.Name] = b;

            // -- Plans: one sector each -----------------------------------------------
            // Moons cluster by planet tier (Auto) or by hand group. A custom group tags a
            // "System" and all of its groups whose tags match chart into ONE shared plan,
            // so a planet's sites draw together instead of scattering by value.
            bool tierMode = StarMapCatalog.HasTierProgression
                && StarMap.EffectiveGrouping == StarMapGrouping.Auto;
            // The sorted dictionary keys clusters by tier or group number, so parts and then plans
            // come out in ascending key order. Each part takes its label and colour from its first
            // site.
            var clusters = new SortedDictionary<int, SolarPart>();
            for (int i = 0; i < n; i++)
            {
                if (i == company || res.SameBodyHost[i] >= 0) continue; // site sibling renders under its host
                int key = tierMode ? moons[i].Tier : moons[i].ClusterGroup;
                if (!clusters.TryGetValue(key, out var part))
                {
                    part = new SolarPart
                    {
                        Label = tierMode ? moons[i].TierLabel : moons[i].ClusterLabel,
                        Color = moons[i].TierColor
                    };
                    clusters[key] = part;
                }
                part.Indices.Add(i);
            }
            var plans = new List<SolarPlan>();
            SolarPlan docked = null; // lore systems: DOCKED sites share ONE sector
            var namedPlans = new Dictionary<string, SolarPlan>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in clusters.Values)
            {
                // Parts whose group names a System share one plan per system name, compared
                // without case. That plan keeps the position where its first part appeared.
                if (StarMapCustom.TryGetGroup(part.Label, out var cg) && !string.IsNullOrWhiteSpace(cg.System))
                {
                    if (!namedPlans.TryGetValue(cg.System, out var sys))
                    {
                        sys = new SolarPlan { CustomSystemName = cg.System.Trim() };
                        plans.Add(sys);
                        namedPlans[cg.System] = sys;
                    }
                    sys.Parts.Add(part);
                }
                else if (forceSystems && part.Indices.TrueForAll(idx =>
                    !string.IsNullOrEmpty(moons[idx].OrbitBody)
                    && bodyByName.TryGetValue(moons[idx].OrbitBody, out var b)
                    && b.IsBuiltInLore && !IsStarStyle(b)))
                {
                    // Parts whose sites all orbit built-in lore bodies (not stars)
                    // pool into one shared DOCKED sector.
                    if (docked == null) { docked = new SolarPlan(); plans.Add(docked); }
                    docked.Parts.Add(part);
                }
                else plans.Add(new SolarPlan { Parts = { part } });
            }
            // A lone cluster of two or fewer sites without a star of its own merges into a neighbour.
            for (int i = 0; i < plans.Count && plans.Count > 1; i++)
            {
                var sys = plans[i];
                // Merge rule: a plan with one part of at most two sites, no custom system name and
                // no star-style body is merged away. It goes to the end of the previous plan, or
                // for the first plan to the front of the next one. i-- rechecks the plan that
                // shifts into this slot, and the loop stops once one plan is left.
                if (sys.Parts.Count != 1 || sys.Parts[0].Indices.Count > 2 || !string.IsNullOrEmpty(sys.CustomSystemName)) continue;
                bool hasStar = sys.Parts[0].Indices.Exists(p =>
                    !string.IsNullOrEmpty(moons[p].OrbitBody)
                    && bodyByName.TryGetValue(moons[p].OrbitBody, out var b) && IsStarStyle(b));
                if (hasStar) continue;
                var target = i > 0 ? plans[i - 1] : plans[i + 1];
                if (i > 0) target.Parts.Add(sys.Parts[0]); else target.Parts.Insert(0, sys.Parts[0]);
                plans.RemoveAt(i); i--;
            }
            // Risk is measured over each system's whole site pile, not per part.
            foreach (var sys in plans)
            {
                // Plan risk is the mean RiskOf over all its sites; for example, scores of 0, 0.35
                // and 1 give 0.45. All is filled here, and both ArrangeSystems and
                // LayoutSolarSystem depend on it.
                float riskSum = 0f;
                foreach (var part in sys.Parts) sys.All.AddRange(part.Indices);
                foreach (int m in sys.All) riskSum += RiskOf(moons[m]);
                sys.Risk = sys.All.Count > 0 ? riskSum / sys.All.Count : 0f;
            }

            // -- Arrangement: where each system sits --------------------------------------
            var cells = new List<Rect>();
            Rect companyCell;
            // The company takes its own central cell under Box, or when no client system
            // exists; otherwise it rides in the first system as an extra site.
            var gordion = StarMap.Gordion != null ? StarMap.Gordion.Value : default(StarMapGordion);
            // The company gets its own cell only when it exists and either no plans exist or the
            // Gordion setting is Box. Otherwise companyCellFor names it, so the first plan carries
            // it as an extra site.
            bool gordionDedicated = company >= 0 && (plans.Count == 0 || gordion == StarMapGordion.Box);
            int companyCellFor = company >= 0 && !gordionDedicated ? company : -1;
            // cells comes back with one rect per plan, in plan order.
            ArrangeSystems(plans, hasCompany: gordionDedicated, centerFirst: companyCellFor >= 0,
                vw, vh, out cells, out companyCell);
            // Outside the ByMod grid, having no company cell gives a zero-size rect at the area
            // centre, so center is the chart middle.
            var center = companyCell.center;
            if (gordionDedicated)
            {
                res.Positions[company] = center;
                res.CenterOffset = center;
                // Counts unlocked selling sites to choose between the two hub labels.
                int commerceCount = 0; foreach (var m in moons) if (m.IsSellingMoon && !m.IsLocked) commerceCount++;
                res.SectorTags.Add(new StarMapSectorTag
                {
                    Label = commerceCount > 1 ? "71 GORDION · COMMERCE" : "71 GORDION · COMPANY",
                    Color = StarMapCatalog.CompanyColor,
                    Position = new Vector2(companyCell.center.x, companyCell.yMax - 7f),
                    Width = companyCell.width - 4f
                });
                res.ZoneBoxes.Add(new StarMapZoneBox { Rect = companyCell, Color = StarMapCatalog.CompanyColor, Indices = new List<int> { company } });
            }

            // claimed is shared by all plans, so a body taken by an earlier system is treated as
            // absent by later ones. Plan order decides which system gets it.
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var planStarIdx = new List<int>();
            var planStarPos = new List<Vector2>(); // where every system's star actually ended up
            var planStarClear = new List<float>();
            for (int s = 0; s < plans.Count; s++)
            {
                // Only the first plan receives the company as an extra site.
                int starIdx = LayoutSolarSystem(res, moons, plans[s], s, cells[s], planetSize, labelH, labelW,
                    bodyByName, claimed, forceSystems, s == 0 ? companyCellFor : -1,
                    out var planCenter, out float planClear);
                planStarIdx.Add(starIdx);
                planStarPos.Add(planCenter);
                planStarClear.Add(planClear + 3f); // a touch of breathing room between suns
            }

            // -- Pointer lines joined to each system's centred sun --------------
            var mode = StarMap.EffectiveConnections;
            bool hasHub = company >= 0;
            // Links are trimmed at the hub's marker edge plus 4 units at one end and at each
            // star's clear radius at the other.
            float hubClip = hasHub ? res.MoonRadii[company] + 4f : 0f;
            var hubTint = new Color(0.62f, 0.85f, 0.7f, 1f);
            // HubOnly draws a hub-to-star link for every plan, except plan 0 when that plan
            // already holds the company.
            if (mode == StarMapConnections.HubOnly && hasHub)
                for (int s = gordionDedicated ? 0 : 1; s < plans.Count; s++)
                    res.SystemLinks.Add(new StarMapSystemLink
                    {
                        A = center, MoonA = companyCellFor, B = planStarPos[s],
                        ClipA = hubClip, ClipB = planStarClear[s],
                        Color = Color.Lerp(hubTint, plans[s].Color, 0.5f)
                    });
            else if (mode == StarMapConnections.Chain)
                for (int s = 0; s < plans.Count; s++)
                {
                    // Chain links each star to the previous one. The first link starts at the hub
                    // only when the company has its own cell; otherwise plan 0 has no incoming
                    // link.
                    bool first = s == 0;
                    if (first && !gordionDedicated) continue;
                    res.SystemLinks.Add(new StarMapSystemLink
                    {
                        A = first ? center : planStarPos[s - 1], B = planStarPos[s],
                        ClipA = first ? hubClip : planStarClear[s - 1],
                        ClipB = planStarClear[s],
                        Color = plans[s].Color
                    });
                }
        }

        // Band arrangement. Each system weighs ~ sqrt(site count); the weights fill one
        // to three horizontal bands top-down, and each cell's width follows its weight.
        // ByRisk alternates each band's packing direction so the map reads danger-low to
        // danger-high.
        static void ArrangeSystems(List<SolarPlan> plans, bool hasCompany, bool centerFirst, float vw, float vh,
            out List<Rect> cells, out Rect companyCell)
        {
            // area is the chart inset by 4 units on each side, centred on the origin.
            var area = new Rect(-vw * 0.5f + 4f, -vh * 0.5f + 4f, vw - 8f, vh - 8f);
            var mode = StarMap.ActivePreset;
            int count = plans.Count;
            cells = new List<Rect>();

            // ByMod: build a 3x3 grid - the Company/Gordion cell locked dead-centre,
            // client systems filling the ring around it.
            int gridSystems = hasCompany ? count : count - 1;
            // gridSystems counts the systems placed on the ring. That is every plan when the
            // company has its own cell, else every plan but the first, which takes the centre. The
            // grid needs something in the centre and 2 to 8 ring systems.
            if (mode == StarMapMode.ByMod && (hasCompany || centerFirst) && gridSystems >= 2 && gridSystems <= 8)
            {
                // Three columns and three rows, separated by 6-unit gaps.
                float gw = (area.width - 12f) / 3f, gh = (area.height - 12f) / 3f;
                Rect Cell(int col, int row) => new Rect(area.xMin + col * (gw + 6f), area.yMin + row * (gh + 6f), gw, gh);
                // order lists the eight outer cells as (column, row), walking once around the
                // ring.
                int[,] order = { { 0,2 },{ 1,2 },{ 2,2 },{ 2,1 },{ 2,0 },{ 1,0 },{ 0,0 },{ 0,1 } };
                if (!hasCompany) cells.Add(Cell(1, 1)); // the first system carries the company in the centre
                for (int i = 0; i < gridSystems; i++)
                {
                    // Ring slots are spread evenly. With 4 systems k is 0, 2, 4 and 6, so every
                    // other outer cell is used; with 8 systems every cell is used.
                    int k = Mathf.RoundToInt(i * 8f / gridSystems) % 8;
                    cells.Add(Cell(order[k, 0], order[k, 1]));
                }
                // The centre cell is returned as companyCell whether it holds the company or the
                // first system.
                companyCell = Cell(1, 1);
                return;
            }

            var w = new List<float>(count);
            // Weight grows with the square root of site count and has a floor. For example, 4
            // sites weigh 4.2, and 1 site weighs 2.5 because 2.1 is raised to the floor.
            foreach (var sys in plans) w.Add(Mathf.Max(2.5f, Mathf.Sqrt(sys.All.Count) * 2.1f));
            int compIdx = -1;
            if (hasCompany)
            {
                // Under ByRisk the company cell goes first. Otherwise it goes into the middle: 5
                // plans put it at index 3, and 2 plans put it at index 2, the end.
                compIdx = mode == StarMapMode.ByRisk ? 0
                    : Mathf.Min(count, count >= 3 ? Mathf.CeilToInt(count / 2f) : count);
                float sum = 0f; foreach (var x in w) sum += x;
                // The company's weight is 60% of the average plan weight, and never less than 1.5.
                w.Insert(compIdx, Mathf.Max(1.5f, 0.6f * sum / Mathf.Max(1, count)));
            }
            int n = w.Count;
            // Ten or more cells give three bands. Three or more (five or more under ByRisk) give
            // two. Anything less gives one.
            int rows = n >= 10 ? 3 : n >= (mode == StarMapMode.ByRisk ? 5 : 3) ? 2 : 1;
            float total = 0f; foreach (var x in w) total += x;
            var bands = new List<List<int>>();
            for (int r = 0; r < rows; r++) bands.Add(new List<int>());
            float runningWeight = 0f;
            for (int i = 0; i < n; i++)
            {
                // Each cell goes to the band that holds the midpoint of its weight along the
                // running total. For example, weights 4.2, 4.2 and 2.5 in two bands have midpoints
                // at 0.39, 1.16 and 1.77 of 2, so they land in bands 0, 1 and 1.
                int b = Mathf.Min(rows - 1, Mathf.FloorToInt((runningWeight + w[i] * 0.5f) / total * rows));
                bands[b].Add(i);
                runningWeight += w[i];
            }
            // Empty bands are dropped, so the remaining bands share the full height.
            bands.RemoveAll(r => r.Count == 0);
            rows = bands.Count;
            var rect = new Rect[n];
            float bandH = (area.height - 6f * (rows - 1)) / rows;
            for (int r = 0; r < rows; r++)
            {
                var members = bands[r];
                float sum = 0f; foreach (int i in members) sum += w[i];
                // Band 0 starts at the highest y, and later bands step down with 6-unit gaps.
                float bandTop = area.yMax - r * (bandH + 6f);
                float usable = area.width - 6f * (members.Count - 1);
                // Under ByRisk, odd bands pack from the right edge, so the order snakes back and
                // forth.
                bool rtl = mode == StarMapMode.ByRisk && r % 2 == 1;
                float x = rtl ? area.xMax : area.xMin;
                foreach (int i in members)
                {
                    // Each cell gets a share of the band's usable width in proportion to its
                    // weight.
                    float cellW = usable * w[i] / sum;
                    if (rtl) { x -= cellW; rect[i] = new Rect(x, bandTop - bandH, cellW, bandH); x -= 6f; }
                    else { rect[i] = new Rect(x, bandTop - bandH, cellW, bandH); x += cellW + 6f; }
                }
            }
            // The company rect is pulled out, and cells keeps the remaining rects in plan order.
            companyCell = compIdx >= 0 ? rect[compIdx] : new Rect(area.center, Vector2.zero);
            for (int i = 0; i < n; i++) if (i != compIdx) cells.Add(rect[i]);
        }

        // Lays out one sector. cell is its allotment; the system sizes from it:
        // sun then orbits as wide as cell height allows, ring depths are relaxed
        // toward cell proportions and finally to the width, so everything stays
        // inside. Returns the sun's index in res.Bodies.
        static int LayoutSolarSystem(
            StarMapLayoutResult res, List<StarMapMoon> moons, SolarPlan plan, int sysId, Rect cell,
            float planetSize, float labelH, float labelW, Dictionary<string, StarMapBody> bodyByName,
            HashSet<string> claimed, bool showBodies, int extraMoon,
            out Vector2 center, out float starCore)
        {
            // A body counts only while no earlier system has claimed it.
            bool TryGetUnclaimed(string lookup, out StarMapBody body)
                => bodyByName.TryGetValue(lookup ?? "", out body) && !claimed.Contains(lookup);

            // Fold the plan's parts into one identity: names join, moons pool.
            var parts = new List<string>();
            // Part labels are shortened and joined with " + " to form the fallback system name.
            foreach (var p in plan.Parts) parts.Add(ShortSystemLabel(p.Label));
            string name = string.Join(" + ", parts);
            var look = SystemLook.Of(plan);
            // The display name is chosen in this order: group SystemLabel, then custom system
            // name, then StarLabel, then the joined part names.
            string shownName = !string.IsNullOrWhiteSpace(look.SystemLabel) ? look.SystemLabel.ToUpperInvariant()
                : !string.IsNullOrWhiteSpace(plan.CustomSystemName) ? plan.CustomSystemName.ToUpperInvariant()
                : !string.IsNullOrWhiteSpace(look.StarLabel) ? look.StarLabel.ToUpperInvariant()
                : name;
            // The sector tag also counts extra sibling sites, because plan.All holds only hosts.
            int memberCount = 0; foreach (int m in plan.All) memberCount += res.SiteSiblings[m] != null ? res.SiteSiblings[m].Count : 1;
            res.SectorTags.Add(new StarMapSectorTag
            {
                Label = $"{shownName} ({memberCount})", Color = plan.Color,
                Position = new Vector2(cell.center.x, cell.yMax - 6f - 1.2f),
                Width = cell.width - 4f
            });
            res.ZoneBoxes.Add(new StarMapZoneBox { Rect = cell, Color = plan.Color, Indices = plan.All });
            // The star sits at the cell centre, nudged for the header and the label.
            center = new Vector2(cell.center.x, cell.center.y - 6f + labelH * 0.2f);
            // halfW and halfH are the drawable half-extents. A cell that carries the company
            // reserves another half label width.
            float halfW = cell.width * 0.5f - 6f - planetSize * 0.4f - (extraMoon >= 0 ? labelW * 0.5f : 0f);
            float halfH = (cell.height - 12f) * 0.5f - 4f - labelH * 0.35f;
            // flat squashes orbits to the cell's shape and is clamped between 0.4 and 1. For
            // example, halfW 100 and halfH 60 give flat 0.6 and outer 100, the lesser of 100 and
            // 60 / 0.6.
            float flat = Mathf.Clamp(halfH / Mathf.Max(1f, halfW), 0.4f, 1f);
            float outer = Mathf.Max(planetSize, Mathf.Min(halfW, halfH / flat));
            // systemSeed seeds the generated giants, decorations and belts from the shown name.
            int systemSeed = Mathf.Abs(StarMapArt.StableHash(shownName));

            // Whose star do the sites orbit? A star-style body they name wins; otherwise a
            // mod system body named by more than three of them, else a generated star.
            var refCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            StarMapBody builtInStar = null;
            string builtInStarName = null;
            // Only unclaimed bodies count here. The first star-style body named wins, and mod
            // system bodies are tallied.
            foreach (int m in plan.All)
            {
                string bodyName = moons[m].OrbitBody;
                if (string.IsNullOrEmpty(bodyName) || !TryGetUnclaimed(bodyName, out var b)) continue;
                if (IsStarStyle(b) && builtInStar == null) { builtInStar = b; builtInStarName = bodyName; }
                if (b.IsModSystemBody) refCount[bodyName] = refCount.TryGetValue(bodyName, out int c) ? c + 1 : 1;
            }
            // The chosen star is claimed at once, so later systems cannot reuse it.
            if (builtInStarName != null) claimed.Add(builtInStarName);
            if (builtInStar == null)
            {
                // A mod system body becomes the host only when more than three sites name it. The
                // most-named one wins, and on a tie the first one met is kept.
                string hostBody = null;
                foreach (var kvp in refCount)
                    if (kvp.Value > 3 && (hostBody == null || kvp.Value > refCount[hostBody])) hostBody = kvp.Key;
                builtInStarName = hostBody; // null for hostless systems
                // The generated star's name combines the host or system name with the risk in
                // tenths. Style and colour are appended below, so different looks get different
                // names.
                builtInStar = MakeStar("STAR::" + (hostBody ?? shownName) + "::" + (int)(plan.Risk * 10f), plan.Risk);
                // Custom star style and colour from the system's groups.
                if (!string.IsNullOrWhiteSpace(look.StarStyle))
                { builtInStar.Style = look.StarStyle; builtInStar.Name += "::" + look.StarStyle; }
                if (look.HasStarColor)
                {
                    builtInStar.Name += "::" + ColorUtility.ToHtmlStringRGB(look.StarColor);
                    // A custom colour becomes the dark tone and orbit colour directly, lightened
                    // 35% for the main colour and 60% for the accent.
                    builtInStar.Color = Color.Lerp(look.StarColor, Color.white, 0.35f);
                    builtInStar.ColorDark = look.StarColor;
                    builtInStar.Accent = Color.Lerp(look.StarColor, Color.white, 0.6f);
                    builtInStar.OrbitColor = look.StarColor;
                }
                if (look.StarLabel != null) builtInStar.Label = look.StarLabel.ToUpperInvariant();
            }
            // Lore stars are 2.2 planets wide, and generated stars 1.9 to 2.8 planets, rising with
            // risk. The size is capped at 60% of outer before the StarSize scale and at 80% after
            // it. For example, planetSize 20, risk 0.5 and outer 100 give 47.
            float starSize = Mathf.Min(Mathf.Min(builtInStar.IsBuiltInLore ? planetSize * 2.2f : planetSize * (1.9f + 0.9f * plan.Risk), outer * 0.6f) * look.StarSize, outer * 0.8f);

            // Items on the rings: planets carrying their sites, sites orbiting the star
            // directly, custom bodies of the system's groups and decorative planets.
            var items = new List<OrbitItem>();
            var planets = new Dictionary<string, OrbitItem>(StringComparer.OrdinalIgnoreCase);
            var starSiteIdx = new List<int>();
            foreach (int m in plan.All)
            {
                res.MoonSystem[m] = sysId;
                string bodyName = moons[m].OrbitBody;
                // A site rides a planet only if bodies are shown and its body is not the system
                // star, is unclaimed and is not star-style. A mod system body named by more than
                // three sites also doesn't count. Every other site orbits the star directly.
                bool onPlanet = showBodies && !string.IsNullOrEmpty(bodyName) && !string.Equals(bodyName, builtInStarName, StringComparison.OrdinalIgnoreCase)
                    && TryGetUnclaimed(bodyName, out var ownBody) && !IsStarStyle(ownBody)
                    && (!ownBody.IsModSystemBody || !refCount.TryGetValue(bodyName, out int rc) || rc <= 3);
                if (!onPlanet)
                {
                    starSiteIdx.Add(m); // orbits the star directly
                    continue;
                }
                if (!planets.TryGetValue(bodyName, out var planet))
                {
                    // Each planet gets one item however many sites name it. User bodies use their
                    // own scale; others are a fixed 1.9 planets wide, or 2.7 with a ring.
                    var b = bodyByName[bodyName];
                    float bodySize = b.IsUserCustom ? planetSize * b.SizeScale
                        : planetSize * (b.HasRing ? 2.7f : 1.9f);
                    planet = new OrbitItem { Body = b, BodySize = bodySize, ShowTitle = !b.IsModSystemBody, Speed = b.Speed, HasLane = b.HasLane, Lane = b.Lane, HasPhase = b.HasPhase, Phase = b.Phase, OrbitDistance = b.OrbitDistance, HideOrbit = b.HideOrbit, HasOrbitColor = true, OrbitColor = b.OrbitColor };
                    planets[bodyName] = planet;
                    items.Add(planet);
                }
                planet.Moons.Add(m);
            }
            // Planets are claimed only after all sites are grouped, so several sites of this
            // system can share one.
            foreach (var k in planets.Keys) claimed.Add(k);
            // Decorative rest of a custom system's group: bodies nothing orbits yet.
            var customOnRings = new List<StarMapBody>();
            if (showBodies)
            {
                var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var m in moons) if (!string.IsNullOrEmpty(m.OrbitBody)) referenced.Add(m.OrbitBody);
                foreach (var b in bodyByName.Values)
                {
                    // Only user bodies from this system's groups that no site names and nothing
                    // has claimed become decoration.
                    if (!b.IsUserCustom || IsStarStyle(b) || claimed.Contains(b.Name) || referenced.Contains(b.Name)) continue;
                    if (string.IsNullOrWhiteSpace(b.Group) || !plan.Parts.Exists(p => string.Equals(p.Label, b.Group, StringComparison.OrdinalIgnoreCase))) continue;
                    claimed.Add(b.Name);
                    // OrbitName: circle the named planet as one of its skin anchors
                    // instead of taking a ring of its own.
                    if (!string.IsNullOrEmpty(b.OrbitName) && planets.TryGetValue(b.OrbitName, out var skinHost)) skinHost.Fakes.Add(b);
                    else customOnRings.Add(b);
                }
            }

            // Sites straight on the star: heaviest first, name breaks ties.
            float SiteWeight(int i) => moons[i].SizeScale * (0.9f + 0.35f * RiskOf(moons[i]));
            // Sorting heaviest first leaves the lightest sites at the tail of the list.
            starSiteIdx.Sort((x, y) =>
            {
                int byWeight = SiteWeight(y).CompareTo(SiteWeight(x));
                return byWeight != 0 ? byWeight : string.Compare(moons[x].ShortName, moons[y].ShortName, StringComparison.OrdinalIgnoreCase);
            });
            // Crowded systems hand their lightest free sites to generated gas giants.
            var autoSites = starSiteIdx.FindAll(i => !moons[i].HasLane);
            // There is one giant per five free sites, between 1 and 4. Each takes up to three
            // sites, and at least one site per giant stays on the star. For example, 12 free sites
            // give 2 giants holding the 6 lightest.
            int giantCount = showBodies && autoSites.Count >= 5 ? Mathf.Clamp(autoSites.Count / 5, 1, 4) : 0;
            int giantSites = Math.Min(giantCount * 3, Math.Max(0, autoSites.Count - giantCount));
            if (giantCount > 0 && giantSites > 0)
            {
                var moved = autoSites.GetRange(autoSites.Count - giantSites, giantSites);
                var giantSet = new HashSet<int>(moved);
                starSiteIdx.RemoveAll(i => giantSet.Contains(i));
                for (int g = 0; g < giantCount; g++)
                {
                    var giant = MakeGiant($"GIANT::{shownName}::{g}", systemSeed + g * 7919);
                    var giantItem = new OrbitItem { Body = giant, BodySize = planetSize * (giant.HasRing ? 2.5f : 1.8f) };
                    // Moved sites are dealt round-robin, so giant 0 gets entries 0, 2 and 4 and
                    // giant 1 gets 1, 3 and 5.
                    for (int k = g; k < moved.Count; k += giantCount) giantItem.Moons.Add(moved[k]);
                    items.Add(giantItem);
                }
            }

            // Size each planet with its site lanes; lanes fixed by the sites keep their
            // number, the rest fill free lanes four at a time.
            var orbitItems = new List<OrbitItem>();
            foreach (var it in items)
            {
                // core stands for the planet's drawn radius and is larger for ringed bodies.
                float core = it.BodySize * (it.Body.HasRing ? 0.46f : 0.37f);
                float maxSite = 0f, riskSum = 0f;
                foreach (int m in it.Moons)
                {
                    // Sites on planets shrink by risk, from a factor of 0.78 at risk 0 to 0.98 at
                    // risk 1.
                    res.MoonRadii[m] *= 0.78f + 0.2f * RiskOf(moons[m]);
                    maxSite = Mathf.Max(maxSite, res.MoonRadii[m]);
                    riskSum += RiskOf(moons[m]);
                }
                var siteLanes = new SortedDictionary<int, List<int>>();
                var loose = new List<int>();
                foreach (int m in it.Moons)
                {
                    if (moons[m].HasLane)
                    {
                        if (!siteLanes.TryGetValue(moons[m].Lane, out var fixedList)) { fixedList = new List<int>(); siteLanes[moons[m].Lane] = fixedList; }
                        fixedList.Add(m);
                    }
                    else loose.Add(m);
                }
                int nextLane = 0;
                // Loose sites fill the lowest free lane numbers four at a time. For example, with
                // lane 0 taken, six loose sites go to lanes 1 and 2.
                for (int s = 0; s < loose.Count; s += 4)
                {
                    while (siteLanes.ContainsKey(nextLane)) nextLane++;
                    siteLanes[nextLane++] = loose.GetRange(s, Math.Min(4, loose.Count - s));
                }
                var ringOf = new Dictionary<int, float>();
                var laneOf = new Dictionary<int, int>();
                int laneNo = 0;
                float footprint = core + 1f;
                foreach (var kv in siteLanes)
                {
                    int onLane = kv.Value.Count;
                    // A lane radius leaves room for the planet, the largest site and the spacing
                    // between sites around the circle. For example, 4 sites with maxSite 5 need
                    // 6.5 / sin(45°) ≈ 9.2. Each further lane adds a site diameter plus 3.
                    float spread = onLane > 1 ? (maxSite + 1.5f) / Mathf.Sin(Mathf.PI / onLane) : 0f;
                    float laneRadius = Mathf.Max(core + maxSite + 2f, spread) + laneNo * (maxSite * 2f + 3f);
                    foreach (int m in kv.Value)
                    {
                        // OrbitDistance scales a site's own ring, but never below the planet core
                        // plus the site's radius.
                        float ring = Mathf.Max(core + res.MoonRadii[m] + 1.5f, laneRadius * moons[m].OrbitDistance);
                        ringOf[m] = ring;
                        laneOf[m] = laneNo;
                        // Footprint is the item's full reach from its centre, used later to space
                        // the star lanes.
                        footprint = Mathf.Max(footprint, ring + res.MoonRadii[m] + 1f);
                    }
                    laneNo++;
                }
                foreach (int m in it.Moons) { it.MoonRings.Add(ringOf[m]); it.MoonLaneKey.Add(laneOf[m]); }
                it.Footprint = footprint;
                // Skin anchors share a ring outside all the sites, spaced like sites, and widen
                // the footprint.
                if (it.Fakes.Count > 0)
                {
                    float fakeCore = 0f;
                    foreach (var f in it.Fakes)
                    {
                        float fakeSize = planetSize * f.FakeSize * (f.HasRing ? 1.4f : 1f);
                        it.FakeSizes.Add(fakeSize);
                        fakeCore = Mathf.Max(fakeCore, fakeSize * (f.HasRing ? 0.46f : 0.37f));
                    }
                    float fakeSpread = it.Fakes.Count > 1 ? (fakeCore + 1.5f) / Mathf.Sin(Mathf.PI / it.Fakes.Count) : 0f;
                    it.FakeRing = Mathf.Max(it.Footprint + fakeCore + 2f, fakeSpread);
                    it.Footprint = it.FakeRing + fakeCore + 1f;
                }
                // Key orders items by mean site risk; a body with no sites sorts in the middle at
                // 0.5.
                it.Key = it.Moons.Count > 0 ? riskSum / it.Moons.Count : 0.5f;
                orbitItems.Add(it);
            }
            foreach (int m in starSiteIdx)
            {
                // Sites on the star grow with risk instead, from a factor of 0.9 at risk 0 to 1.25
                // at risk 1.
                res.MoonRadii[m] *= 0.9f + 0.35f * RiskOf(moons[m]);
                orbitItems.Add(new OrbitItem
                {
                    Moon = m, Footprint = res.MoonRadii[m] + 2f, Key = RiskOf(moons[m]), Speed = moons[m].OrbitSpeedMult,
                    HasLane = moons[m].HasLane, Lane = moons[m].Lane, HasPhase = moons[m].HasPhase, Phase = moons[m].Phase,
                    OrbitDistance = moons[m].OrbitDistance, HideOrbit = moons[m].HideOrbit,
                    HasOrbitColor = moons[m].HasOrbitColor, OrbitColor = moons[m].OrbitColor
                });
            }
            foreach (var b in customOnRings)
            {
                float size = planetSize * b.FakeSize * (b.HasRing ? 1.4f : 1f);
                int hash = StarMapArt.StableHash(b.Name);
                // The name hash sets Key, which scatters decorative bodies among the risk-sorted
                // items.
                orbitItems.Add(new OrbitItem
                {
                    Body = b, BodySize = size, Footprint = size * (b.HasRing ? 0.46f : 0.37f) + 1f,
                    ShowTitle = !string.IsNullOrEmpty(b.Label), IsDeco = true, Key = ((hash >> 7) & 255) / 255f,
                    Speed = b.Speed, HasLane = b.HasLane, Lane = b.Lane, HasPhase = b.HasPhase, Phase = b.Phase,
                    OrbitDistance = b.OrbitDistance, HideOrbit = b.HideOrbit, HasOrbitColor = true, OrbitColor = b.OrbitColor
                });
            }
            if (extraMoon >= 0)
            {
                res.MoonSystem[extraMoon] = sysId;
                var em = moons[extraMoon];
                // Key -1 sorts the company ahead of every other automatic item, so it lands on the
                // innermost automatic lane.
                orbitItems.Add(new OrbitItem
                {
                    Moon = extraMoon, Footprint = res.MoonRadii[extraMoon] + 2f, Key = -1f, Speed = em.OrbitSpeedMult,
                    HasLane = em.HasLane, Lane = em.Lane, HasPhase = em.HasPhase, Phase = em.Phase,
                    OrbitDistance = em.OrbitDistance, HideOrbit = em.HideOrbit,
                    HasOrbitColor = em.HasOrbitColor, OrbitColor = em.OrbitColor
                });
            }
            int decoCount = 0;
            // A group's ExtraPlanets wins. Otherwise the setting None gives 0, Many gives 3 and
            // anything else 1, plus one more when systemSeed is odd.
            if (showBodies && look.ExtraPlanets >= 0) decoCount = look.ExtraPlanets;
            else if (showBodies)
            {
                bool none = StarMap.ExtraPlanets != null && StarMap.ExtraPlanets.Value == StarMapExtraPlanets.None;
                bool many = StarMap.ExtraPlanets != null && StarMap.ExtraPlanets.Value == StarMapExtraPlanets.Many;
                if (!none) decoCount = (many ? 3 : 1) + (systemSeed & 1);
            }
            for (int d = 0; d < decoCount; d++)
            {
                int h = systemSeed * 31 + d * 104729;
                var deco = MakeDeco($"DECO::{shownName}::{d}", h);
                // Decorations are 0.45 to 0.75 planets wide, 40% more with a ring.
                float size = planetSize * (0.45f + 0.3f * ((h >> 3) & 255) / 255f) * (deco.HasRing ? 1.4f : 1f);
                orbitItems.Add(new OrbitItem { Body = deco, BodySize = size, IsDeco = true, Footprint = size * (deco.HasRing ? 0.46f : 0.37f) + 1f, Key = ((h >> 11) & 255) / 255f });
            }

            // starCore is where system links clip, and starClear is the empty radius the lanes
            // start beyond. Without shown bodies no star is drawn, so both become 0.4 planets.
            starCore = showBodies ? starSize * 0.22f : planetSize * 0.4f;
            float starClear = showBodies ? starSize * 0.4f : starCore;
            // effFlat softens flat for the room test, so a squash of 0.6 counts as 0.8.
            float effFlat = 0.5f + 0.5f * flat;
            var fixedLanes = new SortedDictionary<int, List<OrbitItem>>();
            var autoItems = new List<OrbitItem>();
            foreach (var it in orbitItems)
            {
                if (it.HasLane)
                {
                    if (!fixedLanes.TryGetValue(it.Lane, out var l)) { l = new List<OrbitItem>(); fixedLanes[it.Lane] = l; }
                    l.Add(it);
                }
                else autoItems.Add(it);
            }
            // Automatic items go out in ascending Key, so the lowest-risk items sit nearest the
            // star.
            autoItems.Sort((x, y) => x.Key.CompareTo(y.Key));
            var autoLanes = new List<List<OrbitItem>>();
            var autoLaneFp = new List<float>();
            var autoLaneR = new List<float>();
            // Rebuilds the automatic lanes from scratch. The first lane's radius is starClear + 3
            // plus its footprint. Each later lane adds the previous radius, the previous
            // footprint, 3 and its own footprint.
            void Place(bool share)
            {
                autoLanes.Clear(); autoLaneFp.Clear(); autoLaneR.Clear();
                foreach (var it in autoItems)
                {
                    // With sharing on, an item joins the outermost lane while the lane's
                    // circumference still leaves every member room.
                    int lane = autoLanes.Count - 1;
                    if (share && lane >= 0)
                    {
                        float fp = Mathf.Max(autoLaneFp[lane], it.Footprint), radius = (lane == 0 ? starClear + 3f : autoLaneR[lane - 1] + autoLaneFp[lane - 1] + 3f) + fp;
                        int count = autoLanes[lane].Count + 1;
                        // The room test requires the chord between neighbours,
                        // 2·r·effFlat·sin(π/count), to fit two footprints and a gap of 3. For
                        // example, r 60, effFlat 1 and a third item of footprint 10 give about 104
                        // ≥ 23, so the item joins.
                        if (2f * radius * effFlat * Mathf.Sin(Mathf.PI / count) >= 2f * fp + 3f)
                        { autoLanes[lane].Add(it); autoLaneFp[lane] = fp; autoLaneR[lane] = radius; continue; }
                    }
                    autoLanes.Add(new List<OrbitItem> { it });
                    autoLaneFp.Add(it.Footprint);
                    autoLaneR.Add((autoLaneR.Count == 0 ? starClear + 3f : autoLaneR[autoLaneR.Count - 1] + autoLaneFp[autoLaneFp.Count - 2] + 3f) + it.Footprint);
                }
            }
            // The first attempt gives every automatic item its own lane.
            Place(false);

            // One item per lane would reach too far out: let lanes share.
            float needed = starClear;
            // needed estimates the system's full extent. Lanes are allowed to share when 45% of it
            // exceeds outer.
            foreach (var kv in fixedLanes)
                foreach (var it in kv.Value) needed += 2f * it.Footprint + 3f;
            if (autoLanes.Count > 0)
                needed += autoLaneR[autoLanes.Count - 1] + autoLaneFp[autoLanes.Count - 1] - starClear;
            if (needed * 0.45f > outer) Place(true);

            // Fixed lanes keep their order; automatic lanes fill the gaps between them.
            var lanes = new List<List<OrbitItem>>();
            if (fixedLanes.Count == 0) lanes.AddRange(autoLanes);
            else
            {
                // Declared lanes count from 1 unless some item declares lane 0. For example, lanes
                // 1 and 3 without a 0 become slots 0 and 2, and automatic lanes then fill 1, 3, 4
                // and so on in order.
                bool hasZero = fixedLanes.ContainsKey(0);
                var merged = new SortedDictionary<int, List<OrbitItem>>();
                foreach (var kv in fixedLanes)
                {
                    int key = hasZero ? kv.Key : Math.Max(0, kv.Key - 1);
                    if (!merged.TryGetValue(key, out var into)) { into = new List<OrbitItem>(); merged[key] = into; }
                    into.AddRange(kv.Value);
                }
                int next = 0;
                foreach (var lane in autoLanes)
                {
                    while (merged.ContainsKey(next)) next++;
                    merged[next++] = lane;
                }
                foreach (var kv in merged) lanes.Add(kv.Value);
            }

            var laneFp = new List<float>(lanes.Count);
            var laneFinal = new List<float>(lanes.Count);
            float reach = starClear;
            for (int l = 0; l < lanes.Count; l++)
            {
                float fp = 0f;
                foreach (var it in lanes[l]) fp = Mathf.Max(fp, it.Footprint);
                // Final radii stack the same way as in Place, but in merged order, each lane as
                // wide as its widest item.
                float radius = (l == 0 ? starClear + 3f : laneFinal[l - 1] + laneFp[l - 1] + 3f) + fp;
                laneFp.Add(fp);
                laneFinal.Add(radius);
                // reach is the farthest edge any item can take, OrbitDistance included.
                foreach (var it in lanes[l]) reach = Mathf.Max(reach, radius * it.OrbitDistance + it.Footprint);
            }
            int outerLanes = lanes.Count;
            float span = outerLanes > 0 ? reach : starClear;
            float clampFactor = 1f;
            // When the system is too wide, everything shrinks by outer / span, never below 0.36.
            // The star shrinks to no less than 0.6 of its size. For example, span 150 and outer
            // 100 give a factor of 0.67.
            if (span > outer)
            {
                clampFactor = Mathf.Max(0.36f, outer / span);
                starSize *= Mathf.Max(0.6f, clampFactor);
                starCore *= Mathf.Max(0.6f, clampFactor);
                starClear *= Mathf.Max(0.6f, clampFactor);
                for (int l = 0; l < outerLanes; l++) { laneFinal[l] *= clampFactor; laneFp[l] *= clampFactor; }
                // Body sizes, footprints, site rings and skin anchor rings shrink too, so planets
                // and their sites keep their proportions.
                foreach (var it in orbitItems) { it.BodySize *= clampFactor; it.Footprint *= clampFactor; for (int i = 0; i < it.MoonRings.Count; i++) it.MoonRings[i] *= clampFactor; for (int i = 0; i < it.FakeSizes.Count; i++) it.FakeSizes[i] *= clampFactor; it.FakeRing *= clampFactor; }
                // Site radii shrink as well, and siblings take these values from their host
                // afterwards.
                foreach (int m in plan.All) res.MoonRadii[m] *= clampFactor;
                if (extraMoon >= 0) res.MoonRadii[extraMoon] *= clampFactor;
            }
            else if (outerLanes > 0)
            {
                // When there is room to spare, lanes spread outward to fill 94% of outer, growing
                // by at most 1.7 times.
                float outward = Mathf.Min(1.7f, outer * 0.94f / span);
                for (int l = 0; l < outerLanes; l++)
                    laneFinal[l] = starClear + (laneFinal[l] - starClear) * outward;
            }

            int starIdx = -1;
            if (showBodies)
            {
                // The star node exists only when bodies are shown. Otherwise starIdx stays -1 and
                // sites circle a bare centre.
                starIdx = res.Bodies.Count;
                res.Bodies.Add(new StarMapBodyNode
                {
                    Body = builtInStar, Position = center, Size = starSize, IsStar = true, SystemId = sysId,
                    Footprint = outer, ShowTitle = look.StarLabel != null
                });
            }
            var info = new StarMapSystemInfo
            {
                SystemId = sysId, Name = shownName, Color = plan.Color, StarBodyIdx = starIdx, CellRect = cell
            };
            foreach (int m in plan.All)
            {
                info.AllMoons.Add(m);
                // AllMoons lists each host followed by its extra siblings, then the company if
                // this system carries it.
                if (res.SiteSiblings[m] != null) for (int k = 1; k < res.SiteSiblings[m].Count; k++) info.AllMoons.Add(res.SiteSiblings[m][k]);
            }
            if (extraMoon >= 0) info.AllMoons.Add(extraMoon);
            var innerTint = Color.Lerp(plan.Color, Color.white, 0.2f);
            float outermost = outerLanes > 0 ? laneFinal[outerLanes - 1] : 1f;
            for (int lane = 0; lane < outerLanes; lane++)
            {
                var list = lanes[lane];
                int count = list.Count;
                // Items on a lane are spaced evenly from a start angle that shifts 137.5 degrees
                // per lane, so neighbouring lanes don't line up.
                float phase0 = (FirstLaneStartAngle + lane * 137.5f) * Mathf.Deg2Rad;
                // Outer lanes turn slowest. Speed scales with the square root of the outermost
                // radius over this radius, so a lane at a quarter of the outermost radius turns
                // twice as fast.
                float angularSpeed = 0.0418879f * Mathf.Sqrt(outermost / Mathf.Max(1f, laneFinal[lane])) * look.Speed;
                for (int i = 0; i < count; i++)
                {
                    var it = list[i];
                    // The radius follows OrbitDistance but always stays at least 2 outside
                    // starClear.
                    float r = Mathf.Max(starClear + 2f, laneFinal[lane] * it.OrbitDistance);
                    // A declared Phase in degrees wins. Otherwise the i-th of count items is
                    // turned i/count of a full turn from phase0.
                    float a = it.HasPhase ? it.Phase * Mathf.Deg2Rad : phase0 + i * 2f * Mathf.PI / count;
                    var p = center + OnEllipse(a, r, flat);
                    var color = it.HasOrbitColor ? it.OrbitColor : innerTint;
                    // Every item gets a ring around the star, and items at the same radius share
                    // one through AddRing.
                    int ringIdx = AddRing(res, center, r, flat, color, -1, starIdx, it.HideOrbit);
                    if (it.Moon >= 0)
                    {
                        int m = it.Moon;
                        // A site on the star stores its orbit around the star centre, with the
                        // star node (or -1) as its body.
                        res.Positions[m] = p; res.OrbitCenter[m] = center; res.OrbitRadius[m] = r;
                        res.OrbitAngle0[m] = a; res.OrbitSpeed[m] = angularSpeed * it.Speed; res.OrbitFlat[m] = flat;
                        res.OrbitBodyIdx[m] = starIdx; res.OrbitRing[m] = ringIdx;
                        var nav = new StarMapNavBody
                        {
                            Label = moons[m].ShortName.ToUpperInvariant(),
                            Color = moons[m].TierColor,
                            MoonIdx = m
                        };
                        if (res.SiteSiblings[m] != null && res.SiteSiblings[m].Count > 1)
                        {
                            nav.IsMultiSite = true;
                            nav.ChildMoons.AddRange(res.SiteSiblings[m]);
                        }
                        info.Bodies.Add(nav);
                    }
                    else
                    {
                        // planetIdx is the index the planet node is about to take. Its sites and skin
                        // anchors use it as their parent and orbit body.
                        int planetIdx = res.Bodies.Count;
                        res.Bodies.Add(new StarMapBodyNode
                        {
                            Body = it.Body, Position = p, Size = it.BodySize, ShowTitle = it.ShowTitle, SystemId = sysId,
                            Footprint = it.Footprint, Parent = starIdx, OrbitRadius = r, OrbitAngle0 = a,
                            OrbitSpeed = angularSpeed * it.Speed, OrbitFlat = flat
                        });
                        // Park this body's sites around it, lane by lane.
                        var slotsByLane = new Dictionary<int, List<int>>();
                        // Groups the planet's sites by the lane key from the sizing step.
                        for (int k = 0; k < it.Moons.Count; k++)
                        {
                            int key = it.MoonLaneKey[k];
                            if (!slotsByLane.TryGetValue(key, out var laneSlots)) { laneSlots = new List<int>(); slotsByLane[key] = laneSlots; }
                            laneSlots.Add(k);
                        }
                        foreach (var laneEntry in slotsByLane)
                        {
                            int siteLane = laneEntry.Key; List<int> slots = laneEntry.Value;
                            for (int t = 0; t < slots.Count; t++)
                            {
                                int m = it.Moons[slots[t]];
                                // Without a Phase, sites start at 90 degrees plus 45 per lane and
                                // are spread evenly within their lane. For example, lane 1 with
                                // two sites uses 135 and 315 degrees.
                                float sa = moons[m].HasPhase ? moons[m].Phase * Mathf.Deg2Rad
                                    : (90f + siteLane * 45f + t * 360f / Math.Max(1, slots.Count)) * Mathf.Deg2Rad;
                                float sr = it.MoonRings[slots[t]];
                                res.Positions[m] = p + OnEllipse(sa, sr, flat);
                                res.OrbitCenter[m] = p; res.OrbitRadius[m] = sr; res.OrbitAngle0[m] = sa;
                                // A site's turn takes 45 seconds on lane 0 and 15 seconds longer
                                // per lane, scaled by the system speed and the site's own
                                // multiplier.
                                res.OrbitSpeed[m] = (2f * Mathf.PI / (45f + 15f * siteLane)) * look.Speed * moons[m].OrbitSpeedMult;
                                res.OrbitFlat[m] = flat; res.OrbitBodyIdx[m] = planetIdx;
                                var siteColor = moons[m].HasOrbitColor ? moons[m].OrbitColor : Color.Lerp(it.Body.OrbitColor, innerTint, 0.4f);
                                res.OrbitRing[m] = AddRing(res, p, sr, flat, siteColor, -1, planetIdx, moons[m].HideOrbit);
                            }
                        }
                        if (it.Moons.Count > 0)
                        {
                            // The nav label is the body label shortened, or else the body name
                            // unless it is a generated giant, or else a numbered GAS GIANT label.
                            string giantLabel = !string.IsNullOrWhiteSpace(it.Body.Label) ? ShortSystemLabel(it.Body.Label)
                                : !string.IsNullOrWhiteSpace(it.Body.Name) && !it.Body.Name.StartsWith("GIANT::", StringComparison.Ordinal) ? it.Body.Name.ToUpperInvariant()
                                : $"GAS GIANT {info.Bodies.Count + 1}";
                            var planetNav = new StarMapNavBody { Label = giantLabel, Color = it.Body.OrbitColor, BodyIdx = planetIdx };
                            foreach (int m in it.Moons)
                            {
                                planetNav.ChildMoons.Add(m);
                                if (res.SiteSiblings[m] != null) for (int s = 1; s < res.SiteSiblings[m].Count; s++) planetNav.ChildMoons.Add(res.SiteSiblings[m][s]);
                            }
                            info.Bodies.Add(planetNav);
                        }
                        // Skin anchors circle their host planet on a ring of their own.
                        for (int fi = 0; fi < it.Fakes.Count; fi++)
                        {
                            var f = it.Fakes[fi];
                            float fa = f.HasPhase ? f.Phase * Mathf.Deg2Rad : (30f + fi * 360f / it.Fakes.Count) * Mathf.Deg2Rad;
                            // An anchor's ring radius is at least 45% of the planet's size.
                            float fr = Mathf.Max(it.BodySize * 0.45f, it.FakeRing * f.OrbitDistance);
                            res.Bodies.Add(new StarMapBodyNode
                            {
                                Body = f, Position = p + OnEllipse(fa, fr, flat), Size = it.FakeSizes[fi],
                                ShowTitle = !string.IsNullOrEmpty(f.Label), SystemId = sysId,
                                Footprint = it.FakeSizes[fi] * 0.5f, Parent = planetIdx, OrbitRadius = fr, OrbitAngle0 = fa,
                                OrbitSpeed = 0.08975979f * look.Speed * f.Speed,
                                OrbitFlat = flat
                            });
                            AddRing(res, p, fr, flat, Color.Lerp(it.Body.OrbitColor, innerTint, 0.4f), -1, planetIdx, f.HideOrbit);
                        }
                    }
                }
            }

            res.Systems.Add(info);

            // Asteroid belts: between lanes where there is room, otherwise past the outermost one.
            int beltCount = !showBodies ? 0 : look.Belts >= 0 ? look.Belts : outerLanes >= 3 ? 1 : 0;
            // beltCount takes the group's Belts if set, else one belt for three or more lanes, and
            // none without shown bodies. beltAfter records the gaps that already hold a belt.
            var beltAfter = new HashSet<int>();
            float lastLaneFp = outerLanes > 0 ? laneFinal[outerLanes - 1] + laneFp[outerLanes - 1] : starClear;
            var beltTint = Color.Lerp(plan.Color, new Color(0.7f, 0.68f, 0.6f, 1f), 0.6f);
            for (int i = 0; i < beltCount; i++)
            {
                // k picks the gap before lane k, spread evenly. For example, 3 lanes and 1 belt
                // round 1.5 to even and give k = 2. A gap already taken, or fewer than two lanes,
                // sends the belt 5 units past the last outer edge, moving out again each time.
                int k = outerLanes >= 2 ? Mathf.Clamp(Mathf.RoundToInt((float)((i + 1) * outerLanes) / (beltCount + 1)), 1, outerLanes - 1) : -1;
                float beltRadius;
                // The belt sits midway between lane k-1's outer edge and lane k's inner edge.
                if (k > 0 && beltAfter.Add(k)) beltRadius = (laneFinal[k - 1] + laneFp[k - 1] + laneFinal[k] - laneFp[k]) * 0.5f;
                else { lastLaneFp += 5f; beltRadius = lastLaneFp; }
                res.Belts.Add(new StarMapBelt { Star = starIdx, Radius = beltRadius, Flat = flat, Color = beltTint, Seed = systemSeed + i * 7907 });
            }
            return starIdx;
        }

        // Placeholder cosmetic bodies reuse the planet renderer with deterministic data.
        static StarMapBody MakeStar(string name, float risk)
        {
            // Colours shift from pale to red as risk goes from 0 to 1.
            var hot = Color.Lerp(new Color(1f, 0.95f, 0.82f), new Color(1f, 0.64f, 0.5f), risk);
            var deep = Color.Lerp(new Color(0.98f, 0.8f, 0.48f), new Color(0.86f, 0.32f, 0.26f), risk);
            return new StarMapBody { Name = name, Label = "", Style = "star", Color = hot,
                ColorDark = deep, Accent = Color.Lerp(hot, Color.white, 0.4f),
                OrbitColor = deep, SizeScale = 1f };
        }

        static StarMapBody MakeGiant(string name, int h)
        {
            // Every look comes from bits of h, so the same h always gives the same giant.
            float hue = (h & 0xFFFF) / 65535f;
            var c = Color.HSVToRGB(hue, 0.42f, 0.72f);
            var ring = Color.HSVToRGB(hue, 0.25f, 0.92f);
            return new StarMapBody { Name = name, Label = "", Style = ((h >> 2) & 1) == 0 ? "gas" : "banded", Color = c,
                ColorDark = Color.HSVToRGB((hue + 0.03f) % 1f, 0.55f, 0.3f), Accent = ring,
                HasRing = ((h >> 3) % 3) != 0, RingColor = new Color(ring.r, ring.g, ring.b, 0.55f), RingTilt = (((h >> 5) & 0xFF) / 255f - 0.5f) * 0.6f, OrbitColor = ring, SizeScale = 1f };
        }

        static StarMapBody MakeDeco(string name, int h)
        {
            // The style is picked by h modulo the seven listed styles, and hue, ring and tilt come
            // from other bits of h.
            string[] styles = { "cratered", "ice", "volcanic", "continents", "banded", "desert", "ocean" };
            float hue = ((h >> 4) & 0xFFFF) / 65535f;
            var c = Color.HSVToRGB(hue, 0.3f, 0.62f);
            return new StarMapBody { Name = name, Label = "", Style = styles[Mathf.Abs(h) % styles.Length], Color = c,
                ColorDark = Color.HSVToRGB((hue + 0.03f) % 1f, 0.4f, 0.26f), Accent = Color.HSVToRGB(hue, 0.18f, 0.85f),
                HasRing = Mathf.Abs(h >> 9) % 6 == 0, RingColor = new Color(0.8f, 0.78f, 0.7f, 0.45f), RingTilt = (((h >> 13) & 0xFF) / 255f - 0.5f) * 0.6f, OrbitColor = c, SizeScale = 1f };
        }

        /// <summary>
        /// One tier or group cluster, holding its label, the colour of its first site and its site
        /// indices.
        /// </summary>
        sealed class SolarPart
        {
            public string Label; public Color Color; public readonly List<int> Indices = new List<int>();
        }
        /// <summary>
        /// One sector: the parts merged into it, its pooled host sites, an optional custom system
        /// name and its mean risk. The colour follows the first part.
        /// </summary>
        sealed class SolarPlan
        {
            public readonly List<SolarPart> Parts = new List<SolarPart>();
            public readonly List<int> All = new List<int>();
            public string CustomSystemName;
            public float Risk;
            public Color Color => Parts.Count > 0 ? Parts[0].Color : Color.white;
        }
        /// <summary>
        /// One thing placed on a star lane. It is either a site on the star, or a body with its own
        /// sites and skin anchors, or a decoration.
        /// </summary>
        sealed class OrbitItem
        {
            /// <summary>
            /// -1 means the item is a body; otherwise it is the index of a site orbiting the star
            /// directly.
            /// </summary>
            public int Moon = -1;
            public readonly List<int> Moons = new List<int>();      // site indices
            public readonly List<float> MoonRings = new List<float>();
            public readonly List<int> MoonLaneKey = new List<int>(); // per-site lane (0 = inner)
            public StarMapBody Body;
            public float BodySize;
            public bool ShowTitle;
            public float Speed = 1f;
            public float OrbitDistance = 1f;
            public bool IsDeco;
            public bool HasLane;
            public int Lane;
            public bool HasPhase;
            public float Phase;
            public bool HideOrbit;
            public bool HasOrbitColor;
            public Color OrbitColor;
            public readonly List<StarMapBody> Fakes = new List<StarMapBody>();
            public readonly List<float> FakeSizes = new List<float>();
            public float FakeRing;
            /// <summary>
            /// The item's reach from its centre, used to space lanes and to test whether a lane has
            /// room.
            /// </summary>
            public float Footprint;
            /// <summary>
            /// Sort order for automatic lanes, with lower values placed closer to the star.
            /// </summary>
            public float Key;
        }

        // Per-system custom look from its groups' `System` tag (first group wins).
        sealed class SystemLook
        {
            public string SystemLabel;
            public bool HasStarColor;
            public Color StarColor;
            public string StarLabel, StarStyle;
            public float StarSize = 1f, Speed = 1f;
            public int Belts = -1, ExtraPlanets = -1;

            /// <summary>
            /// Walks the parts in order and keeps the first non-default value of each setting. A
            /// size or speed of 1 counts as unset, and so do Belts and ExtraPlanets below 0.
            /// </summary>
            public static SystemLook Of(SolarPlan plan)
            {
                var s = new SystemLook();
                bool gotSize = false, gotSpeed = false;
                foreach (var p in plan.Parts)
                {
                    if (!StarMapCustom.TryGetGroup(p.Label, out var cg)) continue;
                    if (s.SystemLabel == null && !string.IsNullOrWhiteSpace(cg.SystemLabel)) s.SystemLabel = cg.SystemLabel;
                    if (!s.HasStarColor && cg.HasStarColor) { s.HasStarColor = true; s.StarColor = cg.StarColor; }
                    if (!gotSize && !Mathf.Approximately(cg.StarSize, 1f)) { gotSize = true; s.StarSize = cg.StarSize; }
                    if (s.StarLabel == null && !string.IsNullOrWhiteSpace(cg.StarLabel)) s.StarLabel = cg.StarLabel;
                    if (s.StarStyle == null && !string.IsNullOrWhiteSpace(cg.StarStyle)) s.StarStyle = cg.StarStyle;
                    if (!gotSpeed && !Mathf.Approximately(cg.Speed, 1f)) { gotSpeed = true; s.Speed = cg.Speed; }
                    if (s.Belts < 0 && cg.Belts >= 0) s.Belts = cg.Belts;
                    if (s.ExtraPlanets < 0 && cg.ExtraPlanets >= 0) s.ExtraPlanets = cg.ExtraPlanets;
                }
                return s;
            }
        }
    }
}
