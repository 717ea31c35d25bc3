/* Stand-in for the Unity engine: Time, Input and KeyCode, Physics (the world is a floor at y = 0),
   colliders, LayerMask and Application. */
namespace UnityEngine
{
    /// <summary>Advanced by HostLoop.Step: one frame is one fixed step.</summary>
    public static class Time
    {
        public static float time => (float)HostLoop.now;
        /// <summary>
        /// This always equals fixedDeltaTime here. In Unity, deltaTime is the measured length of
        /// the last frame.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This advances by fixedDeltaTime on each Step rather than following the wall clock,
        /// unlike Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)HostLoop.real;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Keys held through HostLoop.SetKey; Down and Up compare with the previous frame.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => HostLoop.keys.Contains(key);
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    /// <summary>The world is the floor y = 0 on layer 0 ("Default"); nothing else is hit.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if ((layerMask & 1) == 0 || origin.y < 0f || d.y >= 0f)
            {
                return false;
            }
            float distance = origin.y / -d.y;
            if (distance > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit { point = new Vector3(origin.x + d.x * distance, 0f, origin.z + d.z * distance), normal = Vector3.up, distance = distance };
            return true;
        }
    }

    public enum PrimitiveType
    {
        Sphere
    }

    /// <summary>Kept for the callers; the floor is the only thing rays hit.</summary>
    public class Collider : Component
    {
    }

    public sealed class SphereCollider : Collider
    {
    }

    public sealed class BoxCollider : Collider
    {
    }

    /// <summary>Layers: 0 "Default", 1 "TransparentFX", 2 "Ignore Raycast", 4 "Water", 5 "UI", 11 "World".</summary>
    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }

    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Application
    {
        /// <summary>Every Debug line; written to the console when nothing listens.</summary>
        public static event LogCallback logMessageReceived;

        internal static void Report(string condition, LogType type)
        {
            if (logMessageReceived != null) logMessageReceived(condition, "", type);
            else System.Console.WriteLine("[" + type + ": Unity Log] " + condition);
        }
    }
}
