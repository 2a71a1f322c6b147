/*
 * Opens and closes module instances keyed by an id, keeping one ModuleInfo per id in
 * m_moduleInfos. Spawn loads a module's config, main class type and pooled prefab, and wraps the
 * prefab in a new ModuleEntry. It injects host fields into the main script before its enter method
 * runs, then hooks the script's OnEvent to the event manager. Die (host side) and VoluntaryDie
 * (module side, through the injected RequestExit delegate) both tear the instance down. All three
 * take the per-id semaphore, so for one id they run one at a time. After waiting, each closer
 * checks the map again because the other may already have finished.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Cysharp.Threading.Tasks;
using UnityEngine.Events;
using lanralia.pelletor.module.database;

namespace lanralia.pelletor.module
{
    internal class ModuleCtrl
    {
        #region Value Definition

        private const string TAG = "ModuleCtrlBase";
        protected const string RequestExitFieldName = "RequestExit";

        /// <summary>
        /// Hands out prefab instances in Spawn and gets the module ident back after each close.
        /// </summary>
        protected ModulePrefabPool m_pool;

        /// <summary>
        /// Key: id, Value: ModuleInfo
        /// </summary>
        protected Dictionary<string, ModuleInfo> m_moduleInfos = new Dictionary<string, ModuleInfo>();

        #endregion Value Definition

        #region Method Definition

        public ModuleCtrl()
        {
            m_pool = new ModulePrefabPool("ModuleCtrl");
        }

        /// <summary>
        /// Returns the positioned entry object, or null when the config, class type, prefab or
        /// launch fails. A failed open releases the semaphore but keeps the id in m_moduleInfos
        /// with Module null, so CheckOwnModule still reports it until Die removes it. The map entry
        /// is replaced unconditionally, so callers check ownership first.
        /// </summary>
        internal virtual async UniTask<GameObject> Spawn(string id, string moduleIdent,
            Transform spaceTrans, Vector3 pos, Vector3 rot, Vector3 scale, object para,
            UnityAction<string> dieCallback, object dao)
        {
            m_moduleInfos[id] = new ModuleInfo();
            m_moduleInfos[id].Slim = new SemaphoreSlim(1, 1);
            // The semaphore is new, so this wait succeeds at once. Holding it makes a Die or
            // VoluntaryDie for this id that arrives during loading wait until the open has
            // finished or failed.
            await m_moduleInfos[id].Slim.WaitAsync();

            ModuleEntry entry = null;
            try
            {
                // 获取 Module 配置文件
                ModuleConfig config = ModulePackageManager.GetModuleConfig(moduleIdent);
                if (config == null)
                {
                    Debug.LogError($"{TAG} 因Module({moduleIdent})的配置文件读取失败，将终止打开");
                    m_moduleInfos[id].Slim.Release();
                    return null;
                }

                // 获取 Module 入口主类Type
                var mainClassType = await ModuleLoader.LoadModuleClassType(config);
                if (mainClassType == null)
                {
                    Debug.LogError($"{TAG} 因Module({moduleIdent})的程序集中加载主类Class失败，将终止打开");
                    m_moduleInfos[id].Slim.Release();
                    return null;
                }

                // 获取 Module 的主预制件
                var pfbInstance = await m_pool.GetObjectFromPool(config);
                if (pfbInstance == null)
                {
                    Debug.LogError($"{TAG} 因Module({moduleIdent})的主预制件读取失败，将终止打开");
                    m_moduleInfos[id].Slim.Release();
                    return null;
                }

                // 设置 Module 的 id
                entry = ModuleEntry.Factory(spaceTrans, pos, rot, scale);
                entry.gameObject.name = config.ModuleName + "_" + config.Ident + "_" + id;

                // new ModuleEntry()，运行 Module 主预制件的OnEnter方法
                pfbInstance.transform.parent = entry.transform;
                pfbInstance.transform.localPosition = Vector3.zero;
                pfbInstance.transform.localRotation = Quaternion.identity;
                pfbInstance.transform.localScale = Vector3.one;
                pfbInstance.name = config.PrefabName ?? "";

                // Launch runs the hook after adding the main script and before its enter method,
                // so the injected fields are already set when the module starts; a hook or enter
                // method that throws makes Launch return false.
                if (!await entry.Launch(pfbInstance, mainClassType, para, config,
                    () => InjectModuleFields(entry.ModuleMainScript, config, id, moduleIdent, dao)))
                {
                    UnityEngine.Object.Destroy(entry.gameObject);
                    UnityEngine.Object.Destroy(pfbInstance);
                    Debug.LogError($"{TAG} 因 {moduleIdent} 启动失败，终止打开 Module Poi");
                    m_moduleInfos[id].Slim.Release();
                    return null;
                }

                // 绑定事件
                var eventMethod = entry.ModuleMainScript.GetType()
                    .GetMethod("OnEvent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (eventMethod != null)
                {
                    var cb = (Action<EventBase>)eventMethod.CreateDelegate(typeof(Action<EventBase>), entry.ModuleMainScript);
                    EventManager.Instance.RegisterObserver(id, cb);
                }

                // 赋值
                m_moduleInfos[id].Module = entry;
                m_moduleInfos[id].DieCallback = dieCallback;

                // A VoluntaryDie started by RequestExit during the enter method waits on this
                // semaphore; once it gets it, it finds Module set and closes the instance.
                m_moduleInfos[id].Slim.Release();
            }
            catch
            {
                // A step that throws (a broken assembly, an OnEvent of another signature) ends the
                // open as the failures above do, so the semaphore and the entry are not left behind.
                if (entry != null)
                {
                    UnityEngine.Object.Destroy(entry.gameObject);
                }
                m_moduleInfos[id].Slim.Release();
                throw;
            }

            //重新设置Module的Transform
            entry.transform.parent = spaceTrans;
            entry.transform.localPosition = pos;
            entry.transform.localEulerAngles = rot;
            entry.transform.localScale = scale;

            return entry.gameObject;
        }

        /// <summary>
        /// Host-side close; unknown ids are ignored. Unlike VoluntaryDie it never invokes
        /// DieCallback, and it also clears an entry left by a failed Spawn, where Module is null.
        /// </summary>
        internal virtual async UniTask Die(string poiId)
        {
            Debug.Log($"{TAG} ARMaz发起让ModuleEngine关闭Module事件，POIId = {poiId}");

            if (m_moduleInfos.TryGetValue(poiId, out ModuleInfo entryInfo))
            {
                await entryInfo.Slim.WaitAsync();

                // A VoluntaryDie of the same module that got the semaphore first has closed it.
                if (!m_moduleInfos.TryGetValue(poiId, out ModuleInfo current) || current != entryInfo)
                {
                    entryInfo.Slim.Release();
                    return;
                }

                m_moduleInfos.Remove(poiId);
                if (entryInfo.Module != null)
                {
                    entryInfo.Module.transform.parent = null;
                    await entryInfo.Module.Stop();
                    EventManager.Instance.UnRegisterObserver(poiId);
                    UnityEngine.Object.Destroy(entryInfo.Module.gameObject);
                }

                //需要先释放信号量，否则将导致从ARMaz中的关闭Poi操作引起的死锁问题
                entryInfo.Slim.Release();

                //!!!不能在信号量的保护下执行此方法，否则将导致Die()方法执行完，导致Slim.Release()无法执行
                if (entryInfo.Module != null)
                {
                    m_pool.ReleaseFromPool(entryInfo.Module.ModuleIdent);
                }
            }
        }

        /// <summary>
        /// Sets host fields on the main script by reflection. Each field needs exactly the listed
        /// name and exactly the listed type; a field of an assignable but different type, such as
        /// an Action named RequestExit, is skipped with a warning. Null values are skipped, so
        /// without a dao the DatabaseDao field is left as the script set it.
        /// </summary>
        private void InjectModuleFields(object obj, ModuleConfig config, string id, string moduleIdent, object dao)
        {
            void RequestExit() => VoluntaryDie(id);
            // Both senders stamp the id as Pid and the ident as Ident; SendEventToStory sends the
            // same event to the fixed "Story" target.
            void SendEvent(int type, object data) => AMP.EventManager.SendEvent(
                new CustomEvent { Pid = id, Ident = moduleIdent, Type = type, Data = data });
            void SendEventToStory(int type, object data) => AMP.EventManager.SendEventTo(
                "Story", new CustomEvent { Pid = id, Ident = moduleIdent, Type = type, Data = data });

            var items = new[]
            {
                (RequestExitFieldName, typeof(UnityAction), (UnityAction)RequestExit),
                ("DatabaseDao", typeof(DatabaseDao), dao),
                ("Ident", typeof(string), moduleIdent),
                ("Pid", typeof(string), id),
                ("SendEvent", typeof(UnityAction<int, object>), (UnityAction<int, object>)SendEvent),
                ("SendEventToStory", typeof(UnityAction<int, object>), (UnityAction<int, object>)SendEventToStory)
            };

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

            foreach (var (name, type, value) in items)
            {
                if (value == null) continue;

                var field = obj.GetType().GetField(name, flags);
                if (field == null)
                {
                    Debug.LogWarning($"{TAG} {config} 的主类 {obj.GetType().FullName} 未定义 {name} 字段 ");
                }
                else if(field.FieldType != type)
                {
                    Debug.LogWarning($"{TAG} {config} 的主类  {obj.GetType().FullName}  定义了 {name} 字段，但不是 {type} 类型");
                }
                else field.SetValue(obj, value);
            }
        }

        //通知 Module Delegate自动销毁
        internal virtual async void VoluntaryDie(string id)
        {
            // Being async void, the module's RequestExit call returns at the first await and gets
            // none of the errors raised here. The closing order is: remove the entry (so the id
            // can be opened again), run the exit method, unregister events, call DieCallback with
            // the id, release the semaphore, release the pool, and destroy the object.
            Debug.Log($"{TAG} Module 主动发起让 ModuleCtrlBase 关闭 Module 事件，id = {id}");

            if (m_moduleInfos.TryGetValue(id, out ModuleInfo moduleInfo))
            {
                await moduleInfo.Slim.WaitAsync();

                // Nothing is left to close when Die got the semaphore first, or when the module
                // asked to exit during a spawn that then failed (no Module; Die removes the entry).
                if (!m_moduleInfos.TryGetValue(id, out ModuleInfo current) || current != moduleInfo || moduleInfo.Module == null)
                {
                    moduleInfo.Slim.Release();
                    return;
                }

                //重要！User主动发起让 Module 关闭的事件，把ModuleEngine中对应的Delegate自动销毁。
                m_moduleInfos.Remove(id);

                //重要！解除 Poi 与 旧 Module 的绑定关系.防止 Module 的方法将 ModulePoi 误设成不存在的问题。
                moduleInfo.Module.transform.parent = null;
                await moduleInfo.Module.Stop(); //调用Module的OnExit方法，发生异常一律视作假

                // 清除 Event 订阅事件
                EventManager.Instance.UnRegisterObserver(id);

                // 销毁回调
                moduleInfo.DieCallback?.Invoke(id);

                //先释放信号量，否则将导致调用Die()方法执行URP导致的死锁问题
                moduleInfo.Slim.Release();

                //这条指令一定要从信号量的保护中脱离出来放到最后，否则将无法执行slim.release指令
                m_pool.ReleaseFromPool(moduleInfo.Module.ModuleIdent);

                UnityEngine.Object.Destroy(moduleInfo.Module.gameObject);
            }
            else
            {
                Debug.LogError($"传入一个错误的Module实例ID({id})，无法执行Die操作");
            }
        }


        /// <summary>
        /// True for any id with a map entry, including one whose Spawn is still running or has
        /// failed.
        /// </summary>
        internal virtual bool CheckOwnModule(string id)
        {
            return m_moduleInfos.ContainsKey(id);
        }

        #endregion Method Definition

        #region Class Definition



        /// <summary>
        /// Per-id state: Module stays null until Spawn succeeds, and Slim serializes Spawn, Die and
        /// VoluntaryDie for that id. In this class only VoluntaryDie invokes DieCallback.
        /// </summary>
        internal class ModuleInfo
        {
            public ModuleEntry Module;
            public UnityAction<string> DieCallback;
            public SemaphoreSlim Slim;
        }

        #endregion Class Definition

    }

}
