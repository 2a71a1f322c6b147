/*
 * Runs a two-step editor sign-in. The credentials first fetch the account's organisations, then a
 * token is requested for one of them: the organisation the user picks, the only one when there is
 * one, or an empty code when the response code is 99999. A successful sign-in stores the user name
 * and token in EditorPrefs, and CheckeLoginState reads both whenever the window opens to decide
 * which panel to show. Three panels share the window, and SwitchVE shows one at a time.
 * m_NetOrgInfoData carries the organisation list from the login click to the picker button.
 * Signing out drops the token and closes three other module windows.
 */
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using lanralia.pelletor.module.editor;
using System.Linq;
using lanralia.pelletor.module;

/// <summary>
/// 账号登录面板
/// </summary>
public class AccountLogin : EditorWindow
{
    private TextField m_UserName;
    private TextField m_Password;
    private Button m_LoginBtn;
    private VisualElement m_LoginVE;

    private DropdownField m_Organization;
    private Button m_SeleBtn;
    private VisualElement m_SeleOrgVE;

    private Label m_LoginContent;
    private Button m_ExitBtn;
    private VisualElement m_LoginStateVE;

    /// <summary>
    /// Set only when the first step returns code 1, and before the picker panel is shown.
    /// OnSeleOrgBtn searches it by name, and sign-out resets it to null.
    /// </summary>
    private NetResponseOrgInfo m_NetOrgInfoData;

    [MenuItem("ARMazPro/Account", false, 201)]
    public static void ShowWindow() 
    {
        AccountLogin wnd = GetWindow<AccountLogin>();
        wnd.titleContent = new GUIContent("AccountLogin");
    }

    public void CreateGUI()
    {
        VisualElement root = rootVisualElement;
        // Tries the project Assets path first and falls back to the package path, so either
        // install location finds the UXML.
        VisualTreeAsset visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Assets/ARMaz/Module/ARMazModule.Engine/Editor/AccountLogin/AccountLogin.uxml");
        if (visualTree == null)
        {
            visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>("Packages/com.lanralia.armaz.module/Library/Engine/Editor/AccountLogin/AccountLogin.uxml");
        }

        root.Add(visualTree.Instantiate());

        m_UserName = root.Q<TextField>("name_field");
        m_Password = root.Q<TextField>("pwd_field");
        m_LoginBtn = root.Q<Button>("login_btn");
        m_LoginVE = root.Q<VisualElement>("login_ve");

        m_Organization = root.Q<DropdownField>("org_field");
        m_SeleBtn = root.Q<Button>("sele_btn");
        m_SeleOrgVE = root.Q<VisualElement>("sele_org_ve");

        m_LoginContent = root.Q<Label>("login_content");
        m_ExitBtn = root.Q<Button>("exit_btn");
        m_LoginStateVE = root.Q<VisualElement>("login_state_ve");

        // Prefills the name saved by the last successful sign-in; an absent key yields an empty
        // string.
        var lastName = EditorPrefs.GetString("LANRALIA_USER_NAME");
        m_UserName.value = lastName;

        // SwitchVE(3) below hides all three panels until the stored login check answers, so none
        // is shown prematurely.
        m_SeleOrgVE.style.display = DisplayStyle.None;
        m_LoginStateVE.style.display = DisplayStyle.None;

        m_LoginBtn.clicked += OnLoginBtn;
        m_SeleBtn.clicked += OnSeleOrgBtn;
        m_ExitBtn.clicked += OnExitBtn;

        SwitchVE(3);
        CheckeLoginState();
    }

    private async void OnLoginBtn()
    {
        NetResponseOrgInfo orgResData = await NetHelper.RequestOrgInfo(m_UserName.value, m_Password.value);
        // The null-conditional sends a null response to the final else branch, where the message
        // falls back to an empty string.
        if (orgResData?.code == 1)
        {
            m_NetOrgInfoData = orgResData;
            // Example: two organisations fill the dropdown with both names, select the first and
            // show the picker. Exactly one goes straight to a token request with its code, and
            // zero shows an error dialog.
            if (m_NetOrgInfoData.data.Count > 1)
            {
                var names = m_NetOrgInfoData.data.Select(e => e.name).ToList();
                m_Organization.choices = names;
                m_Organization.index = 0;

                SwitchVE(1);
            }
            else if (m_NetOrgInfoData.data.Count == 1)
            {
                await RequestToken(m_UserName.value, m_Password.value, m_NetOrgInfoData.data[0].organizationCode);
            }
            else
            {
                EditorUtility.DisplayDialog("错误！", "登录账号没有所属组织！", "确定");
            }
        }
        else if (orgResData?.code == 99999)
        {
            await RequestToken(m_UserName.value, m_Password.value, "");
        }
        else
        {
            EditorUtility.DisplayDialog("错误！", orgResData?.msg ?? "", "确定");
            Debug.Log($"登录错误，错误编码:{orgResData?.code},错误消息:{orgResData?.msg}");
        }
    }

