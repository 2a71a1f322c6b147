/*
 * Builds per-module packages in the Unity editor, covering labeling, AssetBundle building,
 * assembly compiling, config writing and zipping. Modules come from ModuleConfigScriptableObject
 * assets, and each writes into its own folder "{root}/{Ident}/{Ident}". BuildModulePackages runs
 * the steps in order: label the assets, build the bundles, compile the assemblies, write the JSON
 * config, then zip everything into "{packagePath}/{Ident}.amp". Labeling must come before bundle
 * building, because the bundle step collects its asset list from the labels the AssetDatabase
 * holds under the module's bundle name. Every batch step stops at its first failing module and
 * returns false, and files written for earlier modules stay on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEditor;
using UnityEditor.Compilation;
using UnityEngine;
using BuildPipeline = UnityEditor.BuildPipeline;
using Debug = UnityEngine.Debug;

namespace lanralia.pelletor.module
{
    /// <summary>
    /// 构建辅助类
    /// </summary>
    public static class BuildHelper
    {
        /// <summary>
        /// 执行AssetBundle的构建（工作目录下自动配置的）
        /// </summary>
        /// <param name="outPath">构建输出目录</param>
        /// <param name="buildTarget">构建平台</param>
        public static void BuildAssetBundleAll(string outPath, BuildTarget buildTarget)
        {
            // 获取当前所有的模块配置文件
            List<ModuleConfigScriptableObject> moduleConfigAssets = GetModuleConfigAssetsAll();
            // 依次构建模块资源
            foreach (ModuleConfigScriptableObject cnf in moduleConfigAssets)
            {
                // Each module's bool result is ignored here, so a failed module is logged by
                // BuildAssetBundleFromCnf and the loop still goes on to the next one.
                BuildAssetBundleFromCnf(cnf, outPath, buildTarget);
            }
        }

        /// <summary>
        /// 构建AssetBundle（生成到指定路径中）
        /// </summary>
        /// <param name="moduleConfigAssets">模块配置对象</param>
        /// <param name="outPath">输出路径</param>
        /// <param name="buildTarget">构建平台</param>
        public static bool BuildAssetBundleModuleConfigAssets(List<ModuleConfigScriptableObject> moduleConfigAssets, string outPath, BuildTarget buildTarget)
        {
            // Starts true, so an empty list returns true without building anything.
            bool success = true;
            foreach (ModuleConfigScriptableObject cnf in moduleConfigAssets)
            {
                // Stops at the first module that fails, so later modules are not built and the
                // method returns false.
                success = BuildAssetBundleFromCnf(cnf, outPath, buildTarget);
                if (!success)
                    break;
            }
            return success;
        }

        /// <summary>
        /// 从模块配置中构建模块资源
        /// </summary>
        /// <param name="cnf">模块配置对象</param>
        /// <param name="outPath">构建输出目录</param>
        /// <param name="buildTarget">构建目标平台</param>
        public static bool BuildAssetBundleFromCnf(ModuleConfigScriptableObject cnf, string outPath, BuildTarget buildTarget)
        {
            // 绑定的资源名称
            string bundleName = ModuleConfig.ModuleBundleFileName(cnf.Ident);
            // 创建AssetBundleBuild对象，构建指定标记资源
            AssetBundleBuild build = new AssetBundleBuild
            {
                // 定义要构建的资源
                assetBundleName = bundleName,
                // 把这个资源路径下资源集合都赋值给它
                assetNames = AssetDatabase.GetAssetPathsFromAssetBundle(bundleName)
            };
            // Only this module's bundle is passed, so each BuildAssetBundles call builds exactly
            // one module into its own folder.
            AssetBundleBuild[] assetBundles = new[] { build };
            // The module ident is repeated, e.g. outPath "Out/Android" and Ident "Demo" give
            // "Out/Android/Demo/Demo"; the compile, config and zip steps use the same layout.
            string modulePath = $"{outPath}/{cnf.Ident}/{cnf.Ident}";
            // 清理之前构建的资源文件
            CleanAssetBundleFile(modulePath);
            // 确保目录存在
            if (!Directory.Exists(modulePath)) Directory.CreateDirectory(modulePath);
            // A null manifest or a thrown exception both count as failure, and both end in the
            // error log below.
            bool success = false;
            try
            {
                Debug.Log($"Build {bundleName} AssetBundle Start");
                // The asset list comes from the labels SetAssetBundleFormCnf set; if no asset
                // carries this bundle name, the list is empty.
                AssetBundleManifest manifest = BuildPipeline.BuildAssetBundles(modulePath, assetBundles,
                    BuildAssetBundleOptions.ChunkBasedCompression,
                    buildTarget);
                Debug.Log($"Build {bundleName} AssetBundle End");
                // BuildAssetBundles can return null without throwing, so the manifest is checked
                // as well as the exception.
                success = manifest != null;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                success = false;
            }
            if (!success) Debug.LogError("构建AssetBundle失败 " + cnf.Ident);
            return success;
        }

        /// <summary>
        /// 清理AssetBundle名称
        /// </summary>
        public static void CleanAssetBundleName()
        {
            // Removing with forceRemove true clears the name from every asset that still uses it,
            // before the unused-name pass and refresh.
            string[] abNames = AssetDatabase.GetAllAssetBundleNames();
            foreach (string name in abNames)
                AssetDatabase.RemoveAssetBundleName(name, true);
            AssetDatabase.RemoveUnusedAssetBundleNames();
            AssetDatabase.Refresh();
        }

        /// <summary>
        /// 清理指定文件夹下所有AssetBundle文件
        /// </summary>
        /// <param name="folder"></param>
        private static void CleanAssetBundleFile(string folder)
        {
            // A folder that does not exist yet has nothing to clean, so this is not an error.
            if (!Directory.Exists(folder))
                return;
            // Only the top level is scanned; subfolders are left alone.
            string[] filePaths = Directory.GetFiles(folder);
            foreach (string filePath in filePaths)
            {
                // 获取这个文件的扩展名
                string extName = Path.GetExtension(filePath);
                // Files with no extension and .manifest files are deleted, while other outputs
                // sharing the folder, such as .dll, .pdb or the config file, are kept.
                if (string.IsNullOrEmpty(extName) || extName.Equals(".manifest"))
                    File.Delete(filePath);
            }
        }

        /// <summary>
        /// 设置所有模块资源的标记
        /// </summary>
        public static void SetAssetBundleLabelAll()
        {
            // 获取当前所有的模块配置文件
            List<ModuleConfigScriptableObject> moduleConfigAssets = GetModuleConfigAssetsAll();
            // 依次设置模块资源标记
            foreach (ModuleConfigScriptableObject cnf in moduleConfigAssets)
                SetAssetBundleFormCnf(cnf);
        }

        /// <summary>
        /// 设置 AssetBundle 标签
        /// </summary>
        public static void SetAssetBundleLabelModuleConfigAssets(List<ModuleConfigScriptableObject> moduleConfigAssets)
        {
            // Unlike the build loops, labeling returns nothing, so every module in the list is
            // processed.
            foreach (ModuleConfigScriptableObject cnf in moduleConfigAssets)
                SetAssetBundleFormCnf(cnf);
        }

        /// <summary>
        /// 设置模块资源标记
        /// </summary>
        /// <param name="cnf"></param>
        public static void SetAssetBundleFormCnf(ModuleConfigScriptableObject cnf)
        {
            // The resource root sits beside the config asset, e.g.
            // "Assets/Mods/Demo/ModuleConfigAsset.asset" becomes "Assets/Mods/Demo/Main/Res".
            string assetPath = AssetDatabase.GetAssetPath(cnf);
            assetPath.Replace('\\', '/');
            // The cut is at the last "/", so the asset path must contain one, which holds for
            // paths under "Assets/".
            assetPath = assetPath.Substring(0, assetPath.LastIndexOf("/"));
            assetPath += "/Main/Res";
            // A module without a Main/Res folder gets no labels, but the refresh and the
            // completion log still happen.
            if (Directory.Exists(assetPath))
            {
                DirectoryInfo assetDir = new DirectoryInfo(assetPath);
                string bundleName = ModuleConfig.ModuleBundleFileName(cnf.Ident);
                // An empty variant means the assets get a bundle name with no variant suffix.
                SetAssetBundle(assetDir, bundleName, string.Empty);
            }
            AssetDatabase.Refresh();
            Debug.Log($"{cnf.Ident} AssetBundle配置完成");
        }

        /// <summary>
        /// 设置AssetBundle
        /// </summary>
        /// <param name="fileSysInfo">文件系统对象</param>
        /// <param name="assetBundleName">AssetBundle名称</param>
        /// <param name="assetBundleVariant">AssetBundle变种</param>
        private static void SetAssetBundle(FileSystemInfo fileSysInfo, string assetBundleName, string assetBundleVariant)
        {
            // A missing folder ends this branch of the recursion quietly.
            if (!fileSysInfo.Exists) return;
            // 如果它的文件类型是文件夹，它一定被转成了DirectoryInfo
            DirectoryInfo dirInfo = fileSysInfo as DirectoryInfo;
            // 获取子级文件夹
            FileSystemInfo[] subFiles = dirInfo.GetFileSystemInfos();
            // 循环遍历产生设置bundle的名称和扩展名
            foreach (FileSystemInfo subFile in subFiles)
            {
                // Entries that are not files are folders, and they fall through to the recursive
                // call at the end of the loop.
                FileInfo fileInfo = subFile as FileInfo;
                if (fileInfo != null)
                {
                    // Files with no importer are skipped; the others get the same bundle name,
                    // whatever folder depth they are at.
                    string resAssetPath = string.Empty;
                    // 排除掉.meta文件和.DS_Store文件
                    if (fileInfo.Extension == ".meta" || fileInfo.Extension == ".DS_Store")
                        continue;
                    // 设置AssetBundle包名称和后缀名
                    int index = fileInfo.FullName.IndexOf("Assets", Path.GetDirectoryName(Application.dataPath).Length);
                    // AssetImporter.GetAtPath takes a project-relative path, so the absolute path
                    // is cut at the first "Assets" after the project folder to get the "Assets/..." form.
                    resAssetPath = fileInfo.FullName.Substring(index);
                    // 通过文件路径获取资源的Importer
                    AssetImporter assetImporter = AssetImporter.GetAtPath(resAssetPath);
                    // The labels are changed on the importers only; the AssetDatabase.Refresh in
                    // SetAssetBundleFormCnf comes after this recursion finishes.
                    if (assetImporter != null)
                    {
                        // 设置Importer的AssetBundle包名和后缀
                        assetImporter.assetBundleName = assetBundleName;
                        // Setting the variant every time also replaces any variant the asset had
                        // before.
                        assetImporter.assetBundleVariant = assetBundleVariant;
                    }
                    // Skips the recursive call, which is meant only for folders.
                    continue;
                }
                // 递归处理子文件夹
                SetAssetBundle(subFile, assetBundleName, assetBundleVariant);
            }
        }

        /// <summary>
        /// 构建模块程序集文件
        /// </summary>
        /// <param name="outPath"></param>
        /// <param name="buildTarget"></param>
        public static async Task<bool> CompileAssemblyAll(string outPath, BuildTarget buildTarget)
        {
            // 获取当前的所有模块
            List<ModuleConfigScriptableObject> moduleConfigAssets = GetModuleConfigAssetsAll();
            // Modules compile one after another; each awaited compile finishes before the next
            // starts.
            foreach (ModuleConfigScriptableObject configAsset in moduleConfigAssets)
            {
                // Returns false at the first failing module, so later modules are not compiled.
                bool success = await CompileAssemblyFromCnf(configAsset, outPath, buildTarget);
                if (!success)
                    return success;
            }
            // Also reached with no modules, so an empty project reports success.
            return true;
        }

        /// <summary>
        /// 构建模块程序集文件
        /// </summary>
        /// <param name="cnf"></param>
        /// <param name="outFolder"></param>
        /// <param name="buildTarget"></param>
        /// <returns></returns>
        public static async Task<bool> CompileAssemblyFromCnf(ModuleConfigScriptableObject cnf, string outFolder, BuildTarget buildTarget)
        {
            // Any exception in the steps below, including a failed move, is logged and gives
            // false.
            bool success = false;
            try
            {
                // 确保模块目录存在
                string path = $"{outFolder}/{cnf.Ident}/{cnf.Ident}";
                // Creating the module folder first lets the compiled files be moved straight into
                // it.
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // 给构建指定一个文件名称，确保构建完成之后可以直接替换
                string dllFullPath = $"{path}/{ModuleConfig.ModuleAssemblyFileName(cnf.Ident)}";
                // Old outputs are removed first, because File.Move throws when the target file
                // already exists.
                if (File.Exists(dllFullPath))
                    File.Delete(dllFullPath);
                string pdbFullPath = $"{path}/{ModuleConfig.ModulePDBFileName(cnf.Ident)}";
                if (File.Exists(pdbFullPath))
                    File.Delete(pdbFullPath);

                // 构建输出的源码文件
                success = await CompileHelper.Compile(outFolder, cnf.Ident, buildTarget);
                // On a failed compile nothing is moved, and the old files deleted above stay gone.
                if (success)
                {
                    // 执行构建之后，读取到构建的DLL文件，移动到指定的位置
                    string dllPath = $"{outFolder}/{cnf.Ident}.dll";
                    // The dll is moved before the pdb, so a missing pdb leaves the dll in place
                    // and returns false.
                    File.Move(dllPath, dllFullPath);

                    // The pdb is renamed to ModulePDBFileName in the same way, so both files match
                    // the names the module config expects.
                    string pdbPath = $"{outFolder}/{cnf.Ident}.pdb";
                    File.Move(pdbPath, pdbFullPath);

                    // 刷新资源目录
                    AssetDatabase.Refresh();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                success = false;
            }            
            return success;
        }

        /// <summary>
        /// 生成模块配置文件（Json方式）
        /// </summary>
        /// <param name="soCnf"></param>
        /// <param name="outFolder"></param>
        public static bool GenerateModuleConfigFile(ModuleConfigScriptableObject soCnf, string outFolder, BuildTarget buildTarget)
        {
            // Any IO or serialization exception is logged and turns into false, without throwing
            // to the caller.
            try
            {
                string path = $"{outFolder}/{soCnf.Ident}/{soCnf.Ident}";
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // Any config file from an earlier build is deleted, so the new file holds only
                // this build's JSON.
                string cnfFullPath = $"{path}/{ModuleConfig.ModuleConfigFileName()}";
                if (File.Exists(cnfFullPath))
                    File.Delete(cnfFullPath);      
                
                // A JsonUtility round trip copies every serialized field whose name matches from
                // the asset into a plain ModuleConfig.
                string soCnfJsonAll = JsonUtility.ToJson(soCnf);
                ModuleConfig cnf = JsonUtility.FromJson<ModuleConfig>(soCnfJsonAll);
                // The build-time fields are set after the copy, so they replace anything copied
                // from the asset.
                cnf.Platform = buildTarget.ToString();
                // Read from the editor prefs of this machine; GetString gives an empty string when
                // the key is not set.
                cnf.Author = EditorPrefs.GetString("LANRALIA_USER_NAME");
                // Local time in a sortable 24-hour form, "yyyy-MM-dd HH:mm:ss".
                cnf.BuildTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // HandleOffset is assigned directly from the asset instead of relying on the JSON
                // copy.
                cnf.HandleOffset = soCnf.HandleOffset;
                
                string cnfJsonAll = JsonUtility.ToJson(cnf);
                File.WriteAllText(cnfFullPath, cnfJsonAll);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// 从工程文件中检索到指定的类型
        /// </summary>
        /// <returns></returns>
        public static List<ModuleConfigScriptableObject> GetModuleConfigAssetsAll()
        {
            // The list is returned even when empty, never null, so callers can loop over it
            // without a check.
            List<ModuleConfigScriptableObject> configs = new List<ModuleConfigScriptableObject>();
            // 通过脚本名称来搜索
            string[] guids = AssetDatabase.FindAssets("ModuleConfigAsset");
            // 遍历所有搜索到的内容
            foreach (string guid in guids)
            {
                // 获取资源的路径
                string source = AssetDatabase.GUIDToAssetPath(guid);
                // 转换获取到的资源文件
                ModuleConfigScriptableObject configAsset = AssetDatabase.LoadAssetAtPath<ModuleConfigScriptableObject>(source);
                // The search is by name, so other assets whose names contain it load as null.
                if (configAsset != null) configs.Add(configAsset);
            }
            // The order follows what FindAssets returned, and batch steps process modules in this
            // order.
            return configs;
        }

        /// <summary>
        /// 构建需要打包的 文件（ZIP格式）
        /// </summary>
        public static bool BuildAMPFiles(List<ModuleConfigScriptableObject> moduleConfigScriptableObjects, string modulesPath, string packagePath)
        {
            Debug.Log("开始打包 AMP 任务。");
            // Starts true, so an empty list counts as a successful packaging run.
            bool success = true;
            foreach (ModuleConfigScriptableObject soCnf in moduleConfigScriptableObjects)
            {
                // Stops at the first module that fails to package; the end log still prints.
                success = BuildAMPFile(soCnf.Ident, modulesPath, packagePath);
                if (!success)
                    break;
            }
            Debug.Log("结束打包 AMP 任务。");
            return success;
        }

        /// <summary>
        /// 构建需要打包的 文件（ZIP格式）
        /// </summary>
        private static bool BuildAMPFile(string moduleIdent, string modulesPath, string packagePath)
        {
            Debug.Log($"打包{moduleIdent}。");
            // Packages the same "{modulesPath}/{Ident}/{Ident}" folder that the bundle, compile
            // and config steps write to.
            DirectoryInfo dirInfo = new DirectoryInfo($"{modulesPath}/{moduleIdent}/{moduleIdent}");
            // Only top-level files are counted, so a folder whose files are all in subfolders is
            // rejected.
            if (!dirInfo.Exists || dirInfo.GetFiles().Length == 0)
            {
                Debug.LogError($"{dirInfo}目录下面没有文件，无法打包{moduleIdent}。");
                return false;
            }
            try
            {
                List<string> files = new List<string>();
                // Absolute paths of every file under the module folder, subfolders included, are
                // gathered for the archive.
                GetFilePathFromDirAll(dirInfo, ref files);
                // 扩展文件夹
                DirectoryInfo extDir = new DirectoryInfo(ModuleSettings.Instance.ModulesExtPath());
                // A missing extension root leaves no extra folders, and only the module's own
                // files are zipped.
                DirectoryInfo[] extDirInfos = extDir.Exists ? extDir.GetDirectories() : null;
                if (extDirInfos != null)
                {
                    // Extension folders whose name is exactly the module ident, with case
                    // sensitivity, are added.
                    IEnumerable<DirectoryInfo> dirInfos = extDirInfos.Where(e => e.Name.Equals(moduleIdent));
                    if (dirInfos != null && dirInfos.Count() > 0)
                    {
                        foreach (DirectoryInfo item in dirInfos)
                        {
                            // Their files join the same flat path list as the module files.
                            GetFilePathFromDirAll(item, ref files);
                        }
                    }
                }
                if (!Directory.Exists(packagePath))
                {
                    Directory.CreateDirectory(packagePath);
                }
                // Each module gets one archive named "{Ident}.amp", e.g. "Demo.amp", and any
                // earlier one is deleted first.
                string outPath = $"{packagePath}/{moduleIdent}.amp";
                if (File.Exists(outPath))
                {
                    File.Delete(outPath);
                }
                var zipCallback = new lanralia.areditor.runtime.ZipCallback();
                // The collected paths go to the zip wrapper with an empty third argument; its
                // return value is this module's result.
                var success =  lanralia.areditor.runtime.ZipWrapper.Zip(files.ToArray(), outPath, string.Empty, zipCallback);
                Debug.Log(outPath ?? "");
                return success;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// 执行目录的递归查询
        /// </summary>
        /// <param name="dirInfo"></param>
        /// <param name="files"></param>
        public static void GetFilePathFromDirAll(DirectoryInfo dirInfo, ref List<string> files)
        {
            if (dirInfo != null)
            {
                // Depth first: a folder's own files are added before any of its subfolders are
                // walked.
                FileInfo[] fileInfos = dirInfo.GetFiles();
                foreach (FileInfo fileInfo in fileInfos)
                    files.Add(fileInfo.FullName);

                // Recursion goes down through every level of nesting, so the list grows with the
                // whole tree.
                DirectoryInfo[] dirInfos = dirInfo.GetDirectories();
                foreach (DirectoryInfo item in dirInfos)
                    GetFilePathFromDirAll(item, ref files);
            }
        }

        /// <summary>
        /// 构建模块
        /// </summary>
        /// <param name="buildTarget"></param>
        /// <param name="moduleConfigScriptableObjects"></param>
        /// <returns></returns>
        public static async Task<bool> BuildModulePackages(BuildTarget buildTarget, List<ModuleConfigScriptableObject> moduleConfigScriptableObjects)
        {
            // 当前平台模块输出路径
            string modulesPath = ModulesPathFromPlatform(buildTarget);
            // 当前平台打包路径
            string packagePath = PackagePathFromPlatform(buildTarget);

            // Labels are set first because BuildAssetBundleFromCnf gets its asset list from these
            // labels.
            SetAssetBundleLabelModuleConfigAssets(moduleConfigScriptableObjects);
            // Bundles, assemblies and config files all go into the same per-module folders under
            // modulesPath.
            bool successAssetBundle = BuildAssetBundleModuleConfigAssets(
                moduleConfigScriptableObjects, modulesPath, buildTarget);
            if (!successAssetBundle)
                return false;

            // The compile is awaited, so the config step never runs before the assemblies are in
            // place.
            bool successAssembly = await CompileAssemblyModuleConfigAssets(
                moduleConfigScriptableObjects, modulesPath, buildTarget);
            if (!successAssembly)
                return false;

            // The config is written last, after the build outputs exist in the folder.
            bool successCnf = GenerateModuleConfigFileModuleConfigAssets(
                moduleConfigScriptableObjects, modulesPath, buildTarget);
            if (!successCnf)
                return false;

            // Packaging reads the folders the steps above filled, and its result is the pipeline's
            // final result.
            return BuildAMPFiles(moduleConfigScriptableObjects, modulesPath, packagePath);
        }

        /// <summary>
        /// 根据平台获取模块输出路径
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static string ModulesPathFromPlatform(BuildTarget target)
        {
            // Only four targets get a subfolder; for example StandaloneWindows (32-bit) or WebGL
            // falls through to the root path.
            switch (target)
            {
                case BuildTarget.StandaloneWindows64:
                    return $"{ModuleSettings.Instance.ModulesPath()}/Windows";
                case BuildTarget.Android:
                    return $"{ModuleSettings.Instance.ModulesPath()}/Android";
                case BuildTarget.iOS:
                    return $"{ModuleSettings.Instance.ModulesPath()}/iOS";
                case BuildTarget.StandaloneOSX:
                    return $"{ModuleSettings.Instance.ModulesPath()}/Mac";
                default:
                    break;
            }
            // Unlisted targets share this root folder instead of a platform subfolder.
            return ModuleSettings.Instance.ModulesPath();
        }

        /// <summary>
        /// 根据平台获取模块打包路径
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static string PackagePathFromPlatform(BuildTarget target)
        {
            // The same target-to-folder mapping as ModulesPathFromPlatform, applied to the package
            // root.
            switch (target)
            {
                case BuildTarget.StandaloneWindows64:
                    return $"{ModuleSettings.Instance.ModulePackagePath()}/Windows";
                case BuildTarget.Android:
                    return $"{ModuleSettings.Instance.ModulePackagePath()}/Android";
                case BuildTarget.iOS:
                    return $"{ModuleSettings.Instance.ModulePackagePath()}/iOS";
                case BuildTarget.StandaloneOSX:
                    return $"{ModuleSettings.Instance.ModulePackagePath()}/Mac";
                default:
                    break;
            }
            // Unlisted targets package into the root package folder.
            return ModuleSettings.Instance.ModulePackagePath();
        }

        /// <summary>
        /// 构建模块程序集
        /// </summary>
        /// <param name="moduleConfigScriptableObjects"></param>
        /// <param name="basePath"></param>
        /// <param name="buildTarget"></param>
        /// <returns></returns>
        public static async Task<bool> CompileAssemblyModuleConfigAssets(
            List<ModuleConfigScriptableObject> moduleConfigScriptableObjects,
            string basePath, BuildTarget buildTarget)
        {
            // Starts true, so an empty list returns true.
            bool success = true;
            foreach (ModuleConfigScriptableObject configAsset in moduleConfigScriptableObjects)
            {
                // The compiles run in sequence, and the loop stops at the first failure.
                success = await CompileAssemblyFromCnf(configAsset, basePath, buildTarget);
                if (!success)
                    break;
            }
            return success;
        }

        /// <summary>
        /// Writes the JSON config file for each module in order; it starts at true and stops with
        /// false at the first module GenerateModuleConfigFile fails on.
        /// </summary>
        public static bool GenerateModuleConfigFileModuleConfigAssets(
            List<ModuleConfigScriptableObject> moduleConfigScriptableObjects,
            string basePath, BuildTarget buildTarget)
        {
            bool success = true;
            foreach (ModuleConfigScriptableObject soCnf in moduleConfigScriptableObjects)
            {
                success = GenerateModuleConfigFile(soCnf, basePath, buildTarget);
                if (!success)
                    break;
            }
            return success;
        }
    }
}
