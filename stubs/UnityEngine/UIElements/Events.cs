// Stand-in for UI Toolkit's events (UnityEngine.UIElements: EventBase, the pointer, wheel, capture and geometry events,
// EventCallback, TrickleDown, IEventHandler, PointerCaptureHelper). Events are dispatched along the element tree:
// trickle-down callbacks from the root to the target, then the target's and its parents' own callbacks, until one
// stops the propagation. Pointer capture is held per pointer id and reroutes that pointer's events.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum MouseButton { LeftMouse }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase
    {
        // Events that do not propagate reach only their target.
        internal readonly bool Propagates;
        protected EventBase(bool propagates = true) { Propagates = propagates; }
        public IEventHandler target { get; internal set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() { isPropagationStopped = true; }
    }

    public abstract class PointerEventBase : EventBase
    {
        protected PointerEventBase(bool propagates = true) : base(propagates) { }
        public int pointerId { get; internal set; }
        public int button { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerEnterEvent : PointerEventBase { public PointerEnterEvent() : base(false) { } }
    public sealed class PointerLeaveEvent : PointerEventBase { public PointerLeaveEvent() : base(false) { } }
    public sealed class PointerCaptureOutEvent : EventBase
    {
        public PointerCaptureOutEvent() : base(false) { }
        public int pointerId { get; internal set; }
    }
    public sealed class WheelEvent : EventBase { public Vector3 delta { get; internal set; } }
    public sealed class GeometryChangedEvent : EventBase { public GeometryChangedEvent() : base(false) { } }

    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> Captures = new Dictionary<int, IEventHandler>();

        internal static IEventHandler GetCapturingElement(int pointerId) =>
            Captures.TryGetValue(pointerId, out IEventHandler h) ? h : null;

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler != null && GetCapturingElement(pointerId) == handler;

        // Taking the pointer from another element tells that element it lost it.
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            IEventHandler old = GetCapturingElement(pointerId);
            if (old == handler) return;
            Captures[pointerId] = handler;
            old?.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (!HasPointerCapture(handler, pointerId)) return;
            Captures.Remove(pointerId);
            handler.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }
    }
}
