/*
 * Contract for sending EventBase messages broadly or to one module id, with observers registered
 * and removed by id.
 */
using System;

namespace lanralia.pelletor.module {
    public interface IEventManager {
        // 发送（派发）信息
        void SendEvent(EventBase evt);

        // 将信息发送到指定id的模块中
        void SendEventTo(string pid, EventBase evt);

        // 注册观察者
        bool RegisterObserver(string pid, Action<EventBase> observer);

        // 取消注册
        void UnRegisterObserver(string pid);

    }
}
