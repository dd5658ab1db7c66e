// Stand-in for Unity's canvas, UI, events and event system. Plain behaviour: text is measured
// with a fixed advance per character, meshes are rebuilt as quads, the input field takes the
// host's typed characters, and a selected object is what the event system says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold, Italic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>A root canvas covers the 1920 x 1080 screen with scale factor 1.</summary>
    public sealed class Canvas : Behaviour
    {
        static readonly HashSet<Graphic> Dirty = new HashSet<Graphic>();

        public float scaleFactor { get; set; } = 1f;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent) top = t.GetComponent<Canvas>() ?? top;
                return top;
            }
        }

        void Awake()
        {
            if (transform.parent != null || !(transform is RectTransform rt)) return;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.sizeDelta = new Vector2(1920f, 1080f);
            rt.anchoredPosition = new Vector2(960f, 540f);
        }

        internal static void SetDirty(Graphic g) { Dirty.Add(g); }

        /// <summary>Rebuilds the mesh of every changed graphic that is shown, as before drawing.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (Graphic g in Dirty.ToList())
            {
                if (g == null) Dirty.Remove(g);
                else if (g.IsActive()) { Dirty.Remove(g); g.Rebuild(); }
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public bool richText;
        public float scaleFactor;
        public Vector2 generationExtents;
        public HorizontalWrapMode horizontalOverflow;
    }

    /// <summary>Plain measure: each character advances half the font size, a line is 1.15 times
    /// the font size high, words wrap at the width, line breaks are kept, rich-text tags take no room.</summary>
    public sealed class TextGenerator
    {
        static readonly Regex Tags = new Regex("</?(b|i|color|size)(=[^>]*)?>");

        internal static float Advance(TextGenerationSettings s) { return s.fontSize * 0.5f; }
        internal static float LineHeight(TextGenerationSettings s) { return s.fontSize * 1.15f; }

        internal static List<string> Lines(string text, TextGenerationSettings s)
        {
            text = (text ?? "").Replace("\r", "");
            if (s.richText) text = Tags.Replace(text, "");
            bool wrap = s.horizontalOverflow == HorizontalWrapMode.Wrap && s.generationExtents.x > 0f;
            int max = wrap ? Math.Max(1, (int)((s.generationExtents.x + 0.01f) / Advance(s))) : int.MaxValue;
            var lines = new List<string>();
            foreach (string para in text.Split('\n'))
            {
                string line = null;
                foreach (string w in para.Split(' '))
                {
                    // a space at the end of a full line hangs past it, as in Unity
                    if (line == null) line = w;
                    else if (line.Length + 1 + w.Length <= max || w.Length == 0) line += " " + w;
                    else { lines.Add(line); line = w; }
                    for (; line.Length > max && line.IndexOf(' ') < 0; line = line.Substring(max)) lines.Add(line.Substring(0, max));
                }
                lines.Add(line);
            }
            return lines;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            return Lines(str, settings).Count * LineHeight(settings) * settings.scaleFactor;
        }
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            return Lines(str, settings).Max(l => l.Length) * Advance(settings) * settings.scaleFactor;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { _calls.Add(call); }
        public void Invoke() { foreach (UnityAction c in _calls.ToList()) c(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in _calls.ToList()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public class BaseEventData
    {
        /// <summary>
        /// This stub drops the event system, whereas Unity's BaseEventData keeps it and reads its
        /// selection and input module from it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 delta { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        void Awake() { if (current == null) current = this; }

        /// <summary>The old selection is told it is deselected, then the new one that it is selected.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            GameObject old = currentSelectedGameObject;
            if (old == selected) return;
            currentSelectedGameObject = selected;
            // Only Selectable components are told here, whereas Unity sends deselect and select to
            // every component on the object that handles those events.
            if (old != null) foreach (Selectable s in old.GetComponents<Selectable>()) s.OnDeselect(new BaseEventData(this));
            if (selected != null) foreach (Selectable s in selected.GetComponents<Selectable>()) s.OnSelect(new BaseEventData(this));
        }
    }

    public enum EventTriggerType { PointerClick = 4, Drag = 5 }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        public virtual void OnDrag(PointerEventData eventData)
        {
            // PointerClick entries, the default eventID, never run in this stub, which has no
            // OnPointerClick, whereas Unity's EventTrigger runs them on a click.
            foreach (Entry e in triggers.ToList()) if (e.eventID == EventTriggerType.Drag) e.callback.Invoke(eventData);
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Color _color = Color.white;
        /// <summary>
        /// This stub marks the graphic dirty on every set, even with the same colour, whereas
        /// Unity's Graphic marks it only when the colour changes.
        /// </summary>
        public Color color { get { return _color; } set { _color = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        /// <summary>Stand-in: the vertices last built for drawing (in Unity the mesh goes to the
        /// CanvasRenderer).</summary>
        public readonly List<UIVertex> drawnVertices = new List<UIVertex>();

        void Awake() { SetVerticesDirty(); }
        public virtual void SetVerticesDirty() { Canvas.SetDirty(this); }

        /// <summary>Builds the mesh, then hands it to each active mesh effect on the object.</summary>
        internal void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (BaseMeshEffect fx in GetComponents<BaseMeshEffect>()) if (fx.IsActive()) fx.ModifyMesh(vh);
            vh.CopyTo(drawnVertices);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh) { Quad(vh, rectTransform.rect, new Rect(0f, 0f, 1f, 1f), color); }

        /// <summary>Corners from bottom left, clockwise, as Unity orders them.</summary>
        internal static void Quad(VertexHelper vh, Rect r, Rect uv, Color32 c)
        {
            int start = vh.currentVertCount;
            vh.AddVert(new UIVertex { position = new Vector3(r.xMin, r.yMin, 0f), color = c, uv0 = new Vector2(uv.xMin, uv.yMin) });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMin, r.yMax, 0f), color = c, uv0 = new Vector2(uv.xMin, uv.yMax) });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMax, r.yMax, 0f), color = c, uv0 = new Vector2(uv.xMax, uv.yMax) });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMax, r.yMin, 0f), color = c, uv0 = new Vector2(uv.xMax, uv.yMin) });
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        Sprite _sprite;
        public Sprite sprite { get { return _sprite; } set { _sprite = value; SetVerticesDirty(); } }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rect uv = new Rect(0f, 0f, 1f, 1f);
            // Type and fillCenter are ignored here, so a Sliced image is one quad over the
            // sprite's rect, whereas Unity draws nine slices from the sprite's borders.
            if (_sprite != null && _sprite.texture != null && _sprite.texture.width > 0)
            {
                Rect r = _sprite.rect; float w = _sprite.texture.width, h = _sprite.texture.height;
                uv = new Rect(r.x / w, r.y / h, r.width / w, r.height / h);
            }
            Quad(vh, rectTransform.rect, uv, color);
        }
    }

    public class Text : Graphic
    {
        string _text = "";
        public string text { get { return _text; } set { _text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }

        public TextGenerator cachedTextGeneratorForLayout { get; } = new TextGenerator();
        public float pixelsPerUnit { get { Canvas c = GetComponentInParent<Canvas>(); return c != null ? c.rootCanvas.scaleFactor : 1f; } }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                fontSize = fontSize, richText = supportRichText, scaleFactor = pixelsPerUnit,
                generationExtents = extents, horizontalOverflow = horizontalOverflow
            };
        }

        /// <summary>Four vertices a character, line after line from the top left of the rect;
        /// lines past the bottom are cut when the text is truncated.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // A null font still draws here, whereas Unity's Text builds no mesh without one.
            // Alignment, font style and best fit are ignored, and lines always start at the top
            // left.
            Rect r = rectTransform.rect;
            TextGenerationSettings s = GetGenerationSettings(r.size);
            float adv = TextGenerator.Advance(s), lh = TextGenerator.LineHeight(s);
            List<string> lines = TextGenerator.Lines(_text, s);
            for (int l = 0; l < lines.Count; l++)
            {
                float top = r.yMax - l * lh;
                if (verticalOverflow == VerticalWrapMode.Truncate && top - lh < r.yMin - 0.01f) break;
                for (int i = 0; i < lines[l].Length; i++)
                    Quad(vh, new Rect(r.xMin + i * adv, top - lh, adv, lh), new Rect(0f, 0f, 0f, 0f), color);
            }
        }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        bool _interactable = true;
        /// <summary>Made non-interactable while selected, it loses the selection, as in Unity.</summary>
        public bool interactable
        {
            get { return _interactable; }
            set
            {
                _interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        /// <summary>
        /// Only the component's own flag counts here, whereas Unity's Selectable is also
        /// non-interactable under a CanvasGroup whose interactable is off.
        /// </summary>
        public bool IsInteractable() { return _interactable; }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // This stub doesn't check which pointer button was used, whereas Unity's Button clicks
            // only on the left button.
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>Focused after its selection (or ActivateInputField), it takes the characters the
    /// host types, inserting them at the caret; it ends the edit when it loses the selection or
    /// on Escape.</summary>
    public class InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string _text = "";
        bool _focused;
        int _caret, _anchor;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused { get { return _focused; } }

        public string text
        {
            get { return _text; }
            set
            {
                if ((value ?? "") == _text) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(_text);
            }
        }
        public void SetTextWithoutNotify(string input)
        {
            _text = input ?? "";
            _caret = Math.Min(_caret, _text.Length);
            _anchor = Math.Min(_anchor, _text.Length);
            if (textComponent != null) textComponent.text = _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
        }

        int Clamp(int pos) { return Mathf.Clamp(pos, 0, _text.Length); }
        public int caretPosition { get { return _caret; } set { _caret = _anchor = Clamp(value); } }
        public int selectionAnchorPosition { get { return _anchor; } set { _anchor = Clamp(value); } }
        public int selectionFocusPosition { get { return _caret; } set { _caret = Clamp(value); } }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || textComponent == null || textComponent.font == null) return;
            // Focus comes at once, with the caret at the end and nothing selected. Unity activates
            // on its next update and, by default, selects all the text.
            _focused = true;
            _caret = _anchor = _text.Length;
        }
        public void DeactivateInputField()
        {
            if (!_focused) return;
            _focused = false;
            onEndEdit.Invoke(_text);
        }
        public override void OnSelect(BaseEventData eventData) { ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }

        void Update()
        {
            if (!_focused) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { DeactivateInputField(); return; }
            if (readOnly || !IsInteractable()) return;
            foreach (char ch in Input.TakeTyped())
                if (_focused) Type(ch);
        }

        void Type(char ch)
        {
            int from = Math.Min(_caret, _anchor), to = Math.Max(_caret, _anchor);
            string insert = ch == '\b' ? "" : ch == '\r' ? "\n" : ch.ToString();
            if (insert == "\n" && lineType != LineType.MultiLineNewline) { DeactivateInputField(); return; }
            if (ch == '\b' && from == to) from = Math.Max(0, from - 1);
            if (characterLimit > 0 && _text.Length - (to - from) + insert.Length > characterLimit) return;
            _text = _text.Substring(0, from) + insert + _text.Substring(to);
            _caret = _anchor = from + insert.Length;
            if (textComponent != null) textComponent.text = _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
            onValueChanged.Invoke(_text);
        }
    }

    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> _verts = new List<UIVertex>();
        readonly List<int> _tris = new List<int>();

        public int currentVertCount { get { return _verts.Count; } }
        public void Clear() { _verts.Clear(); _tris.Clear(); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = _verts[i]; }
        public void SetUIVertex(UIVertex vertex, int i) { _verts[i] = vertex; }
        public void AddVert(UIVertex v) { _verts.Add(v); }
        public void AddTriangle(int idx0, int idx1, int idx2) { _tris.Add(idx0); _tris.Add(idx1); _tris.Add(idx2); }
        public void Dispose() { }

        internal void CopyTo(List<UIVertex> verts)
        {
            verts.Clear();
            verts.AddRange(_verts);
        }

        /// <summary>Puts a copy of the mesh under it for each offset, in the given colour.</summary>
        internal void Underlay(Color32 color, params Vector2[] offsets)
        {
            List<UIVertex> verts = _verts.ToList(); List<int> tris = _tris.ToList();
            Clear();
            foreach (Vector2 o in offsets.Concat(new[] { Vector2.zero }))
            {
                int start = _verts.Count;
                foreach (UIVertex v in verts)
                {
                    UIVertex c = v;
                    if (o.x != 0f || o.y != 0f) { c.position = v.position + (Vector3)o; c.color = color; }
                    _verts.Add(c);
                }
                _tris.AddRange(tris.Select(i => i + start));
            }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Outline : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

        /// <summary>Four copies of the mesh under it, shifted to each corner, in the effect colour.</summary>
        public override void ModifyMesh(VertexHelper vh)
        {
            Vector2 d = effectDistance;
            // The copies take the effect colour as it is, whereas Unity's Outline by default
            // multiplies its alpha by each vertex's alpha.
            vh.Underlay(effectColor, d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d);
        }
    }
}
