/*
 * Installs module packages (zip archives) into versioned folders and keeps a process-wide
 * registry, keyed by module ident, that other code queries for each module's config, install
 * folder and file paths. Install reads the archive's config off the main thread. It reuses an
 * existing folder if that folder already holds every required file; otherwise it extracts into a
 * temporary folder and moves it into place, then verifies and registers the package.
 * LoadEditorModules instead registers already-unpacked folders found under the settings' modules
 * path. Every path getter returns null for an ident that is not registered, so Install or
 * LoadEditorModules must run first.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Cysharp.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;

namespace lanralia.pelletor.module
{
    public static class ModulePackageManager
    {
        const string TAG = "ModulePackageManager";


        /// <summary>
        /// Registry entry for one module; every file path is built from AppDir and a file name
        /// derived from the ident.
        /// </summary>
        private class PackageInfo
        {
            public string Ident;
            public ModuleConfig Config;
            public string AppDir;

            /// <summary>
            /// True when no archive path was recorded, which happens for entries from
            /// LoadModulesFromPath outside Android, since Install always stores the archive path it
            /// has checked exists.
            /// </summary>
            public bool IsEditorPacakge => string.IsNullOrEmpty(this.AmpPath);

            public string AmpPath;
            public string Version;

            public string GetModuleFilePath(string fileName)
            {
                return Path.Combine(this.AppDir, fileName);
            }
            public string AssemblyFilePath => this.GetModuleFilePath(ModuleConfig.ModuleAssemblyFileName(this.Ident));
            public string PDBFilePath => this.GetModuleFilePath(ModuleConfig.ModulePDBFileName(this.Ident));

            public string AssetBundleFilePath => this.GetModuleFilePath(ModuleConfig.ModuleBundleFileName(this.Ident));

            /// <summary>
            /// Editor-registered packages running inside a Unity editor read resources from the
            /// external modules folder, e.g. ext path "/m", ident "chat", name "a.png" gives
            /// "/m/chat/a.png"; all others read them from the install folder.
            /// </summary>
            public string GetResourceFilePath(string resourceName)
            {
                bool isEditor = Application.platform == RuntimePlatform.LinuxEditor || Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor;
                if (this.IsEditorPacakge && isEditor)
                {
                    string extPath = ModuleSettings.Instance.ModulesExtPath();
                    return extPath + "/" + this.Ident + "/" + resourceName;
                }
                return this.GetModuleFilePath(resourceName);
            }
        }
        /// <summary>
        /// Concurrent because Install writes it from a thread-pool thread while the getters may
        /// read it on the main thread.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PackageInfo> _packages = new ConcurrentDictionary<string, PackageInfo>();

        /// <summary>
        /// Reports through callback the registered ident, or null when the file is missing or any
        /// step fails; hasDiffVersionExist receives the module name when the ident is already
        /// registered under another version, and the existing entry is kept.
        /// </summary>
        public static async UniTask Install(string installDir, string ampPath, string version, Action<string> callback, Action<string> hasDiffVersionExist = null)
        {
            if (!File.Exists(ampPath))
            {
                Debug.LogError($"{TAG} Module package file not found: {ampPath}");
                callback?.Invoke(null);
                return;
            }
            ZipFile zipFile = null;
            ModuleConfig config = null;
            try
            {
                // Zip reading and extraction run off the Unity main thread; the finally block
                // switches back before invoking the callback.
                await UniTask.SwitchToThreadPool();
                zipFile = new ZipFile(ampPath);

                config = ParseConfigJson(zipFile.GetEntry(ModuleConfig.ModuleConfigFileName()), zipFile);

                if (_packages.ContainsKey(config.Ident))
                {
                    if (_packages[config.Ident].Version != version)
                    {
                        hasDiffVersionExist?.Invoke(config.ModuleName);
                    }
                    // The finally block still runs, so callback receives the ident of the package
                    // that was already registered.
                    return;
                }

                // Each version gets its own folder, e.g. install dir "/data", ident "chat",
                // version "1.2" gives "/data/chat/1.2".
                string appDir = Path.Combine(installDir, config.Ident, version);

                // An existing folder that already holds every required file is reused without
                // extracting.
                if (!Directory.Exists(appDir) || !CheckPackage(appDir, config.Ident))
                {
                    ExtractFiles(zipFile, appDir);
                }

                // ExtractFiles does not rethrow, so this second check is what turns a failed
                // extraction into an install failure.
                if (!CheckPackage(appDir, config.Ident))
                {
                    throw new Exception($"Module package verification failed: {appDir}");
                }
                _packages[config.Ident] = new PackageInfo
                {
                    Ident = config.Ident,
                    Config = config,
                    AppDir = appDir,
                    AmpPath = ampPath,
                    Version = version
                };

            }
            catch (Exception e)
            {
                Debug.LogError(TAG + " Failed to install module: " + e.Message);
                // Clearing config makes the callback in the finally block report null.
                config = null;
            }
            finally
            {
                if (zipFile != null)
                    zipFile.Close();
                await UniTask.SwitchToMainThread();
                callback?.Invoke(config?.Ident);
            }
        }
        static PackageInfo GetPackageInfo(string moduleIdent)
        {
            if (_packages.TryGetValue(moduleIdent, out PackageInfo info))
                return info;
            return null;
        }

        public static bool IsEditorPacakge(string moduleIdent)
        {
            return GetPackageInfo(moduleIdent)?.IsEditorPacakge ?? false;
        }
        public static string GetModuleInstallDir(string moduleIdent)
        {
            return GetPackageInfo(moduleIdent)?.AppDir;
        }

        public static ModuleConfig GetModuleConfig(string moduleIdent)
        {
            return GetPackageInfo(moduleIdent)?.Config;
        }

        public static string GetModuleAssemblyPath(string moduleIdent)
        {
            return GetPackageInfo(moduleIdent)?.AssemblyFilePath;
        }

        public static string GetModulePDBPath(string moduleIdent)
        {
            return GetPackageInfo(moduleIdent)?.PDBFilePath;
        }

        public static string GetModuleAssetBundlePath(string moduleIdent)
        {
            return GetPackageInfo(moduleIdent)?.AssetBundleFilePath;
        }

        public static string GetModuleResourceFilePath(string moduleIdent, string resourceName)
        {
            return GetPackageInfo(moduleIdent)?.GetResourceFilePath(resourceName);
        }



        /// <summary>
        /// Scans the base modules folder, then its platform subfolder; for WebGL and unlisted
        /// platforms the path stays unchanged, so the base folder is scanned again and re-registers
        /// the same entries.
        /// </summary>
        public static void LoadEditorModules()
        {
            string path = ModuleSettings.Instance.ModulesPath();
            LoadModulesFromPath(path);
            switch (Application.platform)
            {
                case RuntimePlatform.OSXEditor:
                    path += "/Mac";
                    break;
                case RuntimePlatform.WindowsEditor:
                    path += "/Windows";
                    break;
                case RuntimePlatform.WindowsPlayer:
                    path += "/Windows";
                    break;
                case RuntimePlatform.IPhonePlayer:
                    path += "/iOS";
                    break;
                case RuntimePlatform.Android:
                    path += "/Android";
                    break;
                case RuntimePlatform.WebGLPlayer:
                    break;
                default:
                    break;
            }
            LoadModulesFromPath(path);

        }

        /// <summary>
        /// Registers unpacked modules laid out as path/&lt;name&gt;/&lt;name&gt;, using the inner
        /// folder's name as the ident for the file check.
        /// </summary>
        private static void LoadModulesFromPath(string path)
        {
            DirectoryInfo folder = new DirectoryInfo(path);
            if (!folder.Exists)
            {
                return;
            }
            DirectoryInfo[] modules = folder.GetDirectories();
            foreach (DirectoryInfo module in modules)
            {
                // The search pattern is the folder's own name, so only a subfolder with exactly
                // that name matches.
                DirectoryInfo[] versions = module.GetDirectories(module.Name);
                if (versions != null && versions.Length > 0)
                {
                    DirectoryInfo versionDir = versions[0];
                    if (!CheckPackage(versionDir.FullName, versionDir.Name))
                    {
                        Debug.LogError($"{TAG} Module package verification failed: {versionDir.FullName}");
                        continue;
                    }

                    string configFilePath = Path.Combine(versionDir.FullName, ModuleConfig.ModuleConfigFileName());
                    try
                    {
                        // 读取整个文件内容为一个字符串
                        string fileContent = File.ReadAllText(configFilePath, System.Text.Encoding.UTF8);

                        // 检查文件内容是否为空
                        if (string.IsNullOrEmpty(fileContent))
                        {
                            Debug.LogError($"{configFilePath} 文件内容是空的");
                            continue;
                        }
                        ModuleConfig config = JsonUtility.FromJson<ModuleConfig>(fileContent);

                        // On Android a non-empty archive path is stored, so these entries are not
                        // treated as editor packages there.
                        string ampPath = Application.platform == RuntimePlatform.Android ? ModuleSettings.Instance.ModulesPath() : null;

                        // Version is left null, so a later Install of the same ident reports a
                        // differing version through hasDiffVersionExist.
                        _packages[config.Ident] = new PackageInfo
                        {
                            Ident = config.Ident,
                            Config = config,
                            AppDir = versionDir.FullName,
                            AmpPath = ampPath,
                        };


                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"{TAG} 读取{configFilePath}文件失败: {e.Message}");
                    }

                }
            }
        }



        /// <summary>
        /// Reads the config entry as text and deserializes it with Unity's JsonUtility.
        /// </summary>
        private static ModuleConfig ParseConfigJson(ZipEntry configEntry, ZipFile zipFile)
        {
            using (Stream configInputStream = zipFile.GetInputStream(configEntry))
            using (StreamReader configReader = new StreamReader(configInputStream))
                return JsonUtility.FromJson<ModuleConfig>(configReader.ReadToEnd());
        }

        /// <summary>
        /// Writes every entry into a uniquely named sibling folder first and replaces outputFolder
        /// only after all entries are written. A path with no parent part is used as its own
        /// parent.
        /// </summary>
        private static void ExtractFiles(ZipFile zipFile, string outputFolder)
        {
            string parent = Path.GetDirectoryName(outputFolder);
            if (string.IsNullOrEmpty(parent))
            {
                parent = outputFolder;
            }
            string tempFolder = Path.Combine(parent, IUtils.GetUUid());
            try
            {

                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, true);
                }

                Directory.CreateDirectory(tempFolder);

                string tempRoot = Path.GetFullPath(tempFolder);
                // The trailing separator keeps the prefix test exact: root "/x/abc/" rejects
                // "/x/abcd/f", which a bare "/x/abc" would accept.
                if (!tempRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    tempRoot += Path.DirectorySeparatorChar;
                }

                // 逐个读取ZIP文件中的条目并写入到临时文件夹
                foreach (ZipEntry entry in zipFile)
                {
                    // Resolving the full path collapses ".." segments, so an entry such as "../f"
                    // lands outside the root and fails the prefix test.
                    string filePath = Path.GetFullPath(Path.Combine(tempFolder, entry.Name));
                    if (!filePath.StartsWith(tempRoot, StringComparison.Ordinal))
                    {
                        throw new IOException($"Zip entry is outside the target folder: {entry.Name}");
                    }

                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(filePath);
                        continue;
                    }
                    string dir = Path.GetDirectoryName(filePath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    using (Stream entryStream = zipFile.GetInputStream(entry))
                    using (FileStream fileStream = File.Create(filePath))
                    {
                        entryStream.CopyTo(fileStream);
                        // Flushing to disk before the folder is moved means the renamed folder's
                        // files are already written.
                        fileStream.Flush(true);
                    }
                }
                // The old folder is deleted first because Directory.Move fails when the
                // destination already exists.
                if (Directory.Exists(outputFolder))
                {
                    Directory.Delete(outputFolder, true);
                }
                // 所有文件成功提取后，将临时文件夹重命名为最终输出文件夹
                Directory.Move(tempFolder, outputFolder);
            }
            catch (Exception)
            {
                // 发生异常时，清理临时文件夹
                Directory.Delete(tempFolder, true);
            }

        }

        /// <summary>
        /// Returns true only if the folder holds all six files: assembly, bundle and its manifest,
        /// config, and a file named after the ident plus its manifest. It logs the first missing
        /// path and returns false.
        /// </summary>
        private static bool CheckPackage(string appDir, string moduleIdent)
        {
            if (!Directory.Exists(appDir))
            {
                Debug.LogError($"{TAG} Module package directory not found: {appDir}");
                return false;
            }
            string[] files = new string[]{
                ModuleConfig.ModuleAssemblyFileName(moduleIdent),
                ModuleConfig.ModuleBundleFileName(moduleIdent),
                ModuleConfig.ModuleBundleFileName(moduleIdent) + ".manifest",
                ModuleConfig.ModuleConfigFileName(),
                moduleIdent,
                moduleIdent + ".manifest"
            };
            foreach (var item in files)
            {
                var path = Path.Combine(appDir, item);
                if (!File.Exists(path))
                {
                    Debug.LogError($"{TAG} Module package file not found: {path}");
                    return false;
                }
            }
            return true;
        }
    }
}
