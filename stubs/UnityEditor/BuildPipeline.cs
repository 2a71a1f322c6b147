// Stands in for UnityEditor.BuildPipeline.BuildAssetBundles: per build a bundle file (a zip of its assets, entries
// named by asset path) and <bundle>.manifest, and the output folder's own manifest bundle <folder> (one entry
// "AssetBundleManifest": JSON list of the bundle names) and <folder>.manifest.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;
using UnityEngine.StandIn;

namespace UnityEditor
{
    public enum BuildTarget { StandaloneOSX = 2, StandaloneWindows = 5, iOS = 9, Android = 13, StandaloneWindows64 = 19, StandaloneLinux64 = 24 }

    [Flags]
    public enum BuildAssetBundleOptions { None = 0, UncompressedAssetBundle = 1, ChunkBasedCompression = 256 }

    public struct AssetBundleBuild
    {
        public string assetBundleName;
        public string assetBundleVariant;
        public string[] assetNames;
    }

    public static partial class BuildPipeline
    {
        // null when the output folder does not exist, as Unity fails the build then.
        public static AssetBundleManifest BuildAssetBundles(string outputPath, AssetBundleBuild[] builds,
            BuildAssetBundleOptions assetBundleOptions, BuildTarget targetPlatform)
        {
            if (!Directory.Exists(outputPath))
            {
                Debug.LogError("AssetBundle输出目录不存在: " + outputPath);
                return null;
            }
            var names = new List<string>();
            foreach (AssetBundleBuild b in builds)
            {
                string name = string.IsNullOrEmpty(b.assetBundleVariant) ? b.assetBundleName : b.assetBundleName + "." + b.assetBundleVariant;
                string[] assets = b.assetNames ?? Array.Empty<string>();
                // Each bundle is a plain zip of the asset files read from disk, unlike Unity's own
                // bundle format, and the options and target platform are ignored.
                string file = Path.Combine(outputPath, name);
                WriteZip(file, assets.Select(a => (a, File.ReadAllBytes(StandInPaths.Resolve(a)))));
                // Dependencies are always written empty, where Unity lists the bundles that this
                // one depends on.
                File.WriteAllText(file + ".manifest", $"ManifestFileVersion: 0\nCRC: {Crc(file)}\nAssets:\n" +
                    string.Concat(assets.Select(a => $"- {a}\n")) + "Dependencies: []\n");
                names.Add(name);
            }
            string folder = Path.GetFileName(Path.GetFullPath(outputPath).TrimEnd('/', '\\'));
            string folderFile = Path.Combine(outputPath, folder);
            WriteZip(folderFile, new[] { ("AssetBundleManifest", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(names))) });
            File.WriteAllText(folderFile + ".manifest", $"ManifestFileVersion: 0\nCRC: {Crc(folderFile)}\nAssetBundleManifest:\n  AssetBundleInfos:\n" +
                string.Concat(names.Select((n, i) => $"    Info_{i}:\n      Name: {n}\n      Dependencies: {{}}\n")));
            return new AssetBundleManifest(names.ToArray());
        }

        static void WriteZip(string file, IEnumerable<(string entry, byte[] data)> entries)
        {
            if (File.Exists(file)) File.Delete(file);
            using ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create);
            foreach ((string entry, byte[] data) in entries)
            {
                using Stream s = zip.CreateEntry(entry).Open();
                s.Write(data);
            }
        }

        static uint Crc(string file)
        {
            uint c = ~0u;
            foreach (byte b in File.ReadAllBytes(file))
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1));
            }
            return ~c;
        }
    }
}
