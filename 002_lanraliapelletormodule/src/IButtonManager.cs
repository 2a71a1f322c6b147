/*
 * Declares button event kinds and key codes, plus an async contract to start and stop broadcasting
 * button events.
 */
using Cysharp.Threading.Tasks;

namespace lanralia.pelletor.module {
    public enum ButtonEventType {
        Down,
        Up,
        Hold
    }

    /// <summary>
    /// Values start at 1, so the default value 0 names no key.
    /// </summary>
    public enum ButtonKeyCode {
        UpArrow = 1,
        DownArrow = 2,
        LeftArrow = 3,
        RightArrow = 4,
        Ok = 5,
        Return = 6,
        Enter = 7
    }

    public interface IButtonManager {
        /// <summary>
        /// 打开按钮事件广播
        /// </summary>
        UniTask OpenButtonBroadcast();

        /// <summary>
        /// 关闭按钮事件广播
        /// </summary>
        UniTask CloseButtonBroadcast();
    }
}
