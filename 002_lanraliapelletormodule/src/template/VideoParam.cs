/*
 * Holds a single public string field, VideoPath, and has no behavior.
 */
using UnityEngine;

namespace lanralia.pelletor.module.template
{
    public class VideoParam
    {
        public string VideoPath;
    }
}
