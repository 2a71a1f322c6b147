/*
 * Calls public instance methods on the type ARMaz.Runtime.EventTigger.TriggerManger in the loaded
 * ARMaz.Hotfix assembly, with no compile-time reference to it. Each call scans the app domain for
 * that assembly and resolves the type and its static Instance method into shared static fields. It
 * then invokes Instance to get the object, looks up the requested method by name and invokes it.
 * The two MethodCall overloads await a returned UniTask or Task, while MethodCallBack returns the
 * raw result. Every lookup failure is logged and ends the call early.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace lanralia.pelletor.module
{
    internal class ReflectionCallTools
    {
        private static string TriggerManagerTypeName = "ARMaz.Runtime.EventTigger.TriggerManger";
        /// <summary>
        /// Shared by all three methods and filled on the first type lookup. If no public static
        /// Instance method exists, this stays null and the lookup repeats on every call.
        /// </summary>
        private static MethodInfo instanceMethod;
        private static Type triggerManagerType;
        
        /// <summary>
        /// Passes triggerType as the only argument, so the target must take exactly one parameter
        /// that accepts it.
        /// </summary>
        public static async UniTask MethodCall(string methodName, TriggerType triggerType)
        {
            // The scan runs on every call, so an assembly loaded after startup is still found. If
            // the assembly is not loaded, the call only logs and returns.
            var hotfixAssembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name == "ARMaz.Hotfix");
            if (hotfixAssembly == null)
            {
                UnityEngine.Debug.LogError("ARMaz.Hotfix not found.");
                return;
            }

            if (instanceMethod == null || triggerManagerType == null)
            {
                triggerManagerType = hotfixAssembly.GetType(TriggerManagerTypeName);
                if (triggerManagerType == null)
                {
                    UnityEngine.Debug.LogError($"Type '{TriggerManagerTypeName}' not found.");
                    return;
                }
                // Instance must be a method. GetMethod with this name does not find a property
                // getter, which would be named get_Instance.
                instanceMethod = triggerManagerType.GetMethod(
                    "Instance",
                    BindingFlags.Static | BindingFlags.Public);
            }

            // 3. 获取实例
            object triggerManagerInstance = instanceMethod?.Invoke(null, null);
            if (triggerManagerInstance == null)
            {
                UnityEngine.Debug.LogError($"Failed to get TriggerManager instance.");
                return;
            }

            // 4. 反射获取目标方法（仅查找public实例方法）
            var methodInfo = triggerManagerType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public);
            if (methodInfo == null)
            {
                UnityEngine.Debug.LogError($"Method '{methodName}' not found.");
                return;
            }

            // 5. 调用方法并传入参数
            object result = methodInfo.Invoke(triggerManagerInstance, new object[] { triggerType });
            // A Task<T> is awaited as a Task, but a UniTask<T> or any other value passes through
            // without being awaited.
            if (result is UniTask uniTask)
            {
                await uniTask;
            }
            else if (result is Task task)
            {
                await task;
            }

            // Logged after any await, including when the result was not awaitable.
            UnityEngine.Debug.Log($"Method '{methodName}' completed successfully.");
        }

        /// <summary>
        /// Spreads objects as the argument list, so their count and types must match the target's
        /// parameters or Invoke throws. A call with a single TriggerType binds to the overload
        /// above instead.
        /// </summary>
        public static async UniTask MethodCall(string methodName, params object[] objects)
        {
            var hotfixAssembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name == "ARMaz.Hotfix");
            if (hotfixAssembly == null)
            {
                UnityEngine.Debug.LogError("ARMaz.Hotfix not found.");
                return;
            }

            if (instanceMethod == null || triggerManagerType == null)
            {
                triggerManagerType = hotfixAssembly.GetType(TriggerManagerTypeName);
                if (triggerManagerType == null)
                {
                    UnityEngine.Debug.LogError($"Type '{TriggerManagerTypeName}' not found.");
                    return;
                }
                instanceMethod = triggerManagerType.GetMethod(
                    "Instance",
                    BindingFlags.Static | BindingFlags.Public);
            }
            // 3. 获取实例
            object triggerManagerInstance = instanceMethod?.Invoke(null, null);
            if (triggerManagerInstance == null)
            {
                UnityEngine.Debug.LogError($"Failed to get TriggerManager instance.");
                return;
            }

            // 4. 反射获取目标方法（仅查找public实例方法）
            var methodInfo = triggerManagerType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public);
            if (methodInfo == null)
            {
                UnityEngine.Debug.LogError($"Method '{methodName}' not found.");
                return;
            }

            // 5. 调用方法并传入参数
            object result = methodInfo.Invoke(triggerManagerInstance, objects);
            if (result is UniTask uniTask)
            {
                await uniTask;
            }
            else if (result is Task task)
            {
                await task;
            }

            UnityEngine.Debug.Log($"Method '{methodName}' completed successfully.");
        }

        /// <summary>
        /// Synchronous: a returned task is handed back unawaited, so the caller must await it. On
        /// each lookup failure this returns a boxed completed UniTask, not null.
        /// </summary>
        public static object MethodCallBack(string methodName, params object[] objects)
        {
            var hotfixAssembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name == "ARMaz.Hotfix");
            if (hotfixAssembly == null)
            {
                UnityEngine.Debug.LogError("ARMaz.Hotfix not found.");
                return UniTask.CompletedTask;
            }

            if (instanceMethod == null || triggerManagerType == null)
            {
                triggerManagerType = hotfixAssembly.GetType(TriggerManagerTypeName);
                if (triggerManagerType == null)
                {
                    UnityEngine.Debug.LogError($"Type '{TriggerManagerTypeName}' not found.");
                    return UniTask.CompletedTask;
                }
                instanceMethod = triggerManagerType.GetMethod(
                    "Instance",
                    BindingFlags.Static | BindingFlags.Public);
            }

           // 3. 获取实例
            object triggerManagerInstance = instanceMethod?.Invoke(null, null);
            if (triggerManagerInstance == null)
            {
                Debug.LogError($"Failed to get TriggerManager instance.");
                return UniTask.CompletedTask;
            }

            // 4. 反射获取目标方法（仅查找public实例方法）
            var methodInfo = triggerManagerType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public);
            if (methodInfo == null)
            {
                Debug.LogError($"Method '{methodName}' not found.");
                return UniTask.CompletedTask;
            }

            // 5. 调用方法并传入参数
            var result =  methodInfo.Invoke(triggerManagerInstance, objects);
            // Logged as soon as Invoke returns, before any returned task has finished.
            UnityEngine.Debug.Log($"Method '{methodName}' completed successfully.");
            return result;
        }
        
    }
  
}
