// Stand-in for Unity's Transform, RectTransform, Canvas and RectTransformUtility. There is no
// rotation; a screen-space-overlay canvas spans the screen, so world units are screen pixels
// (origin bottom-left). Rectangles are worked out from anchors, pivot, size and position relative
// to the parent, as Unity's layout does.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public virtual Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public virtual Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            // Only scale and offset are applied here, unlike Unity's TransformPoint and
            // TransformVector, which also apply each transform's rotation on the way up.
            Vector3 local = localPosition + Vector3.Scale(localScale, point);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 local = Vector3.Scale(localScale, vector);
            return m_parent == null ? local : m_parent.TransformVector(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            Vector3 scale = localScale;
            Vector3 offset = inParent - localPosition;
            return new Vector3(Divide(offset.x, scale.x), Divide(offset.y, scale.y), Divide(offset.z, scale.z));
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            Vector3 lossy = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(lossy.x, parentScale.x), Divide(lossy.y, parentScale.y), Divide(lossy.z, parentScale.z));
                position = world;
            }
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.FirstOrDefault(child => child.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }

        /// <summary>
        /// A transform with no parent reports 0 here, unlike Unity, which gives its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // On a transform with no parent this does nothing here, unlike Unity, which reorders
            // it among the scene's root objects.
            if (m_parent == null)
                return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Mathf.Clamp(index, 0, m_parent.m_children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// Enumerates a copy of the children, so adding or removing children inside the loop does
        /// not change what the loop visits; Unity's enumerator walks the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in m_children.ToList())
            {
                foreach (Transform t in child.SelfAndDescendants())
                    yield return t;
            }
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>())
                .ToArray();

        public new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_anchoredPosition;
        private float m_z;

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }

        public Vector2 pivot
        {
            get => ScreenCanvas != null ? new Vector2(0.5f, 0.5f) : m_pivot;
            set => m_pivot = value;
        }

        public Vector2 sizeDelta
        {
            get
            {
                Canvas canvas = ScreenCanvas;
                return canvas != null ? new Vector2(Screen.width, Screen.height) / canvas.scaleFactor : m_sizeDelta;
            }
            set => m_sizeDelta = value;
        }

        public Vector2 anchoredPosition
        {
            get => ScreenCanvas != null ? new Vector2(Screen.width / 2f, Screen.height / 2f) : m_anchoredPosition;
            set => m_anchoredPosition = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rectangle in local space, with the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Rect parentRect = ParentRect;
                Vector2 size = sizeDelta;
                float width = parentRect.width * (m_anchorMax.x - m_anchorMin.x) + size.x;
                float height = parentRect.height * (m_anchorMax.y - m_anchorMin.y) + size.y;
                Vector2 p = pivot;
                return new Rect(-p.x * width, -p.y * height, width, height);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference();
                Vector2 position = anchoredPosition;
                return new Vector3(reference.x + position.x, reference.y + position.y, m_z);
            }
            set
            {
                Vector2 reference = AnchorReference();
                m_anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                m_z = value.z;
            }
        }

        public override Vector3 localScale
        {
            get
            {
                Canvas canvas = ScreenCanvas;
                return canvas != null ? new Vector3(canvas.scaleFactor, canvas.scaleFactor, canvas.scaleFactor) : base.localScale;
            }
            set => base.localScale = value;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector2(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector2(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector2(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector2(r.xMax, r.yMin));
        }

        private Rect ParentRect => m_parent is RectTransform parentRect ? parentRect.rect : default;

        /// <summary>The point the anchored position is measured from, in the parent's space.</summary>
        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect;
            Vector2 p = pivot;
            return new Vector2(
                parentRect.x + parentRect.width * (m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * p.x),
                parentRect.y + parentRect.height * (m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * p.y));
        }

        /// <summary>A root canvas covers the screen at its scale factor.</summary>
        private Canvas ScreenCanvas => m_parent == null && gameObject != null ? gameObject.GetComponent<Canvas>() : null;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        private float m_scaleFactor = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public Camera worldCamera { get; set; }

        /// <summary>Nested canvases draw at their root canvas's scale.</summary>
        public float scaleFactor
        {
            get => rootCanvas == this ? m_scaleFactor : rootCanvas.scaleFactor;
            set => m_scaleFactor = value;
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = t.gameObject.GetComponent<Canvas>();
                    if (canvas != null)
                        root = canvas;
                }
                return root;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>With a screen-space-overlay canvas (no camera) world units are screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector3 worldPoint)
        {
            // The camera is ignored and the result is always true here, unlike Unity, which casts
            // a ray through a given camera and returns false when the ray misses the rectangle's
            // plane.
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }
    }
}
