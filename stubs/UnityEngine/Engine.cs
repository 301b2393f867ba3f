// Stand-in for UnityEngine's engine services (CoreModule, InputLegacyModule, PhysicsModule,
// TextRenderingModule, UIModule): Time, Application, Input, KeyCode, Screen, Cursor, SystemInfo,
// Debug, Resources, Physics, Camera, Renderer, Font, CanvasGroup.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static bool isBatchMode => EngineHost.BatchMode;
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    /// <summary>
    /// Only these key codes exist here, far fewer than in Unity's KeyCode, so naming or parsing any
    /// other key fails in this stub.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>Keys come from EngineHost.HoldKeys: held for one frame, so GetKeyDown is true on that frame.</summary>
    public static class Input
    {
        internal static HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_previous = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !s_held.Contains(key) && s_previous.Contains(key);
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1280 by 720 here, whereas Unity reports the real window or
        /// display size.
        /// </summary>
        public static int width => EngineHost.ScreenWidth;
        public static int height => EngineHost.ScreenHeight;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            EngineHost.BatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
        public static string graphicsDeviceName => EngineHost.BatchMode ? "Null Device" : "Stand-in software renderer";
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go straight to standard output with a text prefix here, while Unity sends them
        /// to its console and player log.
        /// </summary>
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => System.Console.WriteLine("[Exception] " + exception);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: game objects' components and loaded assets such as fonts.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            // Only the asset list and the components are scanned, so the game objects themselves
            // are never returned, unlike Unity, which lists GameObjects too.
            foreach (Object o in EngineHost.s_assets) if (o is T t && !o.m_destroyed) list.Add(t);
            foreach (GameObject go in EngineHost.s_objects)
                foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            return list.ToArray();
        }

        /// <summary>Built-in fonts only; the engine ships "LegacyRuntime.ttf".</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font) || path != "LegacyRuntime.ttf")
                throw new ArgumentException("The resource " + path + " could not be loaded from the resource file!");
            foreach (Font f in FindObjectsOfTypeAll<Font>()) if (f.name == "LegacyRuntime") return (T)(Object)f;
            return (T)(Object)new Font("LegacyRuntime");
        }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    /// <summary>The stand-in world has no colliders: every cast misses.</summary>
    public static class Physics
    {
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>Pixels from the bottom-left; z is the depth in front of the camera (behind it when negative).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Quaternion r = transform.rotation;
            Vector3 v = new Quaternion(-r.x, -r.y, -r.z, r.w) * (position - transform.position);
            float focal = Screen.height / 2f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(v.z) < 1E-4f ? 1E-4f : v.z;
            return new Vector3(Screen.width / 2f + v.x / z * focal, Screen.height / 2f + v.y / z * focal, v.z);
        }

        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main
        {
            get
            {
                // Any enabled camera counts here, whereas Unity's Camera.main only returns a
                // camera whose object is tagged MainCamera.
                foreach (GameObject go in EngineHost.s_objects)
                    if (!go.m_destroyed && go.activeInHierarchy)
                        foreach (Component c in go.m_components)
                            if (c is Camera cam && cam.enabled && !cam.m_destroyed) return cam;
                return null;
            }
        }
    }

    /// <summary>Drawn by the stand-in renderer while enabled (see EngineHost.Render).</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; dynamic = true; }
        public bool dynamic { get; private set; }
        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { fontSize = size };
    }

    public sealed class Sprite : Object { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLES2 = 8, OpenGLES3 = 11, Null = 4, OpenGLCore = 17, Direct3D11 = 2, Vulkan = 21 }
}

namespace UnityEngine.SceneManagement
{
    // Imported by the plug-in (SharedSupport.cs) without using a member; the namespace must exist.
    public static class SceneManager { }
}

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
