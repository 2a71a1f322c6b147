// Stand-in helper (not a Unity API): what a user does to UI Toolkit elements in the editor shell and tests -
// clicking buttons, typing values, reading the element tree.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.UIElements;

namespace UnityEngine.StandIn
{
    public static class UIDriver
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool IsShown(VisualElement e) =>
            e.style.display.value != DisplayStyle.None && (e.parent == null || IsShown(e.parent));

        static string Usable(VisualElement e) =>
            !IsShown(e) ? $"'{e.name}' is hidden" : !e.enabledInHierarchy ? $"'{e.name}' is disabled" : null;

        // Clicks a shown and enabled button; returns null when done or the reason it could not be clicked.
        public static string Click(Button b)
        {
            var why = Usable(b);
            if (why == null) b.Click();
            return why;
        }

        // Sets a control from text as a user would: text, toggle (true/false), dropdown by choice text,
        // radio group or list by index, vector "x,y,z". Returns null when done, otherwise the reason.
        public static string Set(VisualElement e, string text)
        {
            var why = Usable(e);
            if (why != null) return why;
            switch (e)
            {
                case TextField t:
                    if (t.isReadOnly) return $"'{e.name}' is read-only";
                    t.value = text; return null;
                case Toggle t: t.value = bool.Parse(text); return null;
                case DropdownField d:
                    if (!d.choices.Contains(text)) return $"'{text}' is not one of [{string.Join("|", d.choices)}]";
                    d.value = text; return null;
                case RadioButtonGroup r:
                    var n = int.Parse(text, Inv);
                    if (n < 0 || n >= r.choices.Count()) return $"index {n} is outside [{string.Join("|", r.choices)}]";
                    r.value = n; return null;
                case ListView l:
                    var i = int.Parse(text, Inv);
                    if (l.itemsSource == null || i < 0 || i >= l.itemsSource.Count) return $"index {i} is outside the list";
                    l.selectedIndex = i; return null;
                case INotifyValueChanged<Vector3> v:
                    var p = text.Split(',').Select(s => float.Parse(s, Inv)).ToArray();
                    v.value = new Vector3(p[0], p[1], p[2]); return null;
                case INotifyValueChanged<string> s: s.value = text; return null;
            }
            return $"'{e.name}' ({e.GetType().Name}) takes no value";
        }

        // One line per element: indentation, type, #name, text or value, enabled/disabled, shown/hidden.
        // IMGUI containers are repainted first and list what they drew.
        public static IEnumerable<string> Dump(VisualElement root, int depth = 0)
        {
            var pad = new string(' ', depth * 2);
            if (root is IMGUIContainer im) im.Repaint();
            yield return pad + Describe(root);
            if (root is IMGUIContainer im2)
                foreach (var d in im2.drawn) yield return pad + "  (imgui) " + d;
            foreach (var c in root.Children())
                foreach (var line in Dump(c, depth + 1)) yield return line;
        }

        static string Describe(VisualElement e)
        {
            var s = e.GetType().Name + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name);
            var label = e.GetType().GetProperty("label")?.GetValue(e) as string;
            if (!string.IsNullOrEmpty(label)) s += $" label=\"{label}\"";
            switch (e)
            {
                case TextElement t: s += $" \"{t.text}\""; break;
                case TextField t: s += $" value=\"{(t.isPasswordField ? new string('*', t.value?.Length ?? 0) : t.value)}\""; break;
                case DropdownField d: s += $" value=\"{d.value}\" choices=[{string.Join("|", d.choices)}]"; break;
                case RadioButtonGroup r: s += $" value={r.value} choices=[{string.Join("|", r.choices)}]"; break;
                case ListView l: s += $" selected={l.selectedIndex} items={l.itemsSource?.Count ?? 0}"; break;
                case INotifyValueChanged<Vector3> v: s += $" value={v.value.x.ToString(Inv)},{v.value.y.ToString(Inv)},{v.value.z.ToString(Inv)}"; break;
                default:
                    var val = e.GetType().GetProperty("value")?.GetValue(e);
                    if (val != null) s += " value=" + Convert.ToString(val, Inv);
                    break;
            }
            return s + (e.enabledInHierarchy ? " enabled" : " disabled") + (IsShown(e) ? " shown" : " hidden");
        }
    }
}
