// Example: the AR host app's part of the module runtime, as a console reading one command a line.
// Usage: ModuleHost <modules root folder>   (commands: see the README)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using ARMaz.Runtime.EventTigger;
using lanralia.pelletor.module;
using lanralia.pelletor.module.database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace ModuleHost
{
    /// <summary>The host's data source over one space JSON: lookups answered from the space's lists.</summary>
    class HostDao : DatabaseDao
    {
        /// <summary>
        /// This is the folder holding the space JSON, and GetResourceFilePath joins a file's name
        /// onto it.
        /// </summary>
        readonly string dir;
        public HostDao(SpaceConfig space, string dir) : base(space) { this.dir = dir; }

        /// <summary>
        /// These lookups give null when the space lacks that list or has no match, and the POI list
        /// form gives an empty list instead. If ids repeat, the first entry in list order wins.
        /// </summary>
        public override Poi GetPoi(string poiId) => SpaceConfig.Pois?.Find(p => p.PoiId == poiId);
        public override Scene GetScene(string sceneId) => SpaceConfig.Scenes?.Find(s => s.SceneId == sceneId);
        public override List<Poi> GetPoisInScene(string sceneId) =>
            SpaceConfig.Pois?.FindAll(p => p.SceneId == sceneId) ?? new List<Poi>();

        /// <summary>A file of the space lies next to the space JSON under its file name; isUrl gives its address.</summary>
        public override string GetResourceFilePath(string resourceId, bool isUrl = false)
        {
            var file = SpaceConfig.Files?.Find(f => f.FileId == resourceId);
            if (file == null) return null;
            // With isUrl the stored FileUrl is returned as it is. Otherwise a FileName of "a.png"
            // with dir "/data/space" gives "/data/space/a.png".
            return isUrl ? file.FileUrl : Path.Combine(dir, file.FileName);
        }

        public override string GetLang()
        {
            var langs = SpaceConfig.MultiLanguageConfig;
            // AMP.Env.Language is used as an index into the space's language list. No list, a
            // negative index, or an index past the end gives null instead of throwing; for
            // example, with two languages, Language 2 gives null.
            return langs != null && AMP.Env.Language >= 0 && AMP.Env.Language < langs.Count ? langs[AMP.Env.Language] : null;
        }

        /// <summary>
        /// The first plan with DefaultFlag 1 wins, then the first plan of any kind. The result is
        /// null when the list is missing or empty.
        /// </summary>
        public override Plan GetCurrentPlan() => SpaceConfig.Plans?.Find(p => p.DefaultFlag == 1) ?? SpaceConfig.Plans?.FirstOrDefault();

        /// <summary>The point a module instance belongs to: the POI with that id, or the POI holding a view with that uuid.</summary>
        public string PoiOf(string id) => SpaceConfig.Pois?.Find(p => p.PoiId == id
            || JToken.FromObject(p).SelectTokens("$..uuid").Any(t => (string)t == id))?.PoiId;
    }

    static class Program
    {
        /// <summary>
        /// This stays null until a space command runs. Until then, open records no POI and passes a
        /// null dao to ModuleEngine.Open.
        /// </summary>
        static HostDao dao;
        /// <summary>
        /// This is the parent transform for every module that open creates, made once before the
        /// command loop starts.
        /// </summary>
        static GameObject sceneRoot;

        static int Main(string[] args)
        {
            // Exit code 2 marks a missing argument, while 0 is returned after quit or at end of
            // input.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: ModuleHost <modules root folder>");
                return 2;
            }
            MainThread.Install();
            ModuleSettings.Instance.SetModulesRootPath(Path.GetFullPath(args[0]));
            ModuleEngine.Init(new ModuleResourcesLoaderDefault());
            // ReflectionCallTools finds the host's trigger manager among the loaded assemblies by name.
            var hotfix = typeof(TriggerManger).Assembly;
            Console.WriteLine($"modules: {ModuleSettings.Instance.ModulesPath()}  host: {hotfix.GetName().Name}");
            sceneRoot = new GameObject("SpaceRoot");

            string line;
            // Input is read line by line until end of input or a quit line. Blank lines and lines
            // starting with # are skipped without being echoed, so a piped script can carry
            // comments.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                var task = Run(line);
                // Run is not awaited. The loop hands PumpUntil the task's completion as its
                // condition with a limit of 60000.
                MainThread.PumpUntil(() => task.IsCompleted, 60000);
                // A command still unfinished after PumpUntil is only reported and left running,
                // and the loop goes on to the next line regardless.
                if (!task.IsCompleted) Console.WriteLine("still running: " + line);
                else if (task.IsFaulted) Console.WriteLine("failed: " + task.Exception.InnerException?.Message);
                MainThread.PumpFor(20); // lets one-frame delays (event delivery) run before the next command
            }
            return 0;
        }

        static async Task Run(string line)
        {
            // Only the first space splits off the command word, and rest keeps everything after
            // it, trimmed. For example, "open p1 mod 1,2,3 hi" gives "open" and "p1 mod 1,2,3 hi".
            var a = line.Split(' ', 2);
            string rest = a.Length > 1 ? a[1].Trim() : "";
            switch (a[0])
            {
                case "install":
                {
                    var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2) { Console.WriteLine("usage: install <amp path> <version>"); return; }
                    // Both callbacks only print what ModulePackageManager passes them, with a null
                    // ident shown as "null".
                    await ModulePackageManager.Install(ModuleSettings.Instance.ModulesPath(), Path.GetFullPath(p[0]), p[1],
                        ident => Console.WriteLine($"install callback: {ident ?? "null"}"),
                        name => Console.WriteLine($"different version installed: {name}"));
                    break;
                }
                case "loadeditor":
                    ModulePackageManager.LoadEditorModules();
                    Console.WriteLine("editor modules loaded from " + ModuleSettings.Instance.ModulesPath());
                    break;
                case "space":
                {
                    // A relative path resolves against the current directory. A later space
                    // command replaces dao and with it the folder that resource files are looked
                    // up in.
                    var path = Path.GetFullPath(rest);
                    var space = JsonConvert.DeserializeObject<SpaceConfig>(File.ReadAllText(path));
                    dao = new HostDao(space, Path.GetDirectoryName(path));
                    Console.WriteLine($"space {space.SpaceId} {space.SpaceName}: scenes {space.Scenes?.Count ?? 0}, " +
                                      $"pois {space.Pois?.Count ?? 0}, plans {space.Plans?.Count ?? 0}, files {space.Files?.Count ?? 0}");
                    break;
                }
                case "open":
                {
                    // At most four fields are split off, so a parameter after a position keeps its
                    // spaces. "p1 mod 1,2,3 a b" gives pos (1,2,3) and param "a b". "p1 mod a b"
                    // fails TryVector, so pos stays zero and param is "a b".
                    var p = rest.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2) { Console.WriteLine("usage: open <id> <ident> [px,py,pz] [param]"); return; }
                    var pos = Vector3.zero;
                    string param = null;
                    if (p.Length > 2)
                    {
                        if (TryVector(p[2], out pos)) param = p.Length > 3 ? p[3] : null;
                        else param = string.Join(" ", p.Skip(2));
                    }
                    // The id-to-POI mapping is written to the trigger manager before Open is
                    // awaited, so it already exists while the module opens. Without a loaded
                    // space, or without a match, nothing is recorded.
                    var poi = dao?.PoiOf(p[0]);
                    if (poi != null) TriggerManger.Instance().RecordModulePoi(p[0], poi);
                    // Every module opens under sceneRoot with zero rotation and unit scale; only
                    // the position comes from the command.
                    bool ok = await ModuleEngine.Open(p[0], p[1], sceneRoot.transform, pos, Vector3.zero, Vector3.one,
                        param, id => Console.WriteLine($"close callback: {id}"), dao);
                    Console.WriteLine($"open {p[0]}: {ok}");
                    break;
                }
                case "close":
                    // The whole remaining text is used as the id, spaces included.
                    Console.WriteLine($"close {rest}: {await ModuleEngine.Close(rest)}");
                    break;
                case "event":
                case "eventto":
                {
                    // For event, the text splits into at most a type and data; for eventto, into
                    // an id, a type and data. The data therefore keeps its spaces: "eventto m1 3
                    // hello world" gives id "m1", type 3 and data "hello world".
                    var p = rest.Split(' ', a[0] == "event" ? 2 : 3, StringSplitOptions.RemoveEmptyEntries);
                    // An eventto with nothing after it leaves to null and ends at the usage
                    // message.
                    string to = a[0] == "eventto" && p.Length > 0 ? p[0] : null;
                    var q = to == null ? p : p.Skip(1).ToArray();
                    if (q.Length < 1 || !int.TryParse(q[0], out int type))
                    {
                        Console.WriteLine($"usage: {a[0]} {(to == null ? "" : "<id> ")}<type> <data>");
                        return;
                    }
                    // The host sends as both pid and ident "host", and Data is null when only a
                    // type is given.
                    var evt = new CustomEvent { Pid = "host", Ident = "host", Type = type, Data = q.Length > 1 ? q[1] : null };
                    if (to == null) AMP.EventManager.SendEvent(evt);
                    else AMP.EventManager.SendEventTo(to, evt);
                    break;
                }
                case "hand":
                    if (rest == "on") SingletonGestureCtrl.Activate();
                    else if (rest == "off") SingletonGestureCtrl.Restore();
                    else Console.WriteLine("usage: hand on|off");
                    break;
                case "wait":
                    // A missing or unparsable number pumps for 0.
                    MainThread.PumpFor(int.TryParse(rest, out int ms) ? ms : 0);
                    break;
                default:
                    Console.WriteLine("unknown command: " + a[0]);
                    break;
            }
        }

        /// <summary>
        /// This accepts exactly three comma-separated floats, parsed with the invariant culture so
        /// that "1.5,0,-2" reads the same under any system locale. On any failure v is zero and the
        /// result is false.
        /// </summary>
        static bool TryVector(string s, out Vector3 v)
        {
            var f = s.Split(',');
            v = Vector3.zero;
            if (f.Length != 3) return false;
            var n = new float[3];
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return false;
            v = new Vector3(n[0], n[1], n[2]);
            return true;
        }
    }
}
