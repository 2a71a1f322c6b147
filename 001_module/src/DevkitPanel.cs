/*
 * Offers three module development tools. A toggle mirrors an EditorPrefs bool stored under
 * ModuleSettings.LoadFromAssetBundle. One button asks BuildHelper to relabel all asset bundles.
 * The other writes the selected scene instance's changes and root transform back into its module's
 * main prefab. The save path checks, in order, that the selection is a scene object, that it is a
 * connected prefab instance, that its source prefab exists, and that the module config under the
 * path's third segment names this prefab. Only then does it ask for confirmation.
 */
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using lanralia.pelletor.module;

public class DevkitPanel : EditorWindow
{
    private Button m_SaveCloudPoseBtn;
    private Button m_RefreshABBtn;
    private Toggle m_LoaFromABToggle;

    [MenuItem("ARMazPro/Development Kit/Module Helper Panel", false, 301)]
    public static void ShowExample()
    {
        DevkitPanel wnd = GetWindow<DevkitPanel>();
        wnd.titleContent = new GUIContent("DevkitPanel");
    }

    public void CreateGUI()
    {
        var root = rootVisualElement;

        VisualTreeAsset visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Assets/ARMaz/Module/ARMazModule.Engine/Editor/DevKitPanel/DevkitPanel.uxml");

        if (visualTree == null)
        {
            visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Packages/com.lanralia.armaz.module/Library/Engine/Editor/DevKitPanel/DevkitPanel.uxml");
        }

        visualTree.CloneTree(rootVisualElement);

        m_SaveCloudPoseBtn = root.Q<Button>("save_point_cloud");
        m_RefreshABBtn = root.Q<Button>("refresh_ab_btn");
        m_LoaFromABToggle = root.Q<Toggle>("load_from_ab_toggle");

        // A key that was never set reads as false.
        m_LoaFromABToggle.value = EditorPrefs.GetBool(ModuleSettings.LoadFromAssetBundle);
        m_LoaFromABToggle.RegisterValueChangedCallback(OnLoadFromAssetBundleToggle);

        m_SaveCloudPoseBtn.clicked += OnSaveCloudPose;
        m_RefreshABBtn.clicked += OnRefreshBundleLabel;
    }

    /// <summary>
    /// 点击按钮“Refresh Assetbundle Label”，刷新AssetBundle供其名称
    /// </summary>
    private void OnRefreshBundleLabel()
    {
        BuildHelper.SetAssetBundleLabelAll();
    }

    /// <summary>
    /// 点击按钮“Save Point Cloud Pose”，保存点云空间，应用到预制件
    /// </summary>
    private void OnSaveCloudPose()
    {
        GameObject go = Selection.activeGameObject;
        // IsPersistent is true for assets, so only objects in a scene pass this check.
        if (go == null || EditorUtility.IsPersistent(go))
        {
            EditorUtility.DisplayDialog("错误!", $"请在Hierarchy窗口中单击选择Module的主预制件，再点击\"Save Point Cloud Space pose\"按钮。", "确定");
            return;
        }

        PrefabInstanceStatus instanceStatus = PrefabUtility.GetPrefabInstanceStatus(go);
        if(instanceStatus != PrefabInstanceStatus.Connected)
        {
            EditorUtility.DisplayDialog("错误!", $"当前选择的不是Module的主预制件。", "确定");
            return;
        }

        var prefabOri = PrefabUtility.GetCorrespondingObjectFromSource(go);
        if (prefabOri == null)
        {
            EditorUtility.DisplayDialog("错误！", $"已找不到原始预制件文件。", "确定");
            return;
        }

        var assetPath = AssetDatabase.GetAssetPath(prefabOri);
        // Example: a path of Assets/Modules/Foo/Prefabs/Main.prefab splits into five parts, and
        // items[2] is Foo. Three parts or fewer cannot name a module.
        var items = assetPath.Split('/');
        if(items.Length<=3)
        {
            EditorUtility.DisplayDialog("错误!", $"当前选择的不是Module的主预制件。", "确定");
            return;
        }

        var ident = items[2];
        var cfgAssetPath = "Assets/Modules/" + ident + "/ModuleConfigAsset.asset";

        var cfgAsset = AssetDatabase.LoadAssetAtPath<ModuleConfigScriptableObject>(cfgAssetPath);
        // The config must exist and its PrefabName must equal this prefab's name, which ties the
        // selection to that module's main prefab.
        if(cfgAsset==null || cfgAsset.PrefabName != prefabOri.name)
        {
            EditorUtility.DisplayDialog("错误!", $"当前选择的不是Module的主预制件。", "确定");
            return;
        }

        bool confirmed = EditorUtility.DisplayDialog("提示!", $"确定要保存点云空间姿态和预制件的修改吗？", "是", "否");
        if(confirmed)
        {
            // Instance overrides are applied first. The root position, rotation and scale are then
            // copied explicitly into the loaded prefab contents and saved.
            PrefabUtility.ApplyPrefabInstance(go, InteractionMode.AutomatedAction);

            var goPrefabOpened = PrefabUtility.LoadPrefabContents(assetPath);
            var tran = goPrefabOpened.transform;

            tran.position = go.transform.position;
            tran.rotation = go.transform.rotation;
            tran.localScale = go.transform.localScale;

            PrefabUtility.SaveAsPrefabAsset(goPrefabOpened, assetPath);
            // Frees the isolated prefab contents loaded above.
            PrefabUtility.UnloadPrefabContents(goPrefabOpened);
        }
    }

    private void OnLoadFromAssetBundleToggle(ChangeEvent<bool> evt) 
    {
        // Saved on every change, so the setting persists without a separate save step.
        EditorPrefs.SetBool(ModuleSettings.LoadFromAssetBundle, evt.newValue);
    }
}
