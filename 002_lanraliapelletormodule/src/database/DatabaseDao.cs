/*
 * Abstract read access to a loaded SpaceConfig. Subclasses answer POI, scene, plan, language and
 * file-path lookups, while the base only keeps the config passed to its constructor.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace lanralia.pelletor.module.database
{
    public abstract class DatabaseDao 
    {
        /// <summary>
        /// Set once in the constructor and never reassigned.
        /// </summary>
        public readonly SpaceConfig SpaceConfig;
        public abstract Poi GetPoi(string poiId);
        public abstract Scene GetScene(string sceneId);

        public abstract List<Poi> GetPoisInScene(string sceneId);

        /// <summary>
        /// 通过fileid获取文件路径
        /// </summary>
        public abstract string GetResourceFilePath(string resourceId,bool isUrl = false);

        /// <summary>
        /// 获取当前语言
        /// </summary>
        public abstract string GetLang();

        public abstract Plan GetCurrentPlan();
        
        public DatabaseDao(SpaceConfig spaceConfig)
        {
            this.SpaceConfig = spaceConfig;
        }
    }
}
