// Stand-in for Unity's UI Toolkit element tree (UnityEngine.UIElements): a plain tree of elements with
// names, values, enabled state and display style, and change events; no layout and no rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum SelectionType { None, Single, Multiple }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleEnum(T v) { value = v; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && this == s;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    /// <summary>
    /// Only display is modelled here; Unity's IStyle carries the full set of inline style
    /// properties.
    /// </summary>
    public interface IStyle { StyleEnum<DisplayStyle> display { get; set; } }
    class InlineStyle : IStyle { public StyleEnum<DisplayStyle> display { get; set; } }

    public delegate void EventCallback<in TEvent>(TEvent evt);

    public class ChangeEvent<T>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        /// <summary>
        /// This always allocates a new event, whereas Unity's GetPooled takes one from an event
        /// pool.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public class VisualElement
    {
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<Delegate> m_Callbacks = new List<Delegate>();
        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style { get; } = new InlineStyle();
        public object userData { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public int childCount => m_Children.Count;
        public VisualElement this[int index] => m_Children[index];
        public IEnumerable<VisualElement> Children() => m_Children.ToArray();

        public void SetEnabled(bool value) => enabledSelf = value;
        public void Add(VisualElement child) => Insert(m_Children.Count, child);
        public void Insert(int index, VisualElement child)
        {
            child.parent?.Remove(child);
            m_Children.Insert(index, child);
            child.parent = this;
        }
        public void Remove(VisualElement child)
        {
            if (m_Children.Remove(child)) child.parent = null;
        }
        public void RemoveFromHierarchy() => parent?.Remove(this);
        public void Clear()
        {
            foreach (var c in m_Children) c.parent = null;
            m_Children.Clear();
        }

        // The first element of type T (this one included) whose name matches, depth first.
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T t && (name == null || this.name == name)) return t;
            foreach (var c in m_Children)
            {
                var r = c.Q<T>(name);
                if (r != null) return r;
            }
            return null;
        }
        public VisualElement Q(string name = null) => Q<VisualElement>(name);

        /// <summary>
        /// Registering the same callback twice adds it twice here, so it runs twice; Unity ignores
        /// a callback that is already registered.
        /// </summary>
        public void RegisterCallback<TEvent>(EventCallback<TEvent> callback) => m_Callbacks.Add(callback);
        public void UnregisterCallback<TEvent>(EventCallback<TEvent> callback) => m_Callbacks.Remove(callback);
        /// <summary>
        /// Only this element's own callbacks run, at once, with no propagation through parent
        /// elements, unlike Unity's dispatch, which sends events such as ChangeEvent up the
        /// hierarchy.
        /// </summary>
        protected void SendEvent<TEvent>(TEvent evt)
        {
            foreach (var cb in m_Callbacks.ToArray())
                if (cb is EventCallback<TEvent> e) e(evt);
        }
    }

    public class TemplateContainer : VisualElement { }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }
        internal void Click() => clicked?.Invoke();
    }

    // Runs its IMGUI handler when the stand-in repaints it and keeps what the handler drew, one line each.
    public class IMGUIContainer : VisualElement
    {
        [ThreadStatic] internal static List<string> s_Drawing;
        public Action onGUIHandler { get; set; }
        internal List<string> drawn = new List<string>();
        public IMGUIContainer() { }
        public IMGUIContainer(Action onGUIHandler) { this.onGUIHandler = onGUIHandler; }
        internal void Repaint()
        {
            var outer = s_Drawing;
            s_Drawing = new List<string>();
            try { onGUIHandler?.Invoke(); drawn = s_Drawing; }
            finally { s_Drawing = outer; }
        }
    }
}
