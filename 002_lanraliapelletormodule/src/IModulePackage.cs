/*
 * Resolves a module's resource file name to a local path for loading.
 */
namespace lanralia.pelletor.module {
    public interface IModulePackage {
        /// <summary>
        /// 获取模块资源文件的本地路径。用于完成模块对资源文件的加载
        /// </summary>
        string GetResourceFilePath(string moduleIdent, string resourceFileName);
    }
}
