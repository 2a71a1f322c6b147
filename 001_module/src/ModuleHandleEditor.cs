/*
 * Custom inspector and scene-view tool for ModuleHandle. The inspector, built from a UXML tree,
 * toggles a position handle that edits the component's HandleOffset, and typed offsets go into a
 * ModuleConfigScriptableObject found beside the prefab. The config asset is located lazily on the
 * first offset edit. It is saved to disk when the matching prefab instance is applied, or when the
 * editor is destroyed for a target that is not part of a prefab instance. While the handle is
 * shown Unity's own transform tools are hidden, and OnDestroy restores the visibility recorded
 * earlier.
 */
using lanralia.pelletor.module;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEditor.UIElements;
using UnityEngine;
using UnityEngine.UIElements;

[CustomEditor(typeof(ModuleHandle))]
public class ModuleHandleEditor : Editor
{
    private Mesh m_CustomMesh;
    private Material m_CustomMaterial;

    private bool m_LastHidden;
    // 模块配置文件
    private ModuleConfigScriptableObject m_ModuleConfig;

    public override VisualElement CreateInspectorGUI()
    {
        VisualElement root = new VisualElement();
        // The Assets path is tried first and the package path only when that load returns null.
        VisualTreeAsset visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Assets/ARMaz/Module/ARMazModule.Engine/Editor/ModuleHandleEditor/ModuleHandleEditor.uxml");
        if (visualTree == null)
        {
            visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Packages/com.lanralia.armaz.module/Library/Engine/Editor/ModuleHandleEditor/ModuleHandleEditor.uxml");
        }
        visualTree.CloneTree(root);

        // 操作柄偏移值输入框
        Vector3Field handle = root.Q<Vector3Field>("handle_offset_field");
        // 注册值变化回调
        handle.RegisterValueChangedCallback(UpdateHandleOffset);

        // 操作柄显示切换按键
        Button handleEnableBtn = root.Q<Button>("handle_enable_btn");
        // 事件注册
        handleEnableBtn.clicked += () =>
        {
            // m_Activate gates OnSceneGUI; repainting all scene views makes the handle appear or
            // vanish at once.
            m_Activate = !m_Activate;
            SceneView.RepaintAll();
            handleEnableBtn.text = m_Activate ? "隐藏操作柄" : "显示操作柄";
            Tools.hidden = m_Activate;
        };

        // Removed first, so an inspector built again stays subscribed once until OnDestroy.
        PrefabUtility.prefabInstanceUpdated -= OnPrefabInstanceApplied;
        PrefabUtility.prefabInstanceUpdated += OnPrefabInstanceApplied;

        // The tool visibility is recorded only while the custom handle is off, so OnDestroy
        // restores the state from before this editor hid the tools, not its own hidden state.
        if (!m_Activate) m_LastHidden = Tools.hidden;
        return root;
    }

    private void OnSceneGUI()
    {
        // 判断是否开启编辑模式
        if (!m_Activate)
        {
            return;
        }
        ModuleHandle module = (ModuleHandle)target;

        Vector3 origin = module.transform.position;
        // HandleOffset is added to the world position without the object's rotation or scale.
        Vector3 pos = module.HandleOffset + origin;

        Handles.color = Color.cyan;
        float size = HandleUtility.GetHandleSize(pos) * 0.3f;

        // 点坐标操作柄
        EditorGUI.BeginChangeCheck();
        Vector3 position = Handles.PositionHandle(pos, Quaternion.identity);
        // Only an actual drag writes back; recording Undo before the assignment lets the move be
        // undone, and SetDirty marks the component for saving.
        if (EditorGUI.EndChangeCheck())
        {
            Undo.RecordObject(module, "Move Target Position");
            module.HandleOffset = position - origin;
            EditorUtility.SetDirty(module);
        }
        Handles.Label(position + Vector3.up * 0.075f, "Target Position", EditorStyles.boldLabel);

        // 画虚线
        Handles.DrawDottedLine(module.transform.position, position, 3.0f);

        // 移动操作柄
        float forwardHandleSize = HandleUtility.GetHandleSize(position);
        // Draws the custom mesh along world X at 7.5 times the screen-constant handle size; the
        // position Slider returns is discarded.
        Handles.Slider(position, Vector3.right, forwardHandleSize * 7.5f, CustomMeshCap, 0);
    }

