// Stand-in for Unity's MonoBehaviour and its coroutines: each step runs on the main thread; yielding an
// AsyncOperation waits for it, yielding an IEnumerator runs it nested, anything else waits for the next pump.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_owner;
    }

    public partial class MonoBehaviour : Behaviour
    {
        readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this };
            co.m_stack.Push(routine);
            lock (m_coroutines) m_coroutines.Add(co);
            Step(co);
            return co;
        }


        static void Step(Coroutine co)
        {
            while (true)
            {
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) return;
                var top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; co.m_stack.Clear(); }
                if (!more)
                {
                    if (co.m_stack.Count > 0) co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { lock (co.m_owner.m_coroutines) co.m_owner.m_coroutines.Remove(co); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case AsyncOperation op:
                        op.Task.ContinueWith(_ => MainThread.Post(() => Step(co)));
                        return;
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    // A yielded Coroutine or other YieldInstruction lands here and waits one pump
                    // only, whereas Unity waits until a yielded coroutine finishes.
                    default:
                        MainThread.Defer(() => Step(co));
                        return;
                }
            }
        }
    }
}
