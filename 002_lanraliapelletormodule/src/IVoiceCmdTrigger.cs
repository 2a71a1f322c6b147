/*
 * Async contract to add voice commands with a phonogram, remove them, and pause or resume voice
 * triggering.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using lanralia.pelletor.module;
namespace lanralia.pelletor.module {
    public interface IVoiceCmdTrigger {

        UniTask AddCommand(string cmd, string phonogram);

        UniTask RemoveCommand(string cmd);

        UniTask PauseVoiceTriggers();

        UniTask ResumeVoiceTrigger();
    }
}
