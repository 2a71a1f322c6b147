// Stands in for UnityEditor.EditorUtility: dialogs and file panels print to the console and take their answers
// from UnityEditor.StandIn.Dialogs (queued by the shell's "answer" command or by tests); progress bars print.
using System;
using System.Collections.Concurrent;
using UnityEditor.StandIn;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static partial class EditorUtility
    {
        // Answers "no", "cancel", "false" or the cancel button's text press cancel; anything else, or no queued
        // answer, presses OK.
        public static bool DisplayDialog(string title, string message, string ok, string cancel = "")
        {
            string answer = Dialogs.Next("Dialog", title, message);
            bool yes = answer == null || !(answer.Equals(cancel, StringComparison.OrdinalIgnoreCase) ||
                answer.Equals("no", StringComparison.OrdinalIgnoreCase) || answer.Equals("cancel", StringComparison.OrdinalIgnoreCase) ||
                answer.Equals("false", StringComparison.OrdinalIgnoreCase));
            Console.WriteLine($"[Dialog] -> {(yes ? ok : cancel)}");
            return yes;
        }

        public static string OpenFilePanel(string title, string directory, string extension) => Dialogs.Next("FilePanel", title, $"{directory} ({extension})") ?? "";

        public static string OpenFolderPanel(string title, string folder, string defaultName) => Dialogs.Next("FolderPanel", title, folder) ?? "";

        public static void DisplayProgressBar(string title, string info, float progress) => Console.WriteLine($"[Progress] {title} {info} {progress:P0}");

        public static void ClearProgressBar() => Console.WriteLine("[Progress] clear");

        public static void SetDirty(Object target) => AssetDatabase.SetDirty(target);

        public static bool IsPersistent(Object target) => AssetDatabase.Contains(target);
    }
}

namespace UnityEditor.StandIn
{
    // The answers the user would give, in order, to the next dialogs and file/folder panels.
    public static class Dialogs
    {
        static readonly ConcurrentQueue<string> s_Answers = new();

        // Raised with (title, message) whenever a dialog or panel is shown.
        public static event Action<string, string> Shown;

        public static void Enqueue(string answer) => s_Answers.Enqueue(answer);

        public static void Clear() => s_Answers.Clear();

        internal static string Next(string kind, string title, string message)
        {
            Console.WriteLine($"[{kind}] {title}: {message}");
            Shown?.Invoke(title, message);
            return s_Answers.TryDequeue(out string a) ? a : null;
        }
    }
}
