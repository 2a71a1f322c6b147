/*
 * Drives the module runtime end to end. Setup builds one module from Source once, through the
 * editor's Build Module job, then copies its .amp package to a temp root and installs it there.
 * Each test then calls Host to point the runtime at that root before it opens, closes and messages
 * modules. The module turns its OnEnter parameter into a script of runtime calls and writes what
 * it sees to Debug.Log, and tests read those lines from the shared Log. Install, Open, Close and
 * Wait pump MainThread until a task or log line completes, so the runtime's async work runs on the
 * test's own thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARMaz.Runtime.EventTigger;
using ARMazModule.Tests;
using lanralia.areditor.runtime;
using lanralia.pelletor.module;
using lanralia.pelletor.module.database;
using UnityEditor;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.StandIn;
using Xunit;

/// <summary>The runtime jobs as the host app drives them, on one module built by the editor's Build Module job.</summary>
public class ModuleHostTests : IDisposable
{
    /// <summary>
    /// The built module's ident, namespace, module name and prefab name all equal this, and Open
    /// uses it as the default ident.
    /// </summary>
    const string Id = "com.test.host";
    // The module's main class, calling the runtime as module authors do; what it does depends on its parameter.
    const string Source = @"using lanralia.areditor.runtime;
using lanralia.pelletor.module;
using lanralia.pelletor.module.database;
using UnityEngine;
using UnityEngine.Events;
namespace com.test.host {
public class com_test_host : MonoBehaviour {
  public UnityAction RequestExit; public DatabaseDao DatabaseDao; public string Ident; public string Pid;
  public UnityAction<int, object> SendEvent; public UnityAction<int, object> SendEventToStory;
  public void OnEnter(object p) {
    Debug.Log($""enter {p} {Ident} {Pid} {DatabaseDao?.SpaceConfig.SpaceId} {RequestExit != null} {SendEvent != null} {SendEventToStory != null}"");
    Run(p as string);
  }
  public void OnExit() { Debug.Log(""exit "" + Pid); AMP.QRCodeManger.CloseQrCode(); }
  public void OnEvent(EventBase e) { var c = (CustomEvent)e; Debug.Log($""event {Pid} {c.Pid} {c.Type} {c.Data}""); }
  string F(string name) => AMP.ModulePackage.GetResourceFilePath(Ident, name);
  async void Run(string what) {
    if (what == ""exit"") RequestExit();
    if (what == ""send"") { SendEvent(7, ""all""); SendEventToStory(8, ""story""); }
    if (what == ""triggers"") {
      await AMP.ButtonManager.OpenButtonBroadcast(); await AMP.ButtonManager.CloseButtonBroadcast();
      await AMP.ColliderManager.AddCollider(""c1""); await AMP.ColliderManager.RemoveCollider(""c1"");
      var i = AMP.ImageRecognitionManger; await i.InitImageRecognition(); await i.PauseImageRecognition(); await i.ResumeImageRecognition();
      var n = AMP.NFCRecognitionManger; await n.InitNFCRecognition(); await n.PauseNFCRecognition(); await n.ResumeNFCRecognition();
      await AMP.PoiManager.OpenPoi(""p2"", IPoiManager.PoiOpenType.SCENE); await AMP.PoiManager.ClosePoi(""p2"");
      Debug.Log(""poi "" + AMP.PoiManager.GetPoiIdFromPid(Pid));
      await AMP.SceneManagerManager.LoadScene(""s1""); await AMP.SceneManagerManager.UnLoadScene(""s1"");
      AMP.QRCodeManger.OpenQrCode(t => Debug.Log(""qr "" + t));
      var v = AMP.VoiceCmdTrigger; await v.AddCommand(""next"", ""nekst""); await v.RemoveCommand(""next"");
      await v.PauseVoiceTriggers(); await v.ResumeVoiceTrigger();
    }
    if (what == ""res"") {
      var r = AMP.ResourceLoader;
      var t = r.LoadTextureFromFile(F(""pic.png""), new Vector2Int(1, 1));
      Debug.Log($""res {(await r.LoadAssetAsync<GameObject>(Ident, Ident)).name} {t.width}x{t.height} {(await r.LoadTextureFromFileAsync(F(""pic.png""))).width}"" +
        $"" {(await r.LoadSpriteFromFileAsync(F(""pic.png""))).rect.height} {await r.LoadAudioClipFromFile(F(""a.mp3"")) != null} {(await r.LoadModelAsync(F(""m.glb""))).transform.GetChild(0).name}"");
      Debug.Log($""bad {r.LoadTextureFromFile(F(""n.txt""), new Vector2Int(1, 1)) == null} {await r.LoadTextureFromFileAsync(F(""n.txt"")) == null} {await r.LoadAudioClipFromFile(F(""n.txt"")) == null}"");
    }
    if (what == ""zip"") {
      var d = F(""unzipped"");
      Debug.Log($""zip {ZipWrapper.Zip(new[] { F(""pic.png"") }, d + "".zip"")} {ZipWrapper.UnzipFile(d + "".zip"", d)} {System.IO.File.Exists(d + ""/pic.png"")}"");
      StartCoroutine(IUtils.LoadBinaryFileCoroutine(""data.bin"", b => IUtils.LogD(""host"", ""bytes "" + b.Length)));
    }
  }
}}";

    /// <summary>
    /// Database handed to every opened module: it carries only SpaceId "sp1", which OnEnter prints,
    /// and each lookup returns null.
    /// </summary>
    sealed class Dao : DatabaseDao
    {
        public Dao() : base(new SpaceConfig { SpaceId = "sp1" }) { }
        public override Poi GetPoi(string id) => null; public override Scene GetScene(string id) => null;
        public override List<Poi> GetPoisInScene(string id) => null; public override string GetLang() => null;
        public override string GetResourceFilePath(string id, bool url) => null; public override Plan GetCurrentPlan() => null;
    }

    /// <summary>
    /// s_root is the temp root that holds pkg.amp, StreamingAssets and the Modules folder, and
    /// s_installed is the ident the first install reported; both are set once by Setup, and a null
    /// s_root is what makes Host run Setup.
    /// </summary>
    static string s_root, s_installed;
    /// <summary>
    /// Parent transform that Open places every module instance under.
    /// </summary>
    static Transform s_space;
    /// <summary>
    /// Lines collected by the LogCapture handler that Setup registers; every read and write locks
    /// on the list itself.
    /// </summary>
    static readonly List<string> Log = new();

    // Called first in each test, not from a constructor: xunit would go on in the context installed there.
    static void Host()
    {
        // Only the first test to run pays for the build; later tests reuse the same package and
        // installed module.
        if (s_root == null) Setup();
        // Installed on each test's calling thread, so work the runtime posts is run by this test's
        // pumping.
        MainThread.Install();
        // These shared settings are set again on every call because Dispose clears the root and
        // the Android test switches the platform.
        StandInPaths.ProjectPath = s_root;
        StandInPaths.Platform = RuntimePlatform.LinuxPlayer;
        ModuleSettings.Instance.SetModulesRootPath(s_root);
        // Clearing keeps Logged and Wait from matching lines left behind by an earlier test.
        lock (Log) Log.Clear();
    }

    public void Dispose() => ModuleSettings.Instance.SetModulesRootPath(null); // editor tests use the default root

    // Builds the module once with Build Module, then starts as the host app does.
    static void Setup()
    {
        // The build runs against the default modules root, so a root left set by an earlier host
        // test is cleared first.
        ModuleSettings.Instance.SetModulesRootPath(null);
        var root = Directory.CreateTempSubdirectory("armaz-host").FullName;
        using (new EditorProject())
        {
            var dir = $"Assets/Modules/{Id}/";
            Directory.CreateDirectory(dir + "Main/Scripts");
            Directory.CreateDirectory(dir + "Main/Res");
            // The build compiles this script, the Source above, into the module assembly.
            File.WriteAllText(dir + "Main/Scripts/com_test_host.cs", Source);
            var go = new GameObject(Id);
            // The prefab is named Id because Source loads it by LoadAssetAsync(Ident, Ident) and
            // the res test expects that name back.
            PrefabUtility.SaveAsPrefabAsset(go, $"{dir}Main/Res/{Id}.prefab");
            UnityEngine.Object.DestroyImmediate(go);
            var cfg = ScriptableObject.CreateInstance<ModuleConfigScriptableObject>();
            // With ClassName matching the class in Source, the runtime can find
            // com.test.host.com_test_host in the built assembly.
            cfg.Ident = cfg.ModuleName = cfg.Namespace = cfg.PrefabName = Id;
            cfg.ClassName = "com_test_host";
            // UseGesture is what makes opening this module show the gesture hand in the gesture
            // test.
            cfg.UseGesture = true;
            AssetDatabase.CreateAsset(cfg, dir + "ModuleConfigAsset.asset");
            AssetDatabase.SaveAssets();
            AssetDatabase.Refresh();
            // Package files: a PNG header (4x2), an MP3 with an ID3 tag, a GLB with one node, a text file.
            var ext = Directory.CreateDirectory(ModuleSettings.Instance.ModulesExtPath() + "/" + Id).FullName + "/";
            File.WriteAllBytes(ext + "pic.png", new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 4, 0, 0, 0, 2, 8, 2, 0, 0, 0 });
            File.WriteAllText(ext + "a.mp3", "ID3\x03\0\0\0\0\0\0");
            // The model's single node, Box, is the first child name that the res test checks after
            // LoadModelAsync.
            var glb = SharpGLTF.Schema2.ModelRoot.CreateModel();
            glb.UseScene(0).CreateNode("Box");
            glb.SaveGLB(ext + "m.glb");
            File.WriteAllText(ext + "n.txt", "text");
            // Builds every module config in the project for Windows; the resulting task is pumped
            // for up to a minute.
            var build = BuildHelper.BuildModulePackages(BuildTarget.StandaloneWindows64, BuildHelper.GetModuleConfigAssetsAll());
            Assert.True(MainThread.PumpUntil(() => build.IsCompleted, 60000) && build.Result, "Build Module failed");
            // Copied out of the editor project so the package outlives the using block.
            File.Copy(BuildHelper.PackagePathFromPlatform(BuildTarget.StandaloneWindows64) + $"/{Id}.amp", root + "/pkg.amp");
        }
        // The root is shared by all tests, so it is deleted only when the process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, true);
        s_root = root;
        StandInPaths.ProjectPath = root;
        StandInPaths.Platform = RuntimePlatform.LinuxPlayer;
        // Seven zero bytes, which is why the zip test expects "bytes 7".
        File.WriteAllBytes(Directory.CreateDirectory(root + "/Assets/StreamingAssets").FullName + "/data.bin", new byte[7]);
        ModuleSettings.Instance.SetModulesRootPath(root);
        // Registered once because Setup runs once; this handler feeds Log for every later test.
        LogCapture.Logged += (_, m) => { lock (Log) Log.Add(m); };
        ModuleEngine.Init(new ModuleResourcesLoaderDefault());
        TriggerManger.Instance(); // the host app's trigger manager is loaded
        s_space = new GameObject("SpaceRoot").transform;
        // Its reported ident is what the install test compares with Id.
        s_installed = Install(root + "/pkg.amp", "1.0");
    }

    /// <summary>
    /// Starts an install and pumps until the ident callback fires; a failed install passes null, so
    /// got still moves off "" and the pump ends, with null returned.
    /// </summary>
    static string Install(string amp, string version, Action<string> otherVersion = null)
    {
        string got = "";
        // The task is discarded; the callback is what signals completion.
        _ = ModulePackageManager.Install(ModuleSettings.Instance.ModulesPath(), amp, version, id => got = id, otherVersion);
        Assert.True(MainThread.PumpUntil(() => got != "", 10000));
        return got;
    }

    /// <summary>
    /// Opens instance id of module ident under s_space at the origin with unit scale, passing param
    /// to OnEnter, the closed callback and a fresh Dao; returns the open task's result.
    /// </summary>
    static bool Open(string id, string param, UnityAction<string> closed = null, string ident = Id) =>
        Done(ModuleEngine.Open(id, ident, s_space, Vector3.zero, Vector3.zero, Vector3.one, param, closed, new Dao()));

    static bool Close(string id) => Done(ModuleEngine.Close(id));

    /// <summary>
    /// Pumps for up to ten seconds so the task can finish on this thread; Result is read only after
    /// IsCompleted, so it does not block.
    /// </summary>
    static bool Done(System.Threading.Tasks.Task<bool> t)
    {
        Assert.True(MainThread.PumpUntil(() => t.IsCompleted, 10000));
        return t.Result;
    }

    // An editor module folder <root>/Modules/<sub><id>/<id> with the files the package check wants.
    static string EditorModule(string id, string sub = "", string config = null)
    {
        var dir = Directory.CreateDirectory($"{s_root}/Modules/{sub}{id}/{id}").FullName;
        // Empty files under the names the package check looks for, the same layout the install
        // test writes for t.ed.
        foreach (var f in $"module_assembly_{id}.dll module_assetbundle_{id} module_assetbundle_{id}.manifest {id} {id}.manifest".Split(' '))
            File.WriteAllText(Path.Combine(dir, f), "");
        // The default config carries only Ident; a test that must open the module passes Namespace
        // and ClassName as well.
        File.WriteAllText(dir + "/module_config.txt", config ?? $"{{\"Ident\":\"{id}\"}}");
        return dir;
    }

    static bool Logged(string line) { lock (Log) return Log.Contains(line); }

    /// <summary>
    /// On timeout, the message lists the last eight captured lines to show what was logged instead.
    /// </summary>
    static void Wait(string line, int ms = 5000) =>
        Assert.True(MainThread.PumpUntil(() => Logged(line), ms), $"no log '{line}'; got: {string.Join(" | ", Log.TakeLast(8))}");

    /// <summary>
    /// Version 1.0 installs to Modules/&lt;id&gt;/1.0. Installing 2.0 of the same package still
    /// returns the ident but calls otherVersion. A missing .amp, and a package holding only
    /// module_config.txt, both return null and leave no config. An unpacked folder under Modules
    /// loads as an editor package whose install dir is that folder.
    /// </summary>
    [Fact]
    public void InstallReportsOtherVersionMissingFileFailedCheckAndLoadsEditorFolders()
    {
        Host();
        var dir = Path.Combine(s_root, "Modules", Id, "1.0");
        Assert.Equal(Id, s_installed);
        Assert.Equal(dir, ModulePackageManager.GetModuleInstallDir(Id));
        Assert.True(File.Exists(dir + "/module_assembly_com.test.host.dll") && File.Exists(dir + "/pic.png"));
        string other = null;
        // otherVersion receives the ident because version 1.0 is already installed.
        Assert.Equal(Id, Install(s_root + "/pkg.amp", "2.0", n => other = n));
        Assert.Equal(Id, other);
        Assert.Null(Install(s_root + "/none.amp", "1.0"));
        var cfg = Directory.CreateDirectory(s_root + "/bad").FullName + "/module_config.txt";
        File.WriteAllText(cfg, "{\"Ident\":\"t.bad\"}");
        Assert.True(ZipWrapper.Zip(new[] { cfg }, s_root + "/bad.amp"));
        Assert.Null(Install(s_root + "/bad.amp", "1.0")); // the package lacks its files
        Assert.Null(ModulePackageManager.GetModuleConfig("t.bad"));

        var ed = Directory.CreateDirectory(s_root + "/Modules/t.ed/t.ed").FullName;
        foreach (var f in "module_assembly_t.ed.dll module_assetbundle_t.ed module_assetbundle_t.ed.manifest t.ed t.ed.manifest".Split(' '))
            File.WriteAllText(Path.Combine(ed, f), "");
        File.WriteAllText(ed + "/module_config.txt", "{\"Ident\":\"t.ed\"}");
        ModulePackageManager.LoadEditorModules();
        Assert.True(ModulePackageManager.IsEditorPacakge("t.ed"));
        Assert.Equal(ed, ModulePackageManager.GetModuleInstallDir("t.ed"));
    }

    [Fact]
    public void OnAndroidEditorModulesComeFromTheAndroidFolder()
    {
        Host();
        // LoadEditorModules reads Modules/Android/ only while the platform is Android; the
        // platform is set back right after loading.
        var dir = EditorModule("t.and", "Android/");
        StandInPaths.Platform = RuntimePlatform.Android;
        ModulePackageManager.LoadEditorModules();
        StandInPaths.Platform = RuntimePlatform.LinuxPlayer;
        Assert.Equal(dir, ModulePackageManager.GetModuleInstallDir("t.and"));
    }

    /// <summary>
    /// The assembly file of t.broken holds text, so its open returns false; closing that id still
    /// returns true, and a later open of the built module works.
    /// </summary>
    [Fact]
    public void ABrokenModuleAssemblyFailsItsOpenYetItsCloseAndLaterOpensGoOn()
    {
        Host();
        var dir = EditorModule("t.broken", config: "{\"Ident\":\"t.broken\",\"Namespace\":\"t\",\"ClassName\":\"broken\"}");
        File.WriteAllText(dir + "/module_assembly_t.broken.dll", "not an assembly");
        ModulePackageManager.LoadEditorModules();
        Assert.False(Open("b1", null, ident: "t.broken"));
        Assert.True(Close("b1"));
        Assert.True(Open("b2", null) && Close("b2"));
    }

    /// <summary>
    /// The enter line proves the parameter, ident, point id and SpaceId were passed and that all
    /// three delegates were injected. A taken id or unknown ident gives false. After RequestExit,
    /// the closed callback gets the id and the id becomes free, so closing it again gives false.
    /// </summary>
    [Fact]
    public void OpenInjectsRefusesTakenIdAndUnknownIdentCloseAndExitFreeIdIdlePoolUnloadsBundle()
    {
        Host();
        Assert.True(Open("o1", "p1"));
        // The fields are: param, Ident, Pid, SpaceId, then whether RequestExit, SendEvent and
        // SendEventToStory are non-null.
        Assert.True(Logged($"enter p1 {Id} o1 sp1 True True True"));
        Assert.False(Open("o1", "p2"));
        Assert.False(Open("o2", null, ident: "t.none"));
        Assert.True(Close("o1"));
        Assert.True(Logged("exit o1"));
        string closed = null;
        // The parameter "exit" makes Run call RequestExit, which ends the instance and calls the
        // closed callback with its id.
        Assert.True(Open("o1", "exit", id => closed = id));
        Assert.True(MainThread.PumpUntil(() => closed == "o1", 5000));
        Assert.False(Close("o1"));
        // After the pool's idle time its prefab is released and, with no point left using it, the bundle unloads.
        Wait($"ModuleLoader 完成 {Id} 的AssetBundle资源卸载", 30000);
        // Opening still works after the bundle has unloaded, so the bundle is loaded anew.
        Assert.True(Open("o1", "again") && Close("o1"));
    }

    /// <summary>
    /// The "send" parameter makes v1 broadcast SendEvent(7) to all three open modules, and
    /// SendEventToStory(8) reaches only the instance opened as Story. The host's SendEventTo
    /// reaches only v2.
    /// </summary>
    [Fact]
    public void ModuleEventsReachEveryModuleStoryOnlyTheStoryHostTargetOnlyItsModule()
    {
        Host();
        Assert.True(Open("Story", null) && Open("v2", null) && Open("v1", "send"));
        AMP.EventManager.SendEventTo("v2", new CustomEvent { Pid = "host", Type = 9, Data = "one" });
        Wait("event v2 host 9 one");
        // Extra pumping lets any stray delivery be logged before the count.
        MainThread.PumpFor(50);
        foreach (var id in new[] { "Story", "v1", "v2" }) Assert.True(Logged($"event {id} v1 7 all"), id);
        Assert.True(Logged("event Story v1 8 story"));
        // 2 = "event Story v1 8 story" plus "event v2 host 9 one"; any more would mean an event
        // went to the wrong module.
        Assert.Equal(2, Log.Count(l => l.StartsWith("event ") && !l.Contains(" v1 7 all")));
        Assert.True(Close("Story") && Close("v1") && Close("v2"));
    }

    /// <summary>
    /// Each trigger call made by Source, after the test's own RecordModulePoi, must appear in order
    /// with its arguments in the host trigger manager's log, and GetPoiIdFromPid must return the
    /// poi recorded for t1.
    /// </summary>
    [Fact]
    public void TriggerCallsReachTheHostTriggerManagerWithTheirArguments()
    {
        Host();
        TriggerManger.Instance().RecordModulePoi("t1", "poi-9");
        Assert.True(Open("t1", "triggers"));
        // ResumeTrigger(Voice) is the last call Run makes, so every earlier call has already been
        // logged.
        Wait("TriggerManger.ResumeTrigger(Voice)");
        Assert.Equal("RecordModulePoi(t1, poi-9) OpenButtonBroadcast() CloseButtonBroadcast() AddCollider(c1) RemoveCollider(c1) " +
            "AsyncInitTrigger(Image) PauseTriggers(Image) ResumeTrigger(Image) AsyncInitTrigger(Nfc) PauseTriggers(Nfc) ResumeTrigger(Nfc) " +
            "OpenPoi(p2, SCENE) ClosePoi(p2) FindBPoiIdByPid(t1) LoadScene(s1) UnLoadScene(s1) OpenQRCode(null) AddCommand(next, nekst) " +
            "RemoveCommand(next) PauseTriggers(Voice) ResumeTrigger(Voice)",
            string.Join(" ", Log.Where(l => l.StartsWith("TriggerManger.")).Select(l => l.Substring(14))));
        Assert.True(Logged("poi poi-9"));
        // Invoking the stored QR callback reaches the lambda the module passed to OpenQrCode.
        TriggerManger.Instance().QRCodeCallback("code-1");
        Assert.True(Logged("qr code-1"));
        Assert.True(Close("t1"));
        // OnExit calls CloseQrCode, which clears the callback.
        Assert.Null(TriggerManger.Instance().QRCodeCallback);
    }

    /// <summary>
    /// Source loads its prefab from the bundle and package files by path. Each texture and audio
    /// loader gives null for a text file, and model loads are cached by path.
    /// </summary>
    [Fact]
    public void ModuleLoadsBundlePrefabAndPackageFilesAndRefusesFilesOfTheWrongKind()
    {
        Host();
        Assert.True(Open("r1", "res"));
        Wait("bad True True True");
        // The fields are: prefab name Id, 4x2 from the sync texture, width 4 from the async
        // texture, sprite height 2, an audio clip, and Box as the model's first child.
        Assert.True(Logged($"res {Id} 4x2 4 2 True Box"));
        var glb = AMP.ModulePackage.GetResourceFilePath(Id, "m.glb");
        File.Delete(glb); // a second load comes from the cache
        var again = AMP.ResourceLoader.LoadModelAsync(glb).GetAwaiter();
        Assert.True(MainThread.PumpUntil(() => again.IsCompleted, 5000));
        Assert.Equal("Box", again.GetResult().transform.GetChild(0).name);
        // A text file through the model loader gives null.
        var text = AMP.ResourceLoader.LoadModelAsync(AMP.ModulePackage.GetResourceFilePath(Id, "n.txt")).GetAwaiter();
        Assert.True(MainThread.PumpUntil(() => text.IsCompleted, 5000));
        Assert.Null(text.GetResult()); // not a GLB
        Assert.True(Close("r1"));
    }

    /// <summary>
    /// Folder t.ab reuses the built module's bundle; two loads started before either finishes must
    /// both return the prefab.
    /// </summary>
    [Fact]
    public void TwoAssetsOfOneModuleAskedForAtOnceBothArrive()
    {
        Host();
        var dir = EditorModule("t.ab");
        File.Copy(ModulePackageManager.GetModuleAssetBundlePath(Id), dir + "/module_assetbundle_t.ab", true);
        ModulePackageManager.LoadEditorModules();
        var loader = new ModuleResourcesLoaderDefault();
        var a = loader.LoadAssetAsync<GameObject>("t.ab", Id).GetAwaiter();
        var b = loader.LoadAssetAsync<GameObject>("t.ab", Id).GetAwaiter();
        Assert.True(MainThread.PumpUntil(() => a.IsCompleted && b.IsCompleted, 5000));
        Assert.True(a.GetResult() != null && b.GetResult() != null);
        // This loader is separate from the engine's, so its bundle is unloaded here.
        loader.UnloadAssetBundle("t.ab");
    }

    [Fact]
    public void GestureHandShowsWhileAModuleUsingItIsOpen()
    {
        Host();
        // Takes the last root object whose name starts with "Gesture" and follows the path to its
        // left-hand mesh renderer.
        SkinnedMeshRenderer Hand() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Last(g => g.name.StartsWith("Gesture"))
            .transform.Find("RKHand/LeftHandRender/RKHandVisual/Hand_L/base_Left").GetComponent<SkinnedMeshRenderer>();
        SingletonGestureCtrl.Activate();
        var hand = Hand();
        Assert.False(hand.enabled);
        // The built module has UseGesture set, so the hand shows while it is open.
        Assert.True(Open("g1", null));
        Assert.True(hand.enabled);
        Assert.True(Close("g1"));
        Assert.False(hand.enabled);
        SingletonGestureCtrl.Restore();
        SingletonGestureCtrl.ShowHand("early"); // shown before the hand is activated
        SingletonGestureCtrl.Activate();
        Assert.True(Hand().enabled);
        SingletonGestureCtrl.HideHand("early");
        // Restore pairs with the Activate above.
        SingletonGestureCtrl.Restore();
    }

    /// <summary>
    /// Source zips pic.png, unzips the archive to "unzipped" and checks that pic.png came back; it
    /// also reads data.bin through LoadBinaryFileCoroutine.
    /// </summary>
    [Fact]
    public void ModuleZipsAndUnzipsAndReadsStreamingAssets()
    {
        Host();
        Assert.True(Open("z1", "zip"));
        Wait("zip True True True");
        // LogD formats its tag this way; 7 is the size of the data.bin that Setup wrote.
        Wait("ArmazUnity=====>   host   bytes 7");
        Assert.True(Close("z1"));
    }
}
