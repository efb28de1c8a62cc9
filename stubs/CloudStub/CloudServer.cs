// CloudStub: a stand-in for the chat-reply cloud server, which can't be had here. It listens on
// 127.0.0.1 only, keeps users, sessions, targets and CDK codes in memory, and serves the routes
// that NormeRo.AlvitixApiClient calls, with the JSON shapes its parsers read. Replies are composed
// from the request by plain rules; no language model is imitated. As a billing stand-in it answers
// unpaid: every CDK code is refused, except one that a test added through AddCdk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CloudStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
            new CloudServer(port).Start();
            Console.WriteLine("CloudStub listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class CloudServer
    {
        private const int FreeQuota = 20;
        private const int VipDays = 30;
        private const int VipDailyLimit = 200;

        private static readonly Dictionary<string, string> StageLines = new Dictionary<string, string>
        {
            { "icebreak", "很高兴认识你，可以多聊聊你自己吗？" },
            { "daily", "今天过得怎么样？有什么开心的事跟我说说。" },
            { "flirt", "和你聊天的时候，总觉得时间过得特别快。" },
            { "date", "这周末有空吗？想约你一起出去走走。" },
            { "repair", "之前是我没处理好，想好好跟你聊一聊。" }
        };

        private class User
        {
            public string Password;
            public Dictionary<string, object> Json;
            public List<Dictionary<string, object>> Targets = new List<Dictionary<string, object>>();
        }

        private class StubError : Exception
        {
            public readonly int Status;
            public readonly string Code;

            public StubError(int status, string code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 20 * 1024 * 1024 };
        private readonly object _lock = new object();
        private readonly List<User> _users = new List<User>();
        private readonly Dictionary<string, User> _sessions = new Dictionary<string, User>();
        private readonly Dictionary<string, string> _cdks = new Dictionary<string, string>();
        private int _nextTargetId = 1;

        public CloudServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        /// <summary>Adds a CDK code that redeems once for a VIP plan with this label.</summary>
        public void AddCdk(string code, string label)
        {
            lock (_lock)
            {
                _cdks[code] = label;
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                Handle(ctx);
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            object reply;
            try
            {
                lock (_lock)
                {
                    reply = Route(ctx.Request);
                }
            }
            catch (StubError e)
            {
                status = e.Status;
                reply = new Dictionary<string, object> { { "error", e.Code }, { "message", e.Message } };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(reply));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private object Route(HttpListenerRequest request)
        {
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "GET /health":
                    return Ok("version", "cloudstub-1.0");
                case "POST /api/auth/register":
                    return Register(ReadBody(request));
                case "POST /api/auth/login":
                    return Login(ReadBody(request));
                case "GET /api/me":
                    return Session(Authorize(request), null);
                case "POST /api/targets":
                    return CreateTarget(Authorize(request), ReadBody(request));
                case "POST /api/ai/reply":
                    return Reply(Authorize(request), ReadBody(request));
                case "POST /api/ai/polish":
                    return Polish(Authorize(request), ReadBody(request));
                case "POST /api/cdk/redeem":
                    return Redeem(Authorize(request), ReadBody(request));
                default:
                    throw new StubError(404, "not_found", "接口不存在。");
            }
        }

        private object Register(Dictionary<string, object> body)
        {
            string username = Str(body, "username").Trim();
            string password = Str(body, "password");
            string invite = Str(body, "inviteCode");
            if (username.Length == 0 || password.Length == 0)
            {
                throw new StubError(400, "missing_fields", "用户名和密码不能为空。");
            }
            if (FindUser(username) != null)
            {
                throw new StubError(409, "username_taken", "该用户名已被注册。");
            }
            if (invite.Length > 0 && !_users.Exists(u => Str(u.Json, "inviteCode") == invite))
            {
                throw new StubError(400, "invalid_invite", "邀请码无效。");
            }
            int id = _users.Count + 1;
            var user = new User { Password = password };
            user.Json = new Dictionary<string, object>
            {
                { "id", id }, { "username", username }, { "nickname", username }, { "role", "user" },
                { "quotaRemaining", FreeQuota }, { "vipActive", false }, { "vipUntil", "" },
                { "vipDailyLimit", 0 }, { "vipUsedToday", 0 },
                { "shortcutToken", NewToken() }, { "inviteCode", "INV" + id.ToString("D4") }
            };
            _users.Add(user);
            return Session(user, NewToken());
        }

        private object Login(Dictionary<string, object> body)
        {
            User user = FindUser(Str(body, "username").Trim());
            if (user == null || user.Password != Str(body, "password"))
            {
                throw new StubError(401, "invalid_credentials", "用户名或密码错误。");
            }
            return Session(user, NewToken());
        }

        /// <summary>The user and their targets; a new token is stored and sent along when given.</summary>
        private object Session(User user, string token)
        {
            Dictionary<string, object> reply = Ok("user", user.Json, "targets", user.Targets);
            if (token != null)
            {
                _sessions[token] = user;
                reply["token"] = token;
            }
            return reply;
        }

        private object CreateTarget(User user, Dictionary<string, object> body)
        {
            string name = Str(body, "name").Trim();
            if (name.Length == 0)
            {
                throw new StubError(400, "missing_name", "请填写对方的备注或昵称。");
            }
            var target = new Dictionary<string, object>
            {
                { "id", _nextTargetId++ }, { "name", name }, { "mode", Str(body, "mode") },
                { "stage", Str(body, "stage") }, { "tags", Tags(body) },
                { "avoidNotes", Str(body, "avoidNotes") }, { "summary", Str(body, "summary") }
            };
            user.Targets.Add(target);
            return Ok("item", target);
        }

        private object Reply(User user, Dictionary<string, object> body)
        {
            string chatText = Str(body, "chatText").Trim();
            string image = Str(body, "imageBase64");
            if (chatText.Length == 0 && image.Length == 0)
            {
                throw new StubError(400, "missing_input", "请提供聊天文字或截图。");
            }

            // The target named by id, else the one whose name appears in targetName or the chat.
            int targetId = Int(body, "targetId");
            Dictionary<string, object> target = user.Targets.Find(t => targetId > 0 && Int(t, "id") == targetId);
            if (target == null)
            {
                string names = Str(body, "targetName") + "\n" + chatText;
                target = user.Targets.Find(t => names.Contains(Str(t, "name")));
            }

            string said = chatText.Length > 0 ? "“" + LastLine(chatText) + "”" : "这张 " + ImageSize(image) + " 的截图";
            string name = Str(target, "name");
            List<string> tags = Tags(target);
            string stage = Str(body, "stage");
            if (stage.Length == 0) stage = Str(target, "stage");
            string line;
            if (!StageLines.TryGetValue(stage, out line)) line = StageLines["daily"];
            string style = Str(body, "styleHint");

            var cards = new List<object>
            {
                Card("echo", "接话", (name.Length > 0 ? name + "，" : "") + "关于" + said + "，我认真看了，想听你多讲讲。"),
                Card("common", "找共同点", tags.Count > 0
                    ? "说到" + tags[0] + "，我也挺感兴趣的，下次一起？"
                    : "这个话题我也感兴趣，你平时还喜欢做些什么？"),
                Card("advance", "推进", line + (style.Length > 0 ? "（" + style + "）" : ""))
            };
            // rerollSeed rotates which card comes first.
            int shift = Math.Max(0, Int(body, "rerollSeed")) % cards.Count;
            var replies = new List<object>();
            for (int i = 0; i < cards.Count; i++)
            {
                replies.Add(cards[(i + shift) % cards.Count]);
            }

            string avoid = Str(target, "avoidNotes");
            string subtext = "三条建议都在回应对方" + said + (avoid.Length > 0 ? "，并避开了：" + avoid : "") + "。";
            return Ok("model", "CloudStub 规则拼句", "detectedTargetName", name, "matchedTarget", target,
                "replies", replies, "subtext", subtext, "user", user.Json);
        }

        private object Polish(User user, Dictionary<string, object> body)
        {
            string draft = Str(body, "draft").Trim();
            if (draft.Length == 0)
            {
                throw new StubError(400, "missing_draft", "请先输入要润色的草稿。");
            }
            string core = draft.TrimEnd('。', '.', '！', '!', '～', '~');
            if (core.Length == 0) core = draft;
            bool asks = draft.IndexOfAny(new[] { '?', '？' }) >= 0 || draft.Contains("吗");

            var replies = new List<object> { Card("soft", "语气更软", core + "～") };
            if (!asks)
            {
                replies.Add(Card("ask", "抛个问题", core + "，你觉得呢？"));
            }
            string diagnosis = "草稿共 " + draft.Length + " 字，" + (asks ? "带了提问，对方容易接话。" : "没有提问，对方不好接话。");
            return Ok("model", "CloudStub 规则润色", "replies", replies, "diagnosis", diagnosis, "user", user.Json);
        }

        private object Redeem(User user, Dictionary<string, object> body)
        {
            string code = Str(body, "code").Trim();
            string label;
            if (!_cdks.TryGetValue(code, out label))
            {
                throw new StubError(400, "invalid_cdk", "卡密无效或已被使用。");
            }
            _cdks.Remove(code);
            user.Json["vipActive"] = true;
            user.Json["vipUntil"] = DateTime.Now.AddDays(VipDays).ToString("yyyy-MM-dd");
            user.Json["vipDailyLimit"] = VipDailyLimit;
            return Ok("plan", new Dictionary<string, object> { { "label", label } }, "user", user.Json);
        }

        private User Authorize(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            User user;
            if (!header.StartsWith("Bearer ") || !_sessions.TryGetValue(header.Substring(7), out user))
            {
                throw new StubError(401, "unauthorized", "登录已失效，请重新登录。");
            }
            return user;
        }

        private Dictionary<string, object> ReadBody(HttpListenerRequest request)
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            try
            {
                return _json.DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
            }
            catch (ArgumentException)
            {
                throw new StubError(400, "invalid_json", "请求内容不是有效的 JSON。");
            }
        }

        private User FindUser(string username)
        {
            return _users.Find(u => Str(u.Json, "username") == username);
        }

        private static string ImageSize(string base64)
        {
            try
            {
                using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(base64))))
                {
                    return image.Width + "x" + image.Height;
                }
            }
            catch (Exception)
            {
                throw new StubError(400, "invalid_image", "截图无法解析。");
            }
        }

        private static string LastLine(string text)
        {
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines[lines.Length - 1].Trim();
        }

        private static List<string> Tags(Dictionary<string, object> d)
        {
            var tags = new List<string>();
            var raw = d != null && d.ContainsKey("tags") ? d["tags"] as IEnumerable : null;
            if (raw != null && !(raw is string))
            {
                foreach (object t in raw)
                {
                    if (t != null) tags.Add(t.ToString());
                }
            }
            return tags;
        }

        private static Dictionary<string, object> Card(string key, string tag, string text)
        {
            return new Dictionary<string, object> { { "key", key }, { "tag", tag }, { "text", text } };
        }

        private static Dictionary<string, object> Ok(params object[] pairs)
        {
            var d = new Dictionary<string, object> { { "ok", true } };
            for (int i = 0; i < pairs.Length; i += 2)
            {
                d[(string)pairs[i]] = pairs[i + 1];
            }
            return d;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            return d != null && d.ContainsKey(key) && d[key] != null ? d[key].ToString() : "";
        }

        private static int Int(Dictionary<string, object> d, string key)
        {
            int value;
            return int.TryParse(Str(d, key), out value) ? value : 0;
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
