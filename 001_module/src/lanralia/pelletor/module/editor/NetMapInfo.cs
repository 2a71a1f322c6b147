/*
 * Describes a downloadable map file; NetDataDownload names the local copy after the last segment
 * of fileUrl.
 */
namespace lanralia.pelletor.module.editor
{
    using System.IO;
    using UnityEngine;

    [SerializeField]
    public class NetMapInfo
    {
        public string fileId;
        public string fileName;
        public string fileType;
        public string fileSize;
        public string fileUrl;

        public string GetFileName()
        {
            return Path.GetFileName(fileUrl);
        }
    }
}
