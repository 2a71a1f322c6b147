/*
 * Moves module development templates into and out of the project. Import downloads the zip named
 * by a DevSourceTemplate into the project's Temp folder and moves the current
 * Assets/Modules/<ident> folder into a timestamped backup. It then unzips the archive, copies the
 * extracted folder into place and rewrites the placeholder key MODULE_IDENT_KEY to the chosen
 * ident. Export does the reverse: it copies the single selected module's folder to a chosen
 * folder, turns its ident back into the placeholder and zips the copy. Both directions share
 * CopyDirectory and ReplaceIdent, so a template keeps its config asset at the root and its asmdef
 * under Main/Scripts, named after the ident.
 */
namespace lanralia.pelletor.module.editor
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;
    using Cysharp.Threading.Tasks;
    using UnityEditor;
    using UnityEngine;
    using UnityEngine.Networking;
    using lanralia.areditor.runtime;

    public static class DevSourceTemplateHelper
    {
        /// <summary>
        /// Placeholder that stands for the module ident inside a template; export writes it and
        /// import replaces it, so both sides must use the same text.
        /// </summary>
        private const string IDENT_KEY = "MODULE_IDENT_KEY";
        private const string DevSourceTemplatesURL =
            "https://templates.example/release/Module/DevTemplate/DevSourceTemplates.json";

        public static async UniTask<bool> ImportDevTemplate(string ident, DevSourceTemplate devSource)
        {
            // Application.dataPath ends in Assets, so its parent is the project root, and the Temp
            // and Assets/Modules paths are built from it.
            var projPath = Path.GetDirectoryName(Application.dataPath);
            // Forward slashes keep the concatenated paths in one style on Windows.
            projPath = projPath.Replace("\\", "/");
            var savePath = projPath + "/Temp/" + devSource.fileName;
            var downloaded = await DownloadFile(savePath, devSource.downloadUrl);

            // A failed download returns before anything under Assets has been touched.
            if (!downloaded)
                return false;
            // Unity skips folders whose names end in ~ during asset import, so backups are neither
            // compiled nor shown in the Project window.
            var backupRoot = projPath + "/Assets/Modules/Backup~";
            if (!Directory.Exists(backupRoot))
                Directory.CreateDirectory(backupRoot);
            // The yyyyMMdd_HHmmss stamp gives each backup its own name, unless two imports of the
            // same ident fall within the same second, in which case the move below throws.
            var backupPath = projPath + "/Assets/Modules/Backup~/" + ident + "_" +
                             DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var sourcePath = projPath + "/Assets/Modules/" + ident;
            try
            {
                // Moving rather than copying empties the module path, so the import lands in a
                // fresh folder. Any failure, such as a file held open or a missing module folder,
                // returns false before extraction starts.
                Directory.Move(sourcePath, backupPath);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Debug.LogError("备份旧Module失败，请确保没有打开旧Modul的脚本文件！");
                return false;
            }

            // The downloaded zip is left in Temp after the import.
            ImportZipFile(savePath, ident);
            AssetDatabase.Refresh();
            return true;
        }

        public static async UniTask<DevSourceTemplateData> GetDevSourceTemplates()
        {
            using var request = UnityWebRequest.Get(DevSourceTemplatesURL);
            // A failed request makes the await throw; its result is checked below.
            try { await request.SendWebRequest(); } catch (UnityWebRequestException) { }

            // Null tells the caller that the list could not be fetched; nothing is logged here.
            if (request.result != UnityWebRequest.Result.Success)
            {
                return null;
            }

            var body = request.downloadHandler.text;
            return Newtonsoft.Json.JsonConvert.DeserializeObject<DevSourceTemplateData>(body);
        }

        private static async UniTask<bool> DownloadFile(string savePath, string url)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                try { await request.SendWebRequest(); } catch (UnityWebRequestException) { }
                // Transport errors and HTTP error statuses both end with a result other than
                // Success, which is logged and returned as false.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("下载文件失败 " + url);
                    return false;
                }

                var data = request.downloadHandler.data;
                // The parent folder is created if needed, and any earlier file at savePath is
                // replaced by the new bytes.
                var savedDirPath = Path.GetDirectoryName(savePath);
                if (!Directory.Exists(savedDirPath))
                    Directory.CreateDirectory(savedDirPath);
                if (File.Exists(savePath))
                    File.Delete(savePath);
                File.WriteAllBytes(savePath, data);
                Debug.Log("下载文件成功 " + savePath);
                return true;
            }
        }

        private static void ImportZipFile(string zipPath, string ident)
        {
            if (!File.Exists(zipPath) || string.IsNullOrEmpty(ident))
                return;
            // Extraction goes to <project>/Temp/Temp, which is cleared first so files from an
            // earlier import cannot mix in.
            var sourcePath = Path.GetDirectoryName(zipPath) + "/Temp";
            sourcePath = sourcePath.Replace("\\", "/");
            if (Directory.Exists(sourcePath))
                Directory.Delete(sourcePath, true);
            Directory.CreateDirectory(sourcePath);
            ZipWrapper.UnzipFile(zipPath, sourcePath, null, null);
            // The archive must hold one top-level folder named like the zip; for example, Demo.zip
            // is expected to unpack to Temp/Temp/Demo.
            sourcePath = sourcePath + "/" + Path.GetFileNameWithoutExtension(zipPath);
            // This is the folder that ImportDevTemplate moved to the backup, so CopyDirectory
            // creates it anew.
            var destPath = Application.dataPath + "/Modules/" + ident;
            CopyDirectory(sourcePath, destPath);
            // ReplaceIdent reads the config asset and asmdef from the extracted source but writes them
            // into the destination, so both trees must hold the same layout.
            ReplaceIdent(sourcePath, destPath, IDENT_KEY, ident);
        }

        public static void ExportDevTemplate()
        {
            List<ModuleConfigScriptableObject> configList = GetSelectedModuleConfigs();
            // Exactly one selected config asset is required; selecting none or several shows the
            // same error.
            if (configList.Count != 1)
            {
                EditorUtility.DisplayDialog("错误！", "请先选择一个ModuleConfigAsset再执行本操作。", "确定");
                return;
            }

            var destPath = EditorUtility.OpenFolderPanel("选择文件夹", "", "");
            // A cancelled panel returns an empty path, which fails the Exists check and ends the
            // export without a message.
            if (!Directory.Exists(destPath))
                return;
            ModuleConfigScriptableObject config = configList[0];
            var sourcePath = Application.dataPath + "/Modules/" + config.Ident;
            // The copy goes into a subfolder named after the ident, so the archive becomes
            // <ident>.zip beside it.
            destPath = destPath + "/" + config.Ident;
            CopyDirectory(sourcePath, destPath);
            // The direction is reversed here: the real ident becomes MODULE_IDENT_KEY.
            ReplaceIdent(sourcePath, destPath, config.Ident, IDENT_KEY);
            var callback = new ZipCallback();
            var succeed = ZipWrapper.Zip(new[] { destPath },
                destPath + ".zip", "", callback);
            if (succeed)
            {
                EditorUtility.DisplayDialog("提示！", "导出Module开发模板成功。", "确定");
                // The unzipped copy is deleted only after a successful zip; if zipping fails, it
                // stays in the chosen folder.
                Directory.Delete(destPath, true);
            }
            else
            {
                EditorUtility.DisplayDialog("错误", "导出Module开发模板失败。", "确定");
            }
        }

        /// <summary>
        /// Performs three rewrites: the config asset's Ident and ModuleName lines, the asmdef
        /// (renamed and edited), then every .cs file under destDir. On import, for example,
        /// Main/Scripts/MODULE_IDENT_KEY.asmdef is read from sourceDir and written as
        /// Main/Scripts/&lt;ident&gt;.asmdef.
        /// </summary>
        private static void ReplaceIdent(string sourceDir, string destDir, string oldIdent, string newIdent)
        {
            var srcCnfAsset = sourceDir + "/ModuleConfigAsset.asset";
            var destCnfAsset = destDir + "/ModuleConfigAsset.asset";
            ReplaceIdentInConfigAsset(srcCnfAsset, destCnfAsset, oldIdent, newIdent);

            var sourceAsmdef = sourceDir + "/Main/Scripts/" + oldIdent + ".asmdef";
            var destAsmdef = destDir + "/Main/Scripts/" + newIdent + ".asmdef";
            var destAsmdefOld = destDir + "/Main/Scripts/" + oldIdent + ".asmdef";
            // The copied asmdef under the old name is removed, so only the renamed one remains in
            // the destination.
            if (File.Exists(destAsmdefOld))
                File.Delete(destAsmdefOld);
            ReplaceIdentInAsmdef(sourceAsmdef, destAsmdef, oldIdent, newIdent);

            // In code, only the ident in the form >("ident" is replaced; other mentions of the
            // ident in .cs files are left as they are.
            var oldKey = ">(\"" + oldIdent + "\"";
            var newKey = ">(\"" + newIdent + "\"";
            ReplaceInFiles(destDir, oldKey, newKey);
        }

        /// <summary>
        /// Copies recursively, files first and then subfolders, overwriting same-named files and
        /// keeping any extra files already in destDir; sourceDir must exist or GetFiles throws.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            foreach (var filePath in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(filePath);


                string destFilePath = Path.Combine(destDir, fileName);


                File.Copy(filePath, destFilePath, true);
            }


            foreach (var subDirectory in Directory.GetDirectories(sourceDir))
            {
                string subDirName = Path.GetFileName(subDirectory);
                string destSubDir = Path.Combine(destDir, subDirName);
                CopyDirectory(subDirectory, destSubDir);
            }
        }

        private static List<ModuleConfigScriptableObject> GetSelectedModuleConfigs()
        {
            var configList = new List<ModuleConfigScriptableObject>();
            // Selection.objects is whatever is selected in the editor; objects that are not
            // configs are skipped, so the list can be empty.
            var selectedObjects = Selection.objects;
            if (selectedObjects != null && selectedObjects.Length != 0)
            {
                foreach (var obj in selectedObjects)
                {
                    if (obj is ModuleConfigScriptableObject config)
                    {
                        configList.Add(config);
                    }
                }
            }

            return configList;
        }

        private static void ReplaceIdentInAsmdef(string sourcePath, string destPath, string oldIdent, string newIdent)
        {
            var text = File.ReadAllText(sourcePath);
            // Matching is by whole line, with a four-space indent and a trailing comma; a line
            // formatted differently stays unchanged, and the file is written either way.
            var oldNameLine = "    \"name\": \"" + oldIdent + "\",";
            var newNameLine = "    \"name\": \"" + newIdent + "\",";
            text = text.Replace(oldNameLine, newNameLine);
            var oldNamespaceLine = "    \"rootNamespace\": \"" + oldIdent + "\",";
            var newNamespaceLine = "    \"rootNamespace\": \"" + newIdent + "\",";
            text = text.Replace(oldNamespaceLine, newNamespaceLine);
            if (File.Exists(destPath)) File.Delete(destPath);
            File.WriteAllText(destPath, text);
        }

        private static void ReplaceIdentInConfigAsset(string sourcePath, string destPath, string oldIdent, string newIdent)
        {
            var text = File.ReadAllText(sourcePath);
            // Lines are matched with a two-space indent, and ModuleName changes only where it
            // equals the old ident.
            var oldIdentLine = "  Ident: " + oldIdent;
            var newIdentLine = "  Ident: " + newIdent;
            text = text.Replace(oldIdentLine, newIdentLine);
            var oldModuleNameLine = "  ModuleName: " + oldIdent;
            var newModuleNameLine = "  ModuleName: " + newIdent;
            text = text.Replace(oldModuleNameLine, newModuleNameLine);
            // This swap is the same for import and export, because it uses neither oldIdent nor
            // newIdent.
            var oldScriptLine = "  m_Script: {fileID: 11500000, guid: 30cfca7c4720b0948b21228dde99cd0c, type: 3}";
            var newScriptLine =
                "  m_Script: {fileID: -1752611503, guid: e4ebe69465c7d42f48cdc231527bc829, type: 3}";
            text = text.Replace(oldScriptLine, newScriptLine);
            if (File.Exists(destPath)) File.Delete(destPath);
            File.WriteAllText(destPath, text);
        }

        private static bool ReplaceInFiles(string folderPath, string oldStr, string newStr)
        {
            if (!Directory.Exists(folderPath)) return false;

            // 构建正则表达式模式（忽略大小写）
            string pattern = Regex.Escape(oldStr).Replace(@"\ ", @"\s*"); // 处理空格通配
            // 遍历所有.cs文件
            foreach (var file in Directory.GetFiles(folderPath, "*.cs", SearchOption.AllDirectories))
            {
                // The first file that fails to read or write stops the walk and returns false;
                // files already rewritten keep their changes.
                try
                {
                    string text = File.ReadAllText(file);
                    string replacedText = Regex.Replace(
                        text,
                        pattern,
                        newStr,
                        RegexOptions.IgnoreCase
                    );
                    // A file is written back only when something matched, so the other files stay
                    // untouched on disk.
                    if (replacedText != text)
                    {
                        File.WriteAllText(file, replacedText);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return false;
                }
            }

            return true;
        }
    }
}
