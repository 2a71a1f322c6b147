/*
 * Drives a module's lifecycle by reflection from a component on the module's root object. Launch
 * adds the main class to the prefab instance as a component, runs a caller hook, then runs the
 * enter method. Stop runs the exit method and deactivates the object. Both methods are found by
 * name among those the class itself declares; an async variant wins over a sync one, and a
 * returned UniTask or Task is awaited before the step counts as done.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace lanralia.pelletor.module
{
    /// <summary>
    /// Module的位置控制脚本
    /// </summary>
    internal class ModuleEntry : MonoBehaviour
    {
        #region Value Definition

        private const string TAG = "ModuleEntry";
        protected Type m_moduleType;
        protected const string EnterMethodName = "OnEnter";
        protected const string ExitMethodName = "OnExit";
        protected const string EnterAsyncMethodName = "OnEnterAsync";
        protected const string ExitAsyncMethodName = "OnExitAsync";

        public MonoBehaviour ModuleMainScript { get; private set; }
        public string ModuleIdent => m_config.Ident;

        protected ModuleConfig m_config; // 获取 Module 的 config.json文件

        #endregion Value Definition

        #region Method Definition

        /// <summary>
        /// Returns true only when the added component is a MonoBehaviour and both the hook and the
        /// enter method complete without failure. Exceptions from the hook or from the method
        /// lookup are caught here and reported as false.
        /// </summary>
        public virtual async UniTask<bool> Launch(GameObject pfbInstance, Type classType, object param, ModuleConfig cnf
            , Action hook)
        {
            m_moduleType = classType;
            m_config = cnf;

            // 将对应 Module 的入口脚本挂载在预制件上，并运行它的OnEnter()方法，同步执行
            var mainComponent = pfbInstance.AddComponent(m_moduleType);
            ModuleMainScript = mainComponent as MonoBehaviour;
            if (ModuleMainScript != null)
            {
                Debug.Log($"{TAG} 开始调用 {m_config} 的\"OnEnterAsync\"方法");
                try
                {
                    hook?.Invoke();
                    // Invoke with a one-element array needs an enter method with exactly one
                    // parameter; a parameterless OnEnter makes Invoke throw, and RunMethod turns
                    // that into false.
                    if (!await RunEnterMethod(m_moduleType, mainComponent, new[] { param }))
                    {
                        Debug.LogWarning($"{TAG} 调用 {m_config} 的 \"OnEnterAsync\"方法失败");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"{TAG} 运行 {m_config} 的 \"OnEnterAsync\" 方法发生了异常，请修正 {m_config} 脚本异常");
                    Debug.LogError(e);
                    return false;
                }
                finally
                {
                    Debug.Log($"{TAG} 结束调用 {m_config} 的\"OnEnterAsync\"方法");
                }

                return true;
            }

            Debug.LogError($"{TAG} Module {m_config} 入口主脚本 {m_config.ClassName}，未派生至ModuleBase类，未遵守Module开发规范！");

            return false;
        }

        protected async UniTask<bool> RunEnterMethod(Type moduleType, object obj, object[] param)
        {
            bool isOk = false;

            var flags = BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

            // 初始化入口主脚本的入口方法
            var enterMethod = moduleType.GetMethod(EnterMethodName, flags);
            var enterAsyncMethod = moduleType.GetMethod(EnterAsyncMethodName, flags);
            
            if (enterMethod != null && enterAsyncMethod != null) 
            {
                Debug.LogWarning($"{TAG} 警告 {m_config} {moduleType.FullName}类定义了{enterMethod}和{enterAsyncMethod}两个方法，将只调用{enterAsyncMethod}");
            }

            // Example: a class declaring both OnEnter and OnEnterAsync gets only OnEnterAsync; one
            // declaring neither leaves isOk false, so Launch fails.
            if (enterAsyncMethod != null)
            {
                isOk = await RunMethod(enterAsyncMethod, obj, param);
            }
            else if (enterMethod != null)
            {
                isOk = await RunMethod(enterMethod, obj, param);
            }

            return isOk;
        }

        protected async UniTask<bool> RunExitMethod(Type moduleType, object obj, object[] param)
        {
            bool isOk = false;

            var flags = BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

            // 初始化入口主脚本的退出方法
            var exitMethod = moduleType.GetMethod(ExitMethodName, flags);
            var exitAsyncMethod = moduleType.GetMethod(ExitAsyncMethodName, flags);

            if (exitMethod != null && exitAsyncMethod != null)
            {
                Debug.LogWarning($"{TAG} 警告，{m_config} {moduleType.FullName}类定义了{ExitMethodName}和{ExitAsyncMethodName}两个方法，将只调用{ExitAsyncMethodName}");
            }

            // Without an exit method isOk stays false and Stop only warns. Exit methods receive
            // null arguments, so they must take none.
            if (exitAsyncMethod != null)
            {
                isOk = await RunMethod(exitAsyncMethod, obj, param);
            }
            else if (exitMethod != null)
            {
                isOk = await RunMethod(exitMethod, obj, param);
            }

            return isOk;
        }

        /// <summary>
        /// A null result counts as void. Only a boxed non-generic UniTask or a Task (Task&lt;T&gt;
        /// included) is awaited; any other returned value counts as success at once. Exceptions
        /// from Invoke (wrapped in TargetInvocationException) and from the awaited task both give
        /// false.
        /// </summary>
        protected async UniTask<bool> RunMethod(MethodInfo methodInfo, object obj, object[] param)
        {
            try
            {
                object res = methodInfo.Invoke(obj, param);
                if (res == null)
                {
                    Debug.Log($"{TAG} 已运行 Module 的 {methodInfo.Name} 方法,返回值为 void");
                }
                else if (res is UniTask)
                {
                    await (UniTask)res;
                    Debug.Log($"{TAG} 已运行 Module 的 {methodInfo.Name} 方法,返回值为 UniTask类型");
                }
                else if (res is Task)
                {
                    await (Task)res;
                    Debug.Log($"{TAG} 已运行 Module 的 {methodInfo.Name} 方法,返回值为 Task类型");
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"{TAG} 名称为 {m_config} 的Module，运行 {methodInfo.Name} 方法发生了异常");
                Debug.LogError(e);

                return false;
            }
           
        }

        /// <summary>
        /// True only when both types declare a public method of this name themselves and the
        /// derived one overrides one first declared on baseType. Example: a derived override of a
        /// virtual M gives true; a derived new M gives false.
        /// </summary>
        protected bool CheckDerived(Type baseType, Type derivedType, string methodName)
        {
            MethodInfo baseMethod = baseType.GetMethod(methodName);
            MethodInfo derivedMethod = derivedType.GetMethod(methodName);
            return baseMethod != null && derivedMethod != null
                                      && derivedMethod.DeclaringType == derivedType
                                      && baseMethod.DeclaringType == baseType
                                      && derivedMethod.GetBaseDefinition().DeclaringType == baseType;
        }

        /// <summary>
        /// Does nothing if Launch never set a config; otherwise the object is deactivated even when
        /// the exit method fails.
        /// </summary>
        public async UniTask Stop() // 发生异常一律视作假
        {
            if (m_config != null && m_config.Ident != null)
            {
                Debug.Log($"{TAG} 开始调用 {m_config.Ident} 的\"OnExitAsync\"方法");
                if (!await RunExitMethod(m_moduleType, ModuleMainScript, null))
                {
                    Debug.LogWarning($"{TAG} 调用 {m_config} 的 \"OnExitAsync\"方法失败");
                }
                Debug.Log($"{TAG} 结束调用 {m_config.Ident} 的\"OnExitAsync\"方法");

                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Applies the local pose under parentTrans, then detaches and keeps the resulting world
        /// pose, so the entry starts in place without being a child.
        /// </summary>
        public static ModuleEntry Factory(Transform parentTrans, Vector3 pos, Vector3 rot, Vector3 scale)
        {
            GameObject go = new GameObject();
            go.transform.parent = parentTrans;
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = rot;
            go.transform.localScale = scale;

            // 解除Module 入口脚本的 transform 与 Poi 中的 transform 的父子关系
            go.transform.parent = null;

            return go.AddComponent<ModuleEntry>();
        }

        #endregion Method Definition
    }
}
