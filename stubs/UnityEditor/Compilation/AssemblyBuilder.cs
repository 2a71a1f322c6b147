// Stands in for UnityEditor.Compilation.AssemblyBuilder: compiles C# scripts with Roslyn into a dll and a portable
// pdb beside it, referencing the assemblies loaded in this process. Build() returns at once; the compile runs on
// the thread pool and buildFinished is raised on the editor's main thread (UnityEngine.StandIn.MainThread).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using UnityEngine.StandIn;

namespace UnityEditor.Compilation
{
    public enum AssemblyBuilderStatus { NotStarted, IsCompiling, Finished }

    public enum CompilerMessageType { Error, Warning }

    public struct CompilerMessage
    {
        public string message;
        public string file;
        public int line;
        public int column;
        public CompilerMessageType type;
    }

    public class AssemblyBuilder
    {
        public string[] scriptPaths { get; }
        public string assemblyPath { get; }
        public string[] additionalReferences { get; set; } = Array.Empty<string>();
        public BuildTarget buildTarget { get; set; }
        public AssemblyBuilderStatus status { get; private set; }

        public event Action<string> buildStarted;
        public event Action<string, CompilerMessage[]> buildFinished;

        public AssemblyBuilder(string assemblyPath, params string[] scriptPaths)
        {
            this.assemblyPath = assemblyPath;
            this.scriptPaths = scriptPaths;
        }

        public bool Build()
        {
            if (status == AssemblyBuilderStatus.IsCompiling) return false;
            status = AssemblyBuilderStatus.IsCompiling;
            buildStarted?.Invoke(assemblyPath);
            Task.Run(Compile).ContinueWith(t =>
            {
                CompilerMessage[] messages = t.IsFaulted
                    ? new[] { new CompilerMessage { message = t.Exception.InnerException.Message, type = CompilerMessageType.Error } }
                    : t.Result;
                MainThread.Post(() => { status = AssemblyBuilderStatus.Finished; buildFinished?.Invoke(assemblyPath, messages); });
            });
            return true;
        }

        /// <summary>
        /// Only these platform symbols are defined, and any target not listed is treated as Linux;
        /// Unity also defines UNITY_EDITOR, version symbols and many others.
        /// </summary>
        string[] Defines() => buildTarget switch
        {
            BuildTarget.Android => new[] { "UNITY_ANDROID" },
            BuildTarget.iOS => new[] { "UNITY_IOS" },
            BuildTarget.StandaloneOSX => new[] { "UNITY_STANDALONE", "UNITY_STANDALONE_OSX" },
            BuildTarget.StandaloneWindows or BuildTarget.StandaloneWindows64 => new[] { "UNITY_STANDALONE", "UNITY_STANDALONE_WIN" },
            _ => new[] { "UNITY_STANDALONE", "UNITY_STANDALONE_LINUX" },
        };

        // The loaded assemblies that have a file, then the framework's own System.*, netstandard and mscorlib.
        IEnumerable<MetadataReference> References(string self)
        {
            string dir = RuntimeEnvironment.GetRuntimeDirectory();
            // The references are whatever assemblies this process has loaded plus the runtime's
            // framework files, not the engine and project assemblies that Unity chooses for the
            // build target.
            IEnumerable<string> files = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "").Select(a => a.Location)
                .Concat(Directory.GetFiles(dir, "System.*.dll")).Concat(new[] { "netstandard.dll", "mscorlib.dll" }.Select(f => Path.Combine(dir, f)))
                .Concat(additionalReferences.Select(StandInPaths.Resolve));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { self };
            foreach (string f in files)
                if (File.Exists(f) && seen.Add(Path.GetFileNameWithoutExtension(f)))
                    yield return MetadataReference.CreateFromFile(f);
        }

        CompilerMessage[] Compile()
        {
            string dll = StandInPaths.Resolve(assemblyPath), pdb = Path.ChangeExtension(dll, ".pdb");
            string name = Path.GetFileNameWithoutExtension(dll);
            var parse = new CSharpParseOptions(LanguageVersion.Latest, preprocessorSymbols: Defines());
            var trees = scriptPaths.Select(p => CSharpSyntaxTree.ParseText(SourceText.From(File.ReadAllText(StandInPaths.Resolve(p)), Encoding.UTF8), parse, p));
            var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug)
                .WithSpecificDiagnosticOptions(new Dictionary<string, ReportDiagnostic> { ["CS1701"] = ReportDiagnostic.Suppress, ["CS1702"] = ReportDiagnostic.Suppress });
            CSharpCompilation compilation = CSharpCompilation.Create(name, trees, References(name), options);
            using var dllStream = new MemoryStream();
            using var pdbStream = new MemoryStream();
            EmitResult result = compilation.Emit(dllStream, pdbStream, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb, pdbFilePath: pdb));
            if (result.Success)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dll)));
                File.WriteAllBytes(dll, dllStream.ToArray());
                File.WriteAllBytes(pdb, pdbStream.ToArray());
            }
            return result.Diagnostics.Where(d => d.Severity >= DiagnosticSeverity.Warning && !d.IsSuppressed).Select(d =>
            {
                FileLinePositionSpan span = d.Location.GetLineSpan();
                return new CompilerMessage
                {
                    message = d.ToString(), file = span.Path ?? "", line = span.StartLinePosition.Line + 1, column = span.StartLinePosition.Character + 1,
                    type = d.Severity == DiagnosticSeverity.Error ? CompilerMessageType.Error : CompilerMessageType.Warning,
                };
            }).ToArray();
        }
    }
}
