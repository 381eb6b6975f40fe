/*
 * Shows one message panel with a title, wrapped body text and an OK button on the game's own UI
 * canvas. Show only records the text. The panel is built later by Tick, which has to be called
 * every frame and builds only once a local player and InventoryGui both exist. All state is
 * static, so there is at most one panel at a time. A Show made while a panel is open is lost when
 * that panel closes, because Close clears the pending text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ThorsKist
{
    public static class KistDialog
    {
        /// <summary>
        /// Colours are RGBA from 0 to 1. PanelBg's alpha of 0.98 is above NewPanel's 0.01
        /// threshold, so the panel catches clicks.
        /// </summary>
        private static readonly Color PanelBg = new Color(0.07f, 0.065f, 0.06f, 0.98f);
        private static readonly Color Parchment = new Color(0.87f, 0.82f, 0.70f, 1f);
        private static readonly Color Warn = new Color(0.86f, 0.62f, 0.26f, 1f);
        private static readonly Color BtnBg = new Color(0.24f, 0.21f, 0.16f, 1f);

        /// <summary>
        /// The live panel. Null means nothing is shown, and Build runs only while it is null.
        /// </summary>
        private static GameObject _root;
        private static TMP_FontAsset _font;
        /// <summary>
        /// A non-null _pendingBody is what triggers Build. A null title falls back to a default
        /// heading.
        /// </summary>
        private static string _pendingTitle;
        private static string _pendingBody;

        /// <summary>
        /// activeInHierarchy also needs every parent to be active, so if the canvas is hidden this
        /// is false even though _root exists.
        /// </summary>
        public static bool IsOpen => _root != null && _root.activeInHierarchy;
        /// <summary>
        /// Every size in Build is multiplied by this. For example, a config value of 2.0 is clamped
        /// to 1.6, so the 700-unit width cap becomes 1120.
        /// </summary>
        private static float S => Mathf.Clamp(Main.UiScale.Value, 0.6f, 1.6f);

        /// <summary>
        /// Nothing appears until the next Tick that has a local player. A null body never builds a
        /// panel.
        /// </summary>
        public static void Show(string title, string body)
        {
            _pendingTitle = title;
            _pendingBody = body;
        }

        public static void Tick()
        {
            // Only an existing panel is closed here. Pending text with no panel yet is kept until
            // a player appears.
            if (Player.m_localPlayer == null)
            {
                if (_root != null) Close();
                return;
            }

            // Build can return without creating _root when InventoryGui or its canvas is missing,
            // so it is simply retried on the next Tick.
            if (_root == null && _pendingBody != null) Build();

            if (!IsOpen) return;

            // Besides the OK button, Esc or Enter closes the dialog.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                Close();
        }

        public static void Close()
        {
            // Destroy is deferred, but _root is nulled at once, so IsOpen turns false straight
            // away.
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _pendingTitle = null;
            _pendingBody = null;
        }

        private static void Build()
        {
            if (InventoryGui.instance == null) return;
            // InventoryGui is the game's own page-style window, so reuse its canvas
            // and the game's own UI font rather than a font of our own.
            Canvas canvas = InventoryGui.instance.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            // Attaches to the top-level canvas when the one found is nested.
            Transform ui = (canvas.rootCanvas != null ? canvas.rootCanvas : canvas).transform;
            _font = FindFont();

            RectTransform canvasRect = ui as RectTransform;
            // Falls back to screen pixels if the canvas transform is not a RectTransform.
            float canvasWidth = canvasRect != null ? canvasRect.rect.width : Screen.width;

            float margin = Mathf.Round(16f * S);
            // At S = 1 on a 1920-wide canvas, min(700, 1344) gives 700. On an 800-wide canvas it
            // gives 560.
            float panelWidth = Mathf.Min(700f * S, canvasWidth * 0.70f);
            float titleSize = 18f * S;
            float bodySize = 13f * S;
            float buttonH = Mathf.Round(30f * S);
            float titleH = Mathf.Round(26f * S);

            _root = NewPanel("ThorsKist_Dialog", ui, PanelBg);
            // The panel is the last sibling, so it draws over the rest of the canvas.
            _root.transform.SetAsLastSibling();

            TMP_Text titleText = NewText(_root.transform, _pendingTitle ?? "THOR'S KIST", titleSize, Warn, TextAlignmentOptions.Left);

            TMP_Text body = NewText(_root.transform, _pendingBody ?? "", bodySize, Parchment, TextAlignmentOptions.TopLeft);
            body.textWrappingMode = TextWrappingModes.Normal;
            body.overflowMode = TextOverflowModes.Overflow;

            // Measure the real wrapped height of the text and size the panel to fit it,
            // rather than guessing a height and hoping it holds up.
            float textWidth = panelWidth - margin * 2f;
            float bodyHeight = body.GetPreferredValues(body.text, textWidth, 0f).y;

            float titleGap = margin * 0.5f;
            float buttonGap = margin;
            // At S = 1 the fixed parts are 16 + 26 + 8 + 16 + 30 + 16 = 112 units, and the
            // measured body height is added to that.
            float panelHeight = margin + titleH + titleGap + bodyHeight + buttonGap + buttonH + margin;

            RectTransform rt = _root.transform as RectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(panelWidth, panelHeight);
            rt.anchoredPosition = Vector2.zero;

            AddOutline(_root, Warn);

            // Children are anchored to the panel's top so the layout stays valid if the
            // panel is ever resized; the OK button is anchored to the panel's bottom.
            Place(titleText.rectTransform, new Vector2(0f, 1f), new Vector2(margin, -margin), new Vector2(textWidth, titleH));
            // The body's top edge sits below the title, at 16 + 26 + 8 = 50 units down when S = 1.
            Place(body.rectTransform, new Vector2(0f, 1f), new Vector2(margin, -(margin + titleH + titleGap)), new Vector2(textWidth, bodyHeight));
            Button ok = NewButton(_root.transform, "OK", 13f * S, Close);
            // The bottom-centre anchor and pivot put the button's lower edge one margin above the
            // panel's bottom edge.
            Place(ok.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0f, margin), new Vector2(Mathf.Round(90f * S), buttonH), new Vector2(0.5f, 0f));
        }

        /// <summary>
        /// Takes the font of the first TMP text under InventoryGui, inactive ones included. A null
        /// result leaves NewText on TextMeshPro's default font.
        /// </summary>
        private static TMP_FontAsset FindFont()
        {
            if (InventoryGui.instance != null)
            {
                TMP_Text existing = InventoryGui.instance.GetComponentInChildren<TMP_Text>(true);
                if (existing != null && existing.font != null) return existing.font;
            }
            return null;
        }

        private static GameObject NewPanel(string name, Transform parent, Color bg)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.color = bg;
            // A nearly transparent background would not catch clicks. Both backgrounds used here
            // are opaque.
            img.raycastTarget = bg.a > 0.01f;
            return go;
        }

        private static void AddOutline(GameObject go, Color colour)
        {
            Outline outline = go.AddComponent<Outline>();
            // Keeps the hue but fixes the alpha at 0.55. The offset shifts the outline right and
            // down.
            outline.effectColor = new Color(colour.r, colour.g, colour.b, 0.55f);
            outline.effectDistance = new Vector2(2f, -2f);
        }

        private static TMP_Text NewText(Transform parent, string text, float size, Color colour, TextAlignmentOptions align)
        {
            GameObject go = new GameObject("text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) tmp.font = _font;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = colour;
            tmp.alignment = align;
            tmp.richText = true;
            // The label ignores raycasts, so clicks on "OK" reach the button's Image.
            tmp.raycastTarget = false;
            return tmp;
        }

        private static Button NewButton(Transform parent, string label, float size, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = NewPanel("button", parent, BtnBg);
            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = go.GetComponent<Image>();
            ColorBlock cb = btn.colors;
            cb.normalColor = Color.white;
            // The tint multiplies BtnBg, so white leaves it as is, 1.25 lightens it on hover and
            // 0.8 darkens it on press.
            cb.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            cb.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            btn.colors = cb;
            btn.onClick.AddListener(onClick);

            TMP_Text text = NewText(go.transform, label, size, Parchment, TextAlignmentOptions.Center);
            RectTransform t = text.rectTransform;
            t.anchorMin = Vector2.zero;
            t.anchorMax = Vector2.one;
            // Insets the label 2 units from the sides and 1 unit from the top and bottom.
            t.offsetMin = new Vector2(2f, 1f);
            t.offsetMax = new Vector2(-2f, -1f);
            return btn;
        }

        // An anchor is an edge of the parent, so pivot and anchor are often different
        // points on the node; setting only the anchor moves it to the wrong place.
        private static void Place(RectTransform rt, Vector2 anchor, Vector2 offset, Vector2 size)
        {
            Place(rt, anchor, offset, size, anchor);
        }

        private static void Place(RectTransform rt, Vector2 anchor, Vector2 offset, Vector2 size, Vector2 pivot)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.sizeDelta = size;
            rt.anchoredPosition = offset;
        }
    }
}
