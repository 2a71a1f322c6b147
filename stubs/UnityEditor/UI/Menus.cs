// Stand-in for UnityEditor's menu and selection API: MenuItem, InitializeOnLoad, Menu check marks,
// EditorApplication.ExecuteMenuItem (honouring a validate method) and Selection.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor.StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        public string menuItem;
        public bool validate;
        public int priority;
        public MenuItem(string itemName) : this(itemName, false) { }
        public MenuItem(string itemName, bool isValidateFunction) : this(itemName, isValidateFunction, 1000) { }
        public MenuItem(string itemName, bool isValidateFunction, int priority)
        {
            menuItem = itemName;
            validate = isValidateFunction;
            this.priority = priority;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute { }

    public static class Menu
    {
        static readonly HashSet<string> s_Checked = new HashSet<string>();
        public static bool GetChecked(string menuPath) => s_Checked.Contains(menuPath);
        public static void SetChecked(string menuPath, bool isChecked)
        {
            if (isChecked) s_Checked.Add(menuPath);
            else s_Checked.Remove(menuPath);
        }
    }

    public static class EditorApplication
    {
        // Runs the menu's method unless its validate method returns false; false when not run.
        public static bool ExecuteMenuItem(string menuItemPath)
        {
            var item = EditorHost.FindMenu(menuItemPath);
            // An unknown or disabled path only returns false here, while Unity also logs an error
            // when no menu has that path.
            if (item == null || !EditorHost.Validate(item)) return false;
            EditorHost.Invoke(item.method, null);
            return true;
        }
    }

    public static class Selection
    {
        static Object[] s_Objects = new Object[0];
        public static Object[] objects { get => s_Objects.Where(o => o != null).ToArray(); set => s_Objects = value ?? new Object[0]; }
        public static Object activeObject
        {
            get => objects.FirstOrDefault();
            set => s_Objects = value == null ? new Object[0] : new[] { value };
        }
        public static GameObject activeGameObject
        {
            get => activeObject as GameObject;
            set => activeObject = value;
        }
    }
}
