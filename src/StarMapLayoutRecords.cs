/*
 * Plain data records that describe the star map's drawn layout: links between moons given by
 * index, links between sectors with end points and clip amounts, sector labels with a position and
 * width, and colored zone rectangles listing moon indices.
 */
using System.Collections.Generic;

namespace ZenlaVex
{
    /// <summary>Link between two moons in the Star Map.</summary>
    internal sealed class StarMapEdge
    {
        public int IndexA;
        public int IndexB;
        public UnityEngine.Color Color;
        public bool IsHubBridge;
    }

    /// <summary>Inter-sector link in the Star Map.</summary>
    internal sealed class StarMapSystemLink
    {
        public UnityEngine.Vector2 A;
        public UnityEngine.Vector2 B;
        public float ClipA;
        public float ClipB;
        public UnityEngine.Color Color;
        /// <summary>
        /// Defaults to -1 until a moon index is assigned to this link.
        /// </summary>
        public int MoonA = -1;
    }

    /// <summary>Label in the plotted space (sector name).</summary>
    internal sealed class StarMapSectorTag
    {
        public string Label;
        public UnityEngine.Color Color;
        public UnityEngine.Vector2 Position;
        public float Width = 150f;
    }

    /// <summary>Colored rectangle in the plotted space.</summary>
    internal sealed class StarMapZoneBox
    {
        public UnityEngine.Rect Rect;
        public UnityEngine.Color Color;
        public List<int> Indices;
    }
}
