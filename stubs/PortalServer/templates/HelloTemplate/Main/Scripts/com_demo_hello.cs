using lanralia.pelletor.module;
using lanralia.pelletor.module.database;
using UnityEngine;
using UnityEngine.Events;

namespace com.demo.hello
{
    public class com_demo_hello : MonoBehaviour
    {
        public UnityAction RequestExit;
        public DatabaseDao DatabaseDao;
        public string Ident;
        public string Pid;
        public UnityAction<int, object> SendEvent;
        public UnityAction<int, object> SendEventToStory;

        public void OnEnter(object param)
        {
            Debug.Log("Hello from " + Ident);
        }

        public void OnExit()
        {
        }

        public void OnEvent(EventBase evt)
        {
        }
    }
}
