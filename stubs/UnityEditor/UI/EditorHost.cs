// Stand-in helper (not a Unity API): the editor program's own state that the shell and tests drive - open windows
// and focus, the inspectors that follow the selection, the menu table, [InitializeOnLoad] and scene repaints.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace UnityEditor.StandIn
{
    public sealed class MenuEntry
    {
        public string path;
        public int priority;
        internal MethodInfo method, validator;
    }

    public static class EditorHost
    {
        internal static readonly List<EditorWindow> s_Windows = new List<EditorWindow>();
        static readonly List<(Editor editor, VisualElement root)> s_Inspectors = new List<(Editor, VisualElement)>();

        public static IReadOnlyList<EditorWindow> OpenWindows => s_Windows.ToArray();
        // Null when no window has focus (the inspector has it after a selection).
        public static EditorWindow FocusedWindow { get; internal set; }
        public static IReadOnlyList<Editor> Inspectors => s_Inspectors.Select(i => i.editor).ToArray();

        // The element trees the user works in: the focused window's, or else those of the open inspectors.
        public static IEnumerable<VisualElement> FocusedRoots() =>
            FocusedWindow != null ? new[] { FocusedWindow.rootVisualElement } : s_Inspectors.Select(i => i.root).ToArray();

        public static T Find<T>(string name) where T : VisualElement =>
            FocusedRoots().Select(r => r.Q<T>(name)).FirstOrDefault(e => e != null);

        internal static void SetFocus(EditorWindow w)
        {
            var old = FocusedWindow;
            FocusedWindow = w;
            if (old is not null) Call(old, "OnLostFocus");
            if (w is not null) Call(w, "OnFocus");
        }

        public static void FocusInspector() => SetFocus(null);

        // Selects the object and shows its inspectors, as the Inspector window follows the selection: the
        // [CustomEditor] of its type or, for a GameObject, of each of its components. The old ones are closed.
        public static void Select(Object obj)
        {
            Selection.activeObject = obj;
            CloseInspectors();
            FocusInspector();
            if (obj == null) return;
            var targets = obj is GameObject go ? go.GetComponents<Component>().Cast<Object>() : new[] { obj };
            foreach (var t in targets.Where(t => t != null))
            {
                var editorType = EditorTypes().FirstOrDefault(p => p.attr.inspectedType == t.GetType()).type
                    ?? EditorTypes().FirstOrDefault(p => p.attr.forChildClasses && p.attr.inspectedType.IsInstanceOfType(t)).type;
                if (editorType == null) continue;
                var editor = (Editor)ScriptableObject.CreateInstance(editorType);
                editor.target = t;
                Call(editor, "OnEnable");
                VisualElement root = null;
                try { root = editor.CreateInspectorGUI(); }
                catch (Exception e) { Debug.LogException(e); }
                root ??= new IMGUIContainer(editor.OnInspectorGUI);
                s_Inspectors.Add((editor, root));
            }
        }

        public static void CloseInspectors()
        {
            var open = s_Inspectors.ToArray();
            s_Inspectors.Clear();
            foreach (var (editor, _) in open)
            {
                Call(editor, "OnDisable");
                Call(editor, "OnDestroy");
                Object.DestroyImmediate(editor);
            }
        }

        // Closes every window and inspector and clears the selection (a fresh editor, for tests).
        public static void Reset()
        {
            foreach (var w in s_Windows.ToArray()) w.Close();
            CloseInspectors();
            Selection.objects = null;
            FocusedWindow = null;
        }

        // One scene view repaint: OnSceneGUI of each open inspector; returns what the handles drew.
        public static IReadOnlyList<string> RepaintScene()
        {
            Handles.s_Drawn.Clear();
            foreach (var (editor, _) in s_Inspectors.ToArray()) Call(editor, "OnSceneGUI");
            return Handles.s_Drawn.ToArray();
        }

        static IEnumerable<Type> EditorAssemblyTypes() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEditor"))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } });

        static IEnumerable<(Type type, CustomEditor attr)> EditorTypes() =>
            EditorAssemblyTypes().Where(t => typeof(Editor).IsAssignableFrom(t))
                .SelectMany(t => t.GetCustomAttributes<CustomEditor>().Select(a => (t, a)));

        // Every [MenuItem] of the loaded editor assemblies, by priority then path.
        public static IReadOnlyList<MenuEntry> Menus()
        {
            var map = new Dictionary<string, MenuEntry>();
            foreach (var m in EditorAssemblyTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                foreach (var a in m.GetCustomAttributes<MenuItem>())
                {
                    if (!map.TryGetValue(a.menuItem, out var e)) map[a.menuItem] = e = new MenuEntry { path = a.menuItem, priority = a.priority };
                    if (a.validate) e.validator = m;
                    else { e.method = m; e.priority = a.priority; }
                }
            return map.Values.Where(e => e.method != null).OrderBy(e => e.priority).ThenBy(e => e.path, StringComparer.Ordinal).ToArray();
        }

        public static MenuEntry FindMenu(string path) => Menus().FirstOrDefault(e => e.path == path);

        // Runs the menu's validate method; true when it has none.
        public static bool Validate(MenuEntry entry) => entry.validator == null || Invoke(entry.validator, null) is true;

        // Runs the static constructor of each [InitializeOnLoad] class of the loaded editor assemblies.
        public static void RunInitializeOnLoad()
        {
            foreach (var t in EditorAssemblyTypes().Where(t => t.IsDefined(typeof(InitializeOnLoadAttribute))))
            {
                try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); }
                catch (TypeInitializationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        // Calls a parameterless instance method the object's class declares (any access), as Unity calls its messages.
        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { Invoke(m, target); return; }
            }
        }

        internal static object Invoke(MethodInfo m, object target)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
    }
}
