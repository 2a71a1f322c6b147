/*
 * Loads module assets and main classes for the controller. Asset loads and releases share one
 * semaphore and a reference count per ident. A bundle is therefore unloaded only when the last
 * counted load for its ident is released. Main class lookups are serialized by their own
 * semaphore.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace lanralia.pelletor.module
{
    /// <summary>
    /// 加载器，给 Module Engine用
    /// </summary>
    internal static class ModuleLoader
    {
        private const string TAG = "ModuleLoader";

        /// <summary>
        /// Serializes every asset load and release across all idents, so a slow load for one module
        /// also delays the others.
        /// </summary>
        private static SemaphoreSlim m_poiLoadUnloadSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Maps each ident to its successful loads not yet released; an ident missing from the map
        /// counts as zero.
        /// </summary>
        private static Dictionary<string, int> s_assetReferences = new Dictionary<string, int>();
        /// <summary>
        /// Removes the key at zero or below, so the map holds only positive counts; an unknown
        /// ident is left untouched.
        /// </summary>
        private static void SubAssetRef(string moduleIdent)
        {
            if (s_assetReferences.ContainsKey(moduleIdent))
            {
                int nowRef = s_assetReferences[moduleIdent] - 1;
                if (nowRef <= 0)
                {
                    s_assetReferences.Remove(moduleIdent);
                }
                else
                {
                    s_assetReferences[moduleIdent] = nowRef;
                }
            }
            else
            {
                return; //不应该发生，就直接返回
            }
        }

        private static void AddAssetRef(string moduleIdent)
        {
            if (s_assetReferences.ContainsKey(moduleIdent))
            {
                s_assetReferences[moduleIdent] += 1;
            }
            else
            {
                s_assetReferences[moduleIdent] = 1;
            }
        }

        private static int AssetRefCount(string moduleIdent)
        {
            if (s_assetReferences.ContainsKey(moduleIdent))
            {
                return s_assetReferences[moduleIdent];
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the asset or null. Example: two successful loads for one ident give a count of
        /// 2; a third load that returns null adds one and removes it again, leaving 2.
        /// </summary>
        internal static async Task<T> ARMazLoadAssetAsync<T>(string moduleIdent, string assetName) where T : UnityEngine.Object
        {
            await m_poiLoadUnloadSemaphore.WaitAsync();

            T asset = default;

            try
            {
                // The count goes up before the await so a release during loading cannot unload the
                // bundle; a null asset or a throwing load rolls it back.
                AddAssetRef(moduleIdent);

                asset = await AMP.ResourceLoader.LoadAssetAsync<T>(moduleIdent, assetName);

                if (asset != null)
                {
                    Debug.Log($"{TAG} {moduleIdent} 的AssetBundle现有 {AssetRefCount(moduleIdent)} 个点位在使用");
                }
                else
                {
                    SubAssetRef(moduleIdent);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"ModuleLoader 加载 moduleIdent={moduleIdent} assetbundle 时发生了错误！");
                Debug.LogError(e);
                SubAssetRef(moduleIdent);
            }
            finally
            {
                m_poiLoadUnloadSemaphore.Release();
            }

            return asset;
        }

        /// <summary>
        /// As async void, callers cannot await the unload or see its errors, which are only logged.
        /// Example: a count of 2 drops to 1 without unloading; a count of 1 unloads the bundle and
        /// removes the key; a count of 0 does nothing.
        /// </summary>
        internal static async void ARMazRelease(string moduleIdent)
        {
            await m_poiLoadUnloadSemaphore.WaitAsync();

            try
            {
                int refCnt = AssetRefCount(moduleIdent);

                if (refCnt > 1)
                {
                    SubAssetRef(moduleIdent);
                    Debug.Log($"{TAG} {moduleIdent} 的 AssetBundle 还有 {AssetRefCount(moduleIdent)} 个点位在使用，无需卸载");
                }
                else if (refCnt == 1)
                {
                    Debug.Log($"ModuleLoader {moduleIdent} 的 AssetBundle 没有点位在使用了，需要卸载");
                    // The bundle is unloaded before the count is removed, so if the unload throws,
                    // the count stays at 1 and a later release tries again.
                    AMP.ResourceLoader.UnloadAssetBundle(moduleIdent);
                    Debug.Log($"ModuleLoader 完成 {moduleIdent} 的AssetBundle资源卸载");
                    SubAssetRef(moduleIdent);
                }
                else
                {
                    Debug.Log($"ModuleLoader 当前未加载 {moduleIdent} 的AssetBundle资源,无需卸载");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"ModuleLoader 卸载 moduleIdent={moduleIdent} assetbundle 时发生了错误！");
                Debug.LogError(e);
            }
            finally
            {
                m_poiLoadUnloadSemaphore.Release();
            }
        }

        /// <summary>
        /// Goes through the counted load path, so each successful call needs one matching release
        /// before the bundle can unload.
        /// </summary>
        internal static async Task<GameObject> LoadModuleMainPfb(ModuleConfig cnf)
        {
            // 获取预制件
            var asset = await ARMazLoadAssetAsync<GameObject>(cnf.Ident, cnf.PrefabName);

            if (asset == null)
            {
                Debug.LogError($"{TAG} {cnf} 主预制件加载失败");
            }

            return asset;
        }

        private static SemaphoreSlim s_loadCnfSlim = new SemaphoreSlim(1, 1); // 不会进入，不加入保护
        private static SemaphoreSlim s_loadAssemblySlim = new SemaphoreSlim(1, 1); // 全局会进入，加入保护
        /// <summary>
        /// Only one main class lookup runs at a time; a null result is logged and passed back to
        /// the caller.
        /// </summary>
        internal static async Task<Type> LoadModuleClassType(ModuleConfig cnf)
        {
            // Released in a finally, so an exception from GetModuleMainClass (e.g. a broken
            // assembly) reaches the caller without blocking every later load.
            await s_loadAssemblySlim.WaitAsync();
            try
            {
                var mainClass = await ModuleAssemblyLoader.GetModuleMainClass(cnf);
                if (mainClass == null)
                {
                    Debug.LogError($"{TAG} {cnf} 获取Module的Type({cnf.Namespace}.{cnf.ClassName})失败，请检查Module的程序集定义");
                }
                return mainClass;
            }
            finally
            {
                s_loadAssemblySlim.Release();
            }
        }
    }
}
