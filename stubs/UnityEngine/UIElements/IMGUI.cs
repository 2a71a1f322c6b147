// Stand-in for the IMGUI bits of UnityEngine the editor code calls (GUIStyle, GUILayout):
// nothing is drawn; GUILayout.Label notes what it would draw in the IMGUIContainer being repainted.
using System.Globalization;
using System.Linq;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public class GUIStyle
    {
        public string name;
        public GUIStyle() { }
        public GUIStyle(string name) { this.name = name; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static void Label(Texture image, params GUILayoutOption[] options) => Draw($"Image {image?.name}", options);
        public static void Label(string text, params GUILayoutOption[] options) => Draw($"Label \"{text}\"", options);

        static void Draw(string what, GUILayoutOption[] options) =>
            IMGUIContainer.s_Drawing?.Add(what + string.Concat(options.Select(o => $" {o.kind}={o.value.ToString(CultureInfo.InvariantCulture)}")));
    }
}
