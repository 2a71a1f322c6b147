// Stands in for UnityEditor.SceneManagement (EditorSceneManager.sceneClosed, PrefabStageUtility: no prefab is ever
// open in a prefab stage here) and gives UnityEditor.StandIn.Scenes.NewScene for the shell's "newscene".
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEditor.SceneManagement
{
    public delegate void SceneClosedCallback(Scene scene);

    public static class EditorSceneManager
    {
        public static event SceneClosedCallback sceneClosed;
        internal static void RaiseSceneClosed(Scene scene) => sceneClosed?.Invoke(scene);
    }

    public class PrefabStage
    {
        public string assetPath { get; }
    }

    public static class PrefabStageUtility
    {
        public static PrefabStage GetCurrentPrefabStage() => null;
    }
}

namespace UnityEditor.StandIn
{
    public static class Scenes
    {
        // Closes the open scene (raising EditorSceneManager.sceneClosed) and opens an empty one.
        public static void NewScene()
        {
            SceneManagement.EditorSceneManager.RaiseSceneClosed(SceneManager.GetActiveScene());
            StandInScene.Reset();
        }
    }
}
