/*
 * Drives module builds end to end through the editor menus. Modules are created from the Create
 * Module window, then built for one platform and one module from the Build Module window, and the
 * files on disk are checked. Build returns the one dialog the build shows, so it clears the dialog
 * list before clicking. The first test checks each platform's output folder, the config written
 * there, the zipped package, and that the runtime package manager installs that package. The
 * second test checks that a compile error fails the build and, with the all-modules choice, stops
 * the modules after the failing one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Cysharp.Threading.Tasks;
using lanralia.pelletor.module;
using UnityEditor;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace ARMazModule.Tests
{
    public class BuildModuleTests
    {
        const string Good = "com.build.good", Bad = "com.build.bad";

        // A module made through the Create Module window; its main class then edited as a module author does.
        static void CreateModule(EditorProject p, string ident, string body)
        {
            p.Menu("ARMazPro/Create Module");
            p.Set("ident", ident);
            p.Click("create_module_btn");
            // Waits for the dialog naming the ident, so the module's folders exist before its main
            // script is overwritten.
            p.WaitForDialog($"创建成功，{ident}");
            // Dots become underscores, so com.build.good gives com_build_good, the ClassName the
            // built config must report.
            string cls = ident.Replace(".", "_");
            // Replaces the generated script with a MonoBehaviour holding Pid and the three
            // callbacks. The body is pasted into OnEnter, so a bad body stops the module from
            // compiling.
            File.WriteAllText($"{p.Root}/Assets/Modules/{ident}/Main/Scripts/{cls}.cs",
                $"using lanralia.pelletor.module;\nusing UnityEngine;\nnamespace {ident} {{ public class {cls} : MonoBehaviour {{\n" +
                "public string Pid;\npublic void OnEnter(object param) {\n" + body + "\n} public void OnExit() { } public void OnEvent(EventBase evt) { } } }");
        }

        /// <summary>
        /// The good module's OnEnter calls the logger and the event manager, so its assembly
        /// compiles only if the module API resolves during the build.
        /// </summary>
        const string UsesAmp = "AMP.Logger.LogD(\"good\", \"enter \" + param); AMP.EventManager.SendEvent(new CustomEvent { Pid = Pid, Type = 1, Data = \"hi\" });";

        static string Build(EditorProject p, string platform, string module)
        {
            p.Menu("ARMazPro/Build Module");
            p.Set("platform_dropdown", platform);
            p.Set("platform_dropdown_module", module);
            // Cleared just before the click so that Single below sees only the build's dialog; any
            // second dialog makes Single throw.
            p.Dialogs.Clear();
            p.Click("build_btn");
            // The build finishes asynchronously, so the main thread is pumped for up to 30 seconds
            // until some dialog mentions the build.
            Assert.True(MainThread.PumpUntil(() => p.Dialogs.Any(d => d.Contains("构建")), 30000), "no build dialog");
            return p.Dialogs.Single();
        }

        /// <summary>
        /// Built files go to ModulesPath/&lt;platform folder&gt;/&lt;ident&gt;/&lt;ident&gt;, e.g.
        /// Android/com.build.good/com.build.good under ModulesPath.
        /// </summary>
        static string Out(string platform, string ident) => $"{ModuleSettings.Instance.ModulesPath()}/{platform}/{ident}/{ident}";
        /// <summary>
        /// Each module's package is one .amp zip per platform folder under ModulePackagePath.
        /// </summary>
        static string Amp(string platform, string ident) => $"{ModuleSettings.Instance.ModulePackagePath()}/{platform}/{ident}.amp";

        [Fact]
        public void BuildingAModuleForEachPlatformWritesItsPackageThatTheRuntimeInstalls()
        {
            using var p = new EditorProject(portal: true);
            p.SignIn("alice");
            CreateModule(p, Good, UsesAmp);
            // A file in the module's extension folder is not a build output, yet it must end up in
            // the package checked below.
            File.WriteAllText($"{ModuleSettings.Instance.ModulesExtPath()}/{Good}/extra.json", "{}");
            File.WriteAllText($"{p.Root}/Assets/ModuleConfigAssetNotes.txt", "not a config"); // found by the name search too
            string asset = $"{p.Root}/Assets/Modules/{Good}/ModuleConfigAsset.asset";
            // Edits the saved YAML so that every built module_config.txt must carry the
            // HandleOffset (1.5, -2, 0).
            File.WriteAllText(asset, File.ReadAllText(asset).Replace("HandleOffset: {x: 0, y: 0, z: 0}", "HandleOffset: {x: 1.5, y: -2, z: 0}"));
            AssetDatabase.Refresh();

            // Each tuple holds the window's platform choice, the output folder name, and the build
            // target name expected in the config.
            var platforms = new[] { ("Android", "Android", "Android"), ("Windows 64", "Windows", "StandaloneWindows64"), ("macOS", "Mac", "StandaloneOSX"), ("iOS", "iOS", "iOS") };
            foreach (var (choice, folder, target) in platforms)
            {
                Assert.Equal("成功!: 构建成功。", Build(p, choice, Good));
                string dir = Out(folder, Good);
                // The expected names are listed in ordinal order to match the sorted directory
                // listing, with the bare ident first.
                Assert.Equal(new[] { Good, Good + ".manifest", $"module_assembly_{Good}.dll", $"module_assembly_{Good}.pdb",
                        $"module_assetbundle_{Good}", $"module_assetbundle_{Good}.manifest", "module_config.txt" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                var cnf = JsonUtility.FromJson<ModuleConfig>(File.ReadAllText($"{dir}/module_config.txt"));
                Assert.Equal((Good, target, "alice", "com_build_good", new Vector3(1.5f, -2, 0)), (cnf.Ident, cnf.Platform, cnf.Author, cnf.ClassName, cnf.HandleOffset));
                Assert.True(DateTime.TryParse(cnf.BuildTime, out _), cnf.BuildTime);
                using var amp = ZipFile.OpenRead(Amp(folder, Good));
                // The package holds exactly the output files plus the extension folder's
                // extra.json, all at the zip root.
                Assert.Equal(Directory.GetFiles(dir).Select(Path.GetFileName).Append("extra.json").OrderBy(f => f),
                    amp.Entries.Select(e => e.FullName).OrderBy(f => f));
            }
            // One output folder per platform built, so four.
            Assert.Equal(4, Directory.GetDirectories(ModuleSettings.Instance.ModulesPath()).Length);

            // The build labels the module's prefab with the module's bundle name.
            Assert.Equal($"module_assetbundle_{Good}", AssetImporter.GetAtPath($"Assets/Modules/{Good}/Main/Res/Pfbs/{Good}.prefab").assetBundleName);
            // The bundle file is opened as a zip and must list the prefab's asset path among its
            // entries.
            using (var bundle = ZipFile.OpenRead($"{Out("Android", Good)}/module_assetbundle_{Good}"))
                Assert.Contains($"Assets/Modules/{Good}/Main/Res/Pfbs/{Good}.prefab", bundle.Entries.Select(e => e.FullName));

            string installed = null, installDir = Path.Combine(p.Root, "installed");
            // Installs the Android package as version 1.0. A null id is turned into an empty
            // string, so a failed install still ends the wait and then fails the Equal.
            ModulePackageManager.Install(installDir, Amp("Android", Good), "1.0", id => installed = id ?? "").Forget();
            Assert.True(MainThread.PumpUntil(() => installed != null, 10000));
            Assert.Equal(Good, installed);
            // Installed files sit under installDir/<ident>/<version>.
            Assert.True(File.Exists($"{installDir}/{Good}/1.0/extra.json"));
        }

        // A compile error fails the build with the compiler's message in the log. With "--- All ---" the modules are
        // built in order (bad before good): the bundles of both are made, compiling stops at the bad one, so the good
        // one gets no assembly, and neither gets a config or a package.
        [Fact]
        public void CompileErrorFailsTheBuildAndAllStopsAtTheFirstFailure()
        {
            using var p = new EditorProject(portal: true);
            p.SignIn("alice");
            CreateModule(p, Bad, "int n = \"not a number\";");
            CreateModule(p, Good, UsesAmp);
            var errors = new List<string>();
            // Only error-level messages are kept, so the compiler's error can be matched.
            void OnLog(LogType t, string m) { if (t == LogType.Error) errors.Add(m); }
            LogCapture.Logged += OnLog;
            try
            {
                // The bad module is built alone for Windows first, then every module is built for
                // iOS.
                foreach (var (choice, folder, module) in new[] { ("Windows 64", "Windows", Bad), ("iOS", "iOS", "--- All ---") })
                {
                    // Cleared before each build so the CS0029 check looks only at that build's
                    // errors.
                    errors.Clear();
                    Assert.Equal("错误!: 构建失败。", Build(p, choice, module));
                    // CS0029 is the C# compiler's cannot-convert error, raised here by assigning a
                    // string to an int; the message must name the bad script's path.
                    Assert.Contains(errors, e => e.Contains("CS0029") && e.Contains($"{Bad}/Main/Scripts/com_build_bad.cs"));
                    // The bundle is made before compiling, so the bad module's bundle exists even
                    // though the build failed.
                    Assert.True(File.Exists($"{Out(folder, Bad)}/module_assetbundle_{Bad}"));
                    foreach (string id in new[] { Bad, Good })
                    {
                        Assert.False(File.Exists($"{Out(folder, id)}/module_assembly_{id}.dll"), id);
                        Assert.False(File.Exists($"{Out(folder, id)}/module_config.txt"), id);
                        Assert.False(File.Exists(Amp(folder, id)), id);
                    }
                }
                Assert.True(File.Exists($"{Out("iOS", Good)}/module_assetbundle_{Good}"));
                // The Windows run built only the bad module, so the good one has no Windows folder
                // at all.
                Assert.False(Directory.Exists(Out("Windows", Good)));
            }
            finally { LogCapture.Logged -= OnLog; }
        }
    }
}
