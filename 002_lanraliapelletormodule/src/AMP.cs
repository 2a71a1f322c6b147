/*
 * Gives the module one static place to reach its shared services, each exposed as a read-only
 * property over a private static field. The nested Env class holds process-wide settings: a
 * language index, a model string and the AR camera. The nested Logger class sends tagged messages
 * to the Unity console.
 */
using UnityEngine;

namespace lanralia.pelletor.module
{
public static class AMP
{
    public const string Version = "2.0.0-alpha";
    private static IModulePackage _ModulePackage;
    /// <summary>
    /// Each property only reads its private static field, so outside code cannot swap a service. A
    /// field left unassigned reads as null.
    /// </summary>
    public static IModulePackage ModulePackage => _ModulePackage;

    private static IResourceLoader _ResourceLoader;
    public static IResourceLoader ResourceLoader => _ResourceLoader;
    private static IEventManager _EventManager;
    public static IEventManager EventManager => _EventManager;
    private static IAMPEngine _AMPEngine;
    public static IAMPEngine AMPEngine => _AMPEngine;
    private static IButtonManager _ButtonManager;
    public static IButtonManager ButtonManager => _ButtonManager;
    private static IColliderManager _ColliderManager;
    public static IColliderManager ColliderManager => _ColliderManager;
    private static IImageRecognitionManger _ImageRecognitionManger;
    public static IImageRecognitionManger ImageRecognitionManger => _ImageRecognitionManger;
    private static INFCRecognitionManger _NFCRecognitionManger;
    public static INFCRecognitionManger NFCRecognitionManger => _NFCRecognitionManger;
    private static IPoiManager _PoiManager;
    public static IPoiManager PoiManager => _PoiManager;
    private static ISceneManager _SceneManager;
    /// <summary>
    /// The scene manager is exposed under the name SceneManagerManager.
    /// </summary>
    public static ISceneManager SceneManagerManager => _SceneManager;
    private static IQRCodeManger _QRCodeManger;
    public static IQRCodeManger QRCodeManger => _QRCodeManger;
    private static IVoiceCmdTrigger _VoiceCmdTrigger;
    public static IVoiceCmdTrigger VoiceCmdTrigger => _VoiceCmdTrigger;
    
    public static class Env
    {
        /// <summary>
        /// Public and mutable. Any code can change it, and it starts at 0.
        /// </summary>
        public static int Language  = 0;
        public static string EvnModel;
        /// <summary>
        /// Re-reads Camera.main on every access, so it follows whichever enabled camera is tagged
        /// MainCamera at that moment. It is null when there is none.
        /// </summary>
        public static Camera ARCamera => Camera.main;
    }

    public static class Logger
    {
        private const string ArmazTag="ArmazUnity=====>";
        private const string Separator = "   ";

        /// <summary>
        /// Example: LogD("Net", "up") prints "ArmazUnity=====&gt;   Net   up". The same format is
        /// used at error and warning level.
        /// </summary>
        public static void LogD(string TAG, string msg)
        {
            Debug.Log(ArmazTag+Separator+TAG+Separator+msg);
        }

        public static void LogE(string TAG, string msg)
        {
            Debug.LogError(ArmazTag+Separator+TAG+Separator+msg);
        }

        public static void LogW(string TAG, string msg)
        {
            Debug.LogWarning(ArmazTag+Separator+TAG+Separator+msg);
        }
    }
}

}
