/*
 * Checks the round trip of module source templates. Export zips a module with its ident swapped
 * for a fixed key, and import pulls a portal template into an existing module with the key swapped
 * back to that module's ident. Project creates modules in a signed-in project whose template host
 * is mapped onto the local portal. OpenTemplates opens the template window from the config
 * inspector and waits for its list. Other tests cover the guard dialogs: several configs selected
 * on export, a template type with no entries, no template chosen on import, a failed download, and
 * the window closing on lost focus.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using lanralia.pelletor.module;
using UnityEditor;
using UnityEditor.StandIn;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace ARMazModule.Tests
{
    public class DevTemplateTests
    {
        /// <summary>
        /// The placeholder that export writes wherever the ident stood, and that import replaces
        /// with the target module's ident.
        /// </summary>
        const string Key = "MODULE_IDENT_KEY";

        // A signed-in project with modules made through Create Module; the template address reaches the portal.
        static EditorProject Project(params string[] ids)
        {
            var p = new EditorProject(portal: true);
            // UNITY_URL_MAP maps the template host onto this project's portal, so template
            // requests reach the local portal.
            Environment.SetEnvironmentVariable("UNITY_URL_MAP", "https://templates.example=" + p.PortalUrl);
            p.SignIn("alice");
            foreach (var id in ids)
            {
                p.Menu("ARMazPro/Create Module");
                p.Set("ident", id);
                p.Click("create_module_btn");
                p.WaitForDialog("创建成功，" + id);
            }
            return p;
        }

        /// <summary>
        /// Loads a module's config asset from its fixed path under Assets/Modules/&lt;id&gt;.
        /// </summary>
        static ModuleConfigScriptableObject Cfg(string id) =>
            AssetDatabase.LoadAssetAtPath<ModuleConfigScriptableObject>($"Assets/Modules/{id}/ModuleConfigAsset.asset");

        /// <summary>
        /// Reads a module file straight from disk by its path relative to the module folder.
        /// </summary>
        static string Text(EditorProject p, string id, string rel) => File.ReadAllText(Path.Combine(p.Root, "Assets/Modules", id, rel));

        // Opens the template window from the module's inspector and waits for its list (or its disabled button).
        static ListView OpenTemplates(EditorProject p, string id)
        {
            EditorHost.Select(Cfg(id));
            p.Click("import_btn");
            // The wait ends once the focused window is the template window and either its list has
            // an items source or its import button is disabled, which happens when no template is
            // listed.
            Assert.True(MainThread.PumpUntil(() => EditorHost.FocusedWindow is DevSourceTemplateWindow w && w.rootVisualElement.Q<Button>("input_btn") is Button b &&
                (w.rootVisualElement.Q<ListView>("source_templates").itemsSource != null || !b.enabledSelf), 10000));
            return p.Find<ListView>("source_templates");
        }

        static bool TemplateWindowOpen => EditorHost.OpenWindows.Any(w => w is DevSourceTemplateWindow);

        [Fact]
        public void ExportZipsTheModuleWithTheKeyInPlaceOfItsIdent()
        {
            using var p = Project("com.demo.hello");
            var script = Path.Combine(p.Root, "Assets/Modules/com.demo.hello/Main/Scripts/com_demo_hello.cs");
            // Appends a call that names the ident inside a string literal, which export must
            // rewrite to the key.
            File.AppendAllText(script, "static class Use { static void Go() => AMP.ResourceLoader.LoadAssetAsync<UnityEngine.GameObject>(\"com.demo.hello\", \"x\"); }\n");
            var outDir = Directory.CreateTempSubdirectory("armaz-export").FullName;
            EditorHost.Select(Cfg("com.demo.hello"));
            p.Menu("ARMazPro/Build Module");
            // Queued answer taken by the export's folder prompt.
            p.Answer(outDir);
            p.Click("export_module_package");
            p.WaitForDialog("导出Module开发模板成功");

            // The output folder gets exactly one entry, <ident>.zip.
            Assert.Equal(new[] { "com.demo.hello.zip" }, Directory.GetFileSystemEntries(outDir).Select(Path.GetFileName));
            using var zip = ZipFile.OpenRead(Path.Combine(outDir, "com.demo.hello.zip"));
            // Entries sit under a folder named after the module's real ident.
            string Entry(string rel) => new StreamReader(zip.GetEntry("com.demo.hello/" + rel).Open()).ReadToEnd();
            Assert.Contains($"  Ident: {Key}\n", Entry("ModuleConfigAsset.asset"));
            Assert.Contains($"  ModuleName: {Key}\n", Entry("ModuleConfigAsset.asset"));
            // The asmdef is renamed to <key>.asmdef with its name set to the key, and no
            // ident-named asmdef is left.
            Assert.Contains($"\"name\": \"{Key}\"", Entry($"Main/Scripts/{Key}.asmdef"));
            Assert.Null(zip.GetEntry("com.demo.hello/Main/Scripts/com.demo.hello.asmdef"));
            // The ident in the string literal becomes the key, but the namespace keeps the ident,
            // so not every occurrence is swapped.
            Assert.Contains($">(\"{Key}\", \"x\")", Entry("Main/Scripts/com_demo_hello.cs"));
            Assert.Contains("namespace com.demo.hello", Entry("Main/Scripts/com_demo_hello.cs"));
            Directory.Delete(outDir, true);
        }

        [Fact]
        public void ExportWithSeveralConfigAssetsSelectedOnlyShowsTheDialog()
        {
            using var p = Project("com.demo.a", "com.demo.b");
            var outDir = Directory.CreateTempSubdirectory("armaz-export").FullName;
            // Two config assets are selected directly, so export has no single module to take.
            Selection.objects = new UnityEngine.Object[] { Cfg("com.demo.a"), Cfg("com.demo.b") };
            p.Menu("ARMazPro/Build Module");
            p.Answer(outDir);
            p.Click("export_module_package");
            p.WaitForDialog("请先选择一个ModuleConfigAsset");
            // When the guard dialog shows, nothing is written to the folder.
            Assert.Empty(Directory.GetFileSystemEntries(outDir));
            Directory.Delete(outDir, true);
        }

        [Fact]
        public void ImportReplacesTheModuleWithThePortalTemplateUnderItsIdentAndKeepsABackup()
        {
            using var p = Project("com.demo.other");
            var list = OpenTemplates(p, "com.demo.other");
            // The label names the module that will receive the template.
            Assert.Equal("Import To com.demo.other", p.Find<Label>("dest_label").text);
            // The first portal template has a different ident from the target, so import must
            // re-ident it.
            Assert.Equal("com.demo.hello", ((DevSourceTemplate)list.itemsSource[0]).ident);
            p.Set("source_templates", "0");
            p.Click("input_btn");
            p.WaitForDialog("导入代码模板成功");

            // The old module is moved into Backup~ under one folder starting with <ident>_; Single
            // also asserts that no second backup exists.
            var backup = Directory.GetDirectories(Path.Combine(p.Root, "Assets/Modules/Backup~")).Single();
            Assert.StartsWith("com.demo.other_", Path.GetFileName(backup));
            Assert.True(File.Exists(Path.Combine(backup, "Main/Scripts/com_demo_other.cs")));
            // The key is replaced by com.demo.other in the config, the asmdef name and the string
            // literals, and the key-named asmdef is renamed.
            Assert.Contains("  Ident: com.demo.other\n", Text(p, "com.demo.other", "ModuleConfigAsset.asset"));
            Assert.Contains("\"name\": \"com.demo.other\"", Text(p, "com.demo.other", "Main/Scripts/com.demo.other.asmdef"));
            Assert.Contains(">(\"com.demo.other\"", Text(p, "com.demo.other", "Main/Scripts/com_demo_hello.cs"));
            Assert.False(File.Exists(Path.Combine(p.Root, $"Assets/Modules/com.demo.other/Main/Scripts/{Key}.asmdef")));
            // The config's Namespace keeps the template's value instead of taking the new ident.
            Assert.Equal("com.demo.hello", Cfg("com.demo.other").Namespace);
            // A successful import closes the template window.
            Assert.False(TemplateWindowOpen);
        }

        [Fact]
        public void ImportWindowNeedsATemplateOfTheTypeAndAChoiceAndClosesOnLostFocus()
        {
            using var p = Project("com.demo.other");
            EditorHost.Select(Cfg("com.demo.other"));
            // With type Story the list gets no items source and the import button is disabled.
            p.Set("type", "Story");
            Assert.Null(OpenTemplates(p, "com.demo.other").itemsSource);
            Assert.False(p.Find<Button>("input_btn").enabledSelf);

            // Moving focus to the inspector closes the template window.
            EditorHost.FocusInspector();
            Assert.False(TemplateWindowOpen);
            p.Set("type", "Custom");
            OpenTemplates(p, "com.demo.other");
            // Clicking import with no template chosen shows only a dialog and makes no backup.
            p.Click("input_btn");
            p.WaitForDialog("请选择需要导入的源码模板");
            Assert.False(Directory.Exists(Path.Combine(p.Root, "Assets/Modules/Backup~")));
        }

        [Fact]
        public void FailedDownloadShowsTheFailureAndLeavesTheModule()
        {
            using var p = Project("com.demo.other");
            OpenTemplates(p, "com.demo.other");
            p.Set("source_templates", "0");
            // The portal is stopped after the list loaded, so the template download fails.
            p.Portal.Stop();
            p.Click("input_btn");
            p.WaitForDialog("导入代码模板失败");
            // The module's asmdef is unchanged and no Backup~ folder appears.
            Assert.Contains("\"name\": \"com.demo.other\"", Text(p, "com.demo.other", "Main/Scripts/com.demo.other.asmdef"));
            Assert.False(Directory.Exists(Path.Combine(p.Root, "Assets/Modules/Backup~")));
        }
    }
}
