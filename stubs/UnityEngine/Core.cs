// Stand-in for Unity's Debug (console with [Log]/[Warning]/[Error] prefixes), Application, RuntimePlatform, Time
// and the serialization/inspector attributes the code uses.
using System;
using System.Diagnostics;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        static void Write(LogType type, string msg)
        {
            var prefix = type == LogType.Log ? "[Log] " : type == LogType.Warning ? "[Warning] " : "[Error] ";
            Console.WriteLine(prefix + msg);
            LogCapture.Raise(type, msg);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static partial class Application
    {
        public static RuntimePlatform platform => StandInPaths.Platform;
        static bool isEditor => platform == RuntimePlatform.LinuxEditor || platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor;
        /// <summary>
        /// Always project/Assets; a Unity player build points dataPath at its own data folder.
        /// </summary>
        public static string dataPath => StandInPaths.ProjectPath.Replace('\\', '/') + "/Assets";
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        /// <summary>
        /// Unity instead uses a per-user folder chosen by platform.
        /// </summary>
        public static string persistentDataPath => StandInPaths.ProjectPath.Replace('\\', '/') + (isEditor ? "/Library/PersistentData" : "/PersistentData");
    }

    public static partial class Time
    {
        static readonly DateTime s_start = Process.GetCurrentProcess().StartTime;
        /// <summary>
        /// Wall-clock seconds since process start, read live; Unity's Time.time stays fixed within
        /// a frame and follows timeScale.
        /// </summary>
        public static float time => (float)(DateTime.Now - s_start).TotalSeconds;
    }

    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public class MultilineAttribute : Attribute
    {
        public readonly int lines;
        public MultilineAttribute() : this(3) { }
        public MultilineAttribute(int lines) { this.lines = lines; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }
}
