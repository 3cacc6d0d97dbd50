// Stand-in for Unity's UI package (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems):
// graphics that keep a colour and, when marked dirty, rebuild their mesh through OnPopulateMesh into
// a VertexHelper that records vertices and triangles; selectables; events with listeners. Nothing
// is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in _listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
        public Vector4 uv0;
        public static UIVertex simpleVert => new() { color = new Color32(255, 255, 255, 255), normal = new Vector3(0, 0, -1) };
    }

    // Collects the vertices and triangles a graphic's OnPopulateMesh adds.
    public class VertexHelper
    {
        public readonly List<UIVertex> Vertices = new();
        public readonly List<int> Indices = new();
        public int currentVertCount => Vertices.Count;
        public void Clear() { Vertices.Clear(); Indices.Clear(); }
        public void AddVert(UIVertex v) => Vertices.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int a, int b, int c) { Indices.Add(a); Indices.Add(b); Indices.Add(c); }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        private static readonly HashSet<Graphic> Dirty = new();
        private Color _color = Color.white;
        public virtual Color color { get => _color; set { _color = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        // The mesh built at the last canvas update.
        public VertexHelper mesh { get; private set; }

        public virtual void SetVerticesDirty() => Dirty.Add(this);

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform.rect;
            vh.Clear();
            int i = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector4.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        internal static void RebuildDirty()
        {
            foreach (var g in new List<Graphic>(Dirty))
            {
                if (!g || !g.isActiveAndEnabled) continue;
                Dirty.Remove(g);
                var vh = new VertexHelper();
                g.OnPopulateMesh(vh);
                g.mesh = vh;
            }
            Dirty.RemoveWhere(g => !g);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// Image draws nothing of its sprite here: its mesh is Graphic's plain coloured quad, and
    /// sprite and preserveAspect are only stored, whereas Unity's Image builds vertices and UVs
    /// from the sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public class RectMask2D : EventSystems.UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : EventSystems.UIBehaviour
    {
        /// <summary>
        /// Empty: Unity's Select makes this the selected object of the current event system.
        /// </summary>
        public virtual void Select() { }
    }

    public class Scrollbar : Selectable
    {
        public RectTransform handleRect { get; set; }
        /// <summary>
        /// value and size are stored as given, with no clamping to 0..1, no handle movement and no
        /// change event, all of which Unity's Scrollbar does.
        /// </summary>
        public float value { get; set; }
        public float size { get; set; }
    }
}
