/*
 * Forwards Poi open and close to ReflectionCallTools.MethodCall under their own names via nameof,
 * and maps a pid to a Poi id through MethodCallBack with FindBPoiIdByPid.
 */
using Cysharp.Threading.Tasks;
using lanralia.areditor.runtime;
using UnityEngine;

namespace lanralia.pelletor.module
{
    public class PoiManager : IPoiManager
    {
        public UniTask OpenPoi(string poiId, IPoiManager.PoiOpenType type)
        {
            return ReflectionCallTools.MethodCall(nameof(OpenPoi), poiId, type);
        }

        public UniTask ClosePoi(string poiId)
        {
            return ReflectionCallTools.MethodCall(nameof(ClosePoi), poiId);
        }

        public string GetPoiIdFromPid(string pid)
        {
            var res = ReflectionCallTools.MethodCallBack("FindBPoiIdByPid", pid);
            // Any result that is not a string, null included, yields null.
            if(res is string id)
            {
                return id;
            }
            return null;
        }
    }

}
