// Stand-in for Unity UI types (RectTransform, Canvas, UnityEngine.UI, TMPro, IMGUI GUI/GUIStyle): plain data holders, not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // Rect = sizeDelta around the pivot at anchoredPosition (anchors taken as a point; stretching anchors add the parent's size difference).
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100f, 100f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { var o = offsetMax; sizeDelta = o - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { var m = offsetMin; sizeDelta = value - m; anchoredPosition = m + Vector2.Scale(sizeDelta, pivot); } }
        public Rect rect { get { var s = sizeDelta; if (stubParent is RectTransform p) { var ps = p.rect.size; s += Vector2.Scale(anchorMax - anchorMin, ps); } return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }
        /// <summary>
        /// Writes sizeDelta straight from size, so stretched anchors still add the parent's share
        /// to rect; Unity subtracts that share so rect becomes exactly size.
        /// </summary>
        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size) { if (axis == Axis.Horizontal) sizeDelta = new Vector2(size, sizeDelta.y); else sizeDelta = new Vector2(sizeDelta.x, size); }
        public void GetWorldCorners(Vector3[] corners) { var r = rect; corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax)); corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin)); }
        public void GetLocalCorners(Vector3[] corners) { var r = rect; corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax); corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin); }
        public enum Axis { Horizontal = 0, Vertical = 1 }
    }
    public static class RectTransformUtility
    {
        // Bounds of every RectTransform under child, in root's local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rts = child.GetComponentsInChildren<RectTransform>(false); if (rts.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var m = root.worldToLocalMatrix; var corners = new Vector3[4]; bool first = true; var b = new Bounds();
            foreach (var rt in rts) { rt.GetWorldCorners(corners); foreach (var c in corners) { var p = m.MultiplyPoint3x4(c); if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p); } }
            return b;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) { var c = new Vector3[4]; rect.GetWorldCorners(c); return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y; }
    }
    public class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; public float scaleFactor = 1f; public Camera worldCamera; public bool overrideSorting; }
    public class CanvasGroup : Behaviour { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true, ignoreParentGroups; }
    public class CanvasRenderer : Component { public float stubAlpha = 1f; public void SetAlpha(float a) => stubAlpha = a; public float GetAlpha() => stubAlpha; }

    // IMGUI: calls are recorded (text and rect) so a driver can check what OnGUI drew.
    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Layout, Repaint }
    /// <summary>The IMGUI event being handled; the stand-in frame loop only draws, so it is always Repaint.</summary>
    public class Event { public EventType type = EventType.Repaint; public static Event current = new Event(); }
    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }
    public class GUIStyle
    {
        public int fontSize; public FontStyle fontStyle; public TextAnchor alignment; public bool wordWrap, richText = true, stretchWidth, stretchHeight; public Font font; public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(); public float fixedWidth, fixedHeight;
        public GUIStyle() { }
        /// <summary>
        /// Copies only some fields (hover, active, border, fixed sizes and stretch stay default)
        /// and shares padding and margin by reference; Unity's copy constructor copies the whole
        /// style.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other == null) return; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; font = other.font; name = other.name; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background }; padding = other.padding; margin = other.margin; }
        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// Estimates size as characters × font size (13 when 0) × 0.6 by size × 1.3, ignoring font
        /// and padding, unlike Unity, which measures glyphs; "abc" at size 0 gives 23.4 × 16.9.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * Mathf.Max(1, fontSize == 0 ? 13 : fontSize) * 0.6f, (fontSize == 0 ? 13 : fontSize) * 1.3f);
    }
    public class GUIContent { public string text = "", tooltip = ""; public Texture image; public GUIContent() { } public GUIContent(string text) { this.text = text; } public static GUIContent none => new GUIContent(); }
    public class GUISkin : ScriptableObject { public GUIStyle label = new GUIStyle { name = "label" }, box = new GUIStyle { name = "box" }, button = new GUIStyle { name = "button" }, window = new GUIStyle { name = "window" }, textField = new GUIStyle { name = "textfield" }; public Font font; }
    public static class GUI
    {
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white; public static bool enabled = true, changed; public static int depth; public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        public static readonly List<(string kind, Rect rect, string text, Color color)> Drawn = new List<(string, Rect, string, Color)>();
        static void Add(string k, Rect r, string t) { Drawn.Add((k, r, t, color)); if (Drawn.Count > 10000) Drawn.RemoveRange(0, 5000); }
        public static void Label(Rect r, string text) => Add("Label", r, text); public static void Label(Rect r, string text, GUIStyle style) => Add("Label", r, text);
        public static void Label(Rect r, GUIContent c) => Add("Label", r, c?.text); public static void Label(Rect r, GUIContent c, GUIStyle style) => Add("Label", r, c?.text);
        public static void Box(Rect r, string text) => Add("Box", r, text); public static void Box(Rect r, string text, GUIStyle style) => Add("Box", r, text); public static void Box(Rect r, GUIContent c) => Add("Box", r, c?.text);
        /// <summary>
        /// Always returns false, since no click is simulated; Unity returns true on the frame the
        /// button is clicked.
        /// </summary>
        public static bool Button(Rect r, string text) { Add("Button", r, text); return false; } public static bool Button(Rect r, string text, GUIStyle style) { Add("Button", r, text); return false; }
        public static void DrawTexture(Rect r, Texture t) => Add("Texture", r, t?.name); public static void DrawTexture(Rect r, Texture t, ScaleMode m) => Add("Texture", r, t?.name);
        public static string TextField(Rect r, string text) { Add("TextField", r, text); return text; }
        public static bool Toggle(Rect r, bool value, string text) { Add("Toggle", r, text); return value; }
        public static float HorizontalSlider(Rect r, float value, float left, float right) { Add("Slider", r, value.ToString()); return value; }
        /// <summary>
        /// Groups do nothing, so rects recorded inside stay in group coordinates; Unity offsets and
        /// clips them by the group rect.
        /// </summary>
        public static void BeginGroup(Rect r) { } public static void EndGroup() { }
    }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public class GUILayoutOption { }
    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Drawn.Add(("Label", default, text, GUI.color)); public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) => Label(text, o);
        public static void Box(string text, params GUILayoutOption[] o) => GUI.Drawn.Add(("Box", default, text, GUI.color));
        public static bool Button(string text, params GUILayoutOption[] o) { GUI.Drawn.Add(("Button", default, text, GUI.color)); return false; }
        public static bool Toggle(bool v, string text, params GUILayoutOption[] o) => v; public static string TextField(string t, params GUILayoutOption[] o) => t;
        public static void BeginArea(Rect r) { } public static void EndArea() { } public static void BeginVertical(params GUILayoutOption[] o) { } public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { } public static void EndHorizontal() { } public static void Space(float p) { } public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float w) => new GUILayoutOption(); public static GUILayoutOption Height(float h) => new GUILayoutOption(); public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption();
    }
}

