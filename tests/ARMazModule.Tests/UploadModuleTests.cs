/*
 * Drives the editor's Upload Module window against a local portal. Signed opens an editor project
 * with the portal, signs in and creates modules through the Create Module menu, and each test then
 * opens the window, fills its dropdowns and submits. The dropdowns load from the portal one after
 * another (project, space, scene, point), so Pick waits for the next one's choices. Checks read
 * back what the portal stored: the module record, the stored files and the point binding.
 * RefusingStorage sits in front of the portal to make storage requests fail.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using lanralia.pelletor.module;
using lanralia.pelletor.module.editor;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEditor.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace ARMazModule.Tests
{
    public class UploadModuleTests
    {
        /// <summary>
        /// Custom, template and story module idents, and the portal project every test picks.
        /// </summary>
        const string Cus = "com.up.custom", Tpl = "com.up.tpl", Sto = "com.up.story", Project = "北区导览";
        /// <summary>
        /// One client shared by the checks and by RefusingStorage's forwarding thread.
        /// </summary>
        static readonly HttpClient Http = new();

        // Signed in as alice (ORG-A); each module made with Create Module, its type then set in its inspector.
        static EditorProject Signed(params (string id, string type)[] modules)
        {
            var p = new EditorProject(portal: true);
            p.SignIn("alice");
            foreach (var (id, type) in modules)
            {
                p.Menu("ARMazPro/Create Module");
                p.Set("ident", id);
                p.Click("create_module_btn");
                p.WaitForDialog("创建成功，" + id);
                // A null type keeps the type Create Module gave; this is the custom module saved
                // as PERSONAL.
                if (type == null) continue;
                Inspect(id);
                p.Set("type", type);
                // Template modules also need a POI template type; VIDEO is what comes back as
                // their contentFormat.
                if (type == "Template") p.Set("poitemplate_type", "VIDEO");
            }
            AssetDatabase.SaveAssets();
            return p;
        }

        /// <summary>
        /// The path where a built package lands for a platform folder, Windows or Android.
        /// </summary>
        static string Amp(string platform, string id) => $"{ModuleSettings.Instance.ModulePackagePath()}/{platform}/{id}.amp";

        /// <summary>
        /// Writes text files at both package paths so submit finds packages without a build.
        /// </summary>
        static void FakePackages(string id)
        {
            foreach (var platform in new[] { "Windows", "Android" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Amp(platform, id)));
                File.WriteAllText(Amp(platform, id), platform + " package of " + id);
            }
        }

        /// <summary>
        /// Sets one dropdown, then waits up to ten seconds for the next dropdown to get choices
        /// from the portal.
        /// </summary>
        static void Pick(EditorProject p, string name, string value, string next)
        {
            p.Set(name, value);
            Assert.True(MainThread.PumpUntil(() => p.Find<DropdownField>(next).choices.Count > 0, 10000));
        }

        /// <summary>
        /// Opens the window and waits for its project list; a null module leaves the module
        /// dropdown unset.
        /// </summary>
        static void Open(EditorProject p, string module)
        {
            p.Menu("ARMazPro/Upload Module");
            Assert.True(MainThread.PumpUntil(() => p.Find<DropdownField>("project_field").choices.Count > 0, 10000));
            if (module != null) p.Set("module_field", module);
        }

        static bool Shown(EditorProject p, string name) => UIDriver.IsShown(p.Find<VisualElement>(name));

        static void Inspect(string id) =>
            EditorHost.Select(AssetDatabase.LoadAssetAtPath<ModuleConfigScriptableObject>($"Assets/Modules/{id}/ModuleConfigAsset.asset"));

        /// <summary>
        /// With auto build, submit builds both packages, stores them and the thumbnail in the
        /// portal's storage, records the module and binds it to the chosen point with the prefab
        /// root's transform. After that, the ident counts as taken.
        /// </summary>
        [Fact]
        public void UploadBuildsStoresFilesSavesModuleAndBindsPoint()
        {
            using var p = Signed((Cus, null));
            var res = $"{p.Root}/Assets/Modules/{Cus}/Main/Res";
            File.WriteAllBytes(res + "/thumb.png", new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 4, 0, 0, 0, 4, 8, 2, 0, 0, 0, 0, 0, 0, 0 });
            var pfb = res + $"/Pfbs/{Cus}.prefab";
            // The prefab root's transform is set to known values so the binding's transform can be
            // checked.
            var root = PrefabJson.Read(File.ReadAllText(pfb));
            root.transform.localPosition = new Vector3(1, 2, 3);
            root.transform.localRotation = Quaternion.Euler(0, 90, 0);
            root.transform.localScale = new Vector3(2, 2, 2);
            File.WriteAllText(pfb, PrefabJson.Write(root));
            AssetDatabase.Refresh();
            Inspect(Cus);
            // Queued as the answer to the file dialog that browse_btn opens, which sets the
            // thumbnail.
            p.Answer(res + "/thumb.png");
            p.Click("browse_btn");

            Open(p, Cus);
            Pick(p, "project_field", Project, "space_field");
            p.Set("sync_toggle", "true");
            Pick(p, "space_field", "一楼大厅", "scene_field");
            Pick(p, "scene_field", "大厅定位", "poi_field");
            p.Set("poi_field", "展台");
            // Auto build makes submit build both platforms first, hence the two-minute wait.
            p.Set("auto_build_btn", "true");
            p.Click("submit_btn");
            p.WaitForDialog($"\"{Cus}\"上传成功", 120000);
            // A successful upload closes the window.
            Assert.DoesNotContain(EditorHost.OpenWindows, w => w is UploadModule);

            var rec = p.Portal.ModuleRecord(Cus);
            // A custom module is saved as PERSONAL with THIRD_RESOURCE, under the code the portal
            // gives the picked project.
            Assert.Equal(("P-100", "PERSONAL", "THIRD_RESOURCE"), ((string)rec["projectCode"], (string)rec["programType"], (string)rec["contentFormat"]));
            foreach (var (field, path, type) in new[] { ("windowsProgramFile", Amp("Windows", Cus), "AMP"),
                         ("programFile", Amp("Android", Cus), "AMP"), ("thumbnailFile", res + "/thumb.png", "IMAGE") })
            {
                var f = rec[field];
                var bytes = File.ReadAllBytes(path);
                // Each file field must carry the file's lower-case hex MD5, its size, name and
                // type.
                Assert.Equal((Convert.ToHexStringLower(MD5.HashData(bytes)), (long)bytes.Length, Path.GetFileName(path), type),
                    ((string)f["fileMd5"], (long)f["fileSize"], (string)f["fileName"], (string)f["fileType"]));
                // 36 characters of hex digits and dashes, the shape of a GUID.
                Assert.Matches("^[0-9a-f-]{36}$", (string)f["fileId"]);
                var held = new MemoryStream(); // the portal's storage holds the file
                // Fetching the stored URL must return the same bytes.
                Http.Send(new HttpRequestMessage(HttpMethod.Get, (string)f["fileUrl"])).Content.ReadAsStream().CopyTo(held);
                Assert.Equal(bytes, held.ToArray());
            }
            var b = p.Portal.BindingOf("poi-2");
            Assert.Equal(("sc-1", "大厅定位", Cus), ((string)b["sceneId"], (string)b["sceneName"], (string)b["programCode"]));
            Assert.NotNull((string)b["pointCloudFileId"]);
            float F(string v, string c) => (float)b["transform"][v][c];
            // Rotation y is rounded to 3 places because the angle passes through a quaternion and
            // comes back with float error.
            Assert.Equal((1f, 2f, 3f, 90f, 2f), (F("position", "x"), F("position", "y"), F("position", "z"), MathF.Round(F("rotation", "y"), 3), F("scaling", "y")));

            // the ident is now the portal's: Create Module refuses it even with the local folder gone
            Directory.Delete($"{p.Root}/Assets/Modules/{Cus}", true);
            AssetDatabase.Refresh();
            p.Menu("ARMazPro/Create Module");
            p.Set("ident", Cus);
            p.Click("create_module_btn");
            p.WaitForDialog($"\"{Cus}\"已被使用");
        }

        /// <summary>
        /// Submit checks, in order: the module, the project, a point if sync is on, then the
        /// Windows and Android packages. The sync toggle and point panel show only for a custom
        /// module once a project is picked; for template and story modules both stay hidden and no
        /// point is asked for.
        /// </summary>
        [Fact]
        public void SyncToggleFollowsModuleTypeAndSubmitNamesWhatIsMissing()
        {
            using var p = Signed((Cus, null), (Tpl, "Template"), (Sto, "Story"));
            Open(p, null);
            // Ordinal sorting keeps the check independent of the order the window lists modules
            // in.
            Assert.Equal(new[] { Cus, Sto, Tpl }, p.Find<DropdownField>("module_field").choices.OrderBy(c => c, StringComparer.Ordinal));
            // Old dialogs are cleared first so WaitForDialog matches only the message from this
            // click.
            void Submit(string part) { p.Dialogs.Clear(); p.Click("submit_btn"); p.WaitForDialog(part); }
            Submit("请选择要上传的Module");
            p.Set("module_field", Cus);
            Assert.False(Shown(p, "sync_toggle"));
            Submit("请选择Module所属项目");
            Pick(p, "project_field", Project, "space_field");
            Assert.True(Shown(p, "sync_toggle"));
            p.Set("sync_toggle", "true");
            Assert.True(Shown(p, "poi_panel"));
            Submit("请选择点位");
            foreach (var id in new[] { Tpl, Sto })
            {
                p.Set("module_field", id);
                Assert.False(Shown(p, "sync_toggle") || Shown(p, "poi_panel"), id);
            }
            Submit("未构建“Windows”平台amp包文件"); // the hidden sync toggle asks for no point
            p.Set("module_field", Cus);
            Assert.True(Shown(p, "sync_toggle") && Shown(p, "poi_panel"));
            p.Set("sync_toggle", "false");
            Submit("未构建“Windows”平台amp包文件");
            FakePackages(Cus);
            // With only the Windows package left, Android is the next one reported missing.
            File.Delete(Amp("Android", Cus));
            Submit("未构建“Android”平台amp包文件");
            // None of the failed submits saved a record.
            Assert.Null(p.Portal.ModuleRecord(Cus));
        }

        /// <summary>
        /// Template and story uploads need no point; they are saved as TEMPLATE with VIDEO or
        /// STORY_ENGINE, and with no thumbnail chosen thumbnailFile is null.
        /// </summary>
        [Fact]
        public void TemplateAndStoryModulesSaveTheirProgramTypeAndFormat()
        {
            using var p = Signed((Tpl, "Template"), (Sto, "Story"));
            foreach (var (id, format) in new[] { (Tpl, "VIDEO"), (Sto, "STORY_ENGINE") })
            {
                FakePackages(id);
                Open(p, id);
                Pick(p, "project_field", Project, "space_field");
                p.Click("submit_btn");
                p.WaitForDialog($"\"{id}\"上传成功");
                var rec = p.Portal.ModuleRecord(id);
                Assert.Equal(("TEMPLATE", format), ((string)rec["programType"], (string)rec["contentFormat"]));
                Assert.Equal(JTokenType.Null, rec["thumbnailFile"].Type);
            }
        }

        /// <summary>
        /// With host.txt naming RefusingStorage's URL, upload traffic passes through it. A 403 on
        /// the storage post, or on the upload signature, shows the Windows failure dialog, leaves
        /// the window open and enabled, and saves no record.
        /// </summary>
        [Fact]
        public void RefusedStoragePostStopsTheUpload()
        {
            using var p = Signed((Cus, null));
            using var storage = new RefusingStorage(p.PortalUrl);
            FakePackages(Cus);
            Open(p, Cus);
            Pick(p, "project_field", Project, "space_field");
            File.WriteAllText(ModuleSettings.Instance.ModulePackagePath() + "/host.txt", storage.Url);
            p.Click("submit_btn");
            p.WaitForDialog("Windows平台文件上传失败");
            // The extra pumping gives a late close of the window time to show up.
            MainThread.PumpFor(300);
            Assert.Contains(EditorHost.OpenWindows, w => w is UploadModule);
            Assert.True(p.Find<Button>("submit_btn").enabledSelf && p.Find<DropdownField>("project_field").enabledSelf); // ready to retry
            // Refused is volatile because the listener thread reads it on each request.
            storage.Refused = "/api/storage/sts"; // a refused upload signature fails the same way
            p.Dialogs.Clear();
            p.Click("submit_btn");
            p.WaitForDialog("Windows平台文件上传失败");
            Assert.Null(p.Portal.ModuleRecord(Cus));
        }

        // The portal's GET routes seen through a front that answers every request to Refused (its storage) with 403.
        sealed class RefusingStorage : IDisposable
        {
            readonly HttpListener m_Listener = new();
            public readonly string Url;
            public volatile string Refused = "/storage";

            /// <summary>
            /// Finds a free port by binding a TcpListener to port 0 and releasing it, then listens
            /// on that port with HttpListener.
            /// </summary>
            public RefusingStorage(string portal)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
                l.Stop();
                m_Listener.Prefixes.Add(Url + "/");
                m_Listener.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        // GetContext throws once Dispose closes the listener, which ends the
                        // thread.
                        try { c = m_Listener.GetContext(); } catch (Exception) { return; }
                        using var res = c.Response;
                        // The using closes the response even on continue, so a refused path gets
                        // an empty 403.
                        if (c.Request.Url.AbsolutePath == Refused) { res.StatusCode = 403; continue; }
                        // Every other request is forwarded to the portal as a GET, whatever its
                        // method, with the caller's Authorization header.
                        var req = new HttpRequestMessage(HttpMethod.Get, portal + c.Request.RawUrl);
                        req.Headers.TryAddWithoutValidation("Authorization", c.Request.Headers["Authorization"]);
                        var answer = Http.Send(req);
                        // Portal URLs in the answer are rewritten to this front's URL, so
                        // follow-up requests also pass through it.
                        var body = Encoding.UTF8.GetBytes(answer.Content.ReadAsStringAsync().Result.Replace(portal, Url));
                        res.StatusCode = (int)answer.StatusCode;
                        res.OutputStream.Write(body);
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Closing the listener also stops the forwarding thread through the exception in
            /// GetContext.
            /// </summary>
            public void Dispose() => m_Listener.Close();
        }
    }
}
