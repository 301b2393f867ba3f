// Not part of Unity: the host's view of the UI Toolkit stand-in. It lists the open documents, prints an element tree
// as text and plays a click or a drag as pointer events, which the elements' own callbacks handle (a Button clicks
// on press and release; a drag follows pointer capture).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.UIElements
{
    public static class UIHost
    {
        private const int MousePointer = 0;

        public static IReadOnlyList<UIDocument> OpenDocuments => UIDocument.Open();

        // One line per shown element: type, #name, .classes, "text"; disabled elements are marked.
        public static string Dump(VisualElement root)
        {
            StringBuilder sb = new StringBuilder();
            if (root != null && Shown(root)) Dump(root, 0, sb);
            return sb.ToString();
        }

        private static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            foreach (string cls in e.Classes) sb.Append(" .").Append(cls);
            if (e is TextElement t) sb.Append(" \"").Append(t.text).Append('"');
            if (!e.enabledSelf) sb.Append(" [disabled]");
            sb.Append('\n');
            foreach (VisualElement child in e.Children())
            {
                if (Shown(child)) Dump(child, depth + 1, sb);
            }
        }

        // Buttons come first: a Button whose text is TEXT, then one whose text contains it, then the same ignoring
        // case; only then other elements with that text, or Labels containing it.
        public static bool Click(VisualElement root, string text)
        {
            VisualElement found = null;
            foreach (bool button in new[] { true, false })
            {
                foreach (StringComparison how in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
                {
                    found = found
                        ?? Find(root, e => e is TextElement t && (!button || e is Button) && string.Equals(t.text, text, how))
                        ?? Find(root, e => (button ? e is Button : e is Label) && ((TextElement)e).text?.IndexOf(text, how) >= 0);
                }
            }
            return Press(found, 0f, 0f);
        }

        // The element is found by its name, else by a class, else by its text.
        public static bool Drag(VisualElement root, string name, float dx, float dy)
        {
            string key = name.TrimStart('#', '.');
            VisualElement found = Find(root, e => e.name == key)
                ?? Find(root, e => e.ClassListContains(key))
                ?? Find(root, e => e is TextElement t && t.text == name);
            return Press(found, dx, dy);
        }

        // The pointer enters, goes down at the element, moves by (dx, dy) when given, goes up and leaves. An element
        // that ignores the pointer passes the press to its nearest picking parent, as a hit test would.
        private static bool Press(VisualElement found, float dx, float dy)
        {
            VisualElement target = found;
            while (target != null && target.pickingMode == PickingMode.Ignore) target = target.parent;
            if (target == null || !target.enabledInHierarchy) return false;
            Rect b = target.worldBound;
            Vector3 at = new Vector3(b.x + (float.IsNaN(b.width) ? 0f : b.width / 2f),
                                     b.y + (float.IsNaN(b.height) ? 0f : b.height / 2f), 0f);
            Vector3 to = new Vector3(at.x + dx, at.y + dy, 0f);
            target.SendEvent(new PointerEnterEvent { pointerId = MousePointer, position = at });
            target.SendEvent(new PointerDownEvent { pointerId = MousePointer, position = at, localPosition = Local(target, at) });
            if (dx != 0f || dy != 0f)
                target.SendEvent(new PointerMoveEvent { pointerId = MousePointer, position = to, localPosition = Local(target, to) });
            target.SendEvent(new PointerUpEvent { pointerId = MousePointer, position = to, localPosition = Local(target, to) });
            target.SendEvent(new PointerLeaveEvent { pointerId = MousePointer, position = to });
            return true;
        }

        private static Vector3 Local(VisualElement e, Vector3 p)
        {
            Rect b = e.worldBound;
            return new Vector3(p.x - b.x, p.y - b.y, 0f);
        }

        private static bool Shown(VisualElement e) => e.visible && e.style.display.value != DisplayStyle.None;

        // Depth first, through shown elements only.
        private static VisualElement Find(VisualElement e, Func<VisualElement, bool> match)
        {
            if (e == null || !Shown(e)) return null;
            if (match(e)) return e;
            foreach (VisualElement child in e.Children())
            {
                VisualElement hit = Find(child, match);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
