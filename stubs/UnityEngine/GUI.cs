// Stand-in for the Unity engine's immediate-mode GUI and TextMeshPro's text label. Nothing is
// drawn on a screen: every call is recorded in GUI.Drawn for the frame, so a host or a test can
// read what the player would see.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText;
        public bool wordWrap;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            hover = new GUIStyleState { textColor = other.hover.textColor };
        }

        /// <summary>Estimated from the visible characters of the longest line and the font size.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = richText ? Regex.Replace(content.text ?? "", "<[^>]*>", "") : content.text ?? "";
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = System.Math.Max(longest, line.Length);
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(longest * size * 0.55f, lines.Length * size * 1.2f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle button = new GUIStyle { normal = { textColor = Color.white }, alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        /// <summary>Stand-in only: one recorded GUI call.</summary>
        public class DrawCall
        {
            public string Kind;
            public Rect Rect;
            public string Text;
            public Color Color;
            public Texture Image;
        }

        /// <summary>Stand-in only: this frame's calls, in order.</summary>
        public static readonly List<DrawCall> Drawn = new List<DrawCall>();

        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        /// <summary>Recorded in the style's text colour.</summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(new DrawCall { Kind = "Label", Rect = position, Text = text, Color = style.normal.textColor });
        }

        public static void Box(Rect position, GUIContent content)
        {
            Drawn.Add(new DrawCall { Kind = "Box", Rect = position, Text = content.text, Color = color });
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Drawn.Add(new DrawCall { Kind = "Texture", Rect = position, Image = image, Color = color });
        }

        /// <summary>True when the left mouse button went down inside the button this frame.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(new DrawCall { Kind = "Button", Rect = position, Text = text, Color = style.normal.textColor });
            Vector3 mouse = Input.mousePosition;
            return Input.GetMouseButtonDown(0) && position.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }
    }
}
