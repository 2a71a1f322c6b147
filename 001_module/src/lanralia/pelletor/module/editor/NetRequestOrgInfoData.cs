/*
 * Holds the reply base and the shapes for the organization lookup and the user-detail call.
 */
namespace lanralia.pelletor.module.editor
{
    using System.Collections.Generic;


    /// <summary>
    /// Every response type derives from this class; Send fills code and msg itself, with -1 or the
    /// HTTP status, when a request fails or the reply is empty.
    /// </summary>
    public class NetResponseBase
    {
        public int code;
        public string msg;
        public string timestamp;
        public string uuid;
    }

    public class NetOrgInfo
    {
        public string id;
        public string createBy;
        public string createTime;
        public string updateBy;
        public string updateTime;
        public string delFlag;
        public string organizationCode;
        public string name;
        public string authStatus;
        public string logo;
        public string financialCode;
        public string financialName;
    }

    public class NetResponseOrgInfo : NetResponseBase
    {
        public List<NetOrgInfo> data;
    }

    /// <summary>
    /// Sent as JSON with the key userName, while the token request uses username.
    /// </summary>
    public class NetRequestOrgInfoData
    {
        public string userName;
        public string password;
    }

    public class NetDetailInfo
    {
        public int adminFlag;
    }

    public class NetResponseDetailInfo : NetResponseBase
    {
        public NetDetailInfo data;
    }
}
