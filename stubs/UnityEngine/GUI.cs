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

        public static void Label(Rect position, string text) => Record("label", position, text);
        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, image ? image.name : "");

        static void Record(string kind, Rect r, string text) =>
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1},{2},{3},{4}: {5}", kind, r.x, r.y, r.width, r.height, text));
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
