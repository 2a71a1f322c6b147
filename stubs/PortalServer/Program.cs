// Stand-in for the content portal, its file storage and the dev source template address that the
// editor tools call (NetHelper, NetDataUpload, NetDataDownload, DevSourceTemplateHelper).
// Usage: PortalServer <port> <data.json>. Uploaded files, modules and bindings live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: PortalServer <port> <data.json>");
                Environment.Exit(2);
            }

            new Portal(args[1]).Start(int.Parse(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class PortalData
    {
        public List<User> users = new();
        public List<Org> organizations = new();
        public List<Project> projects = new();
        public List<Space> spaces = new();
        public List<Scene> scenes = new();
        public List<Poi> pois = new();
        public List<Template> templates = new();
        public Dictionary<string, string> modules = new(); // modules already held: ident -> owner scope
    }

    // personal: the organisation lookup answers 99999 and the token is asked with no organisation.
    public class User { public string name, password; public List<string> organizations = new(); public bool admin, personal; }
    public class Org { public string code, name; }
    // owner: an organisation code, or the user name of a personal account.
    public class Project { public string id, code, name, owner; }
    public class Space { public string id, name, project; }
    // mapFile: path of the map file relative to the data file, or none.
    public class Scene { public string id, name, space, mapFile; }
    public class Poi { public string id, name, scene; }
    // file: the zip that the editor's module export made, relative to the data file, served as fileName.
    public class Template { public string ident, moduleType, name, version, fileName, file, description; }

    public class Portal
    {
        private const string TemplateDir = "/release/Module/DevTemplate/";
        private const string TemplateList = TemplateDir + "DevSourceTemplates.json";
        private const string StoragePath = "/storage";
        private const string FilesDir = "/files/";
        private const string MapsDir = "/maps/";

        private readonly PortalData m_Data;
        private readonly string m_DataDir;
        private readonly byte[] m_Secret = RandomNumberGenerator.GetBytes(32);
        private readonly Dictionary<string, (User user, string scope)> m_Sessions = new();
        private readonly Dictionary<string, string> m_StsDirs = new();
        private readonly Dictionary<string, byte[]> m_Files = new();
        private readonly Dictionary<string, (string scope, JObject body)> m_Modules = new();
        private readonly Dictionary<string, JObject> m_Bindings = new();
        private HttpListener m_Listener;

        public Portal(string dataFile)
        {
            m_Data = JsonConvert.DeserializeObject<PortalData>(File.ReadAllText(dataFile));
            m_DataDir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            foreach (var m in m_Data.modules) m_Modules[m.Key] = (m.Value, new JObject { ["programCode"] = m.Key });
        }

        public void Start(int port)
        {
            m_Listener = new HttpListener();
            m_Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            m_Listener.Start();
            Console.WriteLine($"PortalServer listening on http://127.0.0.1:{port}/");
            new Thread(() =>
            {
                while (m_Listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = m_Listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Handle(ctx); }
                    catch (Exception e) { Reply(ctx, 500, Fail(500, e.Message)); }
                    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.RawUrl} -> {ctx.Response.StatusCode}");
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => m_Listener?.Close();

        // Read-only views of the saved module records and point bindings, for tests.
        public JObject ModuleRecord(string code) => m_Modules.TryGetValue(code, out var m) ? m.body : null;
        public JObject BindingOf(string poiId) => m_Bindings.GetValueOrDefault(poiId);

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            var q = req.QueryString;
            var baseUrl = "http://" + req.Url.Authority;
            var get = req.HttpMethod == "GET";

            if (!get && req.HttpMethod != "POST") { Reply(ctx, 405, Fail(405, "不支持的请求方法")); return; }
            if (!get && path == "/api/auth/organizations") { Reply(ctx, 200, OrgInfo(ReadJson(req))); return; }
            if (!get && path == "/api/auth/token") { Reply(ctx, 200, Token(HttpUtility.ParseQueryString(ReadText(req)))); return; }
            if (!get && path == StoragePath) { Upload(ctx); return; }
            if (get && path == TemplateList) { Reply(ctx, 200, Templates(baseUrl)); return; }
            if (get && path.StartsWith(TemplateDir)) { Bytes(ctx, TemplateZip(path.Substring(TemplateDir.Length)), "application/zip"); return; }
            if (get && path.StartsWith(FilesDir)) { Bytes(ctx, m_Files.GetValueOrDefault(path.Substring(FilesDir.Length)), "application/octet-stream"); return; }
            if (get && path.StartsWith(MapsDir)) { Bytes(ctx, MapFile(path.Substring(MapsDir.Length)), "model/gltf-binary"); return; }
            if (!path.StartsWith("/api/")) { Reply(ctx, 404, Fail(404, "接口不存在")); return; }

            var auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !m_Sessions.TryGetValue(auth.Substring(7), out var s))
            {
                Reply(ctx, 401, Fail(401, "未登录或登录已过期，请重新登录"));
                return;
            }

            object res = (req.HttpMethod, path) switch
            {
                ("GET", "/api/user/detail") => Ok(new { adminFlag = s.user.admin ? 1 : 0 }),
                ("GET", "/api/modules/check") => string.IsNullOrEmpty(q["ident"])
                    ? Fail(1005, "模块标识不能为空") : Ok(m_Modules.ContainsKey(q["ident"])),
                ("GET", "/api/projects") => Ok(m_Data.projects.Where(p => p.owner == s.scope)
                    .Select(p => new { p.id, p.name, projectCode = p.code })),
                ("GET", "/api/spaces") => FindProject(s.scope, q["projectCode"]) == null ? Fail(1006, "项目不存在")
                    : Ok(m_Data.spaces.Where(e => e.project == q["projectCode"]).Select(e => new { spaceId = e.id, spaceName = e.name })),
                ("GET", "/api/scenes") => FindSpace(s.scope, q["spaceId"]) == null ? Fail(1007, "空间不存在")
                    : Ok(m_Data.scenes.Where(e => e.space == q["spaceId"])
                        .Select(e => new { sceneId = e.id, sceneName = e.name, pointCloudModelFileInfo = MapInfo(e, baseUrl) })),
                ("GET", "/api/pois") => FindScene(s.scope, q["sceneId"]) == null ? Fail(1008, "场景不存在")
                    : Ok(m_Data.pois.Where(e => e.scene == q["sceneId"]).Select(e => new { poiId = e.id, poiName = e.name })),
                ("GET", "/api/storage/sts") => Sts(s.user, s.scope, baseUrl),
                ("GET", "/api/storage/url") => q["key"] == null || !m_Files.ContainsKey(q["key"]) ? Fail(1009, "文件不存在")
                    : Ok(new { fileUrl = FileUrl(baseUrl, q["key"]), fileId = q["key"] }),
                ("POST", "/api/modules") => SaveModule(s.scope, ReadJson(req)),
                ("POST", "/api/modules/bind") => BindPoi(s.scope, ReadJson(req)),
                _ => null
            };
            if (res == null) Reply(ctx, 404, Fail(404, "接口不存在"));
            else Reply(ctx, 200, res);
        }

        private object OrgInfo(JObject body)
        {
            var name = (string)body?["userName"];
            if (string.IsNullOrEmpty(name)) return Fail(1001, "用户名不能为空");
            var user = FindUser(name, (string)body["password"]);
            if (user == null) return Fail(1002, "用户名或密码错误");
            if (user.personal) return Fail(99999, "个人账号，无需选择组织");
            return Ok(m_Data.organizations.Where(o => user.organizations.Contains(o.code))
                .Select(o => new { id = o.code, organizationCode = o.code, o.name }));
        }

        private object Token(System.Collections.Specialized.NameValueCollection form)
        {
            if (form["grant_type"] != "password") return Fail(1003, "不支持的授权类型");
            var user = FindUser(form["username"], form["password"]);
            if (user == null) return Fail(1002, "用户名或密码错误");
            var org = form["organizationCode"] ?? "";
            if (user.personal ? org != "" : !user.organizations.Contains(org)) return Fail(1004, "用户不属于该组织");
            var token = Guid.NewGuid().ToString("N");
            m_Sessions[token] = (user, user.personal ? user.name : org);
            return Ok(new { accessToken = new { tokenValue = token } });
        }

        private object Sts(User user, string scope, string baseUrl)
        {
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            var dir = $"modules/{scope}/";
            var now = DateTime.UtcNow;
            var policy = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                expiration = now.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                conditions = new object[] { new[] { "starts-with", "$key", dir } }
            })));
            m_StsDirs[token] = dir;
            return Ok(new
            {
                signature = Sign(policy), security_token = token, host = baseUrl + StoragePath,
                x_oss_credential = $"{user.name}/{now:yyyyMMdd}/portal/request", dir, version = "HMAC-SHA256",
                x_oss_date = now.ToString("yyyyMMddTHHmmssZ"), policy
            });
        }

        private void Upload(HttpListenerContext ctx)
        {
            var form = ReadForm(ReadBytes(ctx.Request), ctx.Request.ContentType ?? "");
            string F(string k) => form.TryGetValue(k, out var v) ? Encoding.UTF8.GetString(v) : "";
            var key = F("key");
            string error = null;
            // This stub never reads the policy's expiration, so an upload more than an hour after
            // the sts call still passes; OSS rejects a form whose policy has expired. The key
            // prefix is checked against the folder stored for the security token, not against the
            // policy's conditions.
            if (!m_StsDirs.TryGetValue(F("x-oss-security-token"), out var dir)) error = "InvalidSecurityToken";
            else if (F("x-oss-signature") != Sign(F("policy"))) error = "SignatureDoesNotMatch";
            else if (!key.StartsWith(dir) || key.Length == dir.Length) error = "AccessDenied: key outside " + dir;
            else if (!form.ContainsKey("file")) error = "FileMissing";
            if (error != null)
            {
                // Failed uploads get a plain-text body in this stub, whereas OSS answers with an
                // XML error document.
                Bytes(ctx, Encoding.UTF8.GetBytes(error), "text/plain", 403);
                return;
            }

            // Here the file part may sit anywhere in the form, whereas OSS requires file to be the
            // last form field.
            m_Files[key] = form["file"];
            // A status of 201 comes back with an empty body here, whereas OSS returns an XML
            // document describing the stored object. Any other value gives 204, as in OSS.
            var status = F("success_action_status") is "200" or "201" ? int.Parse(F("success_action_status")) : 204;
            ctx.Response.StatusCode = status;
        }

        private object SaveModule(string scope, JObject body)
        {
            var code = (string)body?["programCode"];
            if (string.IsNullOrEmpty(code)) return Fail(1010, "模块标识不能为空");
            if (FindProject(scope, (string)body["projectCode"]) == null) return Fail(1006, "项目不存在");
            if (m_Modules.TryGetValue(code, out var old) && old.scope != scope) return Fail(1011, "模块标识已被占用");
            foreach (var f in new[] { "programFile", "windowsProgramFile", "thumbnailFile" })
            {
                if (body[f] is JObject file ? !m_Files.ContainsKey(KeyOf((string)file["fileUrl"])) : f != "thumbnailFile")
                    return Fail(1009, "文件不存在：" + f);
            }

            m_Modules[code] = (scope, body);
            return Ok(null);
        }

        private object BindPoi(string scope, JObject body)
        {
            if (body == null) return Fail(1014, "请求数据为空");
            var code = (string)body["programCode"] ?? "";
            if (!m_Modules.TryGetValue(code, out var module) || module.scope != scope) return Fail(1012, "模块不存在");
            var scene = FindScene(scope, (string)body["sceneId"]);
            if (scene == null) return Fail(1008, "场景不存在");
            if (!m_Data.pois.Any(p => p.id == (string)body["poiId"] && p.scene == scene.id)) return Fail(1013, "点位不存在");
            m_Bindings[(string)body["poiId"]] = body;
            return Ok(null);
        }

        private object Templates(string baseUrl) => new
        {
            SourceCodeTemplates = m_Data.templates.Select(t =>
            {
                var url = baseUrl + TemplateDir + Uri.EscapeDataString(t.fileName);
                return new { id = url + "~" + t.moduleType, t.ident, t.moduleType, t.name, t.version, t.fileName, downloadUrl = url, t.description };
            })
        };

        private byte[] TemplateZip(string fileName)
        {
            var t = m_Data.templates.FirstOrDefault(e => e.fileName == fileName);
            var file = t == null ? null : Path.Combine(m_DataDir, t.file);
            return file == null || !File.Exists(file) ? null : File.ReadAllBytes(file);
        }

        private object MapInfo(Scene scene, string baseUrl)
        {
            var file = scene.mapFile == null ? null : new FileInfo(Path.Combine(m_DataDir, scene.mapFile));
            if (file == null) return null;
            // A record whose file is gone from storage keeps its URL, which then answers 404.
            return new
            {
                fileId = file.Exists ? Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file.FullName))) : null, fileName = file.Name,
                fileType = file.Extension.TrimStart('.').ToUpperInvariant(), fileSize = file.Exists ? file.Length.ToString() : null,
                fileUrl = baseUrl + MapsDir + Uri.EscapeDataString(scene.id) + "/" + Uri.EscapeDataString(file.Name)
            };
        }

        // "<sceneId>/<file name>" -> the bytes of that scene's map file.
        private byte[] MapFile(string rest)
        {
            var scene = m_Data.scenes.FirstOrDefault(e => e.mapFile != null && rest == e.id + "/" + Path.GetFileName(e.mapFile));
            var path = scene == null ? null : Path.Combine(m_DataDir, scene.mapFile);
            return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private User FindUser(string name, string password) =>
            m_Data.users.FirstOrDefault(u => u.name == name && u.password == password);

        private Project FindProject(string scope, string code) =>
            m_Data.projects.FirstOrDefault(p => p.code == code && p.owner == scope);

        private Space FindSpace(string scope, string id) =>
            m_Data.spaces.FirstOrDefault(e => e.id == id && FindProject(scope, e.project) != null);

        private Scene FindScene(string scope, string id) =>
            m_Data.scenes.FirstOrDefault(e => e.id == id && FindSpace(scope, e.space) != null);

        private static string FileUrl(string baseUrl, string key) =>
            baseUrl + FilesDir + string.Join("/", key.Split('/').Select(Uri.EscapeDataString));

        private static string KeyOf(string url)
        {
            var i = url?.IndexOf(FilesDir, StringComparison.Ordinal) ?? -1;
            return i < 0 ? "" : Uri.UnescapeDataString(url.Substring(i + FilesDir.Length));
        }

        private string Sign(string policy) => Convert.ToHexStringLower(HMACSHA256.HashData(m_Secret, Encoding.UTF8.GetBytes(policy)));

        private static object Ok(object data) => Envelope(1, "成功", data);

        private static object Fail(int code, string msg) => Envelope(code, msg, null);

        private static object Envelope(int code, string msg, object data) => new
        {
            code, msg, timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(), uuid = Guid.NewGuid().ToString(), data
        };

        private static byte[] ReadBytes(HttpListenerRequest req)
        {
            using var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            return ms.ToArray();
        }

        private static string ReadText(HttpListenerRequest req) => Encoding.UTF8.GetString(ReadBytes(req));

        private static JObject ReadJson(HttpListenerRequest req) => JToken.Parse(ReadText(req)) as JObject;

        // multipart/form-data: part name -> bytes.
        private static Dictionary<string, byte[]> ReadForm(byte[] body, string contentType)
        {
            var form = new Dictionary<string, byte[]>();
            var m = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?");
            if (!m.Success) return form;
            var delim = Encoding.ASCII.GetBytes("--" + m.Groups[1].Value);
            var span = (ReadOnlySpan<byte>)body;
            var pos = span.IndexOf(delim);
            while (pos >= 0)
            {
                var start = pos + delim.Length + 2;
                var next = start > body.Length ? -1 : span.Slice(start).IndexOf(delim);
                if (next < 0) break;
                next += start;
                var headEnd = span.Slice(start, next - start).IndexOf("\r\n\r\n"u8);
                if (headEnd < 0) break;
                var head = Encoding.UTF8.GetString(body, start, headEnd);
                var name = Regex.Match(head, "\\bname=\"?([^\";\r\n]+)\"?").Groups[1].Value;
                form[name] = body[(start + headEnd + 4)..(next - 2)];
                pos = next;
            }

            return form;
        }

        private static void Reply(HttpListenerContext ctx, int status, object body) =>
            Bytes(ctx, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), "application/json; charset=utf-8", status);

        private static void Bytes(HttpListenerContext ctx, byte[] data, string type, int status = 200)
        {
            if (data == null)
            {
                Reply(ctx, 404, Fail(404, "文件不存在"));
                return;
            }

            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
