// Stand-in for the AR host app's trigger manager (assembly ARMaz.Hotfix), which the runtime reaches by
// reflection (ReflectionCallTools): prints each call and keeps the trigger state the calls change.
using System;
using System.Collections.Generic;
using lanralia.pelletor.module;
using UnityEngine;
using UnityEngine.UI;

namespace ARMaz.Runtime.EventTigger
{
    public class TriggerManger
    {
        static readonly TriggerManger instance = new TriggerManger();
        public static TriggerManger Instance() => instance;

        public readonly HashSet<TriggerType> InitedTriggers = new();
        public readonly HashSet<TriggerType> PausedTriggers = new();
        public readonly HashSet<string> Colliders = new();
        public readonly HashSet<string> LoadedScenes = new();
        public readonly Dictionary<string, IPoiManager.PoiOpenType> OpenPois = new();
        /// <summary>Voice command -> phonogram.</summary>
        public readonly Dictionary<string, string> VoiceCommands = new();
        readonly Dictionary<string, string> poiIdByPid = new();
        public bool ButtonBroadcast { get; private set; }
        /// <summary>What a scanned QR code's text goes to while the scanner is open.</summary>
        public Action<string> QRCodeCallback { get; private set; }
        public RawImage QRCodeImage { get; private set; }

        static void Print(string call) => Debug.Log("TriggerManger." + call);

        /// <summary>The host records which point a module instance (pid) belongs to.</summary>
        public void RecordModulePoi(string pid, string poiId)
        {
            Print($"RecordModulePoi({pid}, {poiId})");
            poiIdByPid[pid] = poiId;
        }

        public string FindBPoiIdByPid(string pid)
        {
            Print($"FindBPoiIdByPid({pid})");
            return pid != null && poiIdByPid.TryGetValue(pid, out var id) ? id : null;
        }

        public void AsyncInitTrigger(TriggerType type) { Print($"AsyncInitTrigger({type})"); InitedTriggers.Add(type); }
        public void PauseTriggers(TriggerType type) { Print($"PauseTriggers({type})"); PausedTriggers.Add(type); }
        public void ResumeTrigger(TriggerType type) { Print($"ResumeTrigger({type})"); PausedTriggers.Remove(type); }
        public void AddCollider(string collId) { Print($"AddCollider({collId})"); Colliders.Add(collId); }
        public void RemoveCollider(string collId) { Print($"RemoveCollider({collId})"); Colliders.Remove(collId); }
        public void OpenButtonBroadcast() { Print("OpenButtonBroadcast()"); ButtonBroadcast = true; }
        public void CloseButtonBroadcast() { Print("CloseButtonBroadcast()"); ButtonBroadcast = false; }
        public void OpenPoi(string poiId, IPoiManager.PoiOpenType type) { Print($"OpenPoi({poiId}, {type})"); OpenPois[poiId] = type; }
        public void ClosePoi(string poiId) { Print($"ClosePoi({poiId})"); OpenPois.Remove(poiId); }
        public void LoadScene(string sceneId) { Print($"LoadScene({sceneId})"); LoadedScenes.Add(sceneId); }
        public void UnLoadScene(string sceneId) { Print($"UnLoadScene({sceneId})"); LoadedScenes.Remove(sceneId); }
        public void AddCommand(string cmd, string phonogram) { Print($"AddCommand({cmd}, {phonogram})"); VoiceCommands[cmd] = phonogram; }
        public void RemoveCommand(string cmd) { Print($"RemoveCommand({cmd})"); VoiceCommands.Remove(cmd); }

        public void OpenQRCode(Action<string> action, RawImage image)
        {
            Print($"OpenQRCode({(image != null ? image.name : "null")})");
            QRCodeCallback = action;
            QRCodeImage = image;
        }

        public void CloseQRCode()
        {
            Print("CloseQRCode()");
            QRCodeCallback = null;
            QRCodeImage = null;
        }
    }
}
