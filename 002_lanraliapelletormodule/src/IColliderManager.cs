/*
 * Async contract to add or remove a collider identified by string id.
 */
using Cysharp.Threading.Tasks;

namespace lanralia.pelletor.module {
    public interface IColliderManager {
        //添加碰撞体
        UniTask AddCollider(string collId);

        //移除碰撞体
        UniTask RemoveCollider(string collId);
    }
}
