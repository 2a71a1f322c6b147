// Stand-in for Unity's UXML asset (UnityEngine.UIElements.VisualTreeAsset): reads the .uxml XML and builds
// elements from it, tag -> element type by its local name; attributes name, text, label, value, choices,
// index, password and a "display: none" style.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : Object
    {
        XElement m_Root;
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

        public static VisualTreeAsset FromFile(string fullPath)
        {
            var asset = new VisualTreeAsset { m_Root = XDocument.Load(fullPath).Root };
            asset.name = System.IO.Path.GetFileNameWithoutExtension(fullPath);
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            foreach (var x in m_Root.Elements()) Build(x, target);
        }

        static void Build(XElement x, VisualElement parent)
        {
            var tag = x.Name.LocalName;
            // Style and Template tags are dropped, so no style sheet is applied, which Unity does
            // when it loads the UXML.
            if (tag == "Style" || tag == "Template") return;
            var type = FindType(tag);
            if (type == null) Debug.LogWarning($"UXML: unknown element <{tag}>, read as VisualElement");
            var e = (VisualElement)Activator.CreateInstance(type ?? typeof(VisualElement));
            string A(string n) => x.Attribute(n)?.Value;
            e.name = A("name");
            var choices = A("choices")?.Split(',').Select(s => s.Trim()).ToList();
            if (e is DropdownField dd && choices != null) dd.choices = choices;
            if (e is RadioButtonGroup rg && choices != null) rg.choices = choices;
            if (A("text") is string text)
            {
                if (e is TextElement te) te.text = text;
                else if (e is INotifyValueChanged<string> ts) ts.SetValueWithoutNotify(text);
            }
            if (A("label") is string label)
            {
                if (e is TextElement te) te.text = label;
                else e.GetType().GetProperty("label")?.SetValue(e, label);
            }
            if (A("value") is string v)
            {
                if (e is INotifyValueChanged<string> s) s.SetValueWithoutNotify(v);
                else if (e is INotifyValueChanged<bool> b) b.SetValueWithoutNotify(v.Equals("true", StringComparison.OrdinalIgnoreCase));
                else if (e is INotifyValueChanged<int> i) i.SetValueWithoutNotify(int.Parse(v, CultureInfo.InvariantCulture));
            }
            if (A("index") is string idx && e is DropdownField d2)
            {
                var n = int.Parse(idx, CultureInfo.InvariantCulture);
                d2.SetValueWithoutNotify(n >= 0 && n < d2.choices.Count ? d2.choices[n] : null);
            }
            if (e is TextField tf && A("password") == "true") tf.isPasswordField = true;
            if ((A("style") ?? "").Replace(" ", "").Contains("display:none")) e.style.display = DisplayStyle.None;
            parent.Add(e);
            foreach (var c in x.Elements()) Build(c, e);
        }

        static Type FindType(string name)
        {
            lock (s_Types)
            {
                if (s_Types.TryGetValue(name, out var t) && t != null) return t;
                // A type is found by its short name alone across all loaded assemblies, ignoring
                // the XML namespace that Unity uses to qualify the tag.
                t = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.Where(x => x != null).ToArray(); } })
                    .FirstOrDefault(x => x.Name == name && typeof(VisualElement).IsAssignableFrom(x) && !x.IsAbstract);
                return s_Types[name] = t;
            }
        }
    }
}