    void CustomMeshCap(int controlID, Vector3 position, Quaternion rotation, float size, EventType eventType)
    {
        // Everything below runs only for Repaint events; the mesh and material are loaded from
        // Resources on first use and kept in the fields.
        if (eventType != EventType.Repaint)
        {
            return;
        }
        if (m_CustomMesh == null)
        {
            m_CustomMesh = Resources.Load<Mesh>("Handle/HandleMesh");
        }
        if (m_CustomMaterial == null)
        {
            m_CustomMaterial = Resources.Load<Material>("Handle/HandleMat");
        }

        switch (eventType)
        {
            case EventType.Layout:
                HandleUtility.AddControl(controlID, HandleUtility.DistanceToCone(position, rotation, size));
                break;
            case EventType.Repaint:
                // Uses the position, rotation and size passed in by Handles.Slider and draws the
                // mesh immediately with the material's first pass.
                Matrix4x4 matrix = Matrix4x4.TRS(position, rotation, Vector3.one * size);
                Shader.SetGlobalMatrix("_ObjectToWorld", matrix);
                m_CustomMaterial.SetPass(0);
                Graphics.DrawMeshNow(m_CustomMesh, matrix);
                break;
        }
    }

    private bool m_Activate = false;

    private void OnDestroy()
    {
        PrefabUtility.prefabInstanceUpdated -= OnPrefabInstanceApplied;
        Tools.hidden = m_LastHidden;

        // For prefab instances the config is written through OnPrefabInstanceApplied when the
        // instance is applied, so it is not written here.
        if (target != null)
        {
            bool isPartOfPrefabInstance = PrefabUtility.IsPartOfPrefabInstance(target);
            if (isPartOfPrefabInstance)
            {
                return;
            }
        }
        WriteConfieFile();
    }

    private void OnPrefabInstanceApplied(GameObject instance)
    {
        ModuleHandle moduleHandle = target as ModuleHandle;
        if (moduleHandle == null) return;
        // prefabInstanceUpdated fires for any applied instance; only the one that is this editor's
        // target triggers the save.
        if (instance == moduleHandle.gameObject)
        {
            WriteConfieFile();
        }
    }

    /// <summary>
    /// 将模块配置保存到配置文件中
    /// </summary>
    private void WriteConfieFile()
    {
        // Nothing is saved while no config has been loaded, for example when the offset field was
        // never edited.
        if (m_ModuleConfig != null)
        {
            EditorUtility.SetDirty(m_ModuleConfig);
            AssetDatabase.SaveAssets();
            AssetDatabase.Refresh();
        }
    }

    private void UpdateHandleOffset(ChangeEvent<Vector3> evt)
    {
        if (m_ModuleConfig == null)
        {
            LoadModuleConfig();
        }
        ModuleHandle module = (ModuleHandle)target;
        if (m_ModuleConfig != null && module != null)
        {
            // The offset is added to the object's position and InverseTransformPoint expresses it
            // in local space: with the object at (10,0,0), no rotation and scale 2, a value of
            // (1,2,0) gives the point (11,2,0) and a stored offset of (0.5,1,0).
            if (m_ModuleConfig.HandleOffset != evt.newValue)
            {
                Vector3 offset = module.transform.InverseTransformPoint(evt.newValue + module.transform.position);
                m_ModuleConfig.HandleOffset = offset;
            }
        }
    }

    private void LoadModuleConfig()
    {
        ModuleHandle module = (ModuleHandle)target;
        if (module == null)
        {
            return;
        }
        GameObject currentObj = module.gameObject;
        // The path comes from the instance's source prefab, else from the open prefab stage, else
        // from the target itself.
        GameObject sourceObj = PrefabUtility.GetCorrespondingObjectFromSource(currentObj);
        string prefabPath = AssetDatabase.GetAssetPath(sourceObj);
        if (string.IsNullOrEmpty(prefabPath))
        {
            PrefabStage prefabStage = PrefabStageUtility.GetCurrentPrefabStage();
            if (prefabStage != null)
            {
                prefabPath = prefabStage.assetPath;
            }
            if (string.IsNullOrEmpty(prefabPath))
            {
                prefabPath = AssetDatabase.GetAssetPath(target);
            }
        }
        string[] splitStr = prefabPath.Split(
            new string[] { "/" },
            System.StringSplitOptions.None);
        if (splitStr.Length < 3)
        {
            return;
        }
        // The config is taken from the first three path segments:
        // Assets/Modules/Foo/Prefabs/Foo.prefab leads to
        // Assets/Modules/Foo/ModuleConfigAsset.asset. Paths with fewer than three segments return
        // early and leave m_ModuleConfig null.
        string configAssetPath = splitStr[0] + "/" + splitStr[1] + "/" + splitStr[2] + "/ModuleConfigAsset.asset";
        m_ModuleConfig = AssetDatabase.LoadAssetAtPath<ModuleConfigScriptableObject>(configAssetPath);
    }
}
