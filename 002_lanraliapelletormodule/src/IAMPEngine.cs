/*
 * Contract to open a module instance by id under a parent with a pose and parameters, and to close
 * it by id.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace lanralia.pelletor.module {

    public interface IAMPEngine {
        //开启

        Task<bool> Open(string id, string moduleIdent, Transform parent, Vector3 pos, Vector3 rot, Vector3 scale, object para, UnityAction<string> closeCallback, object dao=null);
        //关闭
        Task<bool> Close(string id);
    }
}
