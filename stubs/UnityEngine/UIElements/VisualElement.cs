// Stand-in for UI Toolkit's elements (UnityEngine.UIElements: VisualElement, TextElement, Label, Button): a tree of
// elements with a name, classes, an inline style, enabled state and event callbacks. There is no layout pass:
// layout and worldBound report what the inline style fixes (left/top and pixel sizes).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement : IEventHandler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        internal readonly List<string> Classes = new List<string>();
        private readonly List<(Type type, bool trickle, Action<EventBase> call)> _callbacks =
            new List<(Type, bool, Action<EventBase>)>();

        public string name { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public VisualElement parent { get; private set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public bool visible { get; set; } = true;
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void SetEnabled(bool value) { enabledSelf = value; }

        public void Add(VisualElement child)
        {
            child.parent?._children.Remove(child);
            child.parent = this;
            _children.Add(child);
        }

        public void Clear()
        {
            foreach (VisualElement child in _children) child.parent = null;
            _children.Clear();
        }

        public IEnumerable<VisualElement> Children() => _children;

        public void AddToClassList(string className)
        {
            if (!Classes.Contains(className)) Classes.Add(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else Classes.Remove(className);
        }

        public bool ClassListContains(string cls) => Classes.Contains(cls);

        // Position from left/top (0 when not in pixels), size from a pixel width/height (NaN otherwise).
        public Rect layout => new Rect(Pixels(style.left, 0f), Pixels(style.top, 0f),
            Pixels(style.width, float.NaN), Pixels(style.height, float.NaN));

        public Rect worldBound
        {
            get
            {
                Rect r = layout;
                if (parent == null) return r;
                Rect p = parent.worldBound;
                return new Rect(p.x + r.x, p.y + r.y, r.width, r.height);
            }
        }

        private static float Pixels(StyleLength s, float otherwise) =>
            s.keyword == StyleKeyword.Undefined && s.value.unit == LengthUnit.Pixel ? s.value.value : otherwise;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            _callbacks.Add((typeof(TEventType), useTrickleDown == TrickleDown.TrickleDown, e => callback((TEventType)e)));
        }

        // Pointer events of a captured pointer go to the capturing element. The path is fixed before any callback
        // runs, so callbacks may change the tree.
        public void SendEvent(EventBase e)
        {
            VisualElement target = this;
            if (e is PointerDownEvent || e is PointerMoveEvent || e is PointerUpEvent)
            {
                if (PointerCaptureHelper.GetCapturingElement(((PointerEventBase)e).pointerId) is VisualElement captor)
                    target = captor;
            }
            e.target = target;
            List<VisualElement> path = new List<VisualElement>();
            for (VisualElement v = target; v != null && (e.Propagates || v == target); v = v.parent) path.Add(v);
            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, true);
            for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, false);
        }

        // Disabled elements get no events.
        private void Invoke(EventBase e, bool trickle)
        {
            if (!enabledInHierarchy) return;
            e.currentTarget = this;
            foreach (var cb in _callbacks.ToArray())
            {
                if (cb.trickle == trickle && cb.type == e.GetType()) cb.call(e);
            }
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
    }

    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    // A press with the left button captures the pointer; releasing it while still captured is a click.
    public class Button : TextElement
    {
        public event Action clicked;

        public Button()
        {
            RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button == 0) this.CapturePointer(e.pointerId);
            });
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (!this.HasPointerCapture(e.pointerId)) return;
                this.ReleasePointer(e.pointerId);
                clicked?.Invoke();
            });
        }
    }
}
