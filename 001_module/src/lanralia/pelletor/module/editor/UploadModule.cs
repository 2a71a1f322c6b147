/*
 * Editor window that uploads a module's built package files to a server and can also bind the
 * module to a point in a scene. When the window opens, it loads its layout and fills the module
 * dropdown from local config assets. Once login is confirmed, it fetches the project list. Each
 * project, space and scene choice then requests the next level and clears the levels below it, so
 * the names shown always index into the matching m_Current* list. Submitting checks the
 * selections, optionally builds the Android and then the Windows package, checks that both package
 * files exist, and hands off to SubmitUpload. SubmitUpload uploads each file, saves the module
 * record with the returned file ids and, when sync is on, sends the main prefab's pose as a point
 * binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Networking;
using Cysharp.Threading.Tasks;
using UnityEngine.Events;

namespace lanralia.pelletor.module.editor
{
    /// <summary>
    /// Holds the selection state shared by the UI callbacks; the m_Current* lists are server
    /// responses looked up by displayed name, so duplicate names resolve to the first match.
    /// </summary>
    public class UploadModule : EditorWindow
    {
        /// <summary>
        /// Set in CreateGUI and cleared in OnDestroy, so it is non-null only while a window has
        /// built its UI.
        /// </summary>
        public static EditorWindow Instance;

        private DropdownField m_ModuleField;
        private DropdownField m_ProjectField;
        private DropdownField m_SpaceField;
        private DropdownField m_SceneField;
        private DropdownField m_PoiField;
        private Toggle        m_SyncToggle;
        private Toggle        m_AutoBuildToggle;
        private Button        m_SubmitBtn;
        private VisualElement m_PoiPanel;

        private List<ModuleConfigScriptableObject> m_ModuleCnfs;
        private List<NetProjectInfo>               m_CurrentProjects;
        private List<NetSpaceInfo>                 m_CurrentSpaces;
        private List<NetSceneInfo>                 m_CurrentScenes;
        private List<NetPoiInfo>                   m_CurrentPois;

        private NetPoiInfo m_SelePoiInfo;

        //允许绑定点位
        private bool m_AllowBindPoi;

        [MenuItem("ARMazPro/Upload Module", false, 205)]
        public static void ShowWindow()
        {
            // GetWindow reuses an already open window of this type or creates one, so using the
            // menu again focuses the same window.
            var window = EditorWindow.GetWindow<UploadModule>();
            window.titleContent = new GUIContent("UploadModule");
        }

        /// <summary>
        /// Declared async void, so awaiting the login check does not block the editor; nothing can
        /// await this method or see its exceptions.
        /// </summary>
        public async void CreateGUI()
        {
            Instance = this;
            var root = rootVisualElement;

            // Import UXML
            var visualTree =
                AssetDatabase.LoadAssetAtPath<VisualTreeAsset>(
                    "Assets/ARMaz/Module/ARMazModule.Engine/Editor/UploadModule/UploadModule.uxml");
            // The asset-folder layout is tried first and the package location second.
            if (visualTree == null)
            {
                //兼容包模式
                visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>(
                    "Packages/com.lanralia.armaz.module/Library/Engine/Editor/UploadModule/UploadModule.uxml");
            }

            VisualElement labelFromUXML = visualTree.Instantiate();

            root.Add(labelFromUXML);

            // Each query looks elements up by name, so these names must match the UXML.
            m_PoiPanel     = root.Q<VisualElement>("poi_panel");
            m_ModuleField  = root.Q<DropdownField>("module_field");
            m_ProjectField = root.Q<DropdownField>("project_field");
            m_SpaceField   = root.Q<DropdownField>("space_field");
            m_SceneField   = root.Q<DropdownField>("scene_field");
            m_PoiField     = root.Q<DropdownField>("poi_field");
            m_SyncToggle   = root.Q<Toggle>("sync_toggle");
            m_AutoBuildToggle = root.Q<Toggle>("auto_build_btn");
            m_SubmitBtn    = root.Q<Button>("submit_btn");

            m_SubmitBtn.clicked += OnSubmitBtn;

            // Both start hidden; OnModuleField and OnProjectField reveal them only for Custom
            // modules once a project is chosen.
            m_PoiPanel.style.display           = DisplayStyle.None;
            m_SyncToggle.style.display = DisplayStyle.None;

            // The module choices are the Ident values of the config assets, and later code finds
            // the config again by matching that Ident.
            m_ModuleCnfs = BuildHelper.GetModuleConfigAssetsAll();
            var idents = m_ModuleCnfs.Select((e) => e.Ident).ToList();
            m_ModuleField.choices = idents;

            // Setting a field's value from code also raises these callbacks when the value
            // actually changes, which is why each handler returns early on an empty value.
            m_ModuleField.RegisterValueChangedCallback(OnModuleField);
            m_ProjectField.RegisterValueChangedCallback(OnProjectField);
            m_SpaceField.RegisterValueChangedCallback(OnSpaceField);
            m_SceneField.RegisterValueChangedCallback(OnSceneField);
            m_PoiField.RegisterValueChangedCallback(OnPoiField);
            m_SyncToggle.RegisterValueChangedCallback(OnSyncToggle);

            // The project request only runs after a successful login; otherwise the window closes
            // with an empty project dropdown.
            await NetHelper.GetLoginState(true, isLogin =>
            {
                if (isLogin)
                {
                    GetProjectNames();
                }
                else
                {
                    Close();
                }
            });
        }

        /// <summary>
        /// Visibility is only recomputed when no module was chosen before or the module type
        /// changed. For example, Custom to another Custom skips the switch and keeps the panel as
        /// it is, while Custom to Story hides both the toggle and the POI panel.
        /// </summary>
        private void OnModuleField(ChangeEvent<string> evt)
        {
            var newIdent = evt.newValue;
            var oldIdent = evt.previousValue;

            var cnfN = m_ModuleCnfs.Find((e)=> e.Ident.Equals(newIdent));
            var cnfO = m_ModuleCnfs.Find((e)=> e.Ident.Equals(oldIdent));
            if (cnfO == null || cnfO.ModuleType != cnfN.ModuleType)
            {
                switch (cnfN.ModuleType)
                {
                    case ModuleType.Custom:
                        m_AllowBindPoi                      = true;
                        // The sync toggle only appears once a project is chosen, because the space
                        // list it depends on comes from that project.
                        m_SyncToggle.style.display = string.IsNullOrEmpty(m_ProjectField.value) ? DisplayStyle.None : DisplayStyle.Flex;
                        // The POI panel follows the toggle, so a sync that was already turned on
                        // is shown again.
                        m_PoiPanel.style.display                    = m_SyncToggle.value ? DisplayStyle.Flex : DisplayStyle.None;
                        break;
                    case ModuleType.Template:
                    case ModuleType.Story:
                        m_AllowBindPoi                      = false;
                        m_SyncToggle.style.display = DisplayStyle.None;
                        m_PoiPanel.style.display                    = DisplayStyle.None;
                        break;
                }
            }
        }

        private async void OnProjectField(ChangeEvent<string> evt)
        {
            // Empty values come from the resets below; no request is made for them.
            if (string.IsNullOrEmpty(evt.newValue)) return;

            var projectInfo = m_CurrentProjects.Find( (e)=> e.name.Equals(evt.newValue));
            if (projectInfo != null)
            {
                NetResponseSpaceInfos res = await NetHelper.RequestSpaceList(projectInfo.projectCode);
                // A code of 1 is treated as success by every request here. Any other code leaves
                // the space list empty, and OnSyncToggle then refuses to turn sync on.
                if (res.code == 1)
                {
                    m_CurrentSpaces = res.data;
                    // Clearing these lists stops GetBindPoiReqData from matching scene or point
                    // names left over from the previous project.
                    m_CurrentScenes = null;
                    m_CurrentPois   = null;

                    var spaceNames = res.data.Select((e) => e.spaceName).ToList();
                    m_SpaceField.choices = spaceNames;
                }
                else
                {
                    m_SpaceField.choices = new List<string>();
                }
                m_SpaceField.value = string.Empty;

                m_SceneField.choices = new List<string>();
                m_SceneField.value = string.Empty;

                m_PoiField.choices = new List<string>();
                m_PoiField.value = string.Empty;
            }

            // Any project change switches sync off. If sync was on, this raises OnSyncToggle with
            // false, which hides the panel as well.
            m_SyncToggle.value               = false;
            m_PoiPanel.style.display         = DisplayStyle.None;
            // m_AllowBindPoi was set by OnModuleField, so only Custom modules get the sync
            // toggle back after a project change.
            m_SyncToggle.style.display = m_AllowBindPoi ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private async void OnSpaceField(ChangeEvent<string> evt)
        {
            if (string.IsNullOrEmpty(evt.newValue)) return;
            
            // Looks up the space chosen in the dropdown; if no entry in m_CurrentSpaces has that
            // name, no scene request is made.
            var spaceInfo = m_CurrentSpaces.Find( (e)=> e.spaceName.Equals(evt.newValue));
            if (spaceInfo != null)
            {
                NetResponseSceneInfos res = await NetHelper.RequestSceneList(spaceInfo.spaceId);
                if (res.code == 1)
                {
                    m_CurrentScenes = res.data;
                    m_CurrentPois   = null;

                    var sceneNames = res.data.Select((e) => e.sceneName).ToList();
                    m_SceneField.choices = sceneNames;
                    m_SceneField.value = string.Empty;

                    // A space with no suitable scenes only produces a dialog. The scene field
                    // stays empty, so submitting with sync on is rejected with code 3.
                    if (sceneNames.Count <= 0)
                    {
                        EditorUtility.DisplayDialog("错误!", $"\"{spaceInfo.spaceName}\"空间下面没有\"点云定位\"类型场景，请在Web端创建点云定位类型场景。", "确定");
                    }
                }
                else
                {
                    m_SceneField.choices = new List<string>();
                    m_SceneField.value = string.Empty;
                }
            }

            // This runs for any non-empty space, even one not found in the list, so points from an
            // earlier scene never stay selectable.
            m_PoiField.choices = new List<string>();
            m_PoiField.value = string.Empty;
        }

        private async void OnSceneField(ChangeEvent<string> evt)
        {
            if (string.IsNullOrEmpty(evt.newValue)) return;

            // Unlike the space handler, the point field is not reset when the scene name is not
            // found in m_CurrentScenes.
            var sceneInfo = m_CurrentScenes.Find( (e)=> e.sceneName.Equals(evt.newValue));
            if (sceneInfo != null)
            {
                NetResponsePoiInfos res = await NetHelper.RequestPoiList(sceneInfo.sceneId);
                if (res.code == 1)
                {
                    m_CurrentPois = res.data;

                    var poiNames = res.data.Select((e) => e.poiName).ToList();
                    m_PoiField.choices = poiNames;
                    m_PoiField.value = string.Empty;

                    // An empty point list leaves the point field blank, so a sync submit stops at
                    // the settings check.
                    if (poiNames.Count <= 0)
                    {
                        EditorUtility.DisplayDialog("错误!", $"\"{sceneInfo.sceneName}\"场景下面没有\"点位\"数据，请在Web端创建\"点位\"。", "确定");
                    }
                }
                else
                {
                    m_PoiField.choices = new List<string>();
                    m_PoiField.value = string.Empty;
                }
            }
        }

        private void OnPoiField(ChangeEvent<string> evt)
        {
            // The selection is cleared when the value is empty or no point list is loaded;
            // otherwise Find returns null for a name that is not in the list.
            if (string.IsNullOrEmpty(evt.newValue) || m_CurrentPois == null)
            {
                m_SelePoiInfo = null;
                return;
            }
            
            m_SelePoiInfo = m_CurrentPois.Find((e) => e.poiName.Equals(evt.newValue));
        }

        private void OnSyncToggle(ChangeEvent<bool> evt)
        {
            // Turning sync on is refused when the project produced no spaces. Resetting the toggle
            // raises a second change event with false, which takes the else branch and hides the
            // panel again.
            if (m_SpaceField.choices.Count <= 0 && evt.newValue)
            {
                EditorUtility.DisplayDialog("错误!", $"\"{m_ProjectField.value}\"项目下面没有\"空间\"数据，无法同步点云姿态，请先在Web端创建\"空间\"。", "确定");
                m_PoiPanel.style.display = DisplayStyle.None;
                m_SyncToggle.value       = false;
                return;
            }

            if (evt.newValue)
            {
                m_PoiPanel.style.display         = DisplayStyle.Flex;
            }
            else
            {
                m_PoiPanel.style.display         = DisplayStyle.None;
            }
        }

        private async void GetProjectNames()
        {
            var res = await NetHelper.RequestProjectList();
            // A null response counts as a failure, and the dialog then shows an empty error code.
            if (res?.code == 1)
            {
                // The names and m_CurrentProjects come from the same response, so the name lookups
                // in OnProjectField and GetNetUploadModuleFile line up with the dropdown.
                var names = res.data.Select((e) => e.name).ToList();
                m_ProjectField.choices = names;

                m_CurrentProjects = res.data;
            }
            else
            {
                EditorUtility.DisplayDialog("错误!", $"与服务端通信异常，错误编码{res?.code}", "确定");
            }
        }

        /// <summary>
        /// Disables the selection inputs and the submit button while an upload runs, so the
        /// selections read during the upload cannot change partway through.
        /// </summary>
        private void SetUIEnabled(bool enabled)
        {
            m_PoiPanel.SetEnabled(enabled);
            m_ModuleField.SetEnabled(enabled);
            m_ProjectField.SetEnabled(enabled);
            m_SpaceField.SetEnabled(enabled);
            m_SceneField.SetEnabled(enabled);
            m_PoiField.SetEnabled(enabled);
            m_SyncToggle.SetEnabled(enabled);
            m_SubmitBtn.SetEnabled(enabled);
        }

        /// <summary>
        /// Reads the pose of the module's main prefab asset from its root transform: Euler angles
        /// in degrees and the local scale. All three stay zero when the config or prefab is not
        /// found, so a bind request then carries a zero scale.
        /// </summary>
        private (Vector3, Vector3, Vector3) GetPose()
        {
            var pos = Vector3.zero;
            var rot = Vector3.zero;
            var sca = Vector3.zero;

            // The configs are reloaded from the assets here rather than taken from m_ModuleCnfs.
            var cnfs = BuildHelper.GetModuleConfigAssetsAll();
            var cnf = cnfs.Find((e) => e.Ident.Equals(m_ModuleField.value));
            if (cnf == null)
                return (pos, rot, sca);

            GameObject prefab = GetModuleMainPrefab(cnf);
            if (prefab != null)
            {
                pos = prefab.transform.position;
                rot = prefab.transform.eulerAngles;
                sca = prefab.transform.localScale;
            }

            return (pos, rot, sca);
        }

        /// <summary>
        /// Searches the asset paths assigned to the module's bundle name for a .prefab whose file
        /// name, without extension, exactly equals PrefabName. The first match wins. For example,
        /// ".../Main.prefab" matches PrefabName "Main", but "Main Variant.prefab" does not.
        /// </summary>
        private GameObject GetModuleMainPrefab(ModuleConfigScriptableObject cnf)
        {
            var bundleName = ModuleConfig.ModuleBundleFileName(cnf.Ident);
            var assetPaths = UnityEditor.AssetDatabase.GetAssetPathsFromAssetBundle(bundleName);
            foreach (var assetPath in assetPaths)
            {
                if (!assetPath.EndsWith(".prefab")) continue;

                var     fileName = Path.GetFileNameWithoutExtension(assetPath);
                if (fileName == cnf.PrefabName)
                {
                    return AssetDatabase.LoadAssetAtPath<GameObject>(assetPath);
                }
            }

            return null;
        }

        private NetRequestUploadModuleFile GetNetUploadModuleFile()
        {
            NetRequestUploadModuleFile netFileInfo = null;
            // Returns null when the selected project name is not in m_CurrentProjects; otherwise
            // the request takes its project code from that project and its name, code and type
            // from the selected module config.
            var projectInfo = m_CurrentProjects.Find((e) => e.name == m_ProjectField.value);
            if (projectInfo != null)
            {
                netFileInfo = new NetRequestUploadModuleFile();
                netFileInfo.projectCode = projectInfo?.projectCode;

                var cnf = m_ModuleCnfs.Find((e) => e.Ident == m_ModuleField.value);
                netFileInfo.programName    = cnf?.ModuleName;
                netFileInfo.programCode    = cnf?.Ident;
                netFileInfo.SetProgramType(cnf.ModuleType);
                switch (cnf.ModuleType)
                {
                    case ModuleType.Custom:
                        // Custom modules always use content format 0, Story modules use
                        // 101, and Template modules use their template ident.
                        netFileInfo.SetContentFormat(0);
                        break;
                    case ModuleType.Template:
                        netFileInfo.SetContentFormat(cnf.TemplateTypeIdent);
                        break;
                    case ModuleType.Story:
                        netFileInfo.SetContentFormat(101);
                        break;
                }
            }

            return netFileInfo;
        }

        private string GetFileMD5(string path)
        {
            // Streams the file into the hash and writes each byte as two lowercase hex digits, so
            // a 16-byte MD5 becomes 32 characters; byte 0x0A becomes "0a".
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(path))
                {
                    var hashBytes = md5.ComputeHash(stream);
                    var sb = new StringBuilder();
                    foreach (var b in hashBytes)
                        sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
        }

        private NetRequestModuleBindPoi GetBindPoiReqData()
        {
            // The selected scene and point names are matched against the loaded lists; the result
            // is null when a list is missing, a name does not match or no module is selected.
            NetSceneInfo sceneInfo = m_CurrentScenes?.Find((e) => e.sceneName.Equals(m_SceneField.value));
            NetPoiInfo   poiInfo   = m_CurrentPois?.Find( (e)=> e.poiName.Equals(m_PoiField.value));
            string       moduleCode   = m_ModuleField.value;
            var          pose      = GetPose();
            NetRequestModuleBindPoi bindPoiReq = null;

            if (sceneInfo != null && poiInfo != null && !string.IsNullOrEmpty(moduleCode))
            {
                bindPoiReq = new NetRequestModuleBindPoi();
                bindPoiReq.sceneId         = sceneInfo.sceneId;
                bindPoiReq.sceneName       = sceneInfo.sceneName;
                bindPoiReq.poiId           = poiInfo.poiId;
                // This stays null when the scene carries no point-cloud file info.
                bindPoiReq.pointCloudFileId = sceneInfo?.pointCloudModelFileInfo?.fileId;
                bindPoiReq.programCode     = moduleCode;
                // The position, Euler rotation and scale come from GetPose in that order; a
                // missing prefab sends all zeros.
                bindPoiReq.transform = new NetTransform()
                {
                    position = new NetVector3 { x = pose.Item1.x, y = pose.Item1.y, z = pose.Item1.z },
                    rotation = new NetVector3 { x = pose.Item2.x, y = pose.Item2.y, z = pose.Item2.z },
                    scaling  = new NetVector3 { x = pose.Item3.x, y = pose.Item3.y, z = pose.Item3.z }
                };
            }

            return bindPoiReq;
        }

        private async void OnSubmitBtn()
        {
            // Settings are checked before any build, so an incomplete selection never starts a
            // build.
            var setState = CheckeSettingFull();
            switch (setState)
            {
                case 1:
                    EditorUtility.DisplayDialog("错误!", "请选择要上传的Module。", "确定");
                    return;
                case 2:
                    EditorUtility.DisplayDialog("错误!", "请选择Module所属项目。", "确定");
                    return;
                case 3:
                    EditorUtility.DisplayDialog("错误!", "请选择点位。", "确定");
                    return;
            }

            var config = m_ModuleCnfs.Find((e) => m_ModuleField.value == e.Ident);
            // The build runs before the file check, so freshly built packages satisfy it; Android
            // is built first, and a failure in either build stops the upload.
            if(m_AutoBuildToggle.value)
            {
                var buildResult = await AutoBuildModule(config);
                if (!buildResult)
                {
                    EditorUtility.DisplayDialog("错误!", "自动构建Module失败，终止上传。", "确定");
                    return;
                }
            }

            // Windows is checked first, so when both packages are missing only the Windows message
            // appears.
            var moduleResult = CheckeFileFull();
            switch (moduleResult.Item1)
            {
                case 1:
                    EditorUtility.DisplayDialog("错误!", "未构建“Windows”平台amp包文件", "确定");
                    return;
                case 2:
                    EditorUtility.DisplayDialog("错误!", "未构建“Android”平台amp包文件", "确定");
                    return;
            }

            // ThumbnailPath is taken relative to the project folder, the parent of Assets. For
            // example, a dataPath of "C:/Proj/Assets" with "Assets/Icons/a.png" gives
            // "C:/Proj/Assets/Icons/a.png". A null path yields the project folder itself, which
            // File.Exists reports as false, so no thumbnail is uploaded.
            var imagePath = Path.Combine(Path.GetDirectoryName(Application.dataPath), config.ThumbnailPath?? "");
            imagePath = imagePath.Replace("\\", "/");

            // SubmitUpload is async void and is not awaited, so this handler returns as soon as
            // the upload starts.
            SubmitUpload(moduleResult.Item2, moduleResult.Item3, imagePath);
        }


        /// <summary>
        /// This returns 0 when the settings are complete; 1 means no module, 2 no project, and 3 a
        /// missing space, scene or point while sync is on for a module that can bind a point.
        /// </summary>
        private int CheckeSettingFull()
        {
            if (string.IsNullOrEmpty(m_ModuleField.value))
            {
                return 1;
            }
            else if (string.IsNullOrEmpty(m_ProjectField.value))
            {
                return 2;
            }
            else if (m_AllowBindPoi && m_SyncToggle.value && ((string.IsNullOrEmpty(m_SpaceField.value) || string.IsNullOrEmpty(m_SceneField.value)) || string.IsNullOrEmpty(m_PoiField.value)))
            {
                return 3;
            }

            return 0;
        }

        private (int, string, string) CheckeFileFull()
        {
            var ident       = m_ModuleField.value;
            // Package paths are the settings folder plus a platform folder plus the ident. For
            // example, ident "demo" gives ".../Windows/demo.amp" and ".../Android/demo.amp"; the
            // paths are returned only with code 0.
            var winPath     = ModuleSettings.Instance.ModulePackagePath() + "/Windows/" + ident + ".amp";
            if (!File.Exists(winPath))
            {
                return (1, null, null);
            }

            var androidPath = ModuleSettings.Instance.ModulePackagePath() + "/Android/" + ident + ".amp";
            if (!File.Exists(androidPath))
            {
                return (2, null, null);
            }

            return (0, winPath, androidPath);
        }

        private async void SubmitUpload(string winPath, string androidPath, string thumbnailPath)
        {
            SetUIEnabled(false);

            // Computed once at the start; the UI is disabled from here on, so the toggle cannot
            // change during the upload.
            var isBindPoi = m_AllowBindPoi && m_SyncToggle.value;
            // The four base steps are preparation, the Windows upload, the Android upload and the
            // config save; binding and the thumbnail each add one. With both present the count is
            // 6.
            var taskCount = 4;
            if (isBindPoi)
                taskCount += 1;
            if(File.Exists(thumbnailPath))
                taskCount += 1;
            var currentTask = 1;
            var taskDes     = "处理要上传的数据。";
            EditorUtility.DisplayProgressBar($"上传Module({currentTask}/{taskCount})", taskDes, 0.01f);

            // A short pause keeps the first progress step visible.
            await UniTask.Delay(500);

            currentTask += 1;
            // The progress text shows only the part of the path from the ARMazModuleData folder
            // onward.
            taskDes     =  $"上传文件 {winPath.Substring(winPath.IndexOf("ARMazModuleData"))}";
            EditorUtility.DisplayProgressBar($"上传Module({currentTask}/{taskCount})", taskDes, 0.2f);
            var wResult = await UploadFile(winPath);
            // Each failure clears the progress bar, shows a dialog and re-enables the UI so the
            // user can retry; files that were already uploaded are left as they are.
            if (!wResult.Item1)
            {
                EditorUtility.ClearProgressBar();
                EditorUtility.DisplayDialog("错误!", "Windows平台文件上传失败，中断Module上传操作。", "确定");
                SetUIEnabled(true);
                return;
            }

            currentTask += 1;
            taskDes     =  $"上传文件 {androidPath.Substring(winPath.IndexOf("ARMazModuleData"))}";
            EditorUtility.DisplayProgressBar($"上传Module({currentTask}/{taskCount})", taskDes, 0.5f);
            var aResult = await UploadFile(androidPath);
            if (!aResult.Item1)
            {
                EditorUtility.ClearProgressBar();
                EditorUtility.DisplayDialog("错误!", "Android平台文件上传失败，中断Module上传操作。", "确定");
                SetUIEnabled(true);
                return;
            }

            NetModuleFileInfo iNetFileInfo = null;
            if(File.Exists(thumbnailPath))
            {
                currentTask += 1;
                taskDes     =  $"上传文件 {Path.GetFileName(thumbnailPath)}";
                EditorUtility.DisplayProgressBar($"上传Module({currentTask}/{taskCount})", taskDes, 0.5f);
                var iResult = await UploadFile(thumbnailPath);
                if (!iResult.Item1)
                {
                    EditorUtility.ClearProgressBar();
                    EditorUtility.DisplayDialog("错误!", "缩略图(封面图)文件上传失败，中断Module上传操作。", "确定");
                    SetUIEnabled(true);
                    return;
                }

                // The thumbnail record uses the local file's name, its length in bytes and its
                // MD5, together with the id and URL returned by the upload.
                var iFileInfo = new FileInfo(thumbnailPath);
                iNetFileInfo = new NetModuleFileInfo()
                {
                    businessId = "",
                    fileId     = iResult.Item2.GetFileId(),
                    fileMd5    = GetFileMD5(thumbnailPath),
                    fileName   = iFileInfo.Name,
                    fileSize   = iFileInfo.Length,
                    fileUrl    = iResult.Item2.fileUrl,
                    fileType   = "IMAGE",
                };
            }

            currentTask += 1;
            taskDes     =  $"同步Module配置。";
            EditorUtility.DisplayProgressBar($"上传Module({currentTask}/{taskCount})", taskDes, 0.8f);
            var wFileInfo = new FileInfo(winPath);
            var aFileInfo = new FileInfo(androidPath);
            // The save request combines the fields derived from the selections with the uploaded
            // file records: the Android package goes into programFile and the Windows package into
            // windowsProgramFile.
            var reqSaveFileInfo = GetNetUploadModuleFile();
            reqSaveFileInfo.windowsProgramFile = new NetModuleFileInfo()
            {
                businessId = "",
                fileId     = wResult.Item2.GetFileId(),
                fileMd5    = GetFileMD5(winPath),
                fileName   = wFileInfo.Name,
                fileSize   = wFileInfo.Length,
                fileUrl    = wResult.Item2.fileUrl,
                fileType   = "AMP",
            };
            reqSaveFileInfo.programFile = new NetModuleFileInfo()
            {
                businessId = "",
                fileId     = aResult.Item2.GetFileId(),
                fileMd5    = GetFileMD5(androidPath),
                fileName   = aFileInfo.Name,
                fileSize   = aFileInfo.Length,
                fileUrl    = aResult.Item2.fileUrl,
                fileType   = "AMP",
            };
            // Stays null when no thumbnail file existed.
            reqSaveFileInfo.thumbnailFile = iNetFileInfo;
            NetResponseBase saveFileRes = await NetHelper.UpdateModuleData(reqSaveFileInfo);
            // A binding is only attempted after the module record has been saved successfully.
            if (saveFileRes.code != 1)
            {
                EditorUtility.DisplayDialog("错误!", "文件上传完后，存储Module配置失败。", "确定");
                EditorUtility.ClearProgressBar();
                SetUIEnabled(true);
                return;
            }

            if (isBindPoi)
            {
                taskDes = $"绑定Module到指定点位。";
                // The bind request is built from the current selections, and the pose is read from
                // the prefab at this moment.
                var bindPoiReq = GetBindPoiReqData();
                EditorUtility.DisplayProgressBar($"上传Module({currentTask}/{taskCount})", taskDes, 0.9f);
                NetResponseBase bindPoiRes = await NetHelper.RequestBindPoi(bindPoiReq);
                if (bindPoiRes.code != 1)
                {
                    EditorUtility.DisplayDialog("错误!", "更新Module数据到指定点位失败。", "确定");
                    EditorUtility.ClearProgressBar();
                    SetUIEnabled(true);
                    return;
                }
            }

            // Shows the bar full and pauses briefly before the success dialog.
            EditorUtility.DisplayProgressBar($"上传Module({currentTask}/{taskCount})", taskDes, 1f);
            await UniTask.Delay(500);

            EditorUtility.ClearProgressBar();
            EditorUtility.DisplayDialog("提示!", $"\"{m_ModuleField.value}\"上传成功。", "确定");
            Debug.Log("完成 " + m_ModuleField.value + " 上传操作。");

            //完成
            Close();

            SetUIEnabled(true);
        }

        /// <summary>
        /// Item2 is non-null only when Item1 is true. It fails when the upload signature request,
        /// the storage upload or the URL lookup fails.
        /// </summary>
        private async UniTask<(bool, NetFileURL)> UploadFile(string fullPath)
        {
            //请求sts
            var sts = await NetHelper.RequestSTS();
            // A failed token request stops before the file is read.
            if (sts.code != 1) return (false, null);
            // Each file gets a fresh token; on success, the upload's second item is passed to the
            // URL lookup to obtain the file id and URL.
            var uploadResult = await NetDataUpload.UploadFile(sts.data, fullPath);
            if (uploadResult.Item1)
            {
                var res = await NetHelper.RequestFileURL(uploadResult.Item2);
                if (res.code == 1)
                {
                    return (true, res.data);
                }
            }
            
            return (false, null);
        }

        /// <summary>
        /// Builds only the selected config, Android first; the Windows build is skipped when the
        /// Android build fails.
        /// </summary>
        private async UniTask<bool> AutoBuildModule(ModuleConfigScriptableObject config)
        {
            var cnfs = new List<ModuleConfigScriptableObject>();
            cnfs.Add(config);

            var ret = await BuildHelper.BuildModulePackages(BuildTarget.Android, cnfs);
            if (!ret) return ret;
            
            return await BuildHelper.BuildModulePackages(BuildTarget.StandaloneWindows64, cnfs);
        }
        
        /// <summary>
        /// Clears the static Instance when the window is destroyed.
        /// </summary>
        void OnDestroy()
        {
            Instance = null;
        }
    }
}
