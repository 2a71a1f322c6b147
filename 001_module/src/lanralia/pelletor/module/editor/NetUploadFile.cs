/*
 * File URL reply; GetFileId cuts an id out of fileId.
 */
namespace lanralia.pelletor.module.editor
{
    using System;

    public class NetFileURL : NetResponseBase
    {
        //    文件下载链接
        public string fileUrl;

        //    文件id
        public string fileId;

        public string GetFileId()
        {
            // Takes the 36 characters right after the last slash and needs at least that many; for
            // example, dir/ followed by 40 characters yields the first 36 of them.
            const int size = 36 + 1; //从右边id起始的36个字符串时文件id。
            var indexOf = fileId.LastIndexOf('/');
            if (indexOf == -1 || indexOf + size > fileId.Length)
            {
                return String.Empty;
            }
            return fileId.Substring(indexOf + 1, 36);
        }
    }

    public class NetResponseFileURL : NetResponseBase
    {
        public NetFileURL data;
    }
}
