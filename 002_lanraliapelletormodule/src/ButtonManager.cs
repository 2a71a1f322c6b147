/*
 * Forwards each call to ReflectionCallTools.MethodCall under the method's own name via nameof, so
 * renaming a method changes the forwarded name.
 */
using Cysharp.Threading.Tasks;

namespace lanralia.pelletor.module
{

    public class ButtonManager : IButtonManager
    {
        public UniTask OpenButtonBroadcast()
        {
            return ReflectionCallTools.MethodCall(nameof(OpenButtonBroadcast));
        }

        //关闭按钮广播
        public UniTask CloseButtonBroadcast()
        {
            return ReflectionCallTools.MethodCall(nameof(CloseButtonBroadcast));
        }
    }

}
