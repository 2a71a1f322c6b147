// Stands in for UnityEditor.AssetImporter: an asset's import settings, here its AssetBundle name and variant kept
// in the asset's .meta file.
namespace UnityEditor
{
    public partial class AssetImporter
    {
        readonly AssetMeta m_Meta;
        AssetImporter(AssetMeta meta) { m_Meta = meta; }

        public string assetPath => m_Meta.Path;

        // Unity keeps bundle names in lower case.
        public string assetBundleName
        {
            get => m_Meta.Bundle;
            set => m_Meta.SetBundle((value ?? "").ToLowerInvariant(), m_Meta.Variant);
        }

        public string assetBundleVariant
        {
            get => m_Meta.Variant;
            set => m_Meta.SetBundle(m_Meta.Bundle, (value ?? "").ToLowerInvariant());
        }

        // null when no asset is at the path.
        public static AssetImporter GetAtPath(string path)
        {
            AssetMeta meta = AssetDatabase.Meta(path);
            return meta == null ? null : new AssetImporter(meta);
        }
    }
}
