// Stand-in for TextMeshPro (the engine is not available here): nothing is drawn and no glyph atlas is built; text
// components hold their text and settings (preferred sizes are estimated from the characters); a font asset made
// from a font file that exists is taken to cover every character, since glyph tables are not read here; the input
// field's onValueChanged is real (a text change notifies it).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

    public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        string m_SourcePath;

        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }

        public Texture2D atlasTexture => atlasTextures != null && atlasTextures.Length > 0 ? atlasTextures[0] : null;

        /// <summary>A font asset over the font file at the path; null when there is no such file.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath)) return null;
            var asset = new TMP_FontAsset
            {
                name = Path.GetFileNameWithoutExtension(fontFilePath),
                m_SourcePath = fontFilePath,
                atlasPopulationMode = AtlasPopulationMode.Dynamic,
                atlasTextures = new[] { new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false) }
            };
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = asset.name + " Material" };
            asset.material.SetTexture("_MainTex", asset.atlasTextures[0]);
            return asset;
        }

        /// <summary>Fonts cannot be looked up by family name here: the stand-in finds none.</summary>
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize) => null;

        /// <summary>An asset made from a font file is taken to hold every character (glyph tables are not read).</summary>
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter)
            => m_SourcePath != null && File.Exists(m_SourcePath);
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public int maxVisibleCharacters { get; set; } = 99999;

        /// <summary>Estimated from the characters; no glyph metrics exist here.</summary>
        public float preferredWidth => TextMeasure.Width(m_Text, fontSize);

        public float preferredHeight => TextMeasure.Height(m_Text, fontSize * (1f + lineSpacing * 0.01f));

        /// <summary>No mesh is built in the stand-in.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public int characterLimit { get; set; }

        /// <summary>No keyboard focus exists here.</summary>
        public bool isFocused => false;

        public string text
        {
            get => m_Text;
            set => SetText(value);
        }

        void SetText(string value)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            onValueChanged.Invoke(value);
        }

    }
}
