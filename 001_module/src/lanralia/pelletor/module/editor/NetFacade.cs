/*
 * Gives the editor tools their network access. Constant.Host resolves the portal address.
 * NetHelper wraps each portal endpoint in one typed call that goes through Send, which attaches
 * the stored bearer token and turns every reply or failure into a NetResponseBase subclass.
 * NetDataDownload fetches one map file with progress reporting and can be stopped midway, while
 * NetDataUpload posts a file directly to the storage host using the signed fields of an STSData
 * and returns the storage key it chose. Both the host file and the token are read again on every
 * Send.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace lanralia.pelletor.module.editor
{   
    public static class Constant
    {
        public static string Host
        {
            get
            {
                // Read on every access; the first line of host.txt in the module package is used
                // as written, and a missing file or a file with no lines falls back to the
                // default.
                var path = ModuleSettings.Instance.ModulePackagePath() + "/host.txt";
                if (File.Exists(path))
                {
                    var lines = File.ReadAllLines(path);
                    if (lines != null && lines.Length > 0)
                    {
                        return lines[0];
                    }
                }

                //默认上线url
                return "https://portal.example";
            }
        }
    }

    /// <summary>
    /// Requests to the content portal at Constant.Host. Signed-in calls carry the token kept in
    /// EditorPrefs "LANRALIA_TOKEN". A request that cannot be made answers a response whose code
    /// is -1 and whose msg says why, so callers never get null.
    /// </summary>
    public static class NetHelper
    {
        private const string TokenKey = "LANRALIA_TOKEN";
        private const string OrgInfoPath = "/api/auth/organizations";
        private const string TokenPath = "/api/auth/token";
        private const string DetailInfoPath = "/api/user/detail";
        private const string CheckIdentPath = "/api/modules/check";
        private const string ProjectListPath = "/api/projects";
        private const string SpaceListPath = "/api/spaces";
        private const string SceneListPath = "/api/scenes";
        private const string PoiListPath = "/api/pois";
        private const string STSPath = "/api/storage/sts";
        private const string FileURLPath = "/api/storage/url";
        private const string ModuleDataPath = "/api/modules";
        private const string BindPoiPath = "/api/modules/bind";

        /// <summary>
        /// One client is shared by every call; the token is set on each request message rather than
        /// on the client, so a changed token needs no new client.
        /// </summary>
        private static readonly HttpClient s_Client = new HttpClient();

        public static UniTask<NetResponseOrgInfo> RequestOrgInfo(string userName, string password) =>
            Send<NetResponseOrgInfo>(HttpMethod.Post, OrgInfoPath,
                Json(new NetRequestOrgInfoData { userName = userName, password = password }));

        public static UniTask<NetResponseToken> RequestToken(string userName, string password, string orgCode)
        {
            var req = new NetRequestToken
            {
                username = userName, password = password, organizationCode = orgCode, scope = "editor",
                grant_type = "password"
            };
            // The JSON round trip turns the request's fields into a name-to-value map, so the
            // field names become form keys, such as grant_type=password and scope=editor, and are
            // sent form-encoded rather than as JSON.
            var fields = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(req));
            return Send<NetResponseToken>(HttpMethod.Post, TokenPath, new FormUrlEncodedContent(fields));
        }

        public static UniTask<NetResponseDetailInfo> RequestDetailInfo() =>
            Send<NetResponseDetailInfo>(HttpMethod.Get, DetailInfoPath);

        /// <summary>
        /// Signed in means the portal accepts the stored token. When it does not and showTips is
        /// true, a dialog asks to sign in first.
        /// </summary>
        public static async UniTask GetLoginState(bool showTips, System.Action<bool> callback)
        {
            var isLogin = false;
            // With no stored token the user counts as signed out, and no request is made.
            if (!string.IsNullOrEmpty(UnityEditor.EditorPrefs.GetString(TokenKey)))
            {
                // Only code 1 counts as signed in; a failed request carries -1 or the HTTP status,
                // and both count as signed out.
                isLogin = (await RequestDetailInfo()).code == 1;
            }

            if (!isLogin && showTips)
            {
                UnityEditor.EditorUtility.DisplayDialog("提示!", "请先通过菜单ARMazPro/Account登录账号。", "确定");
            }

            callback?.Invoke(isLogin);
        }

        public static UniTask<NetResponseCheckModuleIdent> RequestCheckIdent(string ident) =>
            Send<NetResponseCheckModuleIdent>(HttpMethod.Get, CheckIdentPath + Query("ident", ident));

        public static UniTask<NetResponseProjectInfos> RequestProjectList() =>
            Send<NetResponseProjectInfos>(HttpMethod.Get, ProjectListPath);

        public static UniTask<NetResponseSpaceInfos> RequestSpaceList(string projectCode) =>
            Send<NetResponseSpaceInfos>(HttpMethod.Get, SpaceListPath + Query("projectCode", projectCode));

        public static UniTask<NetResponseSceneInfos> RequestSceneList(string spaceId) =>
            Send<NetResponseSceneInfos>(HttpMethod.Get, SceneListPath + Query("spaceId", spaceId));

        public static UniTask<NetResponsePoiInfos> RequestPoiList(string sceneId) =>
            Send<NetResponsePoiInfos>(HttpMethod.Get, PoiListPath + Query("sceneId", sceneId));

        public static UniTask<NetResponseSTS> RequestSTS() => Send<NetResponseSTS>(HttpMethod.Get, STSPath);

        public static UniTask<NetResponseFileURL> RequestFileURL(string key) =>
            Send<NetResponseFileURL>(HttpMethod.Get, FileURLPath + Query("key", key));

        public static UniTask<NetResponseBase> UpdateModuleData(NetRequestUploadModuleFile data) =>
            Send<NetResponseBase>(HttpMethod.Post, ModuleDataPath, Json(data));

        public static UniTask<NetResponseBase> RequestBindPoi(NetRequestModuleBindPoi data) =>
            Send<NetResponseBase>(HttpMethod.Post, BindPoiPath, Json(data));

        /// <summary>
        /// A null value becomes an empty parameter, and values are percent-encoded; for example,
        /// Query("ident", "a b") gives ?ident=a%20b.
        /// </summary>
        private static string Query(string name, string value) =>
            "?" + name + "=" + System.Uri.EscapeDataString(value ?? "");

        /// <summary>
        /// The request classes' public field names become the JSON keys.
        /// </summary>
        private static HttpContent Json(object body) =>
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        /// <summary>
        /// The request itself never throws to the caller: network errors, HTTP failures and
        /// unreadable bodies all end as a T. HTTP error statuses do not throw, so a JSON error body
        /// from the server passes through with its own code and msg.
        /// </summary>
        private static async UniTask<T> Send<T>(HttpMethod method, string path, HttpContent content = null)
            where T : NetResponseBase, new()
        {
            try
            {
                // TrimEnd keeps a single slash at the joint, so a host ending in / plus
                // /api/projects gives host/api/projects.
                using var request = new HttpRequestMessage(method, Constant.Host.TrimEnd('/') + path);
                request.Content = content;
                // Read per request, so a token saved after sign-in applies to the next call; with
                // no token the request is sent without Authorization.
                var token = UnityEditor.EditorPrefs.GetString(TokenKey);
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                using var response = await s_Client.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                // A body that is not JSON throws here and ends in the catch with code -1.
                var data = JsonConvert.DeserializeObject<T>(body);
                // An empty body deserializes to null, and the fallback carries the HTTP status;
                // for example, 200 with no body becomes code 200, which GetLoginState does not
                // treat as signed in.
                return data ?? new T { code = (int)response.StatusCode, msg = "服务端返回数据为空。" };
            }
            catch (System.Exception e)
            {
                return new T { code = -1, msg = "网络请求失败：" + e.Message };
            }
        }
    }

    /// <summary>
    /// Begin keeps its callbacks and the current request in fields and clears them when done, so
    /// overlapping Begin calls on one instance share and overwrite that state.
    /// </summary>
    public class NetDataDownload
    {
        private NetMapInfo m_MapInfo;
        private System.Action<float, string> m_onProgress;
        private System.Action<NetMapInfo, List<string>> m_onFinish;

        private bool m_isDownloading = false;
        private UnityWebRequest m_currentRequest;
        /// <summary>
        /// Text of the last failure, set only when the awaited request throws.
        /// </summary>
        private string m_error;

        public async UniTask Begin(NetMapInfo mapEntry, System.Action<float, string> onProgress,
            System.Action<NetMapInfo, List<string>> onFinish)
        {
            m_MapInfo = mapEntry;
            m_onProgress = onProgress;
            m_onFinish = onFinish;
            m_isDownloading = true;
            List<string> destFolders = new List<string>();
            // An empty fileUrl downloads nothing and calls neither callback.
            if (!string.IsNullOrEmpty(mapEntry.fileUrl))
            {
                // The local name comes from the last segment of fileUrl, not from
                // NetMapInfo.fileName.
                var fullPath = ModuleSettings.Instance.PointCloudMapPath() + "/" + mapEntry.GetFileName();
                var result = await Send(mapEntry.fileUrl, fullPath);
                if (result)
                {
                    Debug.Log("下载地图文件(" + fullPath + ")");
                    m_onFinish?.Invoke(m_MapInfo, destFolders);
                }
                else
                {
                    // Send has already disposed the request here, so its code and error come from
                    // what Send kept of the failure.
                    Debug.LogError(
                        $"下载文件网络请求失败，{m_error}\n url:{mapEntry.fileUrl}\n filePath{fullPath}");
                }
            }

            // onFinish runs only when the download worked; destFolders is always empty.
            m_MapInfo = null;
            m_onProgress = null;
            m_onFinish = null;
            m_isDownloading = false;
        }

        /// <summary>
        /// Aborting makes the pending await in Send throw, and removeFileOnAbort deletes the
        /// partial .tmp file; Send then sees a null request and reports failure. Calling Stop while
        /// idle does nothing.
        /// </summary>
        public void Stop()
        {
            if (m_isDownloading)
            {
                if (m_currentRequest != null && !m_currentRequest.isDone)
                {
                    m_currentRequest.Abort();
                    m_currentRequest = null;
                }

                m_isDownloading = false;
            }
        }

        private async UniTask<bool> Send(string url, string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            m_onProgress?.Invoke(0f, fileName);
            // Writing to a .tmp name keeps a half-finished download from replacing an existing map
            // file.
            var tmpPath = filePath + ".tmp";
            var handler = new DownloadHandlerFile(tmpPath);
            handler.removeFileOnAbort = true;
            using (m_currentRequest = UnityWebRequest.Get(url))
            {
                // Forwards UniTask progress values, from 0 to 1, to the caller together with the
                // file name.
                var progress = Progress.Create<float>(value => { m_onProgress?.Invoke(value, fileName); });
                m_currentRequest.downloadHandler = handler;
                // A failed or aborted request makes the await throw; Stop() may have cleared the field.
                try { await m_currentRequest.SendWebRequest().ToUniTask(progress); }
                catch (UnityWebRequestException e) { m_error = $"Code:{e.ResponseCode}\n {e.Error}"; }
                if (m_currentRequest?.result == UnityWebRequest.Result.Success)
                {
                    m_onProgress?.Invoke(1f, fileName);
                    // The old file is deleted before the move, because File.Move throws when the
                    // target already exists.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    if (File.Exists(tmpPath))
                    {
                        File.Move(tmpPath, filePath);
                    }
                }
                else
                {
                    m_onProgress?.Invoke(0f, "下载 " + fileName + " 发生错误，停止下载。");
                    return false;
                }
            }

            // Reached only on success, because the failure branch returns from inside the using
            // block.
            m_currentRequest = null;
            return true;
        }
    }

    public class NetDataUpload
    {
        /// <summary>
        /// Reads the whole file into memory and posts it as a multipart form to stsData.host. The
        /// key is dir, a new GUID, an underscore and the file name; for example, dir mod/ and a.zip
        /// give mod/&lt;guid&gt;_a.zip, so repeated uploads of one file get distinct keys. Returns
        /// true only for HTTP 200, and exceptions from reading or posting reach the caller.
        /// </summary>
        public static async UniTask<(bool, string)> UploadFile(STSData stsData, string fileFullPath)
        {
            using var form = new MultipartFormDataContent();
            // MultipartFormDataContent puts the generated boundary in double quotes in its
            // Content-Type header; this strips them, so the header carries the bare boundary.
            var boundary = form.Headers.ContentType.Parameters.ElementAt(0).Value;
            form.Headers.ContentType.Parameters.ElementAt(0).Value = boundary.Trim('"');

            var contents = File.ReadAllBytes(fileFullPath);
            var fileKey = string.Format("{0}{1}_{2}", stsData.dir, System.Guid.NewGuid(),
                Path.GetFileName(fileFullPath));
            // Asks the storage host to answer 200 on success, which is the status tested below.
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("200")), quote("success_action_status"));
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(stsData.security_token)),
                quote("x-oss-security-token"));
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(fileKey)), quote("key"));
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(stsData.policy)), quote("policy"));
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(stsData.version)), quote("x-oss-signature-version"));
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(stsData.x_oss_credential)), quote("x-oss-credential"));
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(stsData.x_oss_date)), quote("x-oss-date"));
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(stsData.signature)), quote("x-oss-signature"));
            // The file part goes last, after every signed field.
            form.Add(new ByteArrayContent(contents), quote("file"));

            using var httpClient = new HttpClient();

            using var response = await httpClient.PostAsync(stsData.host, form);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                Debug.Log("文件上传成功 " + fileFullPath);
                Debug.Log("file key " + fileKey);
            }
            else
            {
                Debug.LogError("文件上传失败 " + fileFullPath);
            }

            return (response.StatusCode == HttpStatusCode.OK, fileKey);
        }

        /// <summary>
        /// Wraps a form field name in double quotes for its Content-Disposition name; for example,
        /// key becomes "key".
        /// </summary>
        private static string quote(string value)
        {
            return "\"" + value + "\"";
        }
    }
}
