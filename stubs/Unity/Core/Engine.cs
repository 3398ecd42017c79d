// Stand-in for Unity: inspector attributes, Debug, Application, PlayerPrefs, JsonUtility, Gizmos, Input, Cursor,
// Camera and the small engine components the code holds (Renderer, Material, textures, Light, Rigidbody2D, Animator).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public sealed class SerializeField : Attribute { }
    public sealed class SerializeReference : Attribute { }
    public sealed class HideInInspector : Attribute { }
    public class PropertyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : PropertyAttribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : PropertyAttribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MultilineAttribute : PropertyAttribute { public MultilineAttribute() { } public MultilineAttribute(int lines) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : PropertyAttribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>
        /// Only the UNITY_EDITOR variable decides this here, while Unity also returns true in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => Application.isEditor;
        private static void Write(string level, object message)
        {
            string line = level == null ? $"{message}" : $"{level}: {message}";
            lock (Console.Out) Console.Out.WriteLine(line);
        }
        public static void Log(object message) => Write(null, message);
        /// <summary>
        /// The context object is dropped here, while Unity uses it to select the object in the
        /// editor's console.
        /// </summary>
        public static void Log(object message, Object context) => Write(null, message);
        public static void LogFormat(string format, params object[] args) => Write(null, string.Format(format, args));
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogErrorFormat(string format, params object[] args) => Write("Error", string.Format(format, args));
        public static void LogException(Exception e) => Write("Exception", e);
        public static void LogException(Exception e, Object context) => Write("Exception", e);
        public static void Assert(bool condition, object message = null) { if (!condition) Write("Assertion failed", message); }
        /// <summary>
        /// Both draw nothing here, while Unity draws the line in the scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
    }

    public enum RuntimePlatform { WindowsPlayer, WindowsEditor, LinuxPlayer, LinuxEditor }

    public static class Application
    {
        private static string Folder(string sub)
        {
            string root = Environment.GetEnvironmentVariable("UNITY_DATA");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(AppContext.BaseDirectory, "UnityData");
            string path = sub == null ? root : Path.Combine(root, sub);
            Directory.CreateDirectory(path);
            return path;
        }
        public static bool isEditor => Environment.GetEnvironmentVariable("UNITY_EDITOR") == "1";
        /// <summary>
        /// Always true here, while Unity returns false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Program";
        public static string companyName { get; set; } = "";
        public static RuntimePlatform platform => isEditor ? RuntimePlatform.LinuxEditor : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// This is the program's base folder here, not Unity's Assets or data folder.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath => Folder(null);
        public static string temporaryCachePath => Folder("Temp");
        public static event Action quitting;
        public static void Quit() { Quit(0); }
        public static void Quit(int exitCode)
        {
            Debug.Log($"Application.Quit({exitCode})");
            PlayerLoop.Quit();
            quitting?.Invoke();
            PlayerPrefs.Save();
        }
        // Opening a browser is the desktop's part: the address is logged.
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    // Saved as a JSON file in the UNITY_DATA folder.
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        private static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();
                return values;
            }
        }
        /// <summary>
        /// Every change is written to the file at once here, while Unity writes PlayerPrefs only on
        /// Save or on quitting.
        /// </summary>
        private static void Set(string key, object v) { Values[key] = v; Save(); }
        public static void SetInt(string key, int value) => Set(key, (long)value);
        public static void SetFloat(string key, float value) => Set(key, (double)value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is double d ? (float)d : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { Values.Remove(key); Save(); }
        public static void DeleteAll() { Values.Clear(); Save(); }
        public static void Save() { if (values != null) File.WriteAllText(FilePath, JsonConvert.SerializeObject(values)); }
        /// <summary>Forgets the cached values so the next read loads the file again (a new run of the player).</summary>
        public static void Reload() { values = null; }
    }

    // Serializes what Unity serializes: public fields and [SerializeField] fields, not properties.
    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also handles dictionaries and top-level arrays here, which Unity's
        /// JsonUtility cannot serialize.
        /// </summary>
        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.Name.Contains("k__BackingField")) list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
        public static object FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type, settings);
        public static void FromJsonOverwrite(string json, object target) => JsonConvert.PopulateObject(json, target, settings);
    }

    // Gizmos are drawn by the editor's renderer; there is none here.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    // The legacy input manager: the mouse position is whatever the start sets.
    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class Screen
    {
        /// <summary>
        /// Both are settable here, while Unity's Screen.width and Screen.height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any camera found qualifies here, while Unity returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        // Orthographic camera looking along its forward axis: viewport (0..1, 0..1) spans the view box.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float halfH = orthographicSize, halfW = orthographicSize * aspect;
            return new Vector3(local.x / (2f * halfW) + 0.5f, local.y / (2f * halfH) + 0.5f, local.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            float halfH = orthographicSize, halfW = orthographicSize * aspect;
            return transform.TransformPoint(new Vector3((p.x - 0.5f) * 2f * halfW, (p.y - 0.5f) * 2f * halfH, p.z));
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / Screen.width, p.y / Screen.height, p.z));
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// The getter returns the same Material as sharedMaterial here, while Unity's material
        /// hands out a per-renderer copy.
        /// </summary>
        public Material material { get; set; } = new Material();
        public Material sharedMaterial { get => material; set => material = value; }
    }
    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
        public Material() { }
        public Material(Material source) { color = source.color; }
    }
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }
    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        /// <summary>
        /// Out-of-range coordinates are clamped here, while Unity applies the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) =>
            pixels.Length == 0 ? Color.clear : pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void Apply() { }
    }
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }
    public class Sprite : Object { public Rect rect { get; set; } }
    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public enum ForceMode2D { Force, Impulse }
    public class Rigidbody2D : Component
    {
        public bool isKinematic { get; set; }
        public bool useFullKinematicContacts { get; set; }
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        // Forces change the velocities directly (one physics step, unit mass); there is no physics engine.
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) =>
            velocity += mode == ForceMode2D.Impulse ? force / mass : force * Time.fixedDeltaTime / mass;
        /// <summary>
        /// The torque is divided by mass here, while Unity uses the body's inertia.
        /// </summary>
        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force) =>
            angularVelocity += (mode == ForceMode2D.Impulse ? torque : torque * Time.fixedDeltaTime) / mass * Mathf.Rad2Deg;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public string currentState { get; private set; }
        public void Play(string stateName) => Play(stateName, -1, 0f);
        /// <summary>
        /// Only the state name is recorded, and the parameters below are only stored, so a trigger
        /// stays set because no state machine ever consumes it.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime = 0f) { currentState = stateName; }
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && (bool)v;
        public void SetTrigger(string name) => parameters[name] = true;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public void SetInteger(string name, int value) => parameters[name] = value;
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}
