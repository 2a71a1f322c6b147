/*
 * Module upload body sent as JSON by NetHelper.UpdateModuleData. The two setters translate editor
 * values into the portal's text codes, so programType and contentFormat can be filled from a
 * ModuleType and a numeric type code instead of being written directly.
 */
namespace lanralia.pelletor.module.editor
{
    public class NetRequestUploadModuleFile
    {
        public string projectCode;

        public string programName;

        //    项目编码
        public string programCode;

        //    内容格式
        public string contentFormat;

        //    节目类型
        public string programType;

        //    引擎程序文件信息
        public NetModuleFileInfo programFile;

        //    主机端程序文件信息
        public NetModuleFileInfo windowsProgramFile;

        //    缩略图文件信息
        public NetModuleFileInfo thumbnailFile;

        /// <summary>
        /// Template and Story modules both map to TEMPLATE. Any other ModuleType value
        /// leaves programType unchanged.
        /// </summary>
        public void SetProgramType(ModuleType moduleType)
        {
            switch (moduleType)
            {
                case ModuleType.Template:
                    programType = "TEMPLATE";
                    break;
                case ModuleType.Story:
                    programType = "TEMPLATE";
                    break;
                // Custom is the only value mapped to PERSONAL.
                case ModuleType.Custom:
                    programType = "PERSONAL";
                    break;
            }
        }

        /// <summary>
        /// Only the seven listed codes get their own format; any other code, such as 70, becomes
        /// THIRD_RESOURCE, so this setter always assigns a value.
        /// </summary>
        public void SetContentFormat(int typeIdent)
        {
            switch (typeIdent)
            {
                case 65:
                    contentFormat = "GUIDE";
                    break;
                case 66:
                    contentFormat = "TEXT";
                    break;
                case 67:
                    contentFormat = "VIDEO";
                    break;
                case 68:
                    contentFormat = "PICTURE";
                    break;
                case 69:
                    contentFormat = "MODEL";
                    break;
                case 72:
                    contentFormat = "AUDIO";
                    break;
                case 101:
                    contentFormat = "STORY_ENGINE";
                    break;
                default:
                    contentFormat = "THIRD_RESOURCE";
                    break;
            }
        }
    }
}
