// Stand-in for the Unity Editor program: opens a Unity project folder, loads the editor assemblies, runs their
// [InitializeOnLoad] classes, then reads one command a line from stdin and works the editor's menus, windows,
// inspectors and scene (see the README for the commands). One main thread, pumped between and during commands.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEditor;
using UnityEditor.StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/UnityEditorShell -- <unity-project-folder>");
            return 2;
        }
        var project = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(Path.Combine(project, "Assets"));
        Directory.CreateDirectory(Path.Combine(project, "Library"));
        StandInPaths.ProjectPath = project;
        Directory.SetCurrentDirectory(project); // as in Unity, relative paths start at the project folder
        StandInPaths.Platform = RuntimePlatform.LinuxEditor;
        MainThread.Install();
        foreach (var dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            try { Assembly.Load(AssemblyName.GetAssemblyName(dll)); } catch (Exception) { }
        }
        // The [InitializeOnLoad] classes run once at startup here, while Unity runs them again
        // after every script recompile and domain reload.
        EditorHost.RunInitializeOnLoad();
        Console.WriteLine($"Unity project: {project}");

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!lines.IsCompleted)
        {
            MainThread.Pump();
            if (!lines.TryTake(out var line, 20)) continue;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try
            {
                if (!Run(line)) break;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Error] {e.GetType().Name}: {e.Message}");
            }
            MainThread.Pump();
        }
        return 0;
    }

    static bool Run(string line)
    {
        var sp = line.IndexOf(' ');
        var cmd = sp < 0 ? line : line[..sp];
        var arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
        switch (cmd)
        {
            case "menus":
                foreach (var m in EditorHost.Menus())
                {
                    var enabled = EditorHost.Validate(m);
                    Console.WriteLine($"  {m.path}{(Menu.GetChecked(m.path) ? " [checked]" : "")}{(enabled ? "" : " [disabled]")}");
                }
                break;
            case "menu":
                if (!EditorApplication.ExecuteMenuItem(arg)) Say($"menu '{arg}' not found or disabled");
                break;
            case "windows":
                if (EditorHost.OpenWindows.Count + EditorHost.Inspectors.Count == 0) Say("(none)");
                foreach (var w in EditorHost.OpenWindows)
                    Console.WriteLine($"  {(ReferenceEquals(w, EditorHost.FocusedWindow) ? "*" : " ")} {w.titleContent?.text} ({w.GetType().Name})");
                foreach (var e in EditorHost.Inspectors)
                    Console.WriteLine($"  {(EditorHost.FocusedWindow is null ? "*" : " ")} Inspector: {e.GetType().Name} of {e.target}");
                break;
            case "focus":
                if (arg == "Inspector") EditorHost.FocusInspector();
                else if (EditorHost.OpenWindows.FirstOrDefault(w => w.titleContent?.text == arg || w.GetType().Name == arg) is EditorWindow fw) fw.Focus();
                else Say($"no window '{arg}'");
                break;
            case "tree":
                if (!EditorHost.FocusedRoots().Any()) Say("(no window or inspector has focus)");
                if (EditorHost.FocusedWindow is EditorWindow tw) Console.WriteLine($"[{tw.titleContent?.text}]");
                var inspectors = EditorHost.Inspectors;
                var i = 0;
                foreach (var root in EditorHost.FocusedRoots())
                {
                    if (EditorHost.FocusedWindow is null) Console.WriteLine($"[Inspector {inspectors[i++].GetType().Name}]");
                    foreach (var l in UIDriver.Dump(root, 1)) Console.WriteLine(l);
                }
                break;
            case "set":
                var vs = arg.IndexOf(' ');
                var name = vs < 0 ? arg : arg[..vs];
                var el = EditorHost.Find<VisualElement>(name);
                if (el == null) Say($"no element '{name}'");
                else if (UIDriver.Set(el, vs < 0 ? "" : arg[(vs + 1)..]) is string why) Say(why);
                break;
            case "click":
                var b = EditorHost.Find<Button>(arg);
                if (b == null) Say($"no button '{arg}'");
                else if (UIDriver.Click(b) is string why2) Say(why2);
                break;
            case "select":
                var obj = arg.StartsWith("Assets/") || arg.StartsWith("Packages/") ? AssetDatabase.LoadAssetAtPath<Object>(arg) : FindInScene(arg);
                if (obj == null) { Say($"nothing at '{arg}'"); break; }
                EditorHost.Select(obj);
                Say($"selected {obj}; inspectors: {string.Join(", ", EditorHost.Inspectors.Select(e => e.GetType().Name))}");
                break;
            case "instantiate":
                var prefab = AssetDatabase.LoadAssetAtPath<GameObject>(arg);
                if (prefab == null) { Say($"no prefab at '{arg}'"); break; }
                Say($"instantiated {PrefabUtility.InstantiatePrefab(prefab)}");
                break;
            case "transform":
                var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var go = parts.Length == 4 ? FindInScene(parts[0]) : null;
                if (go == null) { Say("usage: transform <object> px,py,pz rx,ry,rz sx,sy,sz (object in the scene)"); break; }
                go.transform.position = V(parts[1]);
                go.transform.rotation = Quaternion.Euler(V(parts[2]));
                go.transform.localScale = V(parts[3]);
                break;
            case "scene":
                foreach (var d in EditorHost.RepaintScene()) Console.WriteLine("  " + d);
                break;
            case "newscene":
                Scenes.NewScene();
                break;
            case "answer":
                Dialogs.Enqueue(arg);
                break;
            case "wait":
                MainThread.PumpFor(int.Parse(arg, CultureInfo.InvariantCulture));
                break;
            case "save":
                AssetDatabase.SaveAssets();
                break;
            case "close":
                if (EditorHost.FocusedWindow is EditorWindow cw) cw.Close();
                else Say("no focused window");
                break;
            case "quit":
                return false;
            default:
                Say("commands: menus, menu <path>, windows, focus <title>, tree, set <name> <value>, click <name>, select <asset path or scene object>, instantiate <prefab path>, transform <object> <p> <r> <s>, scene, newscene, answer <text>, wait <ms>, save, close, quit");
                break;
        }
        return true;
    }

    static void Say(string s) => Console.WriteLine("  " + s);

    static Vector3 V(string s)
    {
        var p = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(p[0], p[1], p[2]);
    }

    // A scene object by its path from a root ("Root/Child") or by its name anywhere in the open scene.
    static GameObject FindInScene(string path)
    {
        var roots = SceneManager.GetActiveScene().GetRootGameObjects();
        var slash = path.IndexOf('/');
        if (slash > 0)
            return roots.Where(r => r.name == path[..slash]).Select(r => r.transform.Find(path[(slash + 1)..])).FirstOrDefault(t => t != null)?.gameObject;
        return roots.SelectMany(r => r.GetComponentsInChildren<Transform>(true)).FirstOrDefault(t => t.name == path)?.gameObject;
    }
}
