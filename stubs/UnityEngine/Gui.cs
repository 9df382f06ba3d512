// Stand-in for Unity's immediate-mode GUI and textures. Drawing is recorded, not rendered.
// Written for this mod's stand-in host; it is not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's numbers of the members the mod uses.
    public enum TextAnchor { UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Bold = 1, Italic = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Keeps its pixels; nothing is drawn, so the format and mip chain are not kept.</summary>
    public class Texture2D : Texture
    {
        private readonly Color[] m_pixels;
        private readonly int m_width;
        /// <summary>True once Apply() uploaded the pixels set so far.</summary>
        public bool applied { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            m_width = width;
            m_pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) { m_pixels[y * m_width + x] = color; applied = false; }
        public void Apply() => applied = true;
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();

        /// <summary>The text's size (see TextSize) plus the padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            Vector2 size = TextSize(content?.text ?? "", fontSize > 0 ? fontSize : 13f);
            return new Vector2(size.x + padding.horizontal, size.y + padding.vertical);
        }

        /// <summary>Stand-in text metrics, also used by the UI layout: 0.55 em per character of the longest
        /// line, 1.3 em per line.</summary>
        internal static Vector2 TextSize(string text, float em)
        {
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * em * 0.55f, lines.Length * em * 1.3f);
        }
    }

    public static class GUI
    {
        /// <summary>Stand-in: one thing drawn on screen (top-left origin).</summary>
        public sealed record Record(string Kind, Rect Rect, string Text);

        /// <summary>Stand-in: what OnGUI drew in the last frame; cleared when the next OnGUI phase starts.</summary>
        public static readonly List<Record> Drawn = new List<Record>();

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Drawn.Add(new Record("Label", position, content?.text));
        public static void DrawTexture(Rect position, Texture image) => Drawn.Add(new Record("DrawTexture", position, image?.name));
    }
}
