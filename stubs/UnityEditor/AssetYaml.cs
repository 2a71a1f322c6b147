// Stands in for Unity's text serialization of ScriptableObject assets (.asset YAML): a MonoBehaviour block whose
// m_EditorClassIdentifier names the type, then one "  Field: value" line per serialized field.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityEditor
{
    internal static class AssetYaml
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(ScriptableObject so)
        {
            Type t = so.GetType();
            string id = $"{t.Assembly.GetName().Name}::{t.FullName}";
            // The script guid here is an MD5 of the assembly and type name, whereas Unity takes a
            // script's guid from its .meta file.
            string guid = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
            var sb = new StringBuilder("%YAML 1.1\n%TAG !u! tag:unity3d.com,2011:\n--- !u!114 &11400000\nMonoBehaviour:\n  m_ObjectHideFlags: 0\n");
            sb.Append($"  m_Script: {{fileID: 11500000, guid: {guid}, type: 3}}\n  m_Name: {Quote(so.name)}\n  m_EditorClassIdentifier: {id}\n");
            foreach (FieldInfo f in Fields(t)) sb.Append($"  {f.Name}:{Value(f.GetValue(so))}\n");
            return sb.ToString();
        }

        public static Type TypeOf(string text)
        {
            // The type is found from m_EditorClassIdentifier, not by resolving the m_Script guid
            // as Unity does, so text without that line gives null.
            Match m = Regex.Match(text, @"^  m_EditorClassIdentifier: (\S+)::(\S+)\s*$", RegexOptions.Multiline);
            if (!m.Success) return null;
            string asm = m.Groups[1].Value, name = m.Groups[2].Value;
            return Type.GetType($"{name}, {asm}") ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(x => x != null);
        }

        public static ScriptableObject Read(string text)
        {
            Type t = TypeOf(text);
            if (t == null || !typeof(ScriptableObject).IsAssignableFrom(t)) return null;
            var values = new Dictionary<string, string>();
            foreach (string line in text.Split('\n').SkipWhile(l => !l.StartsWith("MonoBehaviour:")).Skip(1))
            {
                Match m = Regex.Match(line.TrimEnd('\r'), @"^  (\w+):(.*)$");
                if (m.Success) values[m.Groups[1].Value] = m.Groups[2].Value.Trim();
            }
            ScriptableObject so = ScriptableObject.CreateInstance(t);
            foreach (FieldInfo f in Fields(t))
                if (values.TryGetValue(f.Name, out string v) && Parse(v, f.FieldType, out object o)) f.SetValue(so, o);
            return so;
        }

        // The fields Unity serializes: public or [SerializeField], not static, const or [NonSerialized]; base class first.
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (Type b = t; b != null && b != typeof(ScriptableObject); b = b.BaseType) chain.Insert(0, b);
            return chain.SelectMany(b => b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && Writable(f.FieldType));
        }

        /// <summary>
        /// Only strings, primitives, enums and structs whose public fields are all floats are
        /// written or read; Unity also serializes arrays, lists, serializable classes and object
        /// references, which this stub leaves out.
        /// </summary>
        static bool Writable(Type t) => t == typeof(string) || t.IsPrimitive || t.IsEnum || IsFloatStruct(t);
        static bool IsFloatStruct(Type t) => t.IsValueType && !t.IsPrimitive && !t.IsEnum &&
            t.GetFields(BindingFlags.Instance | BindingFlags.Public).Length > 0 && t.GetFields(BindingFlags.Instance | BindingFlags.Public).All(f => f.FieldType == typeof(float));

        static string Value(object v) => v switch
        {
            null => "",
            string s => s == "" ? "" : " " + Quote(s),
            bool b => b ? " 1" : " 0",
            Enum e => " " + Convert.ToInt64(e, Inv).ToString(Inv),
            float f => " " + f.ToString("R", Inv),
            double d => " " + d.ToString("R", Inv),
            IConvertible c when v.GetType().IsPrimitive => " " + c.ToString(Inv),
            _ => " {" + string.Join(", ", v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f => $"{f.Name}: {((float)f.GetValue(v)).ToString("R", Inv)}")) + "}",
        };

        static string Quote(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            bool plain = s.Trim() == s && !s.Any(c => c < ' ' || c == '"') && "-?:,[]{}#&*!|>'%@`".IndexOf(s[0]) < 0 &&
                         !s.Contains(": ") && !s.Contains(" #") && !s.EndsWith(":");
            if (plain) return s;
            var sb = new StringBuilder("\"");
            foreach (char c in s)
                sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ when c < ' ' => $"\\x{(int)c:x2}", _ => c.ToString() });
            return sb.Append('"').ToString();
        }

        static string Unquote(string v)
        {
            if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'') return v[1..^1].Replace("''", "'");
            if (v.Length < 2 || v[0] != '"' || v[^1] != '"') return v;
            var sb = new StringBuilder();
            for (int i = 1; i < v.Length - 1; i++)
            {
                if (v[i] != '\\') { sb.Append(v[i]); continue; }
                char c = v[++i];
                if (c == 'x') { sb.Append((char)Convert.ToInt32(v.Substring(i + 1, 2), 16)); i += 2; }
                else if (c == 'u') { sb.Append((char)Convert.ToInt32(v.Substring(i + 1, 4), 16)); i += 4; }
                else sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '0' => '\0', _ => c });
            }
            return sb.ToString();
        }

        static bool Parse(string v, Type t, out object o)
        {
            o = null;
            try
            {
                if (t == typeof(string)) o = Unquote(v);
                else if (t == typeof(bool)) o = v != "0" && v != "" && !v.Equals("false", StringComparison.OrdinalIgnoreCase);
                else if (t.IsEnum) o = Enum.ToObject(t, long.Parse(v, Inv));
                else if (t.IsPrimitive) o = Convert.ChangeType(v, t, Inv);
                else
                {
                    o = Activator.CreateInstance(t);
                    foreach (Match m in Regex.Matches(v, @"(\w+):\s*([^,}\s]+)"))
                        t.GetField(m.Groups[1].Value)?.SetValue(o, float.Parse(m.Groups[2].Value, Inv));
                }
                return true;
            }
            catch (FormatException) { return false; }
        }
    }
}
