// Stand-in for the Unity engine (not Unity's code): PlayerPrefs kept in a JSON text file that survives runs,
// JsonUtility over public and [SerializeField] fields, Debug logging to standard output, and the
// inspector/runtime attributes the game's scripts carry. Written from Unity's documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    /// <summary>
    /// Only the one-type constructor exists in this stub, unlike Unity, which also offers
    /// constructors taking two or three required component types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4,
    }

    /// <summary>
    /// [RuntimeInitializeOnLoadMethod] without an argument does not compile against this stub,
    /// unlike Unity, whose parameterless constructor defaults to AfterSceneLoad.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; private set; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    /// <summary>
    /// Output goes to standard output instead of Unity's console and log file, and only Log and
    /// LogWarning exist here, with a warning marked by nothing more than a "Warning: " prefix on
    /// the same stream.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) { Console.Out.WriteLine(Text(message)); }
        public static void LogWarning(object message) { Console.Out.WriteLine("Warning: " + Text(message)); }
        private static string Text(object message) { return message == null ? "Null" : message.ToString(); }
    }

    public static class PlayerPrefs
    {
        // Values are boxed int, float or string; the box's type is the key's type.
        private static Dictionary<string, object> values;
        private static string filePath;

        /// <summary>
        /// Unity's PlayerPrefs has no such property. Setting it here, even to the same path, drops
        /// the cached values and reloads them from that file. A null or empty value falls back to
        /// the UNITY_PLAYERPREFS_PATH variable or the local application data folder.
        /// </summary>
        public static string FilePath
        {
            get { return filePath ?? (filePath = DefaultPath()); }
            set { filePath = string.IsNullOrEmpty(value) ? null : value; values = null; Load(); }
        }

        private static string DefaultPath()
        {
            string env = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS_PATH");
            if (!string.IsNullOrEmpty(env)) return env;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "GobboDefense", "PlayerPrefs.txt");
        }

        private static Dictionary<string, object> Load()
        {
            if (values != null) return values;
            values = new Dictionary<string, object>();
            string path = FilePath;
            try
            {
                if (!File.Exists(path)) return values;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8)))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return values;
                    foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                    {
                        if (p.Value.ValueKind != JsonValueKind.Object
                            || !p.Value.TryGetProperty("type", out JsonElement t) || t.ValueKind != JsonValueKind.String
                            || !p.Value.TryGetProperty("value", out JsonElement v)) continue;
                        switch (t.GetString())
                        {
                            case "int":
                                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i)) values[p.Name] = i;
                                break;
                            case "float":
                                if (v.ValueKind == JsonValueKind.Number && v.TryGetSingle(out float f)) values[p.Name] = f;
                                else if (v.ValueKind == JsonValueKind.String && float.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) values[p.Name] = f;
                                break;
                            case "string":
                                if (v.ValueKind == JsonValueKind.String) values[p.Name] = v.GetString();
                                break;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                Console.Error.WriteLine("PlayerPrefs: could not read " + path + ": " + e.Message);
            }
            return values;
        }

        private static void Write()
        {
            Dictionary<string, object> data = Load();
            string path = FilePath;
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var buffer = new MemoryStream();
                using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    w.WriteStartObject();
                    foreach (KeyValuePair<string, object> kv in data)
                    {
                        w.WriteStartObject(kv.Key);
                        if (kv.Value is int i) { w.WriteString("type", "int"); w.WriteNumber("value", i); }
                        else if (kv.Value is float f)
                        {
                            w.WriteString("type", "float");
                            if (float.IsFinite(f)) { w.WritePropertyName("value"); w.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture)); }
                            else w.WriteString("value", f.ToString("R", CultureInfo.InvariantCulture));
                        }
                        else { w.WriteString("type", "string"); w.WriteString("value", (string)kv.Value); }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, buffer.ToArray());
                File.Move(tmp, path, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("PlayerPrefs: could not write " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Every set, and likewise DeleteKey and DeleteAll, rewrites the whole file at once,
        /// whereas Unity keeps changes in memory and writes them on Save or when the application
        /// quits.
        /// </summary>
        private static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            Load()[key] = value;
            Write();
        }

        private static bool TryGet<T>(string key, out T value)
        {
            if (key != null && Load().TryGetValue(key, out object o) && o is T t) { value = t; return true; }
            value = default(T);
            return false;
        }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }

        public static int GetInt(string key, int defaultValue) { return TryGet(key, out int v) ? v : defaultValue; }
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static float GetFloat(string key, float defaultValue) { return TryGet(key, out float v) ? v : defaultValue; }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static string GetString(string key, string defaultValue) { return TryGet(key, out string v) ? v : defaultValue; }
        public static string GetString(string key) { return GetString(key, ""); }

        public static bool HasKey(string key) { return key != null && Load().ContainsKey(key); }

        public static void DeleteKey(string key)
        {
            if (key != null && Load().Remove(key)) Write();
        }

        public static void DeleteAll()
        {
            Load().Clear();
            Write();
        }

        /// <summary>
        /// Because every change is already on disk, this only writes the same contents again.
        /// </summary>
        public static void Save() { Write(); }
    }

    /// <summary>
    /// Unlike Unity's JsonUtility, there is no FromJsonOverwrite here, so a type deriving from
    /// UnityEngine.Object cannot be filled from JSON at all; FromJson rejects it.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            var buffer = new MemoryStream();
            using (var w = new Utf8JsonWriter(buffer, options)) WriteObject(w, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default(T) : (T)result;
        }

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return null;
            if (type.IsPrimitive || type.IsEnum || type.IsArray || type.IsAbstract || type.IsInterface || type == typeof(string) || IsEngineObject(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                object target = CreateDefault(type);
                ReadObject(doc.RootElement, target, type, 0);
                return target;
            }
        }

        // Fields Unity serializes: instance fields that are public or [SerializeField], not readonly/const/[NonSerialized].
        // Base class fields come first; fields declared by the engine's own classes are left out.
        private static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                if (t.IsValueType || !IsEngineNamespace(t.Namespace)) chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (!IsSupported(f.FieldType, true)) continue;
                    list.Add(f);
                }
            FieldInfo[] result = list.ToArray();
            fieldCache[type] = result;
            return result;
        }

        private static bool IsEngineNamespace(string ns)
        {
            return ns != null && (ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal) || ns == "TMPro");
        }

        private static bool IsEngineObject(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (t.FullName == "UnityEngine.Object") return true;
            return false;
        }

        private static bool IsScalar(Type t)
        {
            return t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) || t == typeof(string) || t.IsEnum;
        }

        private static bool IsComposite(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t.IsArray || t.IsAbstract || t.IsInterface || t.IsPointer || t == typeof(string)) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return false;
            if (typeof(Delegate).IsAssignableFrom(t) || IsEngineObject(t) || t.Assembly == typeof(object).Assembly) return false;
            if (t.IsValueType && IsEngineNamespace(t.Namespace)) return true; // Vector2, Vector3, Color ...
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        private static bool IsSupported(Type t, bool allowCollection)
        {
            if (IsScalar(t) || IsComposite(t)) return true;
            Type e = allowCollection ? ElementType(t) : null;
            return e != null && IsSupported(e, false);
        }

        private static object CreateDefault(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        private static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(type))
            {
                if (depth >= MaxDepth && !IsScalar(f.FieldType)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object value, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (t == typeof(float)) { WriteReal(w, (float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { WriteReal(w, (double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)value); return; }
            if (t.IsEnum)
            {
                if (Enum.GetUnderlyingType(t) == typeof(ulong)) w.WriteNumberValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                else w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            Type e = ElementType(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (value != null)
                    foreach (object item in (IEnumerable)value) WriteValue(w, item, e, depth);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, value ?? CreateDefault(t), t, depth);
        }

        private static void WriteReal(Utf8JsonWriter w, double v, string text)
        {
            if (double.IsFinite(v)) w.WriteRawValue(text, true);
            else w.WriteStringValue(text); // NaN / Infinity / -Infinity, which JSON numbers cannot hold
        }

        private static void ReadObject(JsonElement el, object target, Type type, int depth)
        {
            foreach (FieldInfo f in Fields(type))
            {
                if (depth >= MaxDepth && !IsScalar(f.FieldType)) continue;
                if (!el.TryGetProperty(f.Name, out JsonElement v)) continue;
                if (TryRead(v, f.FieldType, f.GetValue(target), depth + 1, out object result)) f.SetValue(target, result);
            }
        }

        private static bool TryRead(JsonElement v, Type t, object current, int depth, out object result)
        {
            result = null;
            if (t == typeof(string))
            {
                if (v.ValueKind == JsonValueKind.String) { result = v.GetString(); return true; }
                if (v.ValueKind == JsonValueKind.Null) { result = ""; return true; }
                return false;
            }
            if (t == typeof(bool))
            {
                if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { result = v.GetBoolean(); return true; }
                return false;
            }
            if (t == typeof(float) || t == typeof(double))
            {
                double d;
                if (v.ValueKind == JsonValueKind.Number)
                {
                    if (t == typeof(float)) { if (!v.TryGetSingle(out float f)) return false; result = f; return true; }
                    if (!v.TryGetDouble(out d)) return false;
                }
                else if (v.ValueKind != JsonValueKind.String || !double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
                result = t == typeof(float) ? (object)(float)d : d;
                return true;
            }
            if (t.IsEnum || t.IsPrimitive)
            {
                if (v.ValueKind != JsonValueKind.Number) return false;
                Type u = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object n;
                try
                {
                    if (u == typeof(ulong)) n = v.TryGetUInt64(out ulong ul) ? ul : (ulong)v.GetDouble();
                    else n = Convert.ChangeType(v.TryGetInt64(out long l) ? l : (long)v.GetDouble(), u, CultureInfo.InvariantCulture);
                }
                catch (OverflowException) { return false; }
                result = t.IsEnum ? Enum.ToObject(t, n) : n;
                return true;
            }
            Type e = ElementType(t);
            if (e != null)
            {
                if (v.ValueKind != JsonValueKind.Array && v.ValueKind != JsonValueKind.Null) return false;
                var items = new List<object>();
                if (v.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement item in v.EnumerateArray())
                        items.Add(TryRead(item, e, null, depth, out object r) ? r : (IsScalar(e) && e != typeof(string) ? Activator.CreateInstance(e) : e == typeof(string) ? "" : CreateDefault(e)));
                if (t.IsArray)
                {
                    Array arr = Array.CreateInstance(e, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    result = arr;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (object item in items) list.Add(item);
                    result = list;
                }
                return true;
            }
            if (v.ValueKind != JsonValueKind.Object) return false;
            object target = current ?? CreateDefault(t);
            ReadObject(v, target, t, depth);
            result = target;
            return true;
        }
    }
}
