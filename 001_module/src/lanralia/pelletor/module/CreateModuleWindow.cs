/*
 * Editor window that scaffolds a new module from an identifier the user types. CreateGUI builds
 * the UI from a UXML asset and wires the create button to Create. Create runs IsValidIdent and
 * calls CreateModule only when it returns true. IsValidIdent checks the text locally with two
 * regular expressions and then asks the server whether the identifier is taken. CreateModule lays
 * out the folders, prefab, assembly definition, main class script and config asset under
 * Assets/Modules. The static Instance refers to the window from CreateGUI until OnDestroy.
 */
using System.IO;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using lanralia.pelletor.module.editor;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;

namespace lanralia.pelletor.module
{
    public class CreateModuleWindow : EditorWindow
    {
        /// <summary>
        /// Set to the window in CreateGUI and reset to null in OnDestroy, so it is non-null only
        /// while such a window exists.
        /// </summary>
        public static EditorWindow Instance = null;

        [MenuItem("ARMazPro/Create Module", false, 202)]
        public static void ShowCreateModuleWindow()
        {
            // GetWindow reuses an open CreateModuleWindow if there is one, and otherwise creates
            // it.
            CreateModuleWindow wnd = GetWindow<CreateModuleWindow>();
            wnd.titleContent = new GUIContent("CreateModule");
            // Equal minimum and maximum sizes fix the window at 450 by 350.
            wnd.minSize = new Vector2(450, 350);
            wnd.maxSize = new Vector2(450, 350);
        }

        public async void CreateGUI()
        {
            Instance = this;
            // Each editor window contains a root VisualElement object
            VisualElement root = rootVisualElement;
         
            // Import UXML
            var visualTree =
                AssetDatabase.LoadAssetAtPath<VisualTreeAsset>($"Assets/ARMaz/Module/ARMazModule.Engine/Editor/CreateModule/CreateModuleWindow.uxml");
            // The layout is looked up first under the project's Assets folder and, if it is absent
            // there, under the package path.
            if (visualTree == null)
            {
                visualTree =
                    AssetDatabase.LoadAssetAtPath<VisualTreeAsset>($"Packages/com.lanralia.armaz.module/Library/Engine/Editor/CreateModule/CreateModuleWindow.uxml");
            }

            VisualElement labelFromUXML = visualTree.Instantiate();
            root.Add(labelFromUXML);
            
            //Set customize value
            TextField ident = root.Q<TextField>("ident");
            
            Button createBtn = root.Q<Button>("create_module_btn");
            // The lambda reads ident.value at click time, so the text validated is whatever is
            // typed when the button is pressed, not the text at setup.
            createBtn.clicked += () => Create(ident.value);
            
            // The window is already built before the login check finishes; if the callback reports
            // no login, the window closes itself.
            await NetHelper.GetLoginState(true, (isLogin) => {
                if (!isLogin) {
                    Close();
                };
            });
            
        }

        /// <summary>
        /// Fire-and-forget click handler: validation awaits a server call, and the module is
        /// created only after every check passes.
        /// </summary>
        private async void Create(string ident)
        {
            if (await IsValidIdent(ident))
            {
                CreateModule(ident);
            }
        }

