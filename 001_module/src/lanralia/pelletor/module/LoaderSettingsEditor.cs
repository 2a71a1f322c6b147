/*
 * Adds two editor menu entries. The first is a checkable toggle that stores, in EditorPrefs under
 * ModuleSettings.LoadFromAssetBundle, whether modules load from AssetBundles. The second is a
 * command that reapplies bundle labels to all assets through BuildHelper.
 */
using UnityEditor;
using UnityEngine;

namespace lanralia.pelletor.module
{
    public class LoaderSettingsEditor : Editor
    {
        public const string LoadFromMenuLabel = "ARMaz/Development Kit/Load From AssetBundle";
        public const string RefreshAssetBundleLabel = "ARMaz/Development Kit/Refresh AssetBundle Label";
        
        [MenuItem(LoadFromMenuLabel)]
        public static void LoadModeSet()
        {
            var bChecked = Menu.GetChecked(LoadFromMenuLabel);
            bChecked = !bChecked;
            Menu.SetChecked(LoadFromMenuLabel, bChecked);
            EditorPrefs.SetBool(ModuleSettings.LoadFromAssetBundle, bChecked);
        }

        /// <summary>
        /// Validation method for the toggle: Unity calls it before showing the menu, so the check
        /// mark follows the stored preference, and returning true keeps the entry enabled.
        /// </summary>
        [MenuItem(LoadFromMenuLabel, true)]
        public static bool InitLoadModeSet()
        {
            var bChecked = EditorPrefs.GetBool(ModuleSettings.LoadFromAssetBundle);
            Menu.SetChecked(LoadFromMenuLabel, bChecked);
            return true;
        }
        
        [MenuItem(RefreshAssetBundleLabel)]
        public static void RefreshBundleLabel()
        {
            BuildHelper.SetAssetBundleLabelAll();
        }
    }
}
