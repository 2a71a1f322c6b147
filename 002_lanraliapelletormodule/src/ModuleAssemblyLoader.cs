/*
 * Finds a module's main Type from its ModuleConfig. It looks first among assemblies already loaded
 * in the AppDomain. Failing that, it reads the module's DLL and optional symbol file from the
 * paths ModulePackageManager gives and loads them with Assembly.Load. The lookup uses the full
 * name Namespace + "." + ClassName, so Namespace "A.B" with ClassName "C" searches for "A.B.C". An
 * assembly loaded from bytes joins the current AppDomain, so a later call for the same class is
 * answered by the first search without reading files again.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace lanralia.pelletor.module
{
    internal static class ModuleAssemblyLoader
    {
        const string TAG = "ModuleAssemblyLoader";

        public static async UniTask<Type> GetModuleMainClass(ModuleConfig mc)
        {
            var mainClass = GetTypeFromAppDomin(mc.Namespace, mc.ClassName);
            if (mainClass == null)
            {
                var assembly = await LoadAssemblyFromFile(mc.Ident);

                string searchClassName = mc.Namespace + "." + mc.ClassName;
                try
                {
                    // If the assembly failed to load, assembly is null; the catch logs it and null is
                    // returned.
                    mainClass = assembly.GetType(searchClassName);
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                }
            }
            return mainClass;
        }

        private static Type GetTypeFromAppDomin(string spaceName, string className) {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
			string searchClassName = spaceName + "." + className;
            Type type = null;
            foreach(var assembly in assemblies)
            {
                // Returns the first match in GetAssemblies order, so if two loaded assemblies
                // define the same full name, the earlier one wins.
                type = assembly.GetType(searchClassName);
                if(type != null) break;
            }
            return type;
        }

        private static async UniTask<Assembly> LoadAssemblyFromFile(string moduleIdent)
        {
            string assemblyPath = ModulePackageManager.GetModuleAssemblyPath(moduleIdent);
            string pdbPath = ModulePackageManager.GetModulePDBPath(moduleIdent);
            byte[] assemblyData = await LoadBytesFromFile(assemblyPath);
            byte[] pdbData = await LoadBytesFromFile(pdbPath);
            if (assemblyData != null)
            {
                Assembly curAssembly = null;
                // Without a symbol file the assembly still loads, just without debug symbols.
                if (pdbData == null)
                {
                    curAssembly = Assembly.Load(assemblyData);
                }
                else
                {
                    curAssembly = Assembly.Load(assemblyData, pdbData);
                }
                Debug.Log($"{TAG}   加载程序集文件成功 {assemblyPath}");
                return curAssembly;
            }
            else
            {
                Debug.LogError($"{TAG}   加载程序集失败 {assemblyPath}");
                return null;
            }
        }

        private static async UniTask<byte[]> LoadBytesFromFile(string filePath)
        {
            byte[] bytes = null;
            try
            {
                if (!filePath.Contains("://"))
                {
                    filePath = "file://" + filePath;

                    using (var req = UnityWebRequest.Get(filePath))
                    {
                        await req.SendWebRequest();

                        // A failed request leaves bytes null, which LoadAssemblyFromFile treats as
                        // a missing assembly or missing symbols.
                        if (req.result == UnityWebRequest.Result.Success)
                        {
                            bytes = req.downloadHandler.data;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"{TAG} 加载文件失败 {filePath}");
                Debug.LogException(ex);
            }
            return bytes;
        }

    }
}
