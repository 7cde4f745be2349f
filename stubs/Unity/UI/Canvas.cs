// Stand-in for UnityEngine's Canvas, CanvasGroup, RectTransform and RectOffset (the engine is not available here):
// nothing is drawn and no layout pass runs; a RectTransform keeps its anchors, pivot and size, its rect follows
// from them and the parent's rect, and offsetMin/offsetMax are really tied to anchoredPosition and sizeDelta.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition;
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set => m_AnchoredPosition = value;
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 delta = value - offsetMin;
                m_SizeDelta -= delta;
                m_AnchoredPosition += Vector2.Scale(delta, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                m_SizeDelta += delta;
                m_AnchoredPosition += Vector2.Scale(delta, m_Pivot);
            }
        }

        /// <summary>The rectangle in local space: the parent's size spanned by the anchors plus sizeDelta.
        /// A screen-space canvas root spans the screen (divided by its scale factor).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = m_SizeDelta;
                if (parent is RectTransform p)
                {
                    Vector2 ps = p.rect.size;
                    size += Vector2.Scale(ps, m_AnchorMax - m_AnchorMin);
                }
                else
                {
                    var canvas = GetComponent<Canvas>();
                    if (canvas != null && canvas.renderMode != RenderMode.WorldSpace)
                        size = new Vector2(Screen.width, Screen.height) / Math.Max(0.0001f, canvas.scaleFactor);
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set => m_ScaleFactor = value;
        }

        internal override void OnHierarchyActivated()
        {
            if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
            base.OnHierarchyActivated();
        }

        /// <summary>No layout or mesh pass runs in the stand-in.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}
