/*
 * Static facade the host uses to start the module system and to open and close modules. Init must
 * run before modules are used: it writes the private static fields of AMP by reflection. Open and
 * Close check the shared controller's id map, delegate to one ModuleCtrl, and show or hide the
 * gesture hand. They turn every failure into a logged false instead of an exception.
 */
using System.Threading.Tasks;
using UnityEngine;
using System.Reflection;
using UnityEngine.Events;

namespace lanralia.pelletor.module
{
    /// <summary>
    /// AMP 与 Module 的连接层
    /// </summary>
    public static class ModuleEngine
    {
        /// <summary>
        /// One controller for the whole process; every Open and Close goes through it, so ids are
        /// unique across all callers.
        /// </summary>
        private static ModuleCtrl s_moduleCtrl = new ModuleCtrl();

        private const string TAG = "ModuleEngine";

        /// <summary>
        /// 设置 AMP 模块依赖
        /// </summary>
        /// <param name="resourceLoader"></param>
        public static void Init(IResourceLoader resourceLoader)
        {
            // Each name must exist as a private static field of AMP; otherwise GetField returns
            // null, SetValue throws, and the fields after it stay unset.
            typeof(AMP).GetField("_ResourceLoader", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, resourceLoader);
            typeof(AMP).GetField("_ModulePackage", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new ModuleSettings());
            typeof(AMP).GetField("_EventManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, EventManager.Instance);

            typeof(AMP).GetField("_AMPEngine", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new AMPEngine());
            typeof(AMP).GetField("_ButtonManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new ButtonManager());
            typeof(AMP).GetField("_ColliderManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new ColliderManager());
            typeof(AMP).GetField("_ImageRecognitionManger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new ImageRecognitionManger());
            typeof(AMP).GetField("_NFCRecognitionManger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new NFCRecognitionManger());
            typeof(AMP).GetField("_PoiManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new PoiManager());
            typeof(AMP).GetField("_SceneManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new SceneManager());
            typeof(AMP).GetField("_QRCodeManger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new QRCodeManger());
            typeof(AMP).GetField("_VoiceCmdTrigger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new VoiceCmdTrigger());
        }


        /// <summary>
        /// 从 ModuleDisk 或者 ModuleWarehouse 中打开一个 Module
        /// </summary>
        /// <param name="id">Module Poi ID</param>
        /// <param name="moduleIdent">Module Ident</param>
        /// <param name="parent">Module Poi 的父 Transform</param>
        /// <param name="pos">Module Poi 的本地坐标</param>
        /// <param name="scale">Module Poi 的本地缩放 </param>
        /// <param name="para">Module Poi 的自定义参数</param>
        /// <param name="closeCallback">Module Poi 关闭时的回调</param>
        /// <returns>true代表正常打开，false代表出错</returns>
        public static async Task<bool> Open(string id, string moduleIdent,
            Transform parent, Vector3 pos, Vector3 rot, Vector3 scale,
            object para, UnityAction<string> closeCallback, object dao = null)
        {
            // Returns true only when Spawn produced a game object; a missing config, a failed
            // spawn or an exception gives false, and exceptions are logged here rather than
            // rethrown. closeCallback becomes the module's DieCallback, which only the
            // module-initiated close invokes. With dao left null, no DatabaseDao field is set.
            Debug.Log($"{TAG} 收到ARMaz打开 Module 消息 id:{id}  moduleIdent{moduleIdent}");
            // 1. 是否已经打开过, 保护上层使用正常
            if (s_moduleCtrl.CheckOwnModule(id))
            {
                Debug.LogError($"{TAG} moduleIdent = {moduleIdent}" + $"      id = {id} 已经存在，却被要求再次打开！");
                return false;
            }

            GameObject poiGameObj = null;
            try
            {
                // The config is read here only to decide on the hand; Spawn reads it again itself.
                ModuleConfig cnf = ModulePackageManager.GetModuleConfig(moduleIdent);
                if (cnf != null)
                {
                    // 2. ModuleCtrl.Spawn()
                    poiGameObj = await s_moduleCtrl.Spawn(id, moduleIdent, parent, pos, rot, scale, para, closeCallback, dao);

                    // 3. 投影一只手
                    if(cnf.UseGesture)
                    {
                        SingletonGestureCtrl.ShowHand(id);
                    }
                }
                else
                {
                    Debug.LogError($"{TAG} 获取 {moduleIdent} 的元数据失败，无法打开");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"{TAG} 打开 Module id={id} moduleIdent={moduleIdent} 时发生了错误！");
                Debug.LogError(e);
            }

            return poiGameObj != null;
        }


        /// <summary>
        /// 关闭一个 Module
        /// </summary>
        /// <param name="id"></param>
        /// <returns>true代表正常关闭，false代表出错</returns>
        public static async Task<bool> Close(string id)
        {
            // Returns true only when the id was known and Die completed. The hand is hidden for
            // every id, known or not.
            Debug.Log($"{TAG} 收到ARMaz关闭 Module 消息 id:{id}");
            try
            {
                bool closed = false;

                // 1. 是否有管理，是否已经关闭,保护上层使用正常
                if (s_moduleCtrl.CheckOwnModule(id))
                {
                    // Die does not invoke the close callback that was given to Open.
                    await s_moduleCtrl.Die(id);
                    closed = true;
                }

                //2. 关闭手模型
                SingletonGestureCtrl.HideHand(id);

                //3. 如果没有找到ModulePoi，也要关闭手，并且弹出警告
                if(!closed)
                {
                    Debug.LogError($"{TAG} 传入一个错误的 Module 实例 id({id}),无法执行关闭操作");
                }
                return closed;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"{TAG} 关闭 Module id={id} 时发生了错误！");
                Debug.LogError(e);
                return false;
            }
        }

    }
}
