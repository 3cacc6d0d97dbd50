/*
 * Holds plain data for a laid-out star map: one node per planet or moon with its position and
 * orbit parameters, plus orbit rings, asteroid belts, navigation entries and per-system groupings.
 * A single result object gathers all of these. The types refer to one another by integer node
 * indices rather than by object references, with -1 meaning no link. The per-node arrays in the
 * result run parallel to one another and are indexed by that same global node index. Apart from
 * one computed property, nothing here has behaviour, so whatever fills or reads these objects has
 * to keep the indices consistent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenlaVex
{
    // Layout model for the terminal StarMap: body nodes (positions, orbit parameters, multi-site metadata),
    // orbit rings, belts and per-system identity.

    internal sealed class StarMapBodyNode
    {
        public StarMapBody Body;     // the planet or moon this node represents
        public Vector2 Position;     // node position in graph coords
        public Vector2 Live;         // unrotated live local position
        public float Size;           // footprint in graph units
        public bool ShowTitle;
        public bool IsStar;          // star marker
        public float Footprint;      // graph-unit visual footprint radius
        // Orbit identity and parameters.
        public int SystemId = -1;           // which system this belongs to
        /// <summary>
        /// This is an index into the node list, so reordering or removing nodes leaves it pointing
        /// at the wrong body.
        /// </summary>
        public int Parent = -1;             // body index it orbits; -1 if none
        public float OrbitRadius;           // graph-unit radius about the parent body
        public float OrbitAngle0;           // angular position at the map instant
        public float OrbitSpeed;            // signed orbit rate
        /// <summary>
        /// The ring's height is its width times this factor, so 0.5 draws an ellipse half as tall
        /// as it is wide.
        /// </summary>
        public float OrbitFlat = 1f;        // vertical scale of the orbit ring; 1 = circular
    }

    /// <summary>
    /// With the defaults, a new ring is circular, visible and dashed, and is tied to no body.
    /// </summary>
    internal sealed class StarMapOrbitRing
    {
        public Vector2 Center;       // ring centre
        public float Radius;         // orbital radius (graph units)
        public Color Color;          // system colour
        public bool Hidden;          // hidden orbit: not drawn
        public float Flat = 1f;      // vertical scale of the ring; 1 = circular
        // Index of the moon at the ring's centre, or -1.
        // HostBody is the ring-centre body's index.
        public int HostIndex = -1;
        /// <summary>
        /// Both indices start at -1, so a ring created without setting them refers to no body at
        /// all.
        /// </summary>
        public int HostBody = -1;
        public bool Dashed = true;   // drawn as dashed segments
    }

    // Render-chrome position source for the selected row's nav icons/ring.
    internal sealed class StarMapNavBody
    {
        public string Label;          // identity text
        public Color Color;           // body colour (icon tint / connector)
        public bool IsMultiSite;      // multi-site flag
        /// <summary>
        /// This is computed from ChildMoons on every read and never stored, so it stays correct as
        /// moons are added or removed.
        /// </summary>
        public bool HasChildren { get { return ChildMoons.Count > 0; } }
        public int BodyIdx = -1;      // global node index if a planet, else -1
        public int MoonIdx = -1;      // global node index if a moon, else -1
        /// <summary>
        /// Readonly fixes only the list instance: callers fill the existing list and cannot replace
        /// it.
        /// </summary>
        public readonly List<int> ChildMoons = new List<int>();   // moon node indices
    }

    internal sealed class StarMapSystemInfo
    {
        public int SystemId;
        public string Name;           // star name
        public Color Color;           // system colour (shared with orbit rings)
        public Rect CellRect;         // system's graph-unit cell rect
        /// <summary>
        /// This is a node index into the body list, not a system id.
        /// </summary>
        public int StarBodyIdx = -1;  // star body index, -1 if none
        public readonly List<int> AllMoons = new List<int>();    // every moon of the system
        public readonly List<StarMapNavBody> Bodies = new List<StarMapNavBody>();   // planets of the system
    }

    internal sealed class StarMapBelt
    {
        /// <summary>
        /// This is a body node index, not a SystemId.
        /// </summary>
        public int Star;              // anchor body node index
        public float Radius;          // graph units
        public float Flat;            // vertical scale of the ring
        public Color Color;           // system colour
        public int Seed;              // stable asteroid pattern seed
    }

    internal sealed class StarMapLayoutResult
    {
        /// <summary>
        /// Only the lists start out allocated; every array stays null until it is created with one
        /// slot per node.
        /// </summary>
        public Vector2[] Positions;     // per-node graph position
        public Vector2[] Live;          // per-node unrotated live local position
        public List<StarMapEdge> Edges = new List<StarMapEdge>();  // parent-child arrows
        public List<StarMapSystemLink> SystemLinks = new List<StarMapSystemLink>();  // system links
        public List<StarMapSectorTag> SectorTags = new List<StarMapSectorTag>();     // sector tags
        public List<StarMapZoneBox> ZoneBoxes = new List<StarMapZoneBox>();          // zone rectangles
        public float[] MoonRadii;      // per-node footprint/orbit radius (0 for planets)
        /// <summary>
        /// Entries hold SystemId values, which are matched against StarMapSystemInfo.SystemId
        /// rather than used as positions in Systems.
        /// </summary>
        public int[] MoonSystem;       // per-node owning system id (index = global node)
        public int[] SameBodyHost;     // per-node host index when placed with a host (else -1)
        public List<StarMapBodyNode> Bodies = new List<StarMapBodyNode>();   // body nodes
        public List<StarMapOrbitRing> OrbitRings = new List<StarMapOrbitRing>(); // orbit rings
        public List<StarMapBelt> Belts = new List<StarMapBelt>();            // asteroid belts
        public List<StarMapSystemInfo> Systems = new List<StarMapSystemInfo>();  // per-system identity
        /// <summary>
        /// Each element of this array stays null until a list is created for that node, so a node
        /// with no siblings may have no list at all.
        /// </summary>
        public List<int>[] SiteSiblings;  // per-node co-located multi-site sibling node indices
        // Per-node orbit ring input: the orbit centre and radius. OrbitRadius==0 = no ring.
        public Vector2[] OrbitCenter;     // per-node orbit centre (graph coords)
        public float[] OrbitRadius;       // per-node orbit radius (graph); 0 = no ring
        // Per-node orbit parameters (fields mirror StarMapBodyNode).
        public float[] OrbitAngle0;       // angle at map instant
        public float[] OrbitSpeed;        // angular velocity (signed)
        public float[] OrbitFlat;         // vertical scale, 1 = circular
        public int[] OrbitHost;           // parent body index; -1 if none
        public int[] OrbitBodyIdx;        // planet index (-1 for moons)
        /// <summary>
        /// This uses -1 the same way that OrbitRadius uses 0: a node with no orbit has neither a
        /// ring nor a radius.
        /// </summary>
        public int[] OrbitRing;           // per-node ring index, -1 if none
        /// <summary>
        /// A node placed at (10, 4) with an offset of (2, 1) ends up at (8, 3) once the offset is
        /// subtracted.
        /// </summary>
        public Vector2 CenterOffset;     // graph-units offset subtracted to centre the map
    }
}
