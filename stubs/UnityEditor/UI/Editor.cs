// Stand-in for UnityEditor.Editor, CustomEditorAttribute, SerializedObject and SerializedProperty: an inspector
// for a target object; a SerializedObject holds copies of the target's serialized fields and writes the changed
// ones back (marking the target dirty) on ApplyModifiedProperties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CustomEditor : Attribute
    {
        internal readonly Type inspectedType;
        internal readonly bool forChildClasses;
        public CustomEditor(Type inspectedType) { this.inspectedType = inspectedType; }
        public CustomEditor(Type inspectedType, bool editorForChildClasses) : this(inspectedType) { forChildClasses = editorForChildClasses; }
    }

    public class Editor : ScriptableObject
    {
        public Object target { get; set; }
        public virtual VisualElement CreateInspectorGUI() => null;
        public virtual void OnInspectorGUI() { }
    }

    public class SerializedObject
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly HashSet<string> modified = new HashSet<string>();
        public Object targetObject { get; }

        public SerializedObject(Object obj) { targetObject = obj; Update(); }

        /// <summary>
        /// Private [SerializeField] fields declared in base classes are not returned by this
        /// reflection call, and readonly fields and fields of types Unity cannot serialize are
        /// kept, unlike Unity's serialized properties.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Type t) =>
            t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))));

        internal FieldInfo Field(string name) => Fields(targetObject.GetType()).FirstOrDefault(f => f.Name == name);

        public void Update()
        {
            values.Clear();
            modified.Clear();
            foreach (var f in Fields(targetObject.GetType())) values[f.Name] = f.GetValue(targetObject);
        }

        /// <summary>
        /// Only top-level field names resolve here; nested paths such as struct members or array
        /// elements give null, although Unity resolves them.
        /// </summary>
        public SerializedProperty FindProperty(string propertyPath) =>
            values.ContainsKey(propertyPath) ? new SerializedProperty(this, propertyPath) : null;

        public bool ApplyModifiedProperties()
        {
            if (modified.Count == 0) return false;
            foreach (var name in modified) Field(name).SetValue(targetObject, values[name]);
            modified.Clear();
            EditorUtility.SetDirty(targetObject);
            return true;
        }
    }

    public class SerializedProperty
    {
        readonly SerializedObject m_Owner;
        public SerializedObject serializedObject => m_Owner;
        public string name { get; }
        public string propertyPath => name;
        internal SerializedProperty(SerializedObject owner, string name) { m_Owner = owner; this.name = name; }

        internal Type type => m_Owner.Field(name).FieldType;
        internal object boxedValue
        {
            get => m_Owner.values[name];
            set { m_Owner.values[name] = value; m_Owner.modified.Add(name); }
        }

        public string stringValue { get => (string)boxedValue; set => boxedValue = value; }
        public bool boolValue { get => (bool)boxedValue; set => boxedValue = value; }
        public int intValue
        {
            get => Convert.ToInt32(boxedValue);
            set => boxedValue = type.IsEnum ? Enum.ToObject(type, value) : value;
        }
        public Vector3 vector3Value { get => (Vector3)boxedValue; set => boxedValue = value; }

        // The index of the value among the enum's members in declaration order.
        public int enumValueIndex
        {
            get => Array.IndexOf(EnumValues(), boxedValue);
            set { var all = EnumValues(); if (value >= 0 && value < all.Length) boxedValue = all[value]; }
        }
        object[] EnumValues() => type.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => f.GetValue(null)).ToArray();
    }
}
