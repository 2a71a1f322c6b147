/*
 * Builds module packages for one target platform. On opening, the window lists every module config
 * asset by Ident, plus a trailing all-modules entry that is selected by default. The build button
 * hands the platform dropdown and the module index to OnBuildBtn. OnBuildBtn turns the index into
 * a list of configs and the platform index into a BuildTarget, awaits
 * BuildHelper.BuildModulePackages, and reports the result in a dialog. A second button exports the
 * dev template through DevSourceTemplateHelper.
 */
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using lanralia.pelletor.module;
using System.Linq;

public class BuildModuleWindow : EditorWindow
{
    /// <summary>
    /// Order matches the dropdown choices, so a dropdown index is an index into this list, and
    /// Count means all modules.
    /// </summary>
    List<ModuleConfigScriptableObject> moduleConfigList = new List<ModuleConfigScriptableObject>();

    [MenuItem("ARMazPro/Build Module", false, 204)]
    public static void ShowExample()
    {
        BuildModuleWindow wnd = GetWindow<BuildModuleWindow>();
        wnd.titleContent = new GUIContent("BuildModule");
    }

    public void CreateGUI()
    {
        var root = rootVisualElement;

        VisualTreeAsset visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Assets/ARMaz/Module/ARMazModule.Engine/Editor/BuildModule/BuildModuleWindow.uxml");
        if (visualTree == null)
        {
            visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Packages/com.lanralia.armaz.module/Library/Engine/Editor/BuildModule/BuildModuleWindow.uxml");
        }

        VisualElement labelFromUXML = visualTree.Instantiate();
        root.Add(labelFromUXML);

        DropdownField dropdownField = root.Q<DropdownField>("platform_dropdown");

        DropdownField dropdownModuleField = root.Q<DropdownField>("platform_dropdown_module");

        moduleConfigList = BuildHelper.GetModuleConfigAssetsAll();

        var choices = moduleConfigList.Select(it => it.Ident).ToList();
        // Example: configs A, B and C give choices A, B, C and All, and index 3 equals Count,
        // which selects every module.
        choices.Add("--- All ---");

        dropdownModuleField.choices = choices;
        dropdownModuleField.index = choices.Count-1;
        dropdownModuleField.value = choices[choices.Count - 1];


        Button buildBtn = root.Q<Button>("build_btn");

        buildBtn.clicked += () => 
        {
            // Both the module index and the platform index are read at click time, not when the
            // window is built.
            OnBuildBtn(dropdownField, dropdownModuleField.index);
        };

        Button exportBtn = root.Q<Button>("export_module_package");
        exportBtn.clicked += lanralia.pelletor.module.editor.DevSourceTemplateHelper.ExportDevTemplate;

    }

    private async void OnBuildBtn(DropdownField dropdownField, int moduleIndex)
    {
        List<ModuleConfigScriptableObject> list = new List<ModuleConfigScriptableObject>();

        // The all-modules branch reuses the same list instance rather than a copy. The next check
        // fails for index Count, so no entry is added twice, and a negative index leaves the list
        // empty.
        if (moduleIndex == moduleConfigList.Count)      //选择“All”
        {
            list = moduleConfigList;
        }
        if(moduleIndex >=0 && moduleIndex < moduleConfigList.Count)
        {
            list.Add(moduleConfigList[moduleIndex]);
        }


        var index = dropdownField.index;

        bool success = false;

        // Index 0 is Android, 1 Windows 64-bit, 2 macOS and 3 iOS, and this must follow the
        // platform dropdown's choice order. Any other index skips the build, leaving success
        // false, so the failure dialog appears.
        switch (index)
        {
            case 0:
                Debug.Log("开启构建Android平台数据");
                success = await BuildHelper.BuildModulePackages(BuildTarget.Android, list);
                break;

            case 1:
                Debug.Log("开启构建Windows平台数据");
                success = await BuildHelper.BuildModulePackages(BuildTarget.StandaloneWindows64, list);
                break;

            case 2:
                Debug.Log("开启构建Mac平台数据");
                success = await BuildHelper.BuildModulePackages(BuildTarget.StandaloneOSX, list);
                break;

            case 3:
                Debug.Log("开启构建iOS平台数据");
                success = await BuildHelper.BuildModulePackages(BuildTarget.iOS, list);
                break;
        }

        if (success)
        {
            EditorUtility.DisplayDialog("成功!", $"构建成功。", "确定");
        }
        else
        {
            EditorUtility.DisplayDialog("错误!", $"构建失败。", "确定");
        }

        Debug.Log("结束构建");
    }
}
