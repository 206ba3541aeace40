// Stand-in for the Unity engine: the members the plug-in and example/ call, doing the plain work,
// plus Engine (the frame loop a host runs) and Input.Press, NavMesh.AddArea for the host's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.AI;

namespace UnityEngine
{
    public class Object
    {
        internal bool dead;
        public string name { get; set; }
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null || a.dead) && (b is null || b.dead);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.dead;
        public override bool Equals(object o) => o is Object b && this == b;
        public override int GetHashCode() => base.GetHashCode();
        public static void Destroy(Object obj, float t = 0f) => Engine.destroys.Add((obj, Time.time + t));
        /// <summary>
        /// Does nothing here. Unity marks the object to survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt;() always returns an
        /// empty array here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.objects.SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; transform = Add(new Transform()); Engine.objects.Add(this); }
        T Add<T>(T c) where T : Component { c.gameObject = this; c.name = name; components.Add(c); return c; }
        public T AddComponent<T>() where T : Component, new() { var c = Add(new T()); Engine.Call(c, "Awake"); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Every primitive gets a plain Renderer and an axis-aligned box Collider, whatever its
            // type. Unity gives a mesh filter, a mesh renderer and a collider matching the shape.
            g.AddComponent<Renderer>();
            g.AddComponent<Collider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }
    }

    public class Behaviour : Component { internal bool started; }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Returns nothing, while Unity's StartCoroutine returns a Coroutine handle.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var r = new Engine.Routine { owner = this, steps = routine };
            Engine.routines.Add(r);
            Engine.Step(r);
        }
    }

    public class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public class WaitForFixedUpdate { }

    // The host's frame loop: Start before a component's first Update, then Updates, coroutines, due destroys.
    public static class Engine
    {
        internal class Routine { public Behaviour owner; public IEnumerator steps; public float wake; public int frame; }
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<(Object obj, float at)> destroys = new();
        internal static readonly List<Routine> routines = new();
        static int frame;

        internal static object Call(object o, string method) =>
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(o, null);

        internal static void Step(Routine r)
        {
            if (!r.steps.MoveNext()) { routines.Remove(r); return; }
            r.frame = frame;
            // Any yield other than WaitForSeconds, including WaitForFixedUpdate and null, resumes
            // on the next frame. There is no fixed-update step.
            r.wake = r.steps.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }

        public static void Frame(float deltaTime)
        {
            frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Input.Next();
            var live = Object.FindObjectsOfType<Behaviour>();
            foreach (var b in live.Where(b => b && !b.started))
            {
                b.started = true;
                if (Call(b, "Start") is IEnumerator e) ((MonoBehaviour)b).StartCoroutine(e);
            }
            foreach (var b in live.Where(b => b)) Call(b, "Update");
            foreach (var r in routines.ToList().Where(r => r.owner && r.frame < frame && Time.time >= r.wake)) Step(r);
            foreach (var d in destroys.Where(d => d.at <= Time.time).ToList()) { destroys.Remove(d); Kill(d.obj); }
        }

        static void Kill(Object o)
        {
            if (!o) return;
            o.dead = true;
            if (o is GameObject g)
            {
                objects.Remove(g);
                foreach (var c in g.components.ToList()) Kill(c);
                foreach (var child in g.transform.children.ToList()) Kill(child.gameObject);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                Call(c, "OnDestroy");
            }
        }

        // A fresh world: every object destroyed, no walkable areas; time goes on, as a game's does.
        public static void Reset()
        {
            objects.ToList().ForEach(Kill);
            destroys.Clear();
            routines.Clear();
            NavMesh.areas.Clear();
        }
    }

    public static class Time { public static float time { get; internal set; } public static float unscaledTime { get; internal set; } public static float deltaTime { get; internal set; } }

    public enum KeyCode { None, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        static HashSet<KeyCode> pressed = new(), down = new();
        public static void Press(KeyCode key) => pressed.Add(key);
        internal static void Next() { down = pressed; pressed = new(); }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    /// <summary>
    /// A fixed 1920x1080, whereas Unity reports the real window size.
    /// </summary>
    public static class Screen { public static int width = 1920, height = 1080; }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Printed exactly like Log, with no warning mark as in Unity's console.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 back => new(0, 0, -1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    // Only turns about the vertical axis, the one turn the plug-in makes.
    public struct Quaternion
    {
        internal float yaw;
        public static Quaternion Euler(float x, float y, float z) => new() { yaw = y };
        public static Quaternion LookRotation(Vector3 forward) => new() { yaw = MathF.Atan2(forward.x, forward.z) * 180f / MathF.PI };
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float r = q.yaw * MathF.PI / 180f, c = MathF.Cos(r), s = MathF.Sin(r);
            return new(v.x * c + v.z * s, v.y, v.z * c - v.x * s);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Random
    {
        static System.Random random = new();
        public static void InitState(int seed) => random = new System.Random(seed);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new();
        public Vector3 localPosition, localScale = new(1, 1, 1);
        public Quaternion rotation;
        /// <summary>
        /// Only the parent's position is added. Unlike Unity, parent rotation and scale are not
        /// applied.
        /// </summary>
        public Vector3 position { get => parent ? parent.position + localPosition : localPosition; set => localPosition = parent ? value - parent.position : value; }
        public Vector3 forward => rotation * Vector3.forward;
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = p;
            // p is dereferenced, so SetParent(null) cannot move a transform to the root as Unity's
            // does.
            p.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    // An axis-aligned box from its transform's position and scale.
    public class Collider : Component
    {
        internal bool Hit(Vector3 o, Vector3 d, out float enter)
        {
            Vector3 c = transform.position, h = transform.localScale * 0.5f;
            float exit = float.MaxValue;
            enter = float.MinValue;
            Slab(o.x, d.x, c.x, h.x, ref enter, ref exit);
            Slab(o.y, d.y, c.y, h.y, ref enter, ref exit);
            Slab(o.z, d.z, c.z, h.z, ref enter, ref exit);
            return enter > 0f && enter <= exit;
        }

        static void Slab(float o, float d, float c, float h, ref float enter, ref float exit)
        {
            if (d == 0f) { if (Math.Abs(o - c) > h) exit = float.MinValue; return; }
            float t1 = (c - h - o) / d, t2 = (c + h - o) / d;
            enter = Math.Max(enter, Math.Min(t1, t2));
            exit = Math.Min(exit, Math.Max(t1, t2));
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// These values are only stored. No physics step moves or turns the body as Unity's would.
        /// </summary>
        public Vector3 velocity, angularVelocity;
        public Vector3 position => transform.position;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Rigidbody rigidbody => collider.GetComponentInParent<Rigidbody>();
    }

    public static class Physics
    {
        /// <summary>
        /// layerMask and query are ignored, so every collider can be hit, triggers included.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.Hit(origin, direction, out float t) && t <= maxDistance) hits.Add(new RaycastHit { collider = c, distance = t });
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = RaycastAll(origin, direction, maxDistance, layerMask, query).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// Returns the first Camera found. Unity's Camera.main is the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = new Quaternion { yaw = -transform.rotation.yaw } * (position - transform.position);
            float h = 2f * p.z * MathF.Tan(fieldOfView * MathF.PI / 360f);
            return new(0.5f + p.x / (h * Screen.width / Screen.height), 0.5f + p.y / h, p.z);
        }
    }

    /// <summary>
    /// Any name gives a new Shader, while Unity returns null for a shader it cannot find.
    /// </summary>
    public class Shader { public static Shader Find(string name) => new(); }
    public class Material { public Texture mainTexture; public Material(Shader shader) { } }

    public class Renderer : Component
    {
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public class Texture : Object { public int width, height; }

    public class Texture2D : Texture
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                // The image is decoded only for its width and height; no pixels are kept in tex.
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
    public class RectTransform : Transform { public Vector2 anchorMin, anchorMax, offsetMin, offsetMax; }

    public enum AudioType { UNKNOWN, OGGVORBIS = 14 }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public class AudioClip : Object { public float length { get; internal set; } }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, reverbZoneMix = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool ignoreListenerPause;
        float end = -1f;
        /// <summary>
        /// No sound is produced. Play records when the clip would end, clip.length / pitch from
        /// now, and isPlaying compares the clock with that.
        /// </summary>
        public void Play() => end = Time.time + clip.length / pitch;
        public void Stop() => end = -1f;
        public bool isPlaying => Time.time < end;
    }
}

namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture;
        public bool raycastTarget = true;
        public Rect uvRect = new(0, 0, 1, 1);
        /// <summary>
        /// This RectTransform belongs to no GameObject, unlike Unity, where it is the image
        /// object's own transform.
        /// </summary>
        public RectTransform rectTransform { get; } = new();
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation { }

    // Only file:// addresses; the file is read when the request is sent.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public Result result { get; private set; }
        public string error { get; private set; }
        internal string url;
        internal byte[] data;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // The file is read in full before SendWebRequest returns, so the request is already
            // finished. In Unity it completes over later frames.
            try { data = File.ReadAllBytes(new Uri(url).LocalPath); result = Result.Success; }
            catch (Exception e) { error = e.Message; result = Result.ConnectionError; }
            return new();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            try
            {
                using var vorbis = new NVorbis.VorbisReader(new MemoryStream(www.data), true);
                // The clip holds only its length; no samples are loaded.
                return new AudioClip { length = (float)vorbis.TotalTime.TotalSeconds };
            }
            catch (Exception) { return null; }
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public class NavMeshPath { public NavMeshPathStatus status; }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    // Walkable areas are flat boxes that the host adds; a path is complete when both ends are on one area.
    public static class NavMesh
    {
        internal static readonly List<(Vector3 centre, float sizeX, float sizeZ)> areas = new();
        public static void AddArea(Vector3 centre, float sizeX, float sizeZ) => areas.Add((centre, sizeX, sizeZ));

        static int Nearest(Vector3 p, float maxDistance, out Vector3 nearest)
        {
            int best = -1;
            nearest = p;
            for (int i = 0; i < areas.Count; i++)
            {
                var (c, x, z) = areas[i];
                var q = new Vector3(Math.Clamp(p.x, c.x - x / 2, c.x + x / 2), c.y, Math.Clamp(p.z, c.z - z / 2, c.z + z / 2));
                float distance = Vector3.Distance(p, q);
                if (distance > maxDistance) continue;
                maxDistance = distance;
                best = i;
                nearest = q;
            }
            return best;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            int area = Nearest(sourcePosition, maxDistance, out var p);
            hit = new NavMeshHit { position = p };
            return area >= 0;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // Each end must lie within 0.01 m of an area, height included. No path corners are
            // computed, and areaMask is ignored.
            int from = Nearest(sourcePosition, 0.01f, out _), to = Nearest(targetPosition, 0.01f, out _);
            path.status = from == to ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return from >= 0 && to >= 0;
        }
    }

    // Walks straight at its destination at its speed, once a frame.
    public class NavMeshAgent : Behaviour
    {
        public float speed, acceleration, angularSpeed, radius, height;
        public bool updateRotation, autoBraking;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        Vector3? destination;
        public bool isOnNavMesh => NavMesh.SamplePosition(transform.position, out _, 0.01f, -1);
        /// <summary>
        /// Always accepted. Acceleration, turning, radius, avoidance and the walkable areas never
        /// affect the walk.
        /// </summary>
        public bool SetDestination(Vector3 target) { destination = target; return true; }

        void Update()
        {
            if (destination is not Vector3 d) return;
            Vector3 way = d - transform.position;
            float step = speed * Time.deltaTime;
            transform.position = way.magnitude <= step ? d : transform.position + way.normalized * step;
        }
    }
}
