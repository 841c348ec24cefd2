// Stand-in for the rest of Unity's surface the project touches: Debug (into StandIn.Log), Input
// (follows StandIn.Input), KeyCode, Canvas/Camera/RectTransformUtility (plain), SceneManagement
// (driven by StandIn.Scenes) and UnityAction.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => StandIn.Log.Write("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => StandIn.Log.Write("[Warning: Unity Log] " + message);
        public static void LogError(object message) => StandIn.Log.Write("[Error  : Unity Log] " + message);
        /// <summary>
        /// Unlike Unity, which logs an exception under its own Exception log type, this writes it
        /// as an ordinary error line.
        /// </summary>
        public static void LogException(Exception e) => LogError(e);
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StandIn.Input.keysDown.Contains(key);
        public static bool GetKey(KeyCode key) => StandIn.Input.keysHeld.Contains(key);
        public static bool GetKeyUp(KeyCode key) => StandIn.Input.keysUp.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>Screen pixels, origin bottom-left (IMGUI's y flipped).</summary>
        public static Vector3 mousePosition => new Vector3(StandIn.Input.mouse.x, Screen.height - StandIn.Input.mouse.y, 0f);
    }

    /// <summary>
    /// Only some of Unity's key codes are declared; those present keep Unity's numeric values, so
    /// Mouse0 plus a button number reaches Mouse1 to Mouse6 as in Unity.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    /// <summary>
    /// The camera argument is ignored here, whereas Unity projects the point through the camera
    /// when one is given.
    /// </summary>
    public static class RectTransformUtility
    {
        // The stand-in's UI lives in screen pixels, so a world point is already a screen point.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => !string.IsNullOrEmpty(name);
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "" };
        static SceneManager() { StandIn.World.OnReset += () => { _active = new Scene { name = "" }; sceneLoaded = null; }; }

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        internal static void Load(string name)
        {
            _active = new Scene { name = name };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
