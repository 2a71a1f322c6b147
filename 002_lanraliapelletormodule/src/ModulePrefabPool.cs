/*
 * Caches each module's main prefab by ident, hands out instances of it, and counts instances
 * handed out minus releases. A background loop started by the constructor checks every 3 seconds.
 * It releases, through ModuleLoader.ARMazRelease, any prefab whose count has stayed at zero or
 * below for more than LIFE seconds. Stop ends that loop. A semaphore serializes GetObjectFromPool
 * and ReleaseFromPool.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace lanralia.pelletor.module
{

    internal class ModulePrefabPool
    {
        private const string TAG = "ModuleObjectPool";
        /// <summary>
        /// Seconds an unused prefab is kept, measured from the last check that saw it in use.
        /// </summary>
        private const float LIFE = 10f;


        private string m_name;
        public ModulePrefabPool(string name)
        {
            m_cts = new CancellationTokenSource();
            m_name = name;
            AutoReleasePool();
            Debug.Log($"{TAG} {m_name} 启动---对象池自动管理任务");
        }

        //创建的所有对象
        private Dictionary<string, ObjectInfo> m_objectPool = new Dictionary<string, ObjectInfo>();

        private SemaphoreSlim m_getObjPoolSlim = new SemaphoreSlim(1, 1);


        /// <summary>
        /// Loads the prefab only on the first request for an ident; later requests reuse it and
        /// increment the count. Returns null and caches nothing when loading yields no prefab.
        /// </summary>
        public async Task<GameObject> GetObjectFromPool(ModuleConfig cnf)
        {
            await m_getObjPoolSlim.WaitAsync();

            ObjectInfo info = null;
            GameObject instance = null;
            try
            {
                if (m_objectPool.TryGetValue(cnf.Ident, out info))
                {
                    info.Count++;
                    instance = Object.Instantiate(info.Prefab);
                }
                else
                {
                    var prefab = await ModuleLoader.LoadModuleMainPfb(cnf);
                    if (prefab != null)
                    {
                        info = new ObjectInfo(prefab, Time.time, 1);
                        m_objectPool.Add(cnf.Ident, info);
                        instance = Object.Instantiate(prefab);
                    }
                }
            }
            finally
            {
                m_getObjPoolSlim.Release();
            }

            return instance;

        }

        /// <summary>
        /// Decrements the count for the ident and ignores unknown idents; the prefab itself is
        /// released later by the background loop.
        /// </summary>
        public async void ReleaseFromPool(string moduleIdent)
        {
            await m_getObjPoolSlim.WaitAsync();

            if (this.m_objectPool.TryGetValue(moduleIdent, out ObjectInfo info))
            {
                info.Count--;
            }

            m_getObjPoolSlim.Release();
        }

        //自动释放资源 循环判断对象是否需要释放
        private async void AutoReleasePool()
        {
            do
            {
                foreach (var item in m_objectPool)
                {
                    if (item.Value.Count <= 0)
                    {
                        // Timer holds the time of the last check that found a positive count, e.g.
                        // last seen in use at 18 s means release on the first check after 28 s.
                        if (Time.time - item.Value.Timer > LIFE)
                        {
                            // Keys are collected first because the dictionary cannot be modified
                            // while it is being enumerated.
                            m_expiredKeys.Add(item.Key);
                        }
                    }
                    else
                    {
                        item.Value.Timer = Time.time;
                    }
                }

                foreach (var key in m_expiredKeys)
                {
                    //移除这个对象
                    m_objectPool.Remove(key);
                    Debug.Log($"{TAG} {m_name} 需要卸载{key}");
                    ModuleLoader.ARMazRelease(key);
                }

                m_expiredKeys.Clear();
                // Cancellation is checked only after this delay, so Stop ends the loop within
                // about 3 seconds.
                await System.Threading.Tasks.Task.Delay(3000);
            } while (!m_cts.IsCancellationRequested);
            Debug.Log($"{TAG} {m_name} 停止---对象池自动管理任务");
        }

        private List<string> m_expiredKeys = new List<string>();
        private CancellationTokenSource m_cts;

        public class ObjectInfo
        {
            public GameObject Prefab;
            public float Timer;

            /// <summary>
            /// Instances handed out minus releases; a value below zero is treated like zero by the
            /// loop.
            /// </summary>
            public int Count;

            public ObjectInfo(GameObject prefab, float timer, int count)
            {
                this.Prefab = prefab;
                this.Timer = timer;
                this.Count = count;
            }
        }

        //结束自动释放的线程
        public void Stop()
        {
            m_cts.Cancel();
        }

        /// <summary>
        /// Disposes the token source when the pool is garbage collected.
        /// </summary>
        ~ModulePrefabPool()
        {
            m_cts.Dispose();
        }
    }
}
