using UnityEditor;
using Xunit;

namespace ARMazModule.Tests
{
    public class AccountTests
    {
        [Fact]
        public void SigningInWithOneOrganisationStoresNameAndToken()
        {
            using var p = new EditorProject(portal: true);
            p.SignIn("alice");
            Assert.Equal("alice", EditorPrefs.GetString("LANRALIA_USER_NAME"));
            Assert.NotEqual("", EditorPrefs.GetString("LANRALIA_TOKEN"));
        }
    }
}
