/*
 * Editor window that lets a logged-in user pick a project, then a space, then a scene, and show or
 * hide that scene's point cloud map. CreateGUI loads the UXML layout, wires the controls and
 * fetches the project list once login succeeds. Each choice fills the next level: a project
 * fetches its spaces, a space fetches its scenes into a radio list, and picking a scene reveals
 * the show/hide panel. Show first downloads the map file unless a local JSON index already lists
 * its URL, then hands the file name to PointCloudMapScene. The hide button's enabled state follows
 * PointCloudMapScene through its map listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace lanralia.pelletor.module.editor
{
    public class DownloadMap : EditorWindow
    {
        /// <summary>
        /// Adds the window under the ARMazPro menu; GetWindow reuses an open instance instead of
        /// creating a second one.
        /// </summary>
        [MenuItem("ARMazPro/Load Map", false, 203)]
        public static void ShowMapDataPanel()
        {
            DownloadMap wnd = GetWindow<DownloadMap>();
            wnd.titleContent = new GUIContent("Load Map");
        }

        /// <summary>
        /// Name of the JSON index kept in the point cloud map folder, listing the URLs of maps
        /// already downloaded.
        /// </summary>
        private const string CACHE_CNF_FILE_NAME = "MapCnf.txt";

        /// <summary>
        /// Set in CreateGUI and cleared in OnDestroy, so it is non-null only while a window is
        /// open.
        /// </summary>
        public static EditorWindow Instance;
        private RadioButtonGroup m_RadioButtonGroup;
        /// <summary>
        /// Stays -1 until a scene is picked; OnMapListChange ignores negative values, so a reset
        /// never overwrites the last stored index.
        /// </summary>
        private int m_CurrentMapIndex = -1;

        private VisualElement m_ListPanel;
        private VisualElement m_CtrlPanel;
        private Button m_ShowBtn;
        private Button m_HideBtn;

        private DropdownField m_ProjectField;
        private DropdownField m_SpaceField;
        private Label m_MapNoneLabel;
        private List<NetProjectInfo> m_ProjectInfos;
        private List<NetSpaceInfo> m_SpaceInfos;
        private List<NetSceneInfo> m_SceneInfos;

        public async void CreateGUI()
        {
            Instance = this;
            VisualElement root = rootVisualElement;
            var visualTree =
                AssetDatabase.LoadAssetAtPath<VisualTreeAsset>(
                    "Assets/ARMaz/Module/ARMazModule.Engine/Editor/PointCloudMap/DownloadMap.uxml");
            // The asset path is tried first, then the package path, so the same window works
            // whether the module sits in Assets or in Packages.
            if (visualTree == null)
            {
                visualTree =
                    AssetDatabase.LoadAssetAtPath<VisualTreeAsset>(
                        "Packages/com.lanralia.armaz.module/Library/Engine/Editor/PointCloudMap/DownloadMap.uxml");
            }

            VisualElement labelFromUXML = visualTree.Instantiate();
            root.Add(labelFromUXML);

            // binding button
            m_ShowBtn = root.Q<Button>("show_btn");
            m_ShowBtn.clicked += ShowBtnClicked;
            m_HideBtn = root.Q<Button>("hide_btn");
            m_HideBtn.clicked += HideBtnClicked;
            // The hide button starts enabled only if a map is already on screen.
            m_HideBtn.SetEnabled(PointCloudMapScene.IsShowMap);
            // This subscription is removed in OnDestroy, so a closed window is not called back.
            PointCloudMapScene.MapListener += OnMapChange;

            // binding list
            m_RadioButtonGroup = root.Q<RadioButtonGroup>("map_radio");
            m_RadioButtonGroup.style.display = DisplayStyle.None;
            // With no choices the list stays empty until a space is chosen.
            m_RadioButtonGroup.choices = null;
            m_RadioButtonGroup.RegisterValueChangedCallback(OnMapListChange);

            // binding project and spaces
            m_ProjectField = root.Q<DropdownField>("project_name");
            m_ProjectField.RegisterValueChangedCallback(OnProjectField);
            m_SpaceField = root.Q<DropdownField>("space_name");
            m_SpaceField.RegisterValueChangedCallback(OnSpaceField);

            // binding panel
            m_CtrlPanel = root.Q<VisualElement>("ctrl_panel");
            m_CtrlPanel.style.display = DisplayStyle.None;
            m_ListPanel = root.Q<VisualElement>("list_ve");
            m_ListPanel.style.display = DisplayStyle.None;
            m_MapNoneLabel = root.Q<Label>("map_none");
            m_MapNoneLabel.style.display = DisplayStyle.None;

            // Controls stay hidden until data arrives; if the user is not logged in the window
            // closes instead of fetching projects.
            await NetHelper.GetLoginState(true, (isLogin) =>
            {
                if (isLogin)
                {
                    GetProjectInfos();
                }
                else
                {
                    Close();
                }
            });
        }

        /// <summary>
        /// Picking a scene stores its index and shows the show/hide panel.
        /// </summary>
        private void OnMapListChange(ChangeEvent<int> evt)
        {
            if (evt.newValue < 0)
                return;
            m_CurrentMapIndex = evt.newValue;
            m_CtrlPanel.style.display = DisplayStyle.Flex;
        }

        private class MapInfo
        {
            public string FileName;
            public string FileURL;
        }

        private class LocalCacheData
        {
            public List<MapInfo> Data;
        }

        /// <summary>
        /// Downloads the selected map unless the index already has an entry whose FileURL equals
        /// its fileUrl. For example, if the index lists URL "u1" and the selected map's fileUrl is
        /// "u1", the method returns at once and Show uses the file already on disk.
        /// </summary>
        private async UniTask DownloadMapFile()
        {
            var mapInfo = GetSeleMapInfo();
            string fullPath = ModuleSettings.Instance.PointCloudMapPath() + "/" + CACHE_CNF_FILE_NAME;
            LocalCacheData localData = null;
            if (File.Exists(fullPath))
            {
                string jsonStr = File.ReadAllText(fullPath);
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    localData = JsonConvert.DeserializeObject<LocalCacheData>(jsonStr);
                    var localMapInfo = localData.Data.Find(e => e.FileURL.Equals(mapInfo.fileUrl));
                    if (localMapInfo != null)
                    {
                        return;
                    }
                }
            }

            // localData is still null here when the index file is missing or empty, so a fresh
            // list is started.
            if (localData == null)
            {
                localData = new LocalCacheData();
                localData.Data = new List<MapInfo>();
            }

            NetDataDownload dataDownload = new NetDataDownload();
            // The progress callback redraws the editor progress bar with the fraction p and the
            // text body; the second callback runs once the file is in place.
            await dataDownload.Begin(mapInfo, (p, body) =>
            {
                EditorUtility.DisplayProgressBar("云端下载", body, p);
            }, (downloadedInfo, list) =>
            {
                // The index entry is written only from the completion callback, so a download that
                // never completes leaves no entry and is retried on the next Show. The index is read
                // again first, so entries written by another download meanwhile are kept.
                if (File.Exists(fullPath))
                    localData = JsonConvert.DeserializeObject<LocalCacheData>(File.ReadAllText(fullPath)) ?? localData;
                localData.Data.Add(new MapInfo()
                {
                    FileName = downloadedInfo.GetFileName(),
                    FileURL = downloadedInfo.fileUrl,
                });

                var jsonStr = JsonConvert.SerializeObject(localData);
                // The whole index is rewritten each time, replacing the file with the list read
                // just above.
                File.WriteAllText(fullPath, jsonStr);
                
                // The progress bar is cleared here, on completion; the progress callback
                // keeps redrawing it until then.
                EditorUtility.ClearProgressBar();
            });
            // A failed download never reaches the completion callback, so its bar is cleared here.
            EditorUtility.ClearProgressBar();
        }

        /// <summary>
        /// The name passed to ShowMap comes from the same GetFileName call that names the index
        /// entry, so a cached file is found under the same name.
        /// </summary>
        private async void ShowBtnClicked()
        {
            await DownloadMapFile();
            NetMapInfo mapInfo = GetSeleMapInfo();
            PointCloudMapScene.ShowMap(mapInfo.GetFileName());
            m_HideBtn.SetEnabled(true);
        }

        private void HideBtnClicked()
        {
            PointCloudMapScene.HideMap();
            m_HideBtn.SetEnabled(false);
        }

        private async void OnSpaceField(ChangeEvent<string> evt)
        {
            if (string.IsNullOrEmpty(evt.newValue))
                return;
            // Resetting the selection to -1 before the list is refilled keeps an old index from
            // pointing into the new scene names.
            m_RadioButtonGroup.value = -1;
            var spaceInfo = m_SpaceInfos?.Find(e => e.spaceName.Equals(evt.newValue));
            if (spaceInfo != null)
            {
                NetResponseSceneInfos res = await NetHelper.RequestSceneList(spaceInfo.spaceId);
                if (res.code == 1)
                {
                    m_SceneInfos = res.data;
                    List<string> sceneNames = res.data.Select(e => e.sceneName).ToList();
                    m_RadioButtonGroup.choices = sceneNames;
                    m_RadioButtonGroup.style.display = DisplayStyle.Flex;
                    m_ListPanel.style.display = DisplayStyle.Flex;
                    m_CtrlPanel.style.display = DisplayStyle.None;
                    // An empty scene list shows the "map_none" label in place of the radio
                    // buttons.
                    m_MapNoneLabel.style.display = sceneNames.Count > 0 ? DisplayStyle.None : DisplayStyle.Flex;
                    return;
                }
            }

            // Reached when the space name is not found or the request does not return code 1; all
            // scene panels are hidden.
            m_RadioButtonGroup.style.display = DisplayStyle.None;
            m_ListPanel.style.display = DisplayStyle.None;
            m_CtrlPanel.style.display = DisplayStyle.None;
        }

        private async void OnProjectField(ChangeEvent<string> evt)
        {
            if (string.IsNullOrEmpty(evt.newValue))
                return;
            var projectInfo = m_ProjectInfos.Find(e => evt.newValue.Equals(e.name));
            if (projectInfo != null)
            {
                NetResponseSpaceInfos res = await NetHelper.RequestSpaceList(projectInfo.projectCode);
                if (res.code == 1)
                {
                    m_SpaceInfos = res.data;
                    List<string> spaceNames = res.data.Select(e => e.spaceName).ToList();
                    m_SpaceField.choices = spaceNames;
                    // Clearing the space value triggers OnSpaceField with an empty string, which
                    // returns early, so no scene request is made until the user picks a space.
                    m_SpaceField.value = string.Empty;
                }
                else
                {
                    m_SpaceInfos = null;
                }

                // The scene list and controls are hidden whatever the response, because they
                // belong to the previous project.
                m_ListPanel.style.display = DisplayStyle.None;
                m_CtrlPanel.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Maps the stored radio index to a scene name, then finds that scene's map info. With
        /// choices ["A", "B"] and index 1, scene "B" is looked up; an index of 2 or more returns
        /// null.
        /// </summary>
        private NetMapInfo GetSeleMapInfo()
        {
            List<string> fileNames = m_RadioButtonGroup.choices.ToList();
            if (fileNames.Count > m_CurrentMapIndex)
            {
                string sceneName = fileNames[m_CurrentMapIndex];
                var sceneInfo = m_SceneInfos.Find(e => e.sceneName == sceneName);
                return sceneInfo.pointCloudModelFileInfo;
            }

            return null;
        }

        /// <summary>
        /// Clears the static Instance and unsubscribes from map changes when the window closes.
        /// </summary>
        private void OnDestroy()
        {
            Instance = null;
            PointCloudMapScene.MapListener -= OnMapChange;
        }

        /// <summary>
        /// 获取项目列表
        /// </summary>
        private async void GetProjectInfos()
        {
            // The null-conditional check treats a null response the same as a failed code and
            // shows the error dialog.
            var res = await NetHelper.RequestProjectList();
            if (res?.code == 1)
            {
                m_ProjectInfos = res.data;
                var names = m_ProjectInfos.Select(e => e.name).ToList();
                m_ProjectField.choices = names;
            }
            else
            {
                EditorUtility.DisplayDialog("错误!", "请求项目数据失败。", "确定");
            }
        }

        /// <summary>
        /// Keeps the hide button in step with map visibility changed from anywhere, not only from
        /// this window's buttons.
        /// </summary>
        private void OnMapChange(bool isShow)
        {
            m_HideBtn.SetEnabled(isShow);
        }
    }
}