    private async void OnSeleOrgBtn()
    {
        // Matches by display name, so with duplicate names the first entry's code is used.
        var orgData = m_NetOrgInfoData.data.Find(e => e.name.Equals(m_Organization.value));
        await RequestToken(m_UserName.value, m_Password.value, orgData.organizationCode);
    }

    private void OnExitBtn()
    {
        // The user name key is kept, so the next opening still prefills the field; only the token
        // is removed.
        SwitchVE(0);
        EditorPrefs.DeleteKey("LANRALIA_TOKEN");
        m_NetOrgInfoData = null;
        CreateModuleWindow.Instance?.Close();
        DownloadMap.Instance?.Close();
        UploadModule.Instance?.Close();
    }

    /// <summary>
    /// The token is saved before the administrator check because CheckIsAdmin sends its own request
    /// after it; if the account is an administrator, both keys are removed again.
    /// </summary>
    private async UniTask RequestToken(string userName, string pwd, string orgCode)
    {
        var resData = await NetHelper.RequestToken(userName, pwd, orgCode);
        if (resData.code == 1)
        {
            EditorPrefs.SetString("LANRALIA_USER_NAME", userName);
            EditorPrefs.SetString("LANRALIA_TOKEN", resData.data.accessToken.tokenValue);

            var isAdmin = await CheckIsAdmin();
            if (isAdmin)
            {
                EditorUtility.DisplayDialog("错误！", "不能使用超管账号登录！", "确定");

                m_UserName.value = "";
                m_Password.value = "";

                EditorPrefs.DeleteKey("LANRALIA_USER_NAME");
                EditorPrefs.DeleteKey("LANRALIA_TOKEN");

                return;
            }
            // Reached only for non-admin accounts; the stored keys stay and the signed-in panel is
            // shown.
            m_LoginContent.text = "已登录[" + userName + "]";
            SwitchVE(2);

            // Lets one time-update player-loop tick pass before the blocking dialog, after the
            // panel switch.
            await UniTask.Delay(100, false, PlayerLoopTiming.TimeUpdate);

            EditorUtility.DisplayDialog("提示!", "登录成功。", "确定");

            Close();
        }
        else
        {
            // Any code other than 1 returns the user to the login panel, and nothing is written to
            // EditorPrefs.
            EditorUtility.DisplayDialog("错误！", $"登录时获取Token失败，返回状态码:{resData.code}。", "确定");
            SwitchVE(0);
        }
    }

    /// <summary>
    /// Returns true only when the detail request answers code 1 with adminFlag equal to 1. A null
    /// or failed response counts as not admin, so sign-in carries on.
    /// </summary>
    private async UniTask<bool> CheckIsAdmin()
    {
        NetResponseDetailInfo res = await NetHelper.RequestDetailInfo();
        if (res?.code == 1)
        {
            return res?.data?.adminFlag == 1;
        }
        return false;
    }

    /// <summary>
    /// The name is read before the await, so the callback uses the value stored when the window
    /// opened. When the session is invalid, only the token is dropped, and the name is put back
    /// into the field.
    /// </summary>
    private async void CheckeLoginState()
    {
        var userName = EditorPrefs.GetString("LANRALIA_USER_NAME");
        var token = EditorPrefs.GetString("LANRALIA_TOKEN");

        await NetHelper.GetLoginState(false, (isLogin) => {
            if (isLogin)
            {
                m_LoginContent.text = "已登录[" + userName + "]";
                SwitchVE(2);
            }
            else
            {
                m_UserName.value = userName;
                EditorPrefs.DeleteKey("LANRALIA_TOKEN");
                SwitchVE(0);
            }
        });
    }

    /// <summary>
    /// Shows only the panel at that index (0 login, 1 organisation picker, 2 signed in); any other
    /// value hides all three.
    /// </summary>
    private void SwitchVE(int index)
    {
        // The array order fixes the index mapping in the summary; an index of 3 or more matches no
        // element.
        VisualElement[] visuals = { m_LoginVE, m_SeleOrgVE, m_LoginStateVE };

        for (var i = 0; i < visuals.Length; i++)
        {
            var hidden = i != index;
            visuals[i].style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }
}
