using System.Linq;
using UnityEditor;
using UnityEditor.StandIn;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace ARMazModule.Tests
{
    public class AccountTests
    {
        const string NameKey = "LANRALIA_USER_NAME", TokenKey = "LANRALIA_TOKEN";

        [Fact]
        public void SigningInWithOneOrganisationStoresNameAndToken()
        {
            using var p = new EditorProject(portal: true);
            p.SignIn("alice");
            Assert.Equal("alice", EditorPrefs.GetString(NameKey));
            Assert.NotEqual("", EditorPrefs.GetString(TokenKey));
            Assert.Empty(EditorHost.OpenWindows);
        }

        // The token is asked for the organisation picked by name (bob), or for none (pat's 99999): the projects the
        // Upload Module window then lists are that organisation's or that person's.
        [Theory]
        [InlineData("bob", "南区展馆", "南区导览")]
        [InlineData("pat", null, "个人项目")]
        public void SignInScopeFollowsPickedOrganisationOrPersonalAccount(string user, string org, string project)
        {
            using var p = new EditorProject(portal: true);
            p.Menu("ARMazPro/Account");
            p.Set("name_field", user);
            p.Set("pwd_field", user + "123");
            p.Click("login_btn");
            if (org != null)
            {
                Assert.True(MainThread.PumpUntil(() => UIDriver.IsShown(p.Find<VisualElement>("sele_org_ve")), 10000));
                Assert.Equal(new[] { "北区展馆", "南区展馆" }, p.Find<DropdownField>("org_field").choices);
                p.Set("org_field", org);
                p.Click("sele_btn");
            }
            p.WaitForDialog("登录成功");
            Assert.Equal(user, EditorPrefs.GetString(NameKey));

            p.Menu("ARMazPro/Upload Module");
            var projects = p.Find<DropdownField>("project_field");
            Assert.True(MainThread.PumpUntil(() => projects.choices.Count > 0, 10000));
            Assert.Equal(new[] { project }, projects.choices);
        }

        // Each refusal shows its reason, leaves the login panel up and keeps no token; the administrator's name,
        // saved before the check, is removed again.
        [Fact]
        public void RefusedSignInsShowTheReasonAndKeepNoToken()
        {
            using var p = new EditorProject(portal: true);
            p.Menu("ARMazPro/Account");
            foreach (var (user, pwd, reason) in new[]
                     {
                         ("carol", "carol123", "登录账号没有所属组织！"), ("alice", "wrong", "用户名或密码错误"),
                         ("", "x", "用户名不能为空"), ("root", "root123", "不能使用超管账号登录！")
                     })
            {
                p.Set("name_field", user);
                p.Set("pwd_field", pwd);
                p.Click("login_btn");
                Assert.StartsWith("错误！: " + reason, p.WaitForDialog(reason));
                Assert.Equal("", EditorPrefs.GetString(TokenKey));
                Assert.True(UIDriver.IsShown(p.Find<VisualElement>("login_ve")));
            }
            Assert.False(EditorPrefs.HasKey(NameKey));
            Assert.Equal("", p.Find<TextField>("name_field").value);
            Assert.DoesNotContain(p.Dialogs, d => d.Contains("登录成功"));
        }

        // Reopened while signed in, the window shows the name; signing out deletes the token, keeps the name and closes
        // the windows that need a session.
        [Fact]
        public void ReopeningShowsSignedInAndExitSignsOutClosingSessionWindows()
        {
            using var p = new EditorProject(portal: true);
            p.SignIn("alice");
            p.Menu("ARMazPro/Create Module");
            p.Menu("ARMazPro/Load Map");
            p.Menu("ARMazPro/Upload Module");
            MainThread.PumpFor(300);
            Assert.Equal(3, EditorHost.OpenWindows.Count);

            p.Menu("ARMazPro/Account");
            var content = p.Find<Label>("login_content");
            Assert.True(MainThread.PumpUntil(() => UIDriver.IsShown(content), 10000));
            Assert.Equal("已登录[alice]", content.text);
            p.Click("exit_btn");
            Assert.Equal("", EditorPrefs.GetString(TokenKey));
            Assert.Equal("alice", EditorPrefs.GetString(NameKey));
            Assert.True(UIDriver.IsShown(p.Find<VisualElement>("login_ve")));
            Assert.Equal(new[] { typeof(AccountLogin) }, EditorHost.OpenWindows.Select(w => w.GetType()));
        }

        // Signed out, the session windows close after the sign-in dialog; a token the portal no longer accepts counts
        // as signed out, and the Account window then drops it and offers the login panel with the last name.
        [Fact]
        public void SignedOutWindowsCloseAndStaleTokenIsDropped()
        {
            using var p = new EditorProject(portal: true);
            foreach (var menu in new[] { "ARMazPro/Create Module", "ARMazPro/Load Map", "ARMazPro/Upload Module" })
            {
                p.Dialogs.Clear();
                p.Menu(menu);
                Assert.StartsWith("提示!: 请先通过菜单ARMazPro/Account登录账号。", p.WaitForDialog("请先"));
                Assert.True(MainThread.PumpUntil(() => EditorHost.OpenWindows.Count == 0, 5000), menu);
            }

            EditorPrefs.SetString(NameKey, "alice");
            EditorPrefs.SetString(TokenKey, "stale");
            p.Menu("ARMazPro/Account");
            Assert.True(MainThread.PumpUntil(() => UIDriver.IsShown(p.Find<VisualElement>("login_ve")), 10000));
            Assert.False(EditorPrefs.HasKey(TokenKey));
            Assert.Equal("alice", p.Find<TextField>("name_field").value);
        }
    }
}
