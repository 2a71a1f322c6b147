// Stand-in for UnityEditor.EditorWindow: one instance per type, CreateGUI run once when shown, focus moves
// between windows (OnLostFocus/OnFocus), Close runs OnDestroy. Nothing is drawn; the shell lists windows.
using System.Linq;
using UnityEditor.StandIn;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityEditor
{
    public class EditorWindow : ScriptableObject
    {
        VisualElement m_Root;
        internal bool m_Closed;

        public VisualElement rootVisualElement => m_Root ??= new VisualElement { name = "rootVisualElement" };
        public GUIContent titleContent { get; set; }
        public Vector2 minSize { get; set; }
        public Vector2 maxSize { get; set; }

        // Focuses the open window of type T, or opens one (its CreateGUI runs then).
        public static T GetWindow<T>() where T : EditorWindow
        {
            var w = EditorHost.s_Windows.OfType<T>().FirstOrDefault();
            if (w != null)
            {
                w.Focus();
                return w;
            }
            w = CreateInstance<T>();
            w.titleContent = new GUIContent(typeof(T).Name);
            w.Show();
            return w;
        }

        public void Show()
        {
            if (m_Closed || EditorHost.s_Windows.Contains(this)) return;
            EditorHost.s_Windows.Add(this);
            Focus();
            EditorHost.Call(this, "CreateGUI");
        }

        public void Focus()
        {
            if (m_Closed || ReferenceEquals(EditorHost.FocusedWindow, this)) return;
            EditorHost.SetFocus(this);
        }

        // OnLostFocus first if this window had focus, then OnDestroy; focus goes to the last opened window.
        public void Close()
        {
            if (m_Closed) return;
            m_Closed = true;
            if (ReferenceEquals(EditorHost.FocusedWindow, this))
            {
                EditorHost.FocusedWindow = null;
                EditorHost.Call(this, "OnLostFocus");
            }
            EditorHost.s_Windows.Remove(this);
            EditorHost.Call(this, "OnDisable");
            EditorHost.Call(this, "OnDestroy");
            DestroyImmediate(this);
            if (EditorHost.FocusedWindow == null && EditorHost.s_Windows.Count > 0) EditorHost.s_Windows[^1].Focus();
        }
    }
}
