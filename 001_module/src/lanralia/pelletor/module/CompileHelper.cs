/*
 * Compiles one module's scripts into a DLL with Unity's AssemblyBuilder and wraps that
 * callback-driven build in a Task<bool>. The sources are every .cs file at any depth under the
 * module's Main/Scripts folder, given as project-relative paths with forward slashes. The
 * buildFinished handler logs each compiler message, errors as errors and the rest as warnings, and
 * then completes the task.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEditor;
using UnityEditor.Compilation;
using UnityEngine;

namespace lanralia.pelletor.module
{
    /// <summary>
    /// 编译模块脚本
    /// </summary>
    public static class CompileHelper
    {
        /// <summary>
        /// Compiles Assets/Modules/ident/Main/Scripts/**/*.cs into outFolder/ident.dll and .pdb, where
        /// BuildHelper moves them from. True when the build ends without an error message.
        /// </summary>
        public static Task<bool> Compile(string outFolder, string ident, BuildTarget buildTarget)
        {
            string projPath = Path.GetDirectoryName(Application.dataPath);
            // If the module has no Main/Scripts folder, Directory.GetFiles throws here rather than
            // the method returning a false result.
            string[] scripts = Directory.GetFiles($"{Application.dataPath}/Modules/{ident}/Main/Scripts", "*.cs", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(projPath, f).Replace('\\', '/')).ToArray();
            AssemblyBuilder builder = new AssemblyBuilder($"{outFolder}/{ident}.dll", scripts) { buildTarget = buildTarget };
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            builder.buildFinished += (path, messages) =>
            {
                foreach (CompilerMessage msg in messages)
                {
                    if (msg.type == CompilerMessageType.Error) Debug.LogError(msg.message);
                    else Debug.LogWarning(msg.message);
                }
                tcs.SetResult(!messages.Any(m => m.type == CompilerMessageType.Error));
            };
            // When Build() reports that the build did not start, an already finished false task is
            // returned, because only the buildFinished handler completes tcs.Task.
            if (!builder.Build())
            {
                Debug.LogError($"编译{ident}程序集失败");
                return Task.FromResult(false);
            }
            return tcs.Task;
        }
    }
}
