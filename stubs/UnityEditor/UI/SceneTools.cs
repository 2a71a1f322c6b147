// Stand-in for the scene view side of UnityEditor (SceneView, Handles, HandleUtility, Tools, Undo) and the IMGUI
// helpers (EditorGUI change checks, EditorGUIUtility, EditorStyles). Nothing is drawn: handles return the values
// they were given, and what they would draw is noted as text for the shell's "scene" command.
using System.Collections.Generic;
using System.Globalization;
using UnityEditor.StandIn;
using UnityEngine;

namespace UnityEditor
{
    public class SceneView : EditorWindow
    {
        // The repaint runs later on the editor's main thread, as the scene view redraws on its next update.
        public static void RepaintAll()
        {
            var ctx = System.Threading.SynchronizationContext.Current;
            if (ctx != null) ctx.Post(_ => EditorHost.RepaintScene(), null);
            else EditorHost.RepaintScene();
        }
    }

    public static class Tools
    {
        public static bool hidden { get; set; }
    }

    public static class Undo
    {
        public static void RecordObject(Object objectToUndo, string name) { }
    }

    public static class Handles
    {
        internal static readonly List<string> s_Drawn = new List<string>();
        static int s_ControlId;
        public delegate void CapFunction(int controlID, Vector3 position, Quaternion rotation, float size, EventType eventType);
        public static Color color { get; set; } = new Color(1, 1, 1, 1);

        internal static string F(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);

        // No pointer drags the handle, so it stays where it was given.
        public static Vector3 PositionHandle(Vector3 position, Quaternion rotation)
        {
            s_Drawn.Add($"PositionHandle at {F(position)}");
            return position;
        }

        public static void Label(Vector3 position, string text, GUIStyle style) => s_Drawn.Add($"Label \"{text}\" at {F(position)}");

        public static void DrawDottedLine(Vector3 p1, Vector3 p2, float screenSpaceSize) => s_Drawn.Add($"DottedLine {F(p1)} -> {F(p2)}");

        public static Vector3 Slider(Vector3 position, Vector3 direction, float size, CapFunction capFunction, float snap)
        {
            s_Drawn.Add($"Slider at {F(position)} along {F(direction)} size {size.ToString("0.###", CultureInfo.InvariantCulture)}");
            capFunction?.Invoke(++s_ControlId, position, Quaternion.identity, size, EventType.Repaint);
            return position;
        }
    }

    public static class HandleUtility
    {
        // Handle sizes are screen-relative; with no scene camera every handle has unit size.
        public static float GetHandleSize(Vector3 position) => 1f;
        public static void AddControl(int controlId, float distance) { }
        // There is no pointer, so it is never near any handle.
        public static float DistanceToCone(Vector3 position, Quaternion rotation, float size) => float.PositiveInfinity;
    }

    public static class EditorGUI
    {
        static readonly Stack<bool> s_Changed = new Stack<bool>();
        internal static bool changed;
        public static void BeginChangeCheck() { s_Changed.Push(changed); changed = false; }
        public static bool EndChangeCheck()
        {
            var c = changed;
            changed = (s_Changed.Count > 0 && s_Changed.Pop()) || c;
            return c;
        }
    }

    public static class EditorGUIUtility
    {
        // The width of the inspector the stand-in lays out for (it draws nothing).
        public static float currentViewWidth => 400f;
    }

    public static class EditorStyles
    {
        public static GUIStyle boldLabel { get; } = new GUIStyle("BoldLabel");
    }
}
