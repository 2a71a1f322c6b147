/*
 * Covers module authoring in the editor. Create Module makes the module folder, prefab, scripts
 * and config, and it refuses bad idents. The config inspector writes its fields, template type and
 * thumbnail into the saved asset, and the handle inspector stores a prefab's handle offset. The
 * helper panel saves an instance's pose into its prefab, and the load-from-bundle menu and panel
 * toggle share one editor preference. NewModule creates com.demo.hello in a signed-in project with
 * a portal. The checks read the saved YAML config and the prefab file from disk rather than the
 * loaded objects.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using lanralia.pelletor.module;
using UnityEditor;
using UnityEditor.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace ARMazModule.Tests
{
    public class ModuleEditingTests
    {
        /// <summary>
        /// Paths are relative to the project, under Assets/Modules/&lt;Id&gt;, and the prefab is
        /// named after the ident.
        /// </summary>
        const string Id = "com.demo.hello", Dir = "Assets/Modules/" + Id, Cfg = Dir + "/ModuleConfigAsset.asset",
            Pfb = Dir + "/Main/Res/Pfbs/" + Id + ".prefab", LoadMenu = "ARMaz/Development Kit/Load From AssetBundle";

        static EditorProject NewModule()
        {
            var p = new EditorProject(portal: true);
            p.SignIn("alice");
            p.Menu("ARMazPro/Create Module");
            // Try only fills in the ident and clicks, so the same helper also drives the refusal
            // cases.
            Try(p, Id);
            p.WaitForDialog("创建成功");
            return p;
        }

        static void Try(EditorProject p, string id)
        {
            p.Set("ident", id);
            p.Click("create_module_btn");
        }

        static string CfgText(EditorProject p) => File.ReadAllText(Path.Combine(p.Root, Cfg));

        static Vector3 SavedOffset(EditorProject p)
        {
            // Reads HandleOffset from the saved text, e.g. "HandleOffset: {x: 1, y: 2, z: 3}"
            // gives (1, 2, 3). Invariant culture reads the decimal point the same way on every
            // locale.
            var m = System.Text.RegularExpressions.Regex.Match(CfgText(p), @"HandleOffset: \{x: (\S+), y: (\S+), z: (\S+)\}");
            float F(int i) => float.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        [Fact]
        public void CreateModuleMakesFoldersPrefabScriptsAndConfig()
        {
            using var p = NewModule();
            var d = Path.Combine(p.Root, Dir);
            // A placeholder text file is created in Main/Res.
            Assert.True(File.Exists(d + "/Main/Res/这里放所有美术资源.txt"));
            // The prefab root, read from the prefab file, carries a ModuleHandle.
            Assert.NotNull(PrefabJsonRoot(p).GetComponent<ModuleHandle>());
            Assert.Contains("\"name\": \"com.demo.hello\"", File.ReadAllText(d + "/Main/Scripts/com.demo.hello.asmdef"));
            Assert.Contains("public class com_demo_hello", File.ReadAllText(d + "/Main/Scripts/com_demo_hello.cs"));
            foreach (var line in new[] { "Ident: com.demo.hello", "ModuleName: com.demo.hello", "PrefabName: com.demo.hello",
                         "Namespace: com.demo.hello", "ClassName: com_demo_hello" })
                Assert.Contains(line, CfgText(p));
            // An extension folder for the module is also made under ModulesExtPath.
            Assert.True(Directory.Exists(ModuleSettings.Instance.ModulesExtPath() + "/" + Id));
        }

        /// <summary>
        /// Parses the saved prefab file instead of loading the asset, so only what reached disk is
        /// checked.
        /// </summary>
        static GameObject PrefabJsonRoot(EditorProject p) => PrefabJson.Read(File.ReadAllText(Path.Combine(p.Root, Pfb)));

        [Fact]
        public void CreateModuleRefusesEmptyMalformedHeldAndExistingIds()
        {
            using var p = NewModule();
            p.Menu("ARMazPro/Create Module");
            // com.demo.taken is held by the portal; com.demo.hello is free there, but its folder exists
            foreach (var (id, part) in new[] { ("", "请输入Module Id"), ("1abc.d.e", "不合法"), ("a..b.c", "不合法"), ("abc", "不合法"),
                         ("com.demo.taken", "\"com.demo.taken\"已被使用"), (Id, "\"com.demo.hello\"已被使用") })
            {
                // Cleared per case so WaitForDialog cannot match an earlier refusal.
                p.Dialogs.Clear();
                Try(p, id);
                p.WaitForDialog(part);
            }
        }

        [Fact]
        public void ConfigInspectorWritesFieldsTemplateAndThumbnail()
        {
            using var p = NewModule();
            var ext = ModuleSettings.Instance.ExtendConfigPath();
            Directory.CreateDirectory(ext);
            // Two entries: DUP (TypeId 66) must not appear among the dropdown choices, while QUIZ
            // (TypeId 90) is listed with its description.
            File.WriteAllText(ext + "/TemplateType.json", "{\"PoiTemplateTypeList\":[{\"TypeId\":66,\"TemplateName\":\"DUP\"}," +
                "{\"TypeId\":90,\"TemplateName\":\"QUIZ\",\"ParamFormat\":\"{}\",\"Description\":\"问答\"}]}");
            typeof(ModuleTemplateDefine).GetField("s_templateTypeList", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); // a new editor session
            var png = Path.Combine(p.Root, Dir, "Main/Res/t.png");
            // A header-only image of 200 by 100 in the module's Res folder is used as the
            // thumbnail.
            File.WriteAllBytes(png, Png(200, 100));
            AssetDatabase.Refresh();
            EditorHost.Select(AssetDatabase.LoadAssetAtPath<ModuleConfigScriptableObject>(Cfg));
            // The ident cannot be edited, and the template section is hidden while the type is not
            // Template.
            Assert.False(p.Find<TextField>("ident").enabledSelf);
            Assert.False(UIDriver.IsShown(p.Find<VisualElement>("template_ve")));
            foreach (var (n, v) in new[] { ("name", "Hello"), ("namespace", "demo.ns"), ("class_name", "Main"), ("prefab_name", "Pf"),
                         ("use_gesture", "true"), ("des", "说明"), ("type", "Template"), ("poitemplate_type", "QUIZ") })
                p.Set(n, v);
            Assert.DoesNotContain("DUP", p.Find<DropdownField>("poitemplate_type").choices);
            // Picking QUIZ fills in the description from its entry.
            Assert.Equal("问答", p.Find<TextField>("template_desc").value);
            // The queued answer is the path the browse prompt returns.
            p.Answer(png);
            p.Click("browse_btn");
            // The focused window's dump must list an image of t with its width.
            Assert.Contains(UIDriver.Dump(EditorHost.FocusedRoots().First()), l => l.Contains("Image t width"));
            AssetDatabase.SaveAssets();
            // ModuleType is stored as 1 for Template, UseGesture as 1 and TemplateTypeIdent as
            // QUIZ's TypeId 90. The thumbnail is stored as a project-relative path.
            foreach (var line in new[] { "ModuleName: Hello", "Namespace: demo.ns", "ClassName: Main", "PrefabName: Pf", "UseGesture: 1",
                         "Des: 说明", "ModuleType: 1", "TemplateTypeIdent: 90", "ThumbnailPath: " + Dir + "/Main/Res/t.png" })
                Assert.Contains(line, CfgText(p));
            p.Set("type", "Story");
            Assert.False(UIDriver.IsShown(p.Find<VisualElement>("template_ve")));
            // The import button opens the template window even with type Story.
            p.Click("import_btn");
            Assert.Contains(EditorHost.OpenWindows, w => w is DevSourceTemplateWindow);

            // a saved template id that no entry has any more leaves the template empty
            AssetDatabase.SaveAssets();
            // Rewrites the saved id to 77, which no entry has.
            File.WriteAllText(Path.Combine(p.Root, Cfg), CfgText(p).Replace("TemplateTypeIdent: 90", "TemplateTypeIdent: 77"));
            AssetDatabase.Refresh();
            EditorHost.Select(AssetDatabase.LoadAssetAtPath<ModuleConfigScriptableObject>(Cfg));
            // Index -1 with an empty description means no template is selected.
            Assert.Equal((-1, ""), (p.Find<DropdownField>("poitemplate_type").index, p.Find<TextField>("template_desc").value));
        }

        /// <summary>
        /// Writes the width into bytes 18 and 19 and the height into bytes 22 and 23, high byte
        /// first. So 200 by 100 gives 0, 200 and 0, 100.
        /// </summary>
        static byte[] Png(int w, int h)
        {
            var b = new byte[33];
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(b, 0);
            b[18] = (byte)(w >> 8); b[19] = (byte)w; b[22] = (byte)(h >> 8); b[23] = (byte)h; b[24] = 8; b[25] = 2;
            return b;
        }

        [Fact]
        public void HandleInspectorOnPrefabAssetSavesOffsetAndRestoresTools()
        {
            using var p = NewModule();
            EditorHost.Select(AssetDatabase.LoadAssetAtPath<GameObject>(Pfb));
            p.Set("handle_offset_field", "1,2,3");
            // With the handle still off, repainting the scene draws nothing.
            Assert.Empty(EditorHost.RepaintScene());
            // Enabling the handle relabels the button, hides the usual tools and draws a position
            // handle.
            p.Click("handle_enable_btn");
            Assert.Equal("隐藏操作柄", p.Find<Button>("handle_enable_btn").text);
            Assert.True(Tools.hidden);
            Assert.Contains(EditorHost.RepaintScene(), d => d.StartsWith("PositionHandle"));
            // The offset is not saved while the inspector is open. Closing it saves the offset and
            // brings the tools back.
            Assert.Equal(Vector3.zero, SavedOffset(p));
            EditorHost.CloseInspectors();
            Assert.False(Tools.hidden);
            Assert.Equal(new Vector3(1, 2, 3), SavedOffset(p));
        }

        [Fact]
        public void SavingPoseAppliesInstanceAndItsHandleOffset()
        {
            using var p = NewModule();
            // An instance is placed, turned 90 degrees about y and scaled by 2.
            var go = (GameObject)PrefabUtility.InstantiatePrefab(AssetDatabase.LoadAssetAtPath<GameObject>(Pfb));
            go.transform.position = new Vector3(1, 2, 3);
            go.transform.rotation = Quaternion.Euler(0, 90, 0);
            go.transform.localScale = new Vector3(2, 2, 2);
            EditorHost.Select(go);
            p.Set("handle_offset_field", "2,0,0");
            EditorHost.CloseInspectors(); // an instance's offset waits for the instance to be applied
            Assert.Equal(Vector3.zero, SavedOffset(p));
            EditorHost.Select(go);
            p.Set("handle_offset_field", "2,0,0");
            // The panel's save asks for confirmation, and the queued yes lets it apply the pose.
            p.Menu("ARMazPro/Development Kit/Module Helper Panel");
            p.Answer("yes");
            p.Click("save_point_cloud");
            p.WaitForDialog("确定要保存");
            var root = PrefabJsonRoot(p).transform;
            // The prefab root takes the instance's position, scale and rotation.
            Assert.Equal(new Vector3(1, 2, 3), root.position);
            Assert.Equal(new Vector3(2, 2, 2), root.localScale);
            Assert.True(go.transform.rotation == root.rotation);
            // Dividing (2,0,0) by the scale gives (1,0,0), and undoing the 90-degree turn about y
            // gives (0,0,1).
            Assert.True((new Vector3(0, 0, 1) - SavedOffset(p)).sqrMagnitude < 1e-8f); // (2,0,0) in the turned, scaled frame
        }

        [Fact]
        public void SavingPoseRefusesWhatIsNotAModulesMainPrefabInstance()
        {
            using var p = NewModule();
            // A copy of the main prefab under another name, whose instances must still be refused.
            File.Copy(Path.Combine(p.Root, Pfb), Path.Combine(p.Root, Dir, "Main/Res/Pfbs/extra.prefab"));
            AssetDatabase.Refresh();
            p.Menu("ARMazPro/Development Kit/Module Helper Panel");
            var plain = new GameObject("plain");
            var extra = (GameObject)PrefabUtility.InstantiatePrefab(AssetDatabase.LoadAssetAtPath<GameObject>(Dir + "/Main/Res/Pfbs/extra.prefab"));
            var main = (GameObject)PrefabUtility.InstantiatePrefab(AssetDatabase.LoadAssetAtPath<GameObject>(Pfb));
            main.transform.position = Vector3.one;
            // Nothing selected and the prefab asset both ask for a Hierarchy selection. A plain
            // object and an instance of the copy are refused, and only the main prefab instance
            // reaches the confirmation.
            foreach (var (sel, part) in new (Object, string)[] { (null, "Hierarchy"), (AssetDatabase.LoadAssetAtPath<GameObject>(Pfb), "Hierarchy"),
                         (plain, "不是Module"), (extra, "不是Module"), (main, "确定要保存") })
            {
                p.Dialogs.Clear();
                Selection.activeObject = sel;
                // Answering no keeps the prefab unchanged, which is checked after the loop.
                p.Answer("no");
                p.Click("save_point_cloud");
                p.WaitForDialog(part);
            }
            Assert.Equal(Vector3.zero, PrefabJsonRoot(p).transform.position);
        }

        [Fact]
        public void LoadFromBundleMenuAndPanelShareThePrefAndRefreshLabelsRes()
        {
            using var p = NewModule();
            Directory.CreateDirectory(Path.Combine(p.Root, Dir, "Main/Res/Sub"));
            File.WriteAllText(Path.Combine(p.Root, Dir, "Main/Res/Sub/a.txt"), "a");
            AssetDatabase.Refresh();
            // The menu item validates and starts unchecked.
            Assert.True(EditorHost.Validate(EditorHost.FindMenu(LoadMenu)));
            Assert.False(Menu.GetChecked(LoadMenu));
            p.Menu(LoadMenu);
            Assert.True(Menu.GetChecked(LoadMenu));
            // The pref key is read with its trailing space, exactly as it is stored.
            Assert.True(EditorPrefs.GetBool("LOAD_FROM_ASSET_BUNDLE "));
            p.Menu("ARMazPro/Development Kit/Module Helper Panel");
            Assert.True(p.Find<Toggle>("load_from_ab_toggle").value);
            p.Set("load_from_ab_toggle", "false");
            // Validating the menu refreshes its check mark from the pref that the toggle just
            // cleared.
            EditorHost.Validate(EditorHost.FindMenu(LoadMenu));
            Assert.False(Menu.GetChecked(LoadMenu));
            p.Menu("ARMaz/Development Kit/Refresh AssetBundle Label");
            // Every file under Main/Res, including subfolders, gets the module's bundle name.
            var bundle = ModuleConfig.ModuleBundleFileName(Id);
            foreach (var f in new[] { Pfb, Dir + "/Main/Res/Sub/a.txt", Dir + "/Main/Res/这里放所有美术资源.txt" })
                Assert.Equal(bundle, AssetImporter.GetAtPath(f).assetBundleName);
            // The script gets no bundle name, and a null name counts as empty.
            Assert.Equal("", AssetImporter.GetAtPath(Dir + "/Main/Scripts/com_demo_hello.cs").assetBundleName ?? "");
        }
    }
}
