// Stand-in for UnityEngine's immediate-mode GUI, Font, FontStyle and TextAnchor (the engine is not available
// here): nothing is drawn, styles hold their settings; the clipboard is a process-wide string; OS font paths are
// really listed from the system font folders.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public sealed class Font : Object
    {
        public Font() { }

        public Font(string name) { this.name = name; }

        public int fontSize { get; private set; }
        public bool dynamic { get; private set; }

        /// <summary>Font files in the system font folders.</summary>
        public static string[] GetPathsToOSFonts()
        {
            var dirs = new List<string>();
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(win)) dirs.Add(win);
            dirs.Add("/usr/share/fonts");
            dirs.Add("/usr/local/share/fonts");
            dirs.Add("/System/Library/Fonts");
            dirs.Add("/Library/Fonts");
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                dirs.Add(Path.Combine(home, ".fonts"));
                dirs.Add(Path.Combine(home, ".local", "share", "fonts"));
            }
            var result = new List<string>();
            foreach (var d in dirs)
            {
                if (!Directory.Exists(d)) continue;
                try
                {
                    foreach (var f in Directory.EnumerateFiles(d, "*.*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext == ".ttf" || ext == ".otf" || ext == ".ttc") result.Add(f);
                    }
                }
                catch (Exception) { }
            }
            return result.ToArray();
        }

        /// <summary>A dynamic font named after the first requested family; no glyphs are rasterised here.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            // Only the first family name is kept, whereas Unity tries the later names as fallbacks
            // when the first is not installed.
            return new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "")
            {
                fontSize = size,
                dynamic = true
            };
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            richText = other.richText;
            normal.textColor = other.normal.textColor;
            normal.background = other.normal.background;
        }

        public GUIStyleState normal { get; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool richText { get; set; } = true;
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        static GUISkin s_Skin;

        public static GUISkin skin
        {
            // Usable anywhere in this stub, like GUI.Box below, whereas Unity throws when either
            // is called outside OnGUI.
            get => s_Skin ??= new GUISkin { name = "BuiltinSkin" };
            set => s_Skin = value;
        }

        /// <summary>Nothing is drawn here.</summary>
        public static void Box(Rect position, string text, GUIStyle style) { }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
