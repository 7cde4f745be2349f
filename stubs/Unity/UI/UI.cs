// Stand-in for UnityEngine.UI (the engine is not available here): nothing is drawn and no layout pass runs, so the
// graphics and layout components hold their settings; the controls are real where the project's logic rides on
// them: Button.onClick, and a Slider whose value setter notifies its listeners.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        /// <summary>
        /// Unity's Graphic returns its built-in white texture here, and Unity's Image and RawImage
        /// fall back to their material's texture or that white texture when no sprite or texture is
        /// set; this stub gives null in all of those cases.
        /// </summary>
        public virtual Texture mainTexture => null;

        public RectTransform rectTransform
        {
            get
            {
                if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
                return (RectTransform)transform;
            }
        }

    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        public override Texture mainTexture => sprite != null ? sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public override Texture mainTexture => texture;
    }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;

        public float preferredWidth => TextMeasure.Width(text, fontSize);
        public float preferredHeight => TextMeasure.Height(text, fontSize * lineSpacing);
    }

    /// <summary>No font rasteriser exists here: text size is estimated from the characters (wide for CJK).</summary>
    internal static class TextMeasure
    {
        internal static float Width(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float best = 0f, line = 0f;
            foreach (char ch in StripTags(text))
            {
                if (ch == '\n') { best = Math.Max(best, line); line = 0f; continue; }
                line += ch >= 0x2E80 ? fontSize : fontSize * 0.55f;
            }
            return Math.Max(best, line);
        }

        internal static float Height(string text, float lineHeight)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            int lines = 1;
            foreach (char ch in text) if (ch == '\n') lines++;
            return lines * lineHeight * 1.2f;
        }

        static string StripTags(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            bool inTag = false;
            foreach (char ch in s)
            {
                if (ch == '<') { inTag = true; continue; }
                if (ch == '>' && inTag) { inTag = false; continue; }
                if (!inTag) sb.Append(ch);
            }
            return sb.ToString();
        }
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color disabledColor;
        public float fadeDuration;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            fadeDuration = 0.1f
        };
        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        float m_Value, m_Min, m_Max = 1f;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }

        public float minValue
        {
            get => m_Min;
            set { m_Min = value; Set(m_Value, false); }
        }

        public float maxValue
        {
            get => m_Max;
            set { m_Max = value; Set(m_Value, false); }
        }

        public float value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            // Unlike Unity's Slider, this never rounds to whole numbers, since there is no
            // wholeNumbers setting, and it moves no fill or handle rect; the clamp, the early
            // return on an unchanged value and notifying only when asked match Unity.
            float v = Mathf.Clamp(input, m_Min, m_Max);
            if (m_Value == v) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }

        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        /// <summary>
        /// In Unity this position is computed from the content and viewport bounds, and setting it
        /// moves the content; here it is only a stored number, 1 by default, and moves nothing.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour { }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    public class GraphicRaycaster : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>No layout pass runs in the stand-in.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
