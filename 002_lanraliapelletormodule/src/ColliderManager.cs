/*
 * Passes AddCollider and RemoveCollider, with the collider id, to ReflectionCallTools.MethodCall
 * under their own names via nameof, so renaming either method changes what is forwarded.
 */
using Cysharp.Threading.Tasks;

namespace lanralia.pelletor.module
{
    public class ColliderManager : IColliderManager
    {
        public UniTask AddCollider(string collId)
        {
            return ReflectionCallTools.MethodCall(nameof(AddCollider), collId);
        }

        //移除物理碰撞体触发器
        public UniTask RemoveCollider(string collId)
        {
            return ReflectionCallTools.MethodCall(nameof(RemoveCollider), collId);
        }
    }
}
