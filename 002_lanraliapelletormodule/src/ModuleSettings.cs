/*
 * Singleton settings that derive the module data folders from one root directory. In the editor
 * the root defaults to an ARMazModuleData folder beside the project's Assets folder; on devices it
 * sits under the persistent data path. SetModulesRootPath can replace that default. The path
 * methods append a fixed subfolder to whichever root is current at the time of each call.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace lanralia.pelletor.module
{
/// <summary>
/// 模块包设置
/// </summary>
public class ModuleSettings : IModulePackage
{
    private static ModuleSettings s_instance;

    /// <summary>
    /// 加载资源包为AssetBundle格式
    /// </summary>
    public const string LoadFromAssetBundle = "LOAD_FROM_ASSET_BUNDLE ";

    private static string s_modulesRootPath;

    /// <summary>
    /// Created lazily on first access. The root override is static, so every instance sees the same
    /// value.
    /// </summary>
    public static ModuleSettings Instance
    {
        get
        {
            if(s_instance ==null)
            {
                s_instance = new ModuleSettings();
            }

            return s_instance;
        }
    }

    public string PlatformIdentFile()
    {
        //平台标识文件
        return "PlatformIdentFile.txt";
    }

    private string ModulesRootPath
    {
        get
        {
            // A null or empty override falls back to the default; for example, an editor dataPath
            // of /proj/Assets gives /proj/ARMazModuleData.
            if (string.IsNullOrEmpty(s_modulesRootPath))
            {
                if(Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
                {
                    return Application.dataPath.Replace("Assets", "ARMazModuleData");
                }
                else
                {
                    return Application.persistentDataPath + "/ARMazModuleData";
                }
   
            }
            else
            {
                return s_modulesRootPath;
            }
        }
    }


    public string ModulesPath() 
    {
        //模块解压出来的存放路径
        return ModulesRootPath + "/Modules";
    }


    public string ModulePackagePath()
    {
        //模块Ab资源包存放路径
        return ModulesRootPath + "/Packages";
    }

    public string ExtendConfigPath()
    {
        //扩展配置存放路径
        return ModulesRootPath + "/ExtendConfig";
    }

    /// <summary>
    /// Unlike the other paths, this one is always built from the project data path and does not
    /// follow the override.
    /// </summary>
    public string PointCloudMapPath()
    {
        //点云地图存放路径
        return Application.dataPath.Replace("Assets", "ARMazModuleData/PointMapData");
    }
    
    public string ModulesExtPath()
    {
        //模块附属文件存放路径
        return ModulesRootPath + "/ModuleExt";
    }

    /// <summary>
    /// Takes effect on the next path call. Passing null or an empty string restores the default
    /// root.
    /// </summary>
    public void SetModulesRootPath(string modulesPath)
    {
        s_modulesRootPath = modulesPath;
    }

    public string GetResourceFilePath(string moduleIdent, string resourceFileName)
    {
        // Forwards both arguments unchanged to ModulePackageManager.GetModuleResourceFilePath.
        return ModulePackageManager.GetModuleResourceFilePath(moduleIdent, resourceFileName);
    }
}

}
