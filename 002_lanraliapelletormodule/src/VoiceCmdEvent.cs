/*
 * Event carrying a voice command string and its VoicePY text. ToString prints both beside the
 * event id.
 */
using UnityEngine;

namespace lanralia.pelletor.module
{
    public class VoiceCmdEvent :EventBase
    {
        public string VoiceCmd;
        public string VoicePY;
        
        public override string ToString()
        {
            return "VoiceCmdEvent EventId:"+EventId +" VoiceCmd:"+VoiceCmd +" VoicePY:"+VoicePY;
        }
    }
}
