/*
 * Custom Inspector for ModuleConfigScriptableObject, built from a UXML layout found with the same
 * Assets-then-Packages lookup as CreateModuleWindow. Plain text and toggle fields are bound
 * directly to serialized properties. The two dropdowns are filled from the ModuleType enum names
 * and from ModuleTemplateDefine.TemplateTypeEntries, and their change callbacks write the
 * selection back by hand. The template section is visible only while the module type is Template.
 * A thumbnail picked in a file dialog is stored as a project-relative path and drawn through an
 * IMGUI container that calls OnInspectorGUI.
 */
using System.Collections.Generic;
using UnityEditor;
using UnityEditor.UIElements;
using UnityEditor.VersionControl;
using UnityEngine;
using UnityEngine.UIElements;

namespace lanralia.pelletor.module
{
    [CustomEditor(typeof(ModuleConfigScriptableObject))]
    public class ModuleConfigWindow : Editor
    {
        /// <summary>
        /// Enum names in declaration order; a name's position in this list is used as its
        /// enumValueIndex, so both must keep the same order.
        /// </summary>
        private List<string> m_moduleTypeChoices;
        /// <summary>
        /// Every read and write in this editor goes through this SerializedObject over target; each
        /// manual write is followed by ApplyModifiedProperties.
        /// </summary>
        private SerializedObject m_so;
        private DropdownField m_moduleType;
        private DropdownField m_poiTemplateType;
        private TextField m_paramFormat;
        private TextField m_templateDesc;
        private TextField m_identField;
        private VisualElement m_templateVE;

        private VisualElement m_thumbnailImage;

        /// <summary>
        /// Loaded from the stored ThumbnailPath when the inspector is built and replaced after
        /// browsing; while it is null, nothing is drawn.
        /// </summary>
        private Texture2D m_thumbnailTex;
            
        public override VisualElement CreateInspectorGUI()
        {
            m_moduleTypeChoices = new List<string>(System.Enum.GetNames(typeof(ModuleType)));
            VisualElement root = new VisualElement();

            VisualTreeAsset template =
                AssetDatabase.LoadAssetAtPath<VisualTreeAsset>(
                    $"Assets/ARMaz/Module/ARMazModule.Engine/Editor/ModuleConfig/ModuleConfigWindow.uxml");
            if (template == null)
            {
                template =
                    AssetDatabase.LoadAssetAtPath<VisualTreeAsset>(
                        $"Packages/com.lanralia.armaz.module/Library/Engine/Editor/ModuleConfig/ModuleConfigWindow.uxml");
            }
            template.CloneTree(root);
            
            m_so = new SerializedObject(target);
                
            m_identField = root.Q<TextField>("ident");
            m_identField.BindProperty(m_so.FindProperty("Ident"));
            // Ident is shown bound but disabled, so it cannot be edited here; OnBrowseBtn uses its
            // value to build the dialog's start folder.
            m_identField.SetEnabled(false);
            
            //module type
            m_moduleType = root.Q<DropdownField>("type");
            m_moduleType.choices = m_moduleTypeChoices;
            // The index is set before the callback is registered, so this initial selection is not
            // written back to the asset.
            m_moduleType.index = m_so.FindProperty("ModuleType").enumValueIndex;
            m_moduleType.RegisterValueChangedCallback(OnChangedModuleType);

            //poi template
            m_paramFormat = root.Q<TextField>("param_format");
            m_paramFormat.isReadOnly = true;
            m_templateDesc = root.Q<TextField>("template_desc");
            m_templateDesc.isReadOnly = true;
            m_poiTemplateType = root.Q<DropdownField>("poitemplate_type");
            // The choices follow the order of TemplateTypeEntries, because GetPoiTemplateChoices
            // copies the names in sequence.
            m_poiTemplateType.choices = GetPoiTemplateChoices();
            m_poiTemplateType.RegisterValueChangedCallback(OnChangedPoiTemplateType);
            
            int templateTypeId = m_so.FindProperty("TemplateTypeIdent").intValue;
            // TemplateTypeIdent 0 is treated as no template: nothing is selected and both
            // read-only fields are blank.
            if (templateTypeId == 0)
            {
                m_poiTemplateType.index = -1;
                m_paramFormat.value = "";
                m_templateDesc.value = "";
            }
            else
            {
                ModuleTemplateTypeEntry ent = ModuleTemplateDefine.TemplateTypeEntries.Find(x => x.TypeId == templateTypeId);
                // Find gives null when no entry has this TypeId; the dropdown is then left empty and
                // the description fields cleared.
                m_poiTemplateType.index = m_poiTemplateType.choices.IndexOf(ent?.TemplateName);
                m_paramFormat.value = ent?.ParamFormat ?? "";
                m_templateDesc.value = ent?.Description ?? "";
            }

            m_templateVE = root.Q<VisualElement>("template_ve");
            // The template section is shown only for Template modules; OnChangedModuleType applies the
            // same rule when the type changes.
            if (m_moduleType.index == (int)ModuleType.Template)
            {
                m_templateVE.style.display = DisplayStyle.Flex;
            } else
            {
                m_templateVE.style.display = DisplayStyle.None;
            }
            
            //module name
            TextField name = root.Q<TextField>("name");
            // BindProperty keeps these fields and the asset in sync, so they need no change
            // callbacks.
            name.BindProperty(m_so.FindProperty("ModuleName"));

            //Namespace
            TextField @namespace = root.Q<TextField>("namespace");
            @namespace.BindProperty(m_so.FindProperty("Namespace"));
            
            //Class Name
            TextField className = root.Q<TextField>("class_name");
            className.BindProperty(m_so.FindProperty("ClassName"));
                
            //Prefab Name
            TextField prefabName = root.Q<TextField>("prefab_name");
            prefabName.BindProperty(m_so.FindProperty("PrefabName"));
            
            //use gesture
            Toggle gesture = root.Q<Toggle>("use_gesture");
            gesture.BindProperty(m_so.FindProperty("UseGesture"));
                
            //description
            TextField des = root.Q<TextField>("des");
            des.BindProperty(m_so.FindProperty("Des"));
                
            //thumbnail
            Button browseBtn = root.Q<Button>("browse_btn");
            browseBtn.clicked += OnBrowseBtn;

            //show current tex
            m_thumbnailImage = root.Q<VisualElement>("thumbnail_image");
            string thumbnailPath = m_so.FindProperty("ThumbnailPath").stringValue;
            if (!string.IsNullOrEmpty(thumbnailPath))
                m_thumbnailTex = AssetDatabase.LoadAssetAtPath<Texture2D>(thumbnailPath);
            
            // The thumbnail is drawn with IMGUI inside the UI Toolkit tree; the container calls
            // OnInspectorGUI each time it repaints.
            IMGUIContainer container = new IMGUIContainer(()=>
            {
                OnInspectorGUI();
            });
            m_thumbnailImage.Add(container);
            
            //btn import 
            Button importBtn = root.Q<Button>("import_btn");
            importBtn.clicked += OnImportBtn;

            return root;
        }

