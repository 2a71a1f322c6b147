/*
 * Each instance builds a temporary project folder and points the editor host, its paths and the
 * working directory at it. It then loads the editor code, runs its load-time initializers and
 * records every dialog shown into Dialogs. Tests drive windows by element name through Menu, Set,
 * Click and Answer, and WaitForDialog pumps the main thread until a dialog appears. Dispose
 * unhooks the dialogs, resets the host, stops the portal and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using lanralia.pelletor.module;
using UnityEditor;
using UnityEditor.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace ARMazModule.Tests
{
    /// <summary>
    /// A fresh Unity project opened in the editor stand-in the way the editor shell opens it, optionally with the
    /// portal stand-in on a free local port that the editor is pointed at through host.txt.
    /// </summary>
    internal sealed class EditorProject : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path, so each project starts empty.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "armaz-editor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each dialog is stored as "title: message".
        /// </summary>
        public readonly List<string> Dialogs = new();
        public PortalServer.Portal Portal;
        public string PortalUrl;

        public EditorProject(bool portal = false)
        {
            Directory.CreateDirectory(Path.Combine(Root, "Assets"));
            Directory.CreateDirectory(Path.Combine(Root, "Library"));
            // These paths are static, so each new project overwrites them and the editor sees the
            // project made last.
            StandInPaths.ProjectPath = Root;
            StandInPaths.Platform = RuntimePlatform.LinuxEditor;
            // Relative paths used by the editor code then resolve inside the project.
            Directory.SetCurrentDirectory(Root);
            MainThread.Install();
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(BuildHelper).TypeHandle); // loads the editor assembly
            EditorHost.RunInitializeOnLoad();
            EditorHost.Reset();
            // Dialog state is shared across projects, so it is cleared before this project
            // subscribes.
            UnityEditor.StandIn.Dialogs.Clear();
            UnityEditor.StandIn.Dialogs.Shown += OnDialog;
            AssetDatabase.Refresh();
            if (!portal) return;
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so the portal can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Portal = new PortalServer.Portal(Path.Combine(AppContext.BaseDirectory, "portal", "sample-data.json"));
            Portal.Start(port);
            PortalUrl = $"http://127.0.0.1:{port}";
            Directory.CreateDirectory(ModuleSettings.Instance.ModulePackagePath());
            File.WriteAllText(ModuleSettings.Instance.ModulePackagePath() + "/host.txt", PortalUrl);
        }

        void OnDialog(string title, string message) => Dialogs.Add(title + ": " + message);

        /// <summary>
        /// Fails with the menu path as the message when the item does not run.
        /// </summary>
        public void Menu(string path) => Assert.True(EditorApplication.ExecuteMenuItem(path), path);

        /// <summary>
        /// Throws instead of returning null so a missing element is reported by name.
        /// </summary>
        public T Find<T>(string name) where T : VisualElement => EditorHost.Find<T>(name) ?? throw new Exception("no element " + name);

        /// <summary>
        /// Set and Click expect null from the driver; any other value fails the test and is shown.
        /// </summary>
        public void Set(string name, string value) => Assert.Null(UIDriver.Set(Find<VisualElement>(name), value));

        public void Click(string name) => Assert.Null(UIDriver.Click(Find<Button>(name)));

        /// <summary>
        /// Queues the reply for the next prompt, such as a folder, a file path or a yes/no choice.
        /// </summary>
        public void Answer(string answer) => UnityEditor.StandIn.Dialogs.Enqueue(answer);

        /// <summary>Pumps the main thread until a dialog has been shown whose text contains the given part.</summary>
        public string WaitForDialog(string part, int timeoutMs = 20000)
        {
            Assert.True(MainThread.PumpUntil(() => Dialogs.Exists(d => d.Contains(part)), timeoutMs),
                $"no dialog with '{part}'; dialogs: {string.Join(" | ", Dialogs)}");
            // Returns the first matching dialog, which can be an older one unless Dialogs was
            // cleared first.
            return Dialogs.Find(d => d.Contains(part));
        }

        /// <summary>Signs in through the Account window, as a user does.</summary>
        public void SignIn(string user, string org = null)
        {
            Menu("ARMazPro/Account");
            Set("name_field", user);
            Set("pwd_field", user + "123");
            Click("login_btn");
            // With an org, waits for the organisation panel and picks the org before waiting for
            // the sign-in dialog.
            if (org != null)
            {
                MainThread.PumpUntil(() => UIDriver.IsShown(Find<VisualElement>("sele_org_ve")), 10000);
                Set("org_field", org);
                Click("sele_btn");
            }
            WaitForDialog("登录成功");
        }

        public void Dispose()
        {
            UnityEditor.StandIn.Dialogs.Shown -= OnDialog;
            // Pumps briefly after the reset so queued main-thread work can run before the portal
            // stops.
            EditorHost.Reset();
            MainThread.PumpFor(50);
            Portal?.Stop();
            // Leaves the project folder first so it can be deleted; if an IOException occurs, the
            // folder is left in place.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
