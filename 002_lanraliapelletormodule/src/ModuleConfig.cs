/*
 * Serializable description of one module: its identity, the namespace and class name used to find
 * its main type, its prefab, gesture and platform settings, and static helpers that build its
 * installed file names from the module ident.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace lanralia.pelletor.module
{
    [Serializable]
    public class ModuleConfig
    {
        public string Ident;
        public ModuleType ModuleType;
        public string ModuleName;
        public string Namespace;
        public string ClassName;
        public string PrefabName;
        public bool UseGesture;
        public int TemplateTypeIdent;
        public string Des;
        public string Platform;
        public Vector3 HandleOffset;
        public string BuildTime;
        public string Author;

        public override string ToString()
        {
            return Ident + "_" + ModuleName;
        }

        //mod安装文件名
        public static string ModuleBundleFileName(string moduleIdent)
        {
            // Idents are lowercased, so "Demo" gives module_assetbundle_demo,
            // module_assembly_demo.dll and module_assembly_demo.pdb. A null ident throws.
            return $"module_assetbundle_{moduleIdent.ToLower()}";
        }

        public static string ModuleAssemblyFileName(string moduleIdent)
        {
            return $"module_assembly_{moduleIdent.ToLower()}.dll";
        }

        public static string ModulePDBFileName(string moduleIdent)
        {
            return $"module_assembly_{moduleIdent.ToLower()}.pdb";
        }

        public static string ModuleConfigFileName()
        {
            return "module_config.txt";
        }


    }
}
