// Stand-in for UnityEngine.UI, UnityEngine.Events and UnityEngine.EventSystems (the engine's UI widgets),
// written from how src/ calls them. Not Unity's code. ScreenText is this stand-in's own: it prints what
// a player would see of the windows, for the host's `screen` command.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg) { foreach (var l in _listeners.ToArray()) l(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Image : Component
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Outline : Component
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
    }

    public class Button : Component
    {
        public UnityEvent onClick = new UnityEvent();
        public Image targetGraphic;
        public ColorBlock colors;
        public bool interactable = true;

        /// <summary>A click from the host: nothing happens on a button that is hidden or not interactable.</summary>
        public bool Click()
        {
            TMP_InputField.Focused = null;
            if (!interactable || !gameObject.activeInHierarchy) return false;
            onClick.Invoke();
            return true;
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal, vertical;
        public MovementType movementType;
        public float scrollSensitivity;

        // Clamped: a list that got shorter is pulled back so it never scrolls past its end.
        private void Update()
        {
            if (movementType != MovementType.Clamped || content == null || viewport == null) return;
            var p = content.anchoredPosition;
            p.y = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, content.rect.height - viewport.rect.height));
            content.anchoredPosition = p;
        }
    }

    public class VerticalLayoutGroup : Component
    {
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
        public float spacing;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        internal static float HeightOf(GameObject go)
        {
            var le = go.GetComponent<LayoutElement>();
            return le == null ? 0f : Mathf.Max(le.minHeight, le.preferredHeight);
        }

        /// <summary>The active children's heights stacked, with the padding and spacing.</summary>
        internal float PreferredHeight()
        {
            float h = padding.top + padding.bottom;
            int n = 0;
            foreach (var child in transform.children)
            {
                if (!child.gameObject.activeSelf || child.gameObject.destroyed) continue;
                h += HeightOf(child.gameObject);
                n++;
            }
            return h + Mathf.Max(0, n - 1) * spacing;
        }
    }

    public class ContentSizeFitter : Component
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public class LayoutElement : Component
    {
        public float minHeight = -1f;
        public float preferredHeight = -1f;
    }

    public class RectMask2D : Component { }

    /// <summary>
    /// The visible windows as text: each active label in order, a button as [label], one that is not
    /// interactable as (label), a field as &lt;placeholder: text&gt;. A scrolled list shows only the
    /// rows inside its viewport, each row on a line of its own.
    /// </summary>
    public static class ScreenText
    {
        private static readonly Regex Tags = new Regex("<[^>]+>");

        /// <summary>One line of the screen: its words, and the button or field behind each.</summary>
        public class Line
        {
            public readonly List<string> Tokens = new List<string>();
            public readonly List<Component> Parts = new List<Component>();
            public override string ToString() => string.Join("  ", Tokens);
        }

        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach (var line in Lines()) sb.Append(line).Append('\n');
            return sb.ToString();
        }

        /// <summary>The visible button whose label is <paramref name="label"/> (or starts with it and a space),
        /// or the field with that placeholder; with <paramref name="row"/>, only on a line holding that text.</summary>
        public static Component Find(string label, string row)
        {
            foreach (var exact in new[] { true, false })
                foreach (var line in Lines())
                {
                    if (row != null && line.ToString().IndexOf(row, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    for (int i = 0; i < line.Parts.Count; i++)
                    {
                        if (line.Parts[i] == null) continue;
                        string name = Plain(line.Parts[i] is Button b ? LabelOf(b) : ((TMP_InputField)line.Parts[i]).placeholder?.text);
                        if (exact ? string.Equals(name, label, StringComparison.OrdinalIgnoreCase)
                                  : name.StartsWith(label + " ", StringComparison.OrdinalIgnoreCase)) return line.Parts[i];
                    }
                }
            return null;
        }

        public static List<Line> Lines()
        {
            var lines = new List<Line>();
            foreach (var go in Frames.All.ToArray())
            {
                if (go.transform.parent != null || go.GetComponent<Canvas>() == null || !go.activeInHierarchy) continue;
                foreach (var window in go.transform.children)
                {
                    if (!window.gameObject.activeInHierarchy || window.childCount == 0) continue;
                    var head = new Line();
                    head.Tokens.Add("== " + window.name + " ==");
                    head.Parts.Add(null);
                    lines.Add(head);
                    foreach (var part in window.children) LineOf(lines, part.gameObject);
                }
            }
            return lines;
        }

        private static void LineOf(List<Line> lines, GameObject go)
        {
            var line = new Line();
            Walk(lines, go, ref line);
            if (line.Tokens.Count > 0) lines.Add(line);
        }

        private static string LabelOf(Button b)
        {
            var label = b.GetComponentInChildren<TMP_Text>();
            return label != null ? label.text : "";
        }

        private static void Walk(List<Line> lines, GameObject go, ref Line line)
        {
            if (!go.activeInHierarchy) return;
            var button = go.GetComponent<Button>();
            if (button != null)
            {
                string text = Plain(LabelOf(button));
                line.Tokens.Add(button.interactable ? "[" + text + "]" : "(" + text + ")");
                line.Parts.Add(button);
                return;
            }
            var field = go.GetComponent<TMP_InputField>();
            if (field != null)
            {
                line.Tokens.Add("<" + (field.placeholder != null ? Plain(field.placeholder.text) : "") + ": " + field.text + ">");
                line.Parts.Add(field);
                return;
            }
            var t = go.GetComponent<TMP_Text>();
            if (t != null && Plain(t.text).Length > 0)
            {
                line.Tokens.Add(Plain(t.text));
                line.Parts.Add(null);
            }

            var scroll = go.GetComponent<ScrollRect>();
            if (scroll != null && scroll.content != null)
            {
                if (line.Tokens.Count > 0) { lines.Add(line); line = new Line(); }
                Rows(lines, scroll);
                return;
            }
            foreach (var child in go.transform.children) Walk(lines, child.gameObject, ref line);
        }

        private static void Rows(List<Line> lines, ScrollRect scroll)
        {
            var layout = scroll.content.gameObject.GetComponent<VerticalLayoutGroup>();
            float top = scroll.content.anchoredPosition.y;
            float bottom = top + scroll.viewport.rect.height;
            float y = layout != null ? layout.padding.top : 0f;
            foreach (var row in scroll.content.children)
            {
                if (!row.gameObject.activeSelf || row.gameObject.destroyed) continue;
                float h = VerticalLayoutGroup.HeightOf(row.gameObject);
                // a row shows when at least half of it is inside the viewport
                if (y + h * 0.5f >= top && y + h * 0.5f <= bottom) LineOf(lines, row.gameObject);
                y += h + (layout != null ? layout.spacing : 0f);
            }
        }

        private static string Plain(string s) => Tags.Replace(s ?? "", "").Trim();
    }
}
