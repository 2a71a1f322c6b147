/*
 * Signed upload fields from NetHelper.RequestSTS; UploadFile posts to host, prefixes keys with dir
 * and copies the rest into form fields.
 */
namespace lanralia.pelletor.module.editor
{
    public class STSData
    {
        public string signature;
        public string security_token;
        public string host;
        public string x_oss_credential;
        public string dir;
        public string version;
        public string x_oss_date;
        public string policy;
    }

    public class NetResponseSTS : NetResponseBase
    {
        public STSData data;
    }
}
