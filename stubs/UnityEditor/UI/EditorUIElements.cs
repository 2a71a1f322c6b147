// Stand-in for UnityEditor.UIElements: Vector3Field and BindProperty, which shows a serialized property in a
// field and writes the field's changes through its SerializedObject to the target (marking it dirty).
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityEditor.UIElements
{
    public class Vector3Field : BaseField<Vector3>
    {
        public Vector3Field() { }
        public Vector3Field(string label) { this.label = label; }
    }

    public static class BindingExtensions
    {
        public static void BindProperty<T>(this BaseField<T> field, SerializedProperty property)
        {
            field.SetValueWithoutNotify((T)property.boxedValue);
            field.RegisterValueChangedCallback(evt =>
            {
                property.boxedValue = evt.newValue;
                property.serializedObject.ApplyModifiedProperties();
            });
        }
    }
}
