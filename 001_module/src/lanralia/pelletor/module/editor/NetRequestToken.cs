/*
 * Token exchange shapes: NetRequestToken's field names become the form keys, and the reply nests
 * the token under data.accessToken.tokenValue.
 */
namespace lanralia.pelletor.module.editor
{
    public class AccessToken
    {
        public string tokenValue;
    }

    public class AccessTokenData
    {
        public AccessToken accessToken;
    }

    public class NetResponseToken : NetResponseBase
    {
        public AccessTokenData data;
    }

    public class NetRequestToken
    {
        public string username;

        public string password;

        public string organizationCode;

        public string scope;

        public string grant_type;
    }
}
