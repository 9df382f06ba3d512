// Stand-in for Unity's immediate-mode GUI and textures. Drawing is recorded, not rendered.
// Written for this mod's stand-in host; it is not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] m_pixels;
        public TextureFormat format { get; }
        /// <summary>True once Apply() uploaded the pixels set so far.</summary>
        public bool applied { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            m_pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) { m_pixels[y * width + x] = color; applied = false; }
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void Apply() => applied = true;
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();

        /// <summary>Plain text metrics: 0.55 em per character, 1.3 em per line, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float em = fontSize > 0 ? fontSize : 13f;
            string text = content?.text ?? "";
            int longest = 0, lines = 1, run = 0;
            foreach (char c in text)
            {
                if (c == '\n') { lines++; run = 0; } else run++;
                if (run > longest) longest = run;
            }
            return new Vector2(longest * em * 0.55f + padding.horizontal, lines * em * 1.3f + padding.vertical);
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