        /// <summary>
        /// 校验Ident是否合规
        /// </summary>
        /// <param name="ident"></param>
        /// <returns></returns>
        public async UniTask<bool> IsValidIdent(string ident)
        {
            // Null or empty input stops here with a dialog, before any pattern or server check.
            if (string.IsNullOrEmpty(ident))
            {
                EditorUtility.DisplayDialog("错误!", "请输入Module Id。", @"确定");
                return false;
            }

            // 域名不能以大小写字母、点号和数字之外的任何字符开头或结尾，并且不能以数字开头
            // 例如，不能以下划线、管道符号、井号等开头或结尾，也不能以数字开头
            // a.com.cn 用户自定义域名
            if (!Regex.IsMatch(ident, @"^(?!.*\.\.)(?=[A-Za-z0-9.]*\.[A-Za-z0-9.]*\.)[A-Za-z][A-Za-z0-9.]*[A-Za-z0-9]$"))
            {
                // The first pattern needs a leading letter and a final letter or digit, allows
                // only letters, digits and dots, forbids two dots in a row and needs at least two
                // dots: "a.com.cn" passes, while "a.com" (one dot) and "a..b.c" fail.
                EditorUtility.DisplayDialog("错误!", "输入Module Id不合法，请重新输入。", @"确定");
                return false; 
            }
            
            // 域名可以包含数字，但是不能连续出现多个，并且不能在结尾或非域名内容部分开头出现
            // (^\d+\.)：域名开头连续数字以点号分隔
            // (\.\d+$)：域名结尾连续数字 以点号分隔
            // (\.\d+\.)：域名内容部分开头连续数字
            if (Regex.IsMatch(ident, @"(^\d+\.)|(\.\d+$)|(\.\d+\.)"))
            {
                // The second pattern rejects any dot-separated part made only of digits, so
                // "a.123.b" and "a.b.12" fail here even though they pass the first pattern.
                EditorUtility.DisplayDialog("错误!", "输入Module Id不合法，请重新输入。", @"确定");
                return false; 
            }

            // The server is asked whether the identifier is free only after both local checks
            // pass.
            NetResponseCheckModuleIdent res = await NetHelper.RequestCheckIdent(ident);
            // Code 1 means the request succeeded. Data true then means the identifier is taken,
            // and false means it is free, which is the only path that returns true. Any other
            // code, or a null response, shows the error-code dialog.
            if (res?.code == 1)
            {
                if(res.data) EditorUtility.DisplayDialog("错误!", $@"""{ident}""已被使用，请重新输入。", @"确定");
                else
                {
                    return true;
                }
            } else
            {
                EditorUtility.DisplayDialog("错误!", $@"服务端请求异常，错误编码 {res?.code}！", @"确定");
            }

            return false;
        }
        
        private void CreateModule(string ident)
        {
            // 创建根目录
            string dirPath = $"{Application.dataPath}/Modules/{ident}";
            // A folder already present under Assets/Modules blocks creation even when the server
            // reported the identifier as free.
            if (Directory.Exists(dirPath))
            {
                EditorUtility.DisplayDialog("错误!", $@"""{ident}""已被使用，请重新输入。", @"确定");
                return;
            }
            else
            {
                Directory.CreateDirectory(dirPath);

                // 创建美术资产
                string resDirPath = $"{dirPath}/Main/Res";
                Directory.CreateDirectory(resDirPath);
                File.WriteAllText($"{resDirPath}/这里放所有美术资源.txt", "");
                // 创建Pfb
                string assetName = ident;
                // A temporary scene object carrying a ModuleHandle with the identifier is the
                // source for the prefab; it is destroyed once the prefab is saved.
                GameObject newGO = new GameObject(ident);
                ModuleHandle handle = newGO.AddComponent<ModuleHandle>();
                handle.ModuleIdent = ident;
                newGO.transform.position = Vector3.zero;
                newGO.transform.rotation = Quaternion.identity;
                newGO.name = ident;
            
                Directory.CreateDirectory($"{resDirPath}/Pfbs");
            
                string finalPrefabPath = $"Assets/Modules/{ident}/Main/Res/Pfbs/{assetName}.prefab";
                // GenerateUniqueAssetPath adds a suffix if the prefab path is already taken, so an
                // existing asset is not overwritten.
                string localPath = AssetDatabase.GenerateUniqueAssetPath(finalPrefabPath);
                PrefabUtility.SaveAsPrefabAsset(newGO, localPath);
                
                // Removes the temporary object from the open scene now that the prefab asset holds
                // its own copy.
                UnityEngine.Object.DestroyImmediate(newGO);
                
                // 创建脚本
                string srcDirPath = $"{dirPath}/Main/Scripts";
                Directory.CreateDirectory(srcDirPath);
                File.WriteAllText($"{srcDirPath}/这里放所有脚本文件.txt", "该文件夹中的程序集定义文件，请勿删除，非常重要。");
                // The assembly definition comes from a Resources text template; its MODULE_IDENT
                // and ROOT_NAMESPACE placeholders are replaced by the identifier.
                string asmdefContent = Resources.Load<TextAsset>("AssemblyDefinitionTemplate").text;
                asmdefContent = asmdefContent.Replace("MODULE_IDENT", ident);
                asmdefContent = asmdefContent.Replace("ROOT_NAMESPACE", ident);
                File.WriteAllText($"{srcDirPath}/{ident}.asmdef", asmdefContent);

                // 创建主类脚本
                string mainClass = Resources.Load<TextAsset>("MaimClassTemplate").text;

                mainClass= mainClass.Replace("NAMESPACE_KEY", ident);
                // Dots are not allowed in a C# class name, so they become underscores: "a.com.cn"
                // gives class a_com_cn in namespace a.com.cn, written to a_com_cn.cs.
                string className = ident.Replace(".", "_");
                mainClass = mainClass.Replace("CLASS_KEY", className);

                File.WriteAllText($"{srcDirPath}/{className}.cs", mainClass);
                
                // 创建模块配置文件
                var cfg = ScriptableObject.CreateInstance<ModuleConfigScriptableObject>();
                // The config asset records the same identifier, prefab name, namespace and class
                // name used for the generated files, so its inspector shows them later.
                cfg.Ident = ident;
                cfg.ModuleName = ident;
                cfg.PrefabName = assetName;
                cfg.Namespace = ident;
                cfg.ClassName = className;
                
                AssetDatabase.CreateAsset(cfg, $"Assets/Modules/{ident}/ModuleConfigAsset.asset");
                
                // Writes the new prefab and config asset to disk before the folder refresh below.
                AssetDatabase.SaveAssets();
                
                // 生成ModuleExt目录
                string extDir = $"{ModuleSettings.Instance.ModulesExtPath()}/{ident}";
                // A matching folder is also created under the path returned by
                // ModuleSettings.Instance.ModulesExtPath().
                Directory.CreateDirectory(extDir);
                
                // Refresh makes the editor import the folders and files written through System.IO,
                // including the script and the asmdef.
                AssetDatabase.Refresh();
                
                EditorUtility.DisplayDialog("提示!", $@"创建成功，{ident}存放在Assets/Modules文件夹下。", @"确定");

                // The window closes only on success; every failure path above leaves it open so
                // another identifier can be entered.
                Close();
            }
        }

        public void OnDestroy()
        {
            Instance = null;
        }
    }

}
