// Stand-in for Unity's asset types: Texture2D (size read from PNG/JPEG headers), Sprite, AudioClip, Material, Shader,
// Mesh, TextAsset, plus GUIContent, EventType and Graphics (there is no GPU here, so drawing does nothing).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Texture2D : Texture
    {
        /// <summary>
        /// Only the size is stored and no pixel buffer exists, whereas Unity's constructor
        /// allocates pixel data of that size.
        /// </summary>
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static partial class ImageConversion
    {
        // Takes the size from a PNG IHDR chunk or a JPEG SOF segment; any other bytes fail.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (!ReadImageSize(data, out int w, out int h)) return false;
            // Only width and height change and no pixels are decoded, unlike Unity's LoadImage,
            // which also replaces the texture's pixel data.
            tex.width = w; tex.height = h;
            return true;
        }

        internal static bool ReadImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null) return false;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G' && Encoding.ASCII.GetString(d, 12, 4) == "IHDR")
            {
                w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte m = d[i + 1];
                if (m == 0xFF) { i++; continue; }
                int len = d[i + 2] << 8 | d[i + 3];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    h = d[i + 5] << 8 | d[i + 6];
                    w = d[i + 7] << 8 | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + len;
            }
            return false;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture?.name ?? "" };
    }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public partial class AudioClip : Object
    {
        internal byte[] m_data;
        public AudioType type { get; internal set; }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Matrix4x4> s_globalMatrices = new Dictionary<string, Matrix4x4>();
        // Every shader name is known to the stand-in, as no shader is ever compiled.
        public static Shader Find(string name) => new Shader { name = name };
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { lock (s_globalMatrices) s_globalMatrices[name] = value; }
    }

    public partial class Material : Object
    {
        internal Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        /// <summary>
        /// Gives true for any non-null shader; Unity's SetPass actually activates the pass for
        /// rendering and can return false, which this stub never does once a shader is set.
        /// </summary>
        public bool SetPass(int pass) => shader != null;
    }

    public partial class Mesh : Object { }

    public partial class TextAsset : Object
    {
        readonly byte[] m_bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_bytes = bytes; }
        public byte[] bytes => m_bytes;
        public string text
        {
            get
            {
                var b = m_bytes;
                int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(b, skip, b.Length - skip);
            }
        }
        public override string ToString() => text;
    }

    public static partial class Graphics
    {
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
    }

    public partial class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent(string text) { this.text = text; }
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12
    }
}
