// Stand-in for Unity's UI Toolkit value controls (UnityEngine.UIElements): each keeps its value and
// raises ChangeEvent when the value changes (not through SetValueWithoutNotify).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement ve) return false;
            ve.RegisterCallback(callback);
            return true;
        }
        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement ve) return false;
            ve.UnregisterCallback(callback);
            return true;
        }
    }

    public class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        T m_Value;
        public string label { get; set; }
        public virtual T value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                var old = m_Value;
                SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<T>.GetPooled(old, m_Value));
            }
        }
        public virtual void SetValueWithoutNotify(T newValue) => m_Value = newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
        public TextField(string label) : this() { this.label = label; }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() { }
        public Toggle(string label) { this.label = label; }
    }

    public class DropdownField : BaseField<string>
    {
        List<string> m_Choices = new List<string>();
        public List<string> choices { get => m_Choices; set => m_Choices = value ?? new List<string>(); }
        // The index of the value among the choices; an index outside them clears the value.
        public int index
        {
            get => value == null ? -1 : m_Choices.IndexOf(value);
            set => this.value = value >= 0 && value < m_Choices.Count ? m_Choices[value] : null;
        }
    }

    public class RadioButtonGroup : BaseField<int>
    {
        List<string> m_Choices = new List<string>();
        public RadioButtonGroup() { SetValueWithoutNotify(-1); }
        public IEnumerable<string> choices { get => m_Choices; set => m_Choices = value?.ToList() ?? new List<string>(); }
    }

    // Rebuild makes one item element per entry of itemsSource with makeItem and fills it with bindItem.
    public class ListView : VisualElement
    {
        IList m_Source;
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        /// <summary>
        /// Setting selectedIndex raises no selection event in this stub, unlike Unity's ListView,
        /// which notifies its selection-changed listeners.
        /// </summary>
        public int selectedIndex { get; set; } = -1;
        public object selectedItem => m_Source != null && selectedIndex >= 0 && selectedIndex < m_Source.Count ? m_Source[selectedIndex] : null;
        public IList itemsSource
        {
            get => m_Source;
            set { m_Source = value; selectedIndex = -1; Rebuild(); }
        }

        /// <summary>
        /// Rebuild makes an element for every entry at once, unlike Unity's ListView, which
        /// virtualizes and makes only enough items for the visible rows.
        /// </summary>
        public void Rebuild()
        {
            Clear();
            if (m_Source == null || makeItem == null) return;
            for (var i = 0; i < m_Source.Count; i++)
            {
                var item = makeItem();
                bindItem?.Invoke(item, i);
                Add(item);
            }
        }
        public void RefreshItems() => Rebuild();
    }
}
