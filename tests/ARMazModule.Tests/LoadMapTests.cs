/*
 * Covers the Load Map window and the point cloud map scene. After sign-in the window lists
 * projects, spaces and maps from the portal. Show downloads the chosen scene's map file into the
 * point cloud folder, records its URL in MapCnf.txt and adds a hidden, unsaved root object holding
 * the map to the active scene. Hide, or closing the scene, removes that root and disables
 * hide_btn. Other tests cover reuse of the cached file, a map file missing from portal storage,
 * and the loader's per-frame time budget.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using lanralia.pelletor.module;
using UnityEditor.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace ARMazModule.Tests
{
    public class LoadMapTests
    {
        /// <summary>
        /// Name of the root object the map is put under; Map looks for it among the active scene's
        /// roots.
        /// </summary>
        const string MapRoot = "d5e04bcb-c304-4ffc-b16b-1b8d0f6616de";

        static GameObject Map() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(g => g.name == MapRoot);

        /// <summary>
        /// Folder holding downloaded map files and MapCnf.txt.
        /// </summary>
        static string MapDir => ModuleSettings.Instance.PointCloudMapPath();

        // Opens Load Map and walks project -> space "一楼大厅" -> its first scene (sc-1, maps/hall.glb).
        static void PickHallScene(EditorProject p)
        {
            p.Menu("ARMazPro/Load Map");
            var project = p.Find<DropdownField>("project_name");
            // Choices come from the portal asynchronously, so each dropdown is waited on before it
            // is set.
            Assert.True(MainThread.PumpUntil(() => project.choices.Count > 0, 10000));
            Assert.Equal(new[] { "北区导览" }, project.choices);
            p.Set("project_name", "北区导览");
            var space = p.Find<DropdownField>("space_name");
            Assert.True(MainThread.PumpUntil(() => space.choices.Count > 0, 10000));
            Assert.Equal(new[] { "一楼大厅", "二楼走廊" }, space.choices);

            // The second space has no maps, so map_none shows and the radio group stays empty.
            p.Set("space_name", "二楼走廊");
            Assert.True(MainThread.PumpUntil(() => UIDriver.IsShown(p.Find<Label>("map_none")), 10000));
            Assert.Empty(p.Find<RadioButtonGroup>("map_radio").choices);

            p.Set("space_name", "一楼大厅");
            var radio = p.Find<RadioButtonGroup>("map_radio");
            Assert.True(MainThread.PumpUntil(() => radio.choices.Any(), 10000));
            Assert.Equal(new[] { "大厅定位", "入口定位" }, radio.choices);
            // The control panel stays hidden until a map is picked in the radio group.
            Assert.False(UIDriver.IsShown(p.Find<Label>("map_none")));
            Assert.False(UIDriver.IsShown(p.Find<VisualElement>("ctrl_panel")));
            p.Set("map_radio", "0");
            Assert.True(UIDriver.IsShown(p.Find<VisualElement>("ctrl_panel")));
        }

        [Fact]
        public void ShowDownloadsTheSceneMapAndShowsItHiddenOnThePointCloudShader()
        {
            using var p = new EditorProject(portal: true);
            p.SignIn("alice");
            PickHallScene(p);
            var hide = p.Find<Button>("hide_btn");
            // Hide is disabled until a map is shown.
            Assert.False(hide.enabledSelf);

            p.Click("show_btn");
            // A child is required, so the checks below run only once the map content is under the
            // root.
            Assert.True(MainThread.PumpUntil(() => Map() != null && Map().transform.childCount > 0, 10000));
            Assert.True(File.Exists(MapDir + "/hall.glb"));
            // The cache records the download URL made of the portal URL, the scene id and the file
            // name.
            Assert.Contains(p.PortalUrl + "/maps/sc-1/hall.glb", File.ReadAllText(MapDir + "/MapCnf.txt"));
            var node = Map().transform.Find("PointCloud").gameObject;
            foreach (var go in new[] { Map(), node })
                Assert.Equal(HideFlags.NotEditable | HideFlags.HideInHierarchy | HideFlags.DontSaveInEditor, go.hideFlags);
            var materials = node.GetComponent<MeshRenderer>().sharedMaterials;
            Assert.NotEmpty(materials);
            // Every material on the node uses the point cloud shader graph.
            Assert.All(materials, m => Assert.Equal("Shader Graphs/PointCloudMap", m.shader.name));
            Assert.True(hide.enabledSelf);

            p.Click("hide_btn");
            // Hide removes the root at once, with no pumping needed.
            Assert.Null(Map());
            Assert.False(hide.enabledSelf);
        }

        // A map already listed in MapCnf.txt is shown from the local file without a new download; closing the scene
        // takes the map away and disables hide_btn.
        [Fact]
        public void ShowingAgainUsesTheCachedFileAndClosingTheSceneHidesTheMap()
        {
            using var p = new EditorProject(portal: true);
            p.SignIn("alice");
            PickHallScene(p);
            p.Click("show_btn");
            Assert.True(MainThread.PumpUntil(() => Map() != null, 10000));
            var old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // An old write time makes any new download show up as a changed timestamp.
            File.SetLastWriteTimeUtc(MapDir + "/hall.glb", old);
            p.Click("hide_btn");

            p.Click("show_btn");
            var hide = p.Find<Button>("hide_btn");
            Assert.True(MainThread.PumpUntil(() => Map() != null && hide.enabledSelf, 10000));
            // The unchanged write time shows the cached file was used, and MapCnf still holds one
            // entry under Data.
            Assert.Equal(old, File.GetLastWriteTimeUtc(MapDir + "/hall.glb"));
            Assert.Single(Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(MapDir + "/MapCnf.txt"))["Data"]);

            // Opening a new scene drops the map; after pumping, hide is disabled and IsShowMap is
            // false.
            Scenes.NewScene();
            MainThread.PumpFor(50);
            Assert.Null(Map());
            Assert.False(hide.enabledSelf);
            Assert.False(PointCloudMapScene.IsShowMap);

            // a second Show while the first still loads leaves one map; a file that does not load shows none
            PointCloudMapScene.ShowMap("hall.glb");
            PointCloudMapScene.ShowMap("hall.glb");
            Assert.True(MainThread.PumpUntil(() => hide.enabledSelf, 10000));
            MainThread.PumpFor(100);
            // Only one root named MapRoot is left after both calls.
            Assert.Single(UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects(), g => g.name == MapRoot);
            // Written straight into the map folder, which ShowMap reads by file name.
            File.WriteAllText(MapDir + "/bad.glb", "not a glb");
            PointCloudMapScene.ShowMap("bad.glb");
            Assert.True(MainThread.PumpUntil(() => !hide.enabledSelf, 10000));
            Assert.False(PointCloudMapScene.IsShowMap);
        }

        // The portal still lists the scene's map file but its storage no longer has it: the failed download is
        // logged, and neither a map nor a cache entry is left (a later Show would try again).
        [Fact]
        public void MapFileMissingOnThePortalLeavesNoMapAndNoCacheEntry()
        {
            // No shared portal here; one is started below on its own data file.
            using var p = new EditorProject();
            var dataDir = Path.Combine(p.Root, "portal");
            Directory.CreateDirectory(dataDir);
            // The sample data is copied with the hall map path changed, so the portal lists
            // maps/gone.glb but has no such file.
            File.WriteAllText(Path.Combine(dataDir, "data.json"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "portal", "sample-data.json"))
                .Replace("\"maps/hall.glb\"", "\"maps/gone.glb\""));
            // Port 0 picks a free port for this portal.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var portal = new PortalServer.Portal(Path.Combine(dataDir, "data.json"));
            portal.Start(port);
            var errors = new System.Collections.Generic.List<string>();
            Action<LogType, string> onLog = (t, m) => { if (t == LogType.Error) errors.Add(m); };
            LogCapture.Logged += onLog;
            try
            {
                Directory.CreateDirectory(ModuleSettings.Instance.ModulePackagePath());
                // host.txt is written before sign-in so the editor talks to this portal.
                File.WriteAllText(ModuleSettings.Instance.ModulePackagePath() + "/host.txt", $"http://127.0.0.1:{port}");
                p.SignIn("alice");
                PickHallScene(p);
                p.Click("show_btn");
                // The failed download logs a 404 error; the wait's message lists the errors seen.
                Assert.True(MainThread.PumpUntil(() => errors.Any(e => e.Contains("404")), 10000), string.Join(" | ", errors));
                // Extra pumping lets follow-up work finish before checking that nothing was left
                // behind.
                MainThread.PumpFor(200);
                Assert.Null(Map());
                Assert.False(PointCloudMapScene.IsShowMap);
                Assert.False(File.Exists(MapDir + "/gone.glb"));
                // MapCnf.txt may exist, but it must not list the missing file.
                Assert.False(File.Exists(MapDir + "/MapCnf.txt") && File.ReadAllText(MapDir + "/MapCnf.txt").Contains("gone.glb"));
            }
            finally
            {
                LogCapture.Logged -= onLog;
                portal.Stop();
            }
        }

        // The loader's frame budget: fraction / framerate seconds, the fraction clamped to 0.01..5; a break point past
        // the budget yields and gives the next frame a full budget again.
        [Fact]
        public void DeferAgentYieldsOncePastItsFrameBudget()
        {
            MainThread.Install();
            // Budget = fraction / framerate seconds: 0.5 / 30 is about 0.0167 s, so 0.010 s is
            // within it and 0.018 s is past it.
            var agent = new GenericDeferAgent(0.5f, 30);
            Assert.False(agent.ShouldDefer(0.010f));
            Assert.True(agent.ShouldDefer(0.018f));
            // 100 is clamped to 5, giving 5 s at 1 fps: 4.5 s passes and 5.1 s defers.
            agent.SetFrameBudget(100f, 1);
            Assert.False(agent.ShouldDefer(4.5f));
            Assert.True(agent.ShouldDefer(5.1f));
            // 0 is clamped to 0.01, giving 0.01 s: 0.005 s passes and 0.011 s defers.
            agent.SetFrameBudget(0f, 1);
            Assert.False(agent.ShouldDefer(0.005f));
            Assert.True(agent.ShouldDefer(0.011f));

            // A 0.03 s budget; 40 ms of pumping uses it up, so the check without an argument must
            // report deferral from elapsed time.
            agent.SetFrameBudget(0.03f, 1);
            MainThread.PumpFor(40);
            Assert.True(agent.ShouldDefer());
            // The returned task stays incomplete until the main thread is pumped, and afterwards
            // the budget is fresh.
            var yielded = agent.BreakPoint();
            Assert.False(yielded.IsCompleted);
            Assert.True(MainThread.PumpUntil(() => yielded.IsCompleted, 1000));
            Assert.False(agent.ShouldDefer());
        }
    }
}
