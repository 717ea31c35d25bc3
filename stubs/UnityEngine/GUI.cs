/* Stand-in for the Unity engine: the immediate-mode GUI, which records what it is asked to draw
   in GUI.Drawn, and the Screen size. */
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class GUI
    {
        // host's: what Label, Box and DrawTexture drew this frame, e.g. "label 10,20,64,18: text".
        public static readonly List<string> Drawn = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text) => Record("label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        public static void Label(Rect position, GUIContent content) => Record("label", position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", position, content?.text);
        public static void Box(Rect position, string text) => Record("box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", position, text);
        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, image ? image.name : "");

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true, float imageAspect = 0f) =>
            DrawTexture(position, image);

        static void Record(string kind, Rect r, string text) =>
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1},{2},{3},{4}: {5}", kind, r.x, r.y, r.width, r.height, text));
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIContent
    {
        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; } = "";
        public Texture image { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public enum FontStyle
    {
        Normal, Bold, Italic, BoldAndItalic
    }

    public enum ScaleMode
    {
        StretchToFill, ScaleAndCrop, ScaleToFit
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
