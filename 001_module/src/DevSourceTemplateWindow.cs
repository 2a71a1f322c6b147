/*
 * Lists the dev source templates for one module type and imports the chosen one into a module.
 * Show stores the target ident and module type in static fields before opening, because CreateGUI
 * reads them. CreateGUI awaits the template list, keeps the templates whose moduleType matches,
 * binds them to the ListView through BindItem, and finally records itself in s_wnd for
 * CloseWindow. Import disables the button, awaits the helper, reports the outcome and closes the
 * window, which also closes when it loses focus.
 */
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using lanralia.pelletor.module;
using lanralia.pelletor.module.editor;

public class DevSourceTemplateWindow : EditorWindow
{
    #region Private Parameters

    Button m_InputBtn;

    ListView m_ListView;
    DevSourceTemplate[] m_SourceTemplates;

    #endregion
    #region Mono

    /// <summary>
    /// Assigned at the end of CreateGUI, after the template request completes.
    /// </summary>
    private static DevSourceTemplateWindow s_wnd;

    private static string s_Ident;
    private static ModuleType s_ModuleType;
    #endregion

    #region Public
    /// <summary>
    /// The statics must be set before GetWindow, since opening a new window runs CreateGUI, which
    /// uses them.
    /// </summary>
    public static void Show(string ident, ModuleType moduleType)
    {
        s_Ident = ident;
        s_ModuleType = moduleType;

        DevSourceTemplateWindow wnd = GetWindow<DevSourceTemplateWindow>();
        wnd.titleContent = new GUIContent("DevSourceTemplateWindow");
    }

    public static void CloseWindow()
    {
        s_wnd?.Close();
    }

    #endregion

    #region Private Methods
    public async void CreateGUI()
    {
        VisualElement root = rootVisualElement;

        VisualTreeAsset visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Assets/ARMaz/Module/ARMazModule.Engine/Editor/DevSourceTemplate/DevSourceTemplateWindow.uxml");
        if (visualTree == null) visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Packages/com.lanralia.armaz.module/Library/Engine/Editor/DevSourceTemplate/DevSourceTemplateWindow.uxml");
        visualTree.CloneTree(root);

        VisualTreeAsset veItem = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Assets/ARMaz/Module/ARMazModule.Engine/Editor/DevSourceTemplate/DevSourceItem.uxml");
        if (veItem == null) veItem = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Packages/com.lanralia.armaz.module/Library/Engine/Editor/DevSourceTemplate/DevSourceItem.uxml");

        Label destLabel = root.Q<Label>("dest_label");
        destLabel.text = $"Import To {s_Ident}";

        m_InputBtn = root.Q<Button>("input_btn");
        m_InputBtn.clicked += OnImportBtn;

        m_ListView = root.Q<ListView>("source_templates");
        // Each row is cloned from the item UXML, and BindItem fills its three labels.
        m_ListView.makeItem = () => veItem.Instantiate();
        m_ListView.bindItem = BindItem;
        m_ListView.selectionType = SelectionType.Single;

        var data = await DevSourceTemplateHelper.GetDevSourceTemplates();
        // A null response or template list leaves the array null, which disables the import
        // button. An empty filter result does the same.
        m_SourceTemplates = data?.SourceCodeTemplates?.FindAll(e => e.moduleType == s_ModuleType).ToArray();
        if (m_SourceTemplates != null && m_SourceTemplates.Length > 0)
        {
            m_ListView.itemsSource = m_SourceTemplates;
        }
        else 
        {
            m_InputBtn.SetEnabled(false);
        }

        // Rebuilds after itemsSource is assigned so the rows appear.
        m_ListView.Rebuild();

        s_wnd = this;
    }

    private void BindItem(VisualElement item, int index) 
    {
        var idLabel = item.Q<Label>("ident_label");
        var nameLabel = item.Q<Label>("name_label");
        var versonLabel = item.Q<Label>("version_label");

        // The index refers to m_SourceTemplates, which is also the itemsSource, so row and data
        // positions match.
        var sourceTemp = m_SourceTemplates[index];
        idLabel.text = sourceTemp.ident;
        nameLabel.text = sourceTemp.name;
        versonLabel.text = sourceTemp.version;
    }

    private async void OnImportBtn() 
    {
        // The selected item comes from itemsSource and is null when no row is picked.
        var sourceTemplate = m_ListView.selectedItem as DevSourceTemplate;
        if (sourceTemplate != null)
        {
            // Disabling the button before the await stops a second click from starting another
            // import.
            m_InputBtn.SetEnabled(false);
            var isImported = await DevSourceTemplateHelper.ImportDevTemplate(s_Ident, sourceTemplate);
            if (isImported) EditorUtility.DisplayDialog("提示", "导入代码模板成功。", "确定");
            else EditorUtility.DisplayDialog("错误！", "导入代码模板失败。", "确定");
            Close();
        }
        else 
        {
            EditorUtility.DisplayDialog("错误！", "请选择需要导入的源码模板。", "确定");
        }
    }

    private void OnLostFocus()
    {
        Close();
    }

    #endregion
}
