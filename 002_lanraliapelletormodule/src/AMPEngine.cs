/*
 * Forwards IAMPEngine's Open and Close to the static ModuleEngine with every argument unchanged,
 * awaiting it and returning its bool, so this class keeps no state of its own.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace lanralia.pelletor.module
{
    public class AMPEngine : IAMPEngine
    {
        public async System.Threading.Tasks.Task<bool> Close(string id)
        {
            return await ModuleEngine.Close(id);
        }

        public async System.Threading.Tasks.Task<bool> Open(string id, string moduleIdent, Transform parent, Vector3 pos, Vector3 rot, Vector3 scale, object para, UnityAction<string> closeCallback, object dao)
        {
            return await ModuleEngine.Open(id, moduleIdent, parent, pos, rot, scale, para, closeCallback, dao);
        }
    }

}
