// Stand-in for the Unity player loop and renderer: the host program drives frames through this
// class. A frame runs Start/Update, coroutines, LateUpdate, the renderer, end-of-frame coroutines
// and pending Destroy calls; the renderer draws a plain test scene into the screen's pixels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal const int ScreenWidth = 1280, ScreenHeight = 720;
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_assets = new List<Object>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static HashSet<KeyCode> s_nextKeys = new HashSet<KeyCode>();
        private static bool s_inFrame, s_inEndPhase;
        private static Color32[] s_screen;

        /// <summary>Application.isBatchMode: a dedicated server; nothing is rendered.</summary>
        public static bool BatchMode { get; set; }

        /// <summary>Extra drawing after the base scene: (pixels with row 0 at the bottom, width, height).</summary>
        public static event Action<Color32[], int, int> Render;

        internal static Color32[] ScreenPixels => s_screen ?? (s_screen = new Color32[ScreenWidth * ScreenHeight]);

        /// <summary>Keys held during the next Frame only (GetKeyDown is true on that frame).</summary>
        public static void HoldKeys(IEnumerable<KeyCode> keys)
        {
            foreach (KeyCode k in keys) s_nextKeys.Add(k);
        }

        public static void Frame(float deltaTime)
        {
            s_inFrame = true;
            try
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = deltaTime;
                // The given step is used as it is, with no cap such as Unity's
                // Time.maximumDeltaTime.
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.unscaledTime += deltaTime;
                Time.time += Time.deltaTime;
                Input.s_previous = Input.s_held;
                Input.s_held = s_nextKeys;
                s_nextKeys = new HashSet<KeyCode>();

                Rendering.AsyncGPUReadback.Complete();
                // No FixedUpdate or physics step runs in this frame, unlike Unity's player loop,
                // so FixedUpdate methods are never called.
                List<MonoBehaviour> live = LiveBehaviours();
                foreach (MonoBehaviour mb in live)
                    if (!mb.m_started && Runs(mb)) { mb.m_started = true; Send(mb, "Start"); }
                foreach (MonoBehaviour mb in live) if (mb.m_started && Runs(mb)) Send(mb, "Update");
                PumpCoroutines(false);
                foreach (MonoBehaviour mb in live) if (mb.m_started && Runs(mb)) Send(mb, "LateUpdate");
                ProcessDestroys();
                if (!BatchMode) DrawScene();
                s_inEndPhase = true;
                PumpCoroutines(true);
                ProcessDestroys();
            }
            finally { s_inFrame = s_inEndPhase = false; }
        }

        /// <summary>Application.quitting, OnApplicationQuit on every behaviour, then every object destroyed (OnDestroy).</summary>
        public static void Quit()
        {
            try { Application.RaiseQuitting(); } catch (Exception ex) { Debug.LogException(ex); }
            foreach (MonoBehaviour mb in LiveBehaviours()) if (mb.m_awoken) Send(mb, "OnApplicationQuit");
            foreach (GameObject go in s_objects.ToArray()) if (go.transform.parent == null) QueueDestroy(go);
            foreach (Object o in s_assets.ToArray()) QueueDestroy(o);
            ProcessDestroys();
            s_coroutines.Clear();
            Rendering.AsyncGPUReadback.s_pending.Clear();
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects.ToArray())
                if (!go.m_destroyed && go.activeInHierarchy)
                    foreach (Component c in go.m_components)
                        if (c is MonoBehaviour mb && mb.m_awoken) list.Add(mb);
            return list;
        }

        /// <summary>Calls a Unity message (a parameterless method of that name, at any access level) if the behaviour has one.</summary>
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            // The return value is dropped, so an IEnumerator Start or other message written as an
            // iterator never runs its body here, since calling it only creates the iterator,
            // whereas Unity starts such a Start as a coroutine.
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.m_awoken) return;
            mb.m_awoken = true;
            Send(mb, "Awake");
            if (!mb.m_destroyed && mb.enabled) Send(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                if (nowActive) { if (!mb.m_awoken) Wake(mb); else if (mb.enabled) Send(mb, "OnEnable"); }
                else if (mb.m_awoken)
                {
                    if (mb.enabled) Send(mb, "OnDisable");
                    StopCoroutines(mb);
                }
            }
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        private static void ProcessDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (Component c in go.m_components.ToArray()) DestroyComponent(c, active);
                go.m_destroyed = true;
                go.transform.SetParent(null);
                s_objects.Remove(go);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform is silently ignored here, while Unity refuses it and logs
                // an error telling you to destroy the GameObject instead.
                if (c is Transform) return;
                DestroyComponent(c, c.gameObject.activeInHierarchy);
                c.gameObject.m_components.Remove(c);
            }
            else
            {
                obj.m_destroyed = true;
                s_assets.Remove(obj);
            }
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c is MonoBehaviour mb && mb.m_awoken)
            {
                if (active && mb.enabled) Send(mb, "OnDisable");
                Send(mb, "OnDestroy");
                StopCoroutines(mb);
            }
            c.m_destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine { m_owner = owner, m_routine = routine };
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines) if (co.m_owner == (object)owner) co.m_done = true;
        }

        /// <summary>Runs the routine to its next yield and notes when it resumes: null (or any other value) next frame,
        /// WaitForEndOfFrame after rendering, a Coroutine or IEnumerator when that one has finished.</summary>
        private static void Step(Coroutine co)
        {
            co.m_waitOn = null;
            co.m_resumeEndFrame = -1;
            bool more;
            try { more = co.m_routine.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex); more = false; }
            if (!more) { co.m_done = true; return; }
            // Any other yielded value resumes on the next frame, so a timed instruction that is
            // not an IEnumerator, such as Unity's WaitForSeconds, waits only one frame here
            // instead of its seconds.
            object y = co.m_routine.Current;
            if (y is WaitForEndOfFrame) co.m_resumeEndFrame = s_inFrame && !s_inEndPhase ? Time.frameCount : Time.frameCount + 1;
            else if (y is Coroutine other) co.m_waitOn = other;
            else if (y is IEnumerator nested) co.m_waitOn = StartCoroutine(co.m_owner, nested);
            else co.m_resumeFrame = Time.frameCount + 1;
        }

        private static void PumpCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; continue; }
                bool ready = endOfFrame
                    ? co.m_resumeEndFrame >= 0 && co.m_resumeEndFrame <= Time.frameCount
                    : co.m_waitOn != null ? co.m_waitOn.m_done : co.m_resumeEndFrame < 0 && co.m_resumeFrame <= Time.frameCount;
                if (ready) Step(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        /// <summary>Sky and ground as seen from Camera.main (the horizon follows its pitch and height), then the Render callbacks.</summary>
        private static void DrawScene()
        {
            Color32[] px = ScreenPixels;
            int w = ScreenWidth, h = ScreenHeight;
            Camera cam = Camera.main;
            Vector3 pos = cam != null ? cam.transform.position : new Vector3(0f, 2f, -5f);
            Vector3 fwd = cam != null ? cam.transform.rotation * Vector3.forward : Vector3.forward;
            float focal = h / 2f / Mathf.Tan((cam != null ? cam.fieldOfView : 60f) * 0.5f * Mathf.Deg2Rad);
            float pitch = Mathf.Atan2(fwd.y, Mathf.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z));
            float horizon = h / 2f - Mathf.Tan(Mathf.Clamp(pitch, -1.4f, 1.4f)) * focal;
            float height = Mathf.Max(0.2f, pos.y);
            for (int y = 0; y < h; y++)
            {
                Color32 c;
                if (y >= horizon)
                {
                    float t = Mathf.Clamp01((y - horizon) / h);
                    c = new Color32((byte)(150 - 90 * t), (byte)(190 - 70 * t), (byte)(235 - 20 * t), 255);
                }
                else
                {
                    // Bands every two metres along the ground: they crowd toward the horizon and move with the camera.
                    float dist = height * focal / Mathf.Max(0.5f, horizon - y) + pos.z;
                    bool band = ((int)Mathf.Floor(dist / 2f) & 1) == 0;
                    c = band ? new Color32(86, 120, 60, 255) : new Color32(74, 104, 52, 255);
                }
                int row = y * w;
                for (int x = 0; x < w; x++) px[row + x] = c;
            }
            // A cloud drifting across the sky: a game's picture is never still, so frames of a calm scene differ
            // (an encoder merges equal frames, and a clip of equal frames would be one still image).
            int cloudX = (int)(Time.unscaledTime * w / 20f) % (w + w / 5) - w / 5;
            for (int y = Mathf.Max((int)(h * 0.8f), (int)Mathf.Ceil(horizon)); y < (int)(h * 0.86f); y++)
                for (int x = Math.Max(0, cloudX); x < Math.Min(w, cloudX + w / 5); x++) px[y * w + x] = new Color32(240, 244, 250, 255);
            if (Render == null) return;
            foreach (Action<Color32[], int, int> draw in Render.GetInvocationList())
            {
                try { draw(px, w, h); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }
}
