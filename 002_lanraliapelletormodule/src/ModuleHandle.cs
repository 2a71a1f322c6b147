/*
 * Marker on a module prefab holding a hand offset and a ModuleIdent that Unity does not serialize.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
namespace lanralia.pelletor.module
{
    /// <summary>
    /// 仅挂在Module的预制件上，用于显示投影手。
    /// </summary>
    public class ModuleHandle:MonoBehaviour
    {
        [NonSerialized]
        public string ModuleIdent;

        /// <summary>
        /// 本脚本应保持在预制件上，不能通过public向外暴露
        /// </summary>
        public Vector3 HandleOffset = new Vector3(0,0, 0);
    }
}
