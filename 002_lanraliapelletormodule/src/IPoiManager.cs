/*
 * Async contract to open and close pois by id, in SLAM mode by default, plus a pid-to-poi-id
 * lookup.
 */
using Cysharp.Threading.Tasks;
namespace lanralia.pelletor.module {

    public interface IPoiManager {
        public enum PoiOpenType {
            SLAM,
            SCENE
        }

        UniTask OpenPoi(string poiId, PoiOpenType type = PoiOpenType.SLAM);

        UniTask ClosePoi(string poiId);

        //获取PoiId
        string GetPoiIdFromPid(string pid);
    }
}
