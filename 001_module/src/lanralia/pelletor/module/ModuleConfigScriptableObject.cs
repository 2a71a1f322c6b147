/*
 * Serialized per-module settings asset. CreateModuleWindow fills in its identifier, names,
 * namespace and class name when a module is created, and ModuleConfigWindow is its custom
 * Inspector.
 */
using UnityEditor;
using UnityEngine;

namespace lanralia.pelletor.module
{
    [CreateAssetMenu(fileName="ModuleConfigAsset", menuName =  "ARMazModule/ModuleConfigAsset", order = 1)]
    public class ModuleConfigScriptableObject : ScriptableObject
    {
        public string Ident;
        public ModuleType ModuleType;
        public string ModuleName;
        public string Namespace;
        public string ClassName;
        public string PrefabName;
        public bool UseGesture;
        public int TemplateTypeIdent;
        [Multiline]
        public string Des;
        public Vector3 HandleOffset;
        public string ThumbnailPath;
    }

}
