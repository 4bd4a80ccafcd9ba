// Stand-in for UnityEngine.UI: a graphic's quad, rebuilt through the mesh effects on its object and kept readable.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }

    public class VertexHelper
    {
        readonly List<UIVertex> stream = new List<UIVertex>();
        public int currentVertCount => stream.Count;
        public void GetUIVertexStream(List<UIVertex> output) => output.AddRange(stream);
        public void Clear() => stream.Clear();
        public void AddUIVertexTriangleStream(List<UIVertex> verts) => stream.AddRange(verts);
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f);
        public readonly List<UIVertex> vertices = new List<UIVertex>();

        /// <summary>
        /// Rebuilds the mesh at once, as a unit quad in the graphic's colour. Unity instead only
        /// marks the graphic dirty and rebuilds it from its rect during a later canvas update.
        /// </summary>
        public void SetVerticesDirty()
        {
            var vh = new VertexHelper();
            var quad = new[] { (0, 0), (0, 1), (1, 1), (1, 1), (1, 0), (0, 0) };
            vh.AddUIVertexTriangleStream(quad.Select(p => new UIVertex { position = new Vector3(p.Item1, p.Item2, 0f), color = color }).ToList());
            foreach (var effect in GetComponents<BaseMeshEffect>())
            {
                effect.ModifyMesh(vh);
            }
            vertices.Clear();
            vh.GetUIVertexStream(vertices);
        }

        T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        void OnEnable() => SetVerticesDirty();
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public abstract class BaseMeshEffect : MonoBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public bool IsActive() => isActiveAndEnabled;
        public abstract void ModifyMesh(VertexHelper vh);
        protected virtual void OnEnable() => graphic?.SetVerticesDirty();
    }
}