namespace UnityEngine.EventSystems { public class UIBehaviour : MonoBehaviour { } }

namespace UnityEngine.UI
{
    /// <summary>
    /// Sets the color's alpha at once, ignoring the duration; Unity tweens the CanvasRenderer's
    /// alpha over time and leaves color unchanged.
    /// </summary>
    public class Graphic : EventSystems.UIBehaviour { public Color color = Color.white; public Material material; public bool raycastTarget = true; public RectTransform rectTransform => transform as RectTransform; public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>(); public void CrossFadeAlpha(float a, float d, bool ignoreTimeScale) => color = new Color(color.r, color.g, color.b, a); }
    public class MaskableGraphic : Graphic { public bool maskable = true; }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite, overrideSprite; public Type type; public FillMethod fillMethod; public float fillAmount = 1f; public int fillOrigin; public bool preserveAspect, fillClockwise = true;
        public Sprite activeSprite => overrideSprite ?? sprite;
    }
    public class RawImage : MaskableGraphic { public Texture texture; public Rect uvRect = new Rect(0, 0, 1, 1); }
    public class Text : MaskableGraphic { public string text = ""; public int fontSize = 14; public Font font; public TextAnchor alignment; public FontStyle fontStyle; }
    public class LayoutElement : EventSystems.UIBehaviour { public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1; public bool ignoreLayout; }
    /// <summary>
    /// Both are empty, so sizes stay as set; Unity recalculates the layout of the rect and its
    /// children.
    /// </summary>
    public static class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform r) { } public static void MarkLayoutForRebuild(RectTransform r) { } }
}

namespace TMPro
{
    using UnityEngine;
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }
    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string stubText = "";
        public virtual string text { get => stubText; set => stubText = value ?? ""; }
        public float fontSize = 36f; public TMP_FontAsset font; public TextAlignmentOptions alignment; public FontStyles fontStyle; public bool enableWordWrapping = true, richText = true, enableAutoSizing;
        public Color faceColor { get => color; set => color = value; }
        public void SetText(string t) => text = t;
        /// <summary>
        /// Rough estimates with no font or wrapping, unlike TextMesh Pro's glyph measuring: 10
        /// characters at size 36 give 180 wide and 43.2 high.
        /// </summary>
        public float preferredWidth => stubText.Length * fontSize * 0.5f; public float preferredHeight => fontSize * 1.2f;
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
