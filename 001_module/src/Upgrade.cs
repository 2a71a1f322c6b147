/*
 * Rewrites ModuleConfigAsset.asset files as plain text, applying a set of string replacements to
 * every such file in a folder and its subfolders.
 */
using UnityEngine;
using UnityEditor;
using System.IO;
using System.Collections.Generic;

public static class Upgrade
{
    //字符串替换
    static void ReplaceInFiles(string folderPath, Dictionary<string, string> replacements)
    {
        if (!Directory.Exists(folderPath))
        {
            Debug.Log($"未找到 \"{folderPath}\" 文件夹");
            return;
        }

        string[] files = Directory.GetFiles(folderPath, "ModuleConfigAsset.asset", SearchOption.AllDirectories);

        if (files == null || files.Length == 0)
        {
            Debug.Log($"在 {folderPath} 中没有需要升级的 ModuleConfigAsset 文件");
            return;
        }

        foreach (string file in files)
        {
            try
            {
                string content = File.ReadAllText(file);
                foreach (var kvp in replacements)
                {
                    // Pairs are applied in dictionary enumeration order, each to the output of the
                    // one before, so text produced by one pair can be matched by a later key.
                    content = content.Replace(kvp.Key, kvp.Value);
                }
                File.WriteAllText(file, content);
                Debug.Log("已处理:" + file);
            }
            catch (System.Exception ex)
            {
                // A file that fails is logged and skipped, and the loop goes on with the remaining
                // files.
                Debug.Log($"处理文件时出错:{file} \n错误信息: {ex.Message}");
            }
        }
    }
}
