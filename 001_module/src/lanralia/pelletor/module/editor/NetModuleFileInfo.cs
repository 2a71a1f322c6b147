/*
 * Describes one uploaded file inside the module upload request; its field names become the JSON
 * keys sent to the portal.
 */
namespace lanralia.pelletor.module.editor
{
    public class NetModuleFileInfo
    {
        public string businessId;

        public string fileId;

        //    文件md5
        public string fileMd5;

        //    文件名称
        public string fileName;

        //    文件大小
        public long fileSize;

        //    存储路径
        public string fileUrl;

        //    文件类型
        public string fileType;
    }
}