        /// <summary>
        /// Draws only the thumbnail, scaled to the inspector width with its aspect ratio kept: a
        /// 200 by 100 texture in a 400-wide view is drawn at 400 by 200.
        /// </summary>
        public override void OnInspectorGUI()
        {
            //draw thumbnail
            if (m_thumbnailTex != null)
            {
                float width = EditorGUIUtility.currentViewWidth;
                float height = m_thumbnailTex.height * (width / m_thumbnailTex.width);
                GUILayout.Label(m_thumbnailTex, GUILayout.Width(width), GUILayout.Height(height));
            }
        }

        private void OnBrowseBtn()
        {
            //检测
            string path = $"Assets/Modules/{m_identField.value}/Main/Res";

            // The file dialog opens in the module's Res folder, built from the identifier field.
            string thumbnailPath = EditorUtility.OpenFilePanel("请选择缩略图", path, "png,jpg,jpeg");
            // An empty path means the dialog was cancelled, so the stored thumbnail stays as it
            // was.
            if (!string.IsNullOrEmpty(thumbnailPath))
            {
                // The absolute path is made project-relative for AssetDatabase: with dataPath
                // "/proj/Assets", "/proj/Assets/Modules/m/t.png" becomes "Assets/Modules/m/t.png",
                // and backslashes become forward slashes.
                thumbnailPath = "Assets" + thumbnailPath.Replace(Application.dataPath, "").Replace("\\", "/");
                m_thumbnailTex = AssetDatabase.LoadAssetAtPath<Texture2D>(thumbnailPath);
                m_so.FindProperty("ThumbnailPath").stringValue = thumbnailPath;
                m_so.ApplyModifiedProperties();
            }
        }

        private void OnChangedPoiTemplateType(ChangeEvent<string> evt)
        {
            // Entries are matched by TemplateName; when none matches, the read-only fields and the
            // stored TemplateTypeIdent keep their previous values.
            ModuleTemplateTypeEntry ent = ModuleTemplateDefine.TemplateTypeEntries.Find(e=>e.TemplateName.Equals(evt.newValue));
            if (ent != null)
            {
                m_paramFormat.value = ent.ParamFormat;
                m_templateDesc.value = ent.Description;
                m_so.FindProperty("TemplateTypeIdent").intValue = ent.TypeId;
                m_so.ApplyModifiedProperties();
            }
        }

        private void OnChangedModuleType(ChangeEvent<string> evt)
        {
            // The position of the chosen name in m_moduleTypeChoices is stored as the enum index
            // and then applied to the asset.
            m_so.FindProperty("ModuleType").enumValueIndex = m_moduleTypeChoices.IndexOf(evt.newValue);
            m_so.ApplyModifiedProperties();

            // Applies the same visibility rule as CreateInspectorGUI, but compares by name here.
            if (evt.newValue.Equals(ModuleType.Template.ToString()))
            {
                m_templateVE.style.display = DisplayStyle.Flex;
            } else
            {
                m_templateVE.style.display = DisplayStyle.None;
            }
        }
        
        private void OnImportBtn()
        {
            // Reads the saved values rather than the UI fields and passes them to
            // DevSourceTemplateWindow.Show.
            string ident = m_so.FindProperty("Ident").stringValue;
            ModuleType moduleType = (ModuleType)m_so.FindProperty("ModuleType").enumValueIndex;

            DevSourceTemplateWindow.Show(ident, moduleType);
        }
        
        private List<string> GetPoiTemplateChoices()
        {
            List<string> choices = new List<string>();
            foreach (ModuleTemplateTypeEntry entry in ModuleTemplateDefine.TemplateTypeEntries)
            {
                choices.Add(entry.TemplateName);
            }

            return choices;
        }
    }
    
}
