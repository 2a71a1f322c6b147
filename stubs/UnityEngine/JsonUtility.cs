// Stand-in for Unity's JsonUtility and for the engine's field serialization rules (public or [SerializeField]
// fields, not static/readonly/[NonSerialized], of serializable types; enums as numbers), also used by
// Instantiate's field copy and by PrefabJson.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return Serialization.Write(prettyPrint, w => Serialization.WriteComposite(w, obj, 0, Serialization.InstanceIdRef));
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Unity's FromJson throws for types derived from UnityEngine.Object, such as
            // MonoBehaviour or ScriptableObject, while New here builds an instance of those too.
            var o = Serialization.New(type);
            FromJsonOverwrite(json, o);
            return o;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using var doc = Serialization.Parse(json);
            Serialization.ReadInto(doc.RootElement, objectToOverwrite, 0, null);
        }
    }

    internal static class Serialization
    {
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_fields = new ConcurrentDictionary<Type, FieldInfo[]>();
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 10;

        internal static FieldInfo[] Fields(Type type) => s_fields.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object); c = c.BaseType) chain.Insert(0, c);
            return chain.SelectMany(c => c.GetFields(Declared)).Where(f => !f.IsInitOnly && !f.IsNotSerialized
                && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType)).ToArray();
        });

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type ElementOf(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            var el = ElementOf(t);
            if (el != null) return (!t.IsArray || t.GetArrayRank() == 1) && ElementOf(el) == null && IsSerializable(el);
            return !t.IsAbstract && !t.IsGenericTypeDefinition && t.IsDefined(typeof(SerializableAttribute), false)
                && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t);
        }

        internal static string Write(bool pretty, Action<Utf8JsonWriter> body)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
                   { Indented = pretty, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                body(w);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        internal static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // JsonUtility writes an object reference as its instance id.
        internal static void InstanceIdRef(Utf8JsonWriter w, Object o)
        {
            w.WriteStartObject();
            w.WriteNumber("instanceID", o == null ? 0 : o.GetInstanceID());
            w.WriteEndObject();
        }

        internal static void WriteComposite(Utf8JsonWriter w, object obj, int depth, Action<Utf8JsonWriter, Object> objRef)
        {
            w.WriteStartObject();
            if (obj != null)
                foreach (var f in Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1, objRef);
                }
            w.WriteEndObject();
        }

        internal static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth, Action<Utf8JsonWriter, Object> objRef)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(v));
            else if (typeof(Object).IsAssignableFrom(t)) objRef(w, (Object)v);
            else if (ElementOf(t) is Type el)
            {
                w.WriteStartArray();
                if (v != null) foreach (var item in (IEnumerable)v) WriteValue(w, item, el, depth, objRef);
                w.WriteEndArray();
            }
            else if (v == null && depth < MaxDepth) WriteComposite(w, New(t), depth, objRef);
            else WriteComposite(w, depth < MaxDepth ? v : null, depth, objRef);
        }

        internal static void ReadInto(JsonElement e, object target, int depth, Func<JsonElement, Type, Object> objRef)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            foreach (var f in Fields(target.GetType()))
                if (e.TryGetProperty(f.Name, out var v))
                    f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target), depth + 1, objRef));
        }

        // Values of the wrong JSON kind leave the field as it was.
        internal static object ReadValue(JsonElement e, Type t, object existing, int depth, Func<JsonElement, Type, Object> objRef)
        {
            var k = e.ValueKind;
            try
            {
                if (t == typeof(string)) return k == JsonValueKind.String ? e.GetString() : existing;
                if (t == typeof(bool)) return k == JsonValueKind.True || k == JsonValueKind.False ? e.GetBoolean() : existing;
                if (t.IsEnum) return k == JsonValueKind.Number ? Enum.ToObject(t, e.GetInt64()) : existing;
                if (t.IsPrimitive) return k == JsonValueKind.Number ? Convert.ChangeType(e.GetDouble(), t) : existing;
            }
            catch (OverflowException) { return existing; }
            if (typeof(Object).IsAssignableFrom(t)) return objRef?.Invoke(e, t) ?? (k == JsonValueKind.Null ? null : existing);
            if (ElementOf(t) is Type el)
            {
                if (k != JsonValueKind.Array) return existing;
                var items = e.EnumerateArray().Select(x => ReadValue(x, el, el.IsValueType ? Activator.CreateInstance(el) : null, depth, objRef)).ToArray();
                if (t.IsArray) { var a = Array.CreateInstance(el, items.Length); for (int i = 0; i < items.Length; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (k != JsonValueKind.Object || depth > MaxDepth) return existing;
            var target = existing ?? New(t);
            ReadInto(e, target, depth, objRef);
            return target;
        }

        // Instantiate's copy: serialized fields only; references into the copied hierarchy point to the copies.
        // Like Unity, a serialized class needs no parameterless constructor.
        internal static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null || t.IsValueType
            ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, DeepCopy(f.GetValue(src), f.FieldType, map, 0));
        }

        static object DeepCopy(object v, Type t, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || t.IsPrimitive || t.IsEnum || t == typeof(string)) return v;
            if (v is Object o) return map.TryGetValue(o, out var r) ? r : o;
            if (ElementOf(t) is Type el)
            {
                var items = ((IEnumerable)v).Cast<object>().Select(x => DeepCopy(x, el, map, depth)).ToArray();
                if (t.IsArray) { var a = Array.CreateInstance(el, items.Length); for (int i = 0; i < items.Length; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (depth > MaxDepth) return null;
            var copy = New(t);
            foreach (var f in Fields(t)) f.SetValue(copy, DeepCopy(f.GetValue(v), f.FieldType, map, depth + 1));
            return copy;
        }
    }
}
