/*
 * Keeps one observer callback per pid and delivers events to observers later, not inside the
 * sending call. SendEvent and SendEventTo add a (pid, event) pair to a locked queue, wait briefly
 * in scaled time on the player loop's Update pass, then drain the whole queue. A null pid goes to
 * every observer, and any other pid goes only to its own observer. Each drain empties everything
 * queued, so sends queued before a drain are all delivered by it, and the drains that follow find
 * the queue empty.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lanralia.pelletor.module
{

    //WF 事件管理器
    internal class EventManager : IEventManager
    {
        #region  自有

        const string TAG = "EventManager";

        /// <summary>
        /// Maps each pid to its single observer. RegisterObserver refuses null, empty or
        /// already-used pids, so replacing an observer needs UnRegisterObserver first.
        /// </summary>
        private Dictionary<string, Action<EventBase>> ObserverDict = new();

        public static readonly EventManager Instance = new EventManager();


        public bool RegisterObserver(string pid, Action<EventBase> observer)
        {
            if (string.IsNullOrEmpty(pid))
            {
                AMP.Logger.LogE(TAG, "消息观察注册失败，pid=NullOrEmpty");
                return false;
            }
            if (ObserverDict.ContainsKey(pid))
            {
                AMP.Logger.LogE(TAG, "消息观察注册失败，pid=" + pid + " 已被注册");
                return false;
            }
            ObserverDict[pid] = observer;
            return true;
        }

        public void UnRegisterObserver(string pid)
        {
            if (pid != null && ObserverDict.ContainsKey(pid))
            {
                ObserverDict.Remove(pid);
            }
        }

        private readonly Queue<(string, EventBase)> eventQueue = new Queue<(string, EventBase)>();

        public async void SendEvent(EventBase evt)
        {
            AMP.Logger.LogD(TAG, $"Event Triggered: {evt}");
            lock (eventQueue)
            {
                eventQueue.Enqueue((null, evt));
            }

            await UniTask.Delay(1, ignoreTimeScale: false, delayTiming: PlayerLoopTiming.Update);

            UpdateQueue();
        }

        public async void SendEventTo(string pid, EventBase evt)
        {
            lock (eventQueue)
            {
                eventQueue.Enqueue((pid, evt));
            }

            await UniTask.Delay(1, ignoreTimeScale: false, delayTiming: PlayerLoopTiming.Update);

            UpdateQueue();
        }

        private void UpdateQueue()
        {
            lock (eventQueue)
            {
                // The lock is re-entrant on one thread, so an event sent from inside an observer
                // is enqueued and picked up by this same loop.
                while (eventQueue.Count > 0)
                {
                    var item = eventQueue.Dequeue();

                    var topid = item.Item1;
                    var evt = item.Item2;

                    // A null pid means broadcast, including a null pid passed to SendEventTo.
                    if (topid == null)
                    {
                        AMP.Logger.LogD(TAG, $"[广播] Event Triggered: {evt}");

                        // Iterates a copy of the observers, so an observer may register or
                        // unregister during dispatch. An observer that throws is logged, and the
                        // rest still run.
                        foreach (var observer in ObserverDict.Values.ToList())
                        {
                            try
                            {
                                observer(evt);
                            }
                            catch (Exception e)
                            {
                                IUtils.LogE(TAG, $"Event Triggered: {evt} err +{e}");
                            }
                        }
                        continue;
                    }
                    else
                    {
                        AMP.Logger.LogD(TAG, $"[定向] Event Triggered: toPid:{topid} evt:{evt}");

                        // A targeted event for a pid with no observer is dropped after the debug
                        // log.
                        if (ObserverDict.TryGetValue(topid, out var observer))
                        {
                            try
                            {
                                observer(evt);
                            }
                            catch (Exception e)
                            {
                                IUtils.LogE(TAG, $"Event Triggered: {evt} err {e}");
                            }
                        }
                        continue;
                    }
                }

            }

        }

        #endregion

    }

}
