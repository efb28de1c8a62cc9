using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;

namespace NormeRo
{
    /// <summary>
    /// HTTPS client for the PC desktop client APIs.
    /// </summary>
    public class AlvitixApiClient
    {
        private string _baseUrl;
        private string _token;
        private readonly JavaScriptSerializer _json;

        /// <summary>Enable modern TLS on .NET 4.x / Windows 7-8 HTTPS hosts.</summary>
        static AlvitixApiClient()
        {
            // The combined value can be rejected by runtimes that do not know every flag in it.
            // The catch then retries without Tls13, and if that also fails the OS default stays in
            // effect.
            try
            {
                // Ssl3 intentionally excluded.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12 |
                    SecurityProtocolType.Tls13;
            }
            catch
            {
                try
                {
                    ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls |
                        SecurityProtocolType.Tls11 |
                        SecurityProtocolType.Tls12;
                }
                catch { }
            }

            // Sends POST bodies straight away instead of waiting for a 100-Continue round trip
            // first.
            ServicePointManager.Expect100Continue = false;
            // Allows up to 8 concurrent connections per host. The client default is 2, which would
            // queue parallel calls.
            ServicePointManager.DefaultConnectionLimit = 8;
        }

        public AlvitixApiClient(string baseUrl, string token)
        {
            _json = new JavaScriptSerializer();
            // The limit covers Serialize as well as DeserializeObject, so a large base64 image in
            // the request body needs this much headroom.
            _json.MaxJsonLength = 20 * 1024 * 1024;
            SetBaseUrl(baseUrl);
            _token = token ?? "";
        }

        public void SetBaseUrl(string baseUrl)
        {
            string u = (baseUrl ?? "https://cloud.example").Trim();
            if (string.IsNullOrEmpty(u)) u = "https://cloud.example";
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                u = "https://" + u;
            }
            _baseUrl = u.TrimEnd('/');
        }

        public string BaseUrl
        {
            get { return _baseUrl; }
        }

        public void SetToken(string token)
        {
            _token = token ?? "";
        }

        public string Token
        {
            get { return _token; }
        }

        // ---------------------------------------------------------------
        // Health
        // ---------------------------------------------------------------

        public bool CheckHealth(out string version)
        {
            version = "";
            try
            {
                Dictionary<string, object> data = RequestJson("GET", "/health", null, 10000);
                version = GetStr(data, "version");
                return GetBool(data, "ok");
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Auth
        // ---------------------------------------------------------------

        public AuthSessionResult Login(string username, string password)
        {
            var body = new Dictionary<string, object>();
            body["username"] = username ?? "";
            body["password"] = password ?? "";
            Dictionary<string, object> data = RequestJson("POST", "/api/auth/login", body, 15000);
            var result = ParseAuthResult(data);
            // The stored token is replaced only when the server returns a non-empty one, so a
            // failed-but-parsed reply keeps the previous session.
            if (!string.IsNullOrEmpty(result.Token))
            {
                _token = result.Token;
            }
            return result;
        }

        public AuthSessionResult Register(string username, string password, string inviteCode)
        {
            var body = new Dictionary<string, object>();
            body["username"] = username ?? "";
            body["password"] = password ?? "";
            if (!string.IsNullOrEmpty(inviteCode))
            {
                body["inviteCode"] = inviteCode.Trim();
            }
            Dictionary<string, object> data = RequestJson("POST", "/api/auth/register", body, 15000);
            var result = ParseAuthResult(data);
            if (!string.IsNullOrEmpty(result.Token))
            {
                _token = result.Token;
            }
            return result;
        }

        /// <summary>
        /// Sends the currently stored token and echoes it back, because /api/me returns no token of
        /// its own.
        /// </summary>
        public AuthSessionResult GetMe()
        {
            Dictionary<string, object> data = RequestJson("GET", "/api/me", null, 15000);
            return new AuthSessionResult
            {
                Token = _token,
                User = ParseUser(GetDict(data, "user")),
                Targets = ParseTargets(data.ContainsKey("targets") ? data["targets"] : null)
            };
        }

        // ---------------------------------------------------------------
        // Targets / AI
        // ---------------------------------------------------------------

        public TargetItem CreateTarget(string name, string mode, string stage, List<string> tags, string avoidNotes, string summary)
        {
            var body = new Dictionary<string, object>();
            body["name"] = name ?? "";
            body["mode"] = string.IsNullOrEmpty(mode) ? "chase_female" : mode;
            body["stage"] = string.IsNullOrEmpty(stage) ? "daily" : stage;
            body["tags"] = tags ?? new List<string>();
            body["avoidNotes"] = avoidNotes ?? "";
            body["summary"] = summary ?? "";
            Dictionary<string, object> data = RequestJson("POST", "/api/targets", body, 15000);
            return ParseTarget(GetDict(data, "item"));
        }

        /// <summary>
        /// Optional fields are left out of the body rather than sent empty, and targetId and
        /// rerollSeed count only when positive. imageMime is fixed to JPEG to match
        /// EncodeBitmapToJpegBase64. The longer 45 s timeout allows for generation time.
        /// </summary>
        public AiReplyResult GenerateReply(
            string imageBase64,
            string chatText,
            int targetId,
            string targetName,
            string mode,
            string stage,
            string styleHint,
            int rerollSeed)
        {
            var body = new Dictionary<string, object>();
            body["channel"] = "pc";
            if (!string.IsNullOrEmpty(imageBase64))
            {
                body["imageBase64"] = imageBase64;
                body["imageMime"] = "image/jpeg";
            }
            if (!string.IsNullOrEmpty(chatText))
            {
                body["chatText"] = chatText;
            }
            if (targetId > 0)
            {
                body["targetId"] = targetId;
            }
            if (!string.IsNullOrEmpty(targetName))
            {
                body["targetName"] = targetName;
            }
            if (!string.IsNullOrEmpty(mode))
            {
                body["mode"] = mode;
            }
            if (!string.IsNullOrEmpty(stage))
            {
                body["stage"] = stage;
            }
            if (!string.IsNullOrEmpty(styleHint))
            {
                body["styleHint"] = styleHint;
            }
            if (rerollSeed > 0)
            {
                body["rerollSeed"] = rerollSeed;
            }

            Dictionary<string, object> data = RequestJson("POST", "/api/ai/reply", body, 45000);
            return ParseAiReplyResult(data);
        }

        /// <summary>
        /// Polish a draft reply via POST /api/ai/polish.
        /// </summary>
        public AiReplyResult PolishDraft(string draft, int targetId, string mode, string stage)
        {
            var body = new Dictionary<string, object>();
            body["channel"] = "pc";
            body["draft"] = draft ?? "";
            if (targetId > 0)
            {
                body["targetId"] = targetId;
            }
            if (!string.IsNullOrEmpty(mode))
            {
                body["mode"] = mode;
            }
            if (!string.IsNullOrEmpty(stage))
            {
                body["stage"] = stage;
            }

            Dictionary<string, object> data = RequestJson("POST", "/api/ai/polish", body, 35000);
            AiReplyResult result = ParseAiReplyResult(data);
            // Fall back to `diagnosis` / `critique` as Subtext.
            if (string.IsNullOrEmpty(result.Subtext))
            {
                string diag = GetStr(data, "diagnosis");
                if (string.IsNullOrEmpty(diag)) diag = GetStr(data, "critique");
                if (!string.IsNullOrEmpty(diag)) result.Subtext = diag;
            }
            return result;
        }

        /// <summary>
        /// planLabel is "" when the response has no plan object. The returned profile is null when
        /// no user object comes back.
        /// </summary>
        public UserProfile RedeemCdk(string code, out string planLabel)
        {
            var body = new Dictionary<string, object>();
            body["code"] = (code ?? "").Trim();
            Dictionary<string, object> data = RequestJson("POST", "/api/cdk/redeem", body, 15000);
            Dictionary<string, object> plan = GetDict(data, "plan");
            planLabel = GetStr(plan, "label");
            return ParseUser(GetDict(data, "user"));
        }

        // ---------------------------------------------------------------
        // HTTP core
        // ---------------------------------------------------------------

        private Dictionary<string, object> RequestJson(string method, string path, Dictionary<string, object> body, int timeoutMs)
        {
            string url = _baseUrl + path;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.UserAgent = "NormeRo/1.0.0";
            request.Accept = "application/json";
            request.KeepAlive = true;

            if (!string.IsNullOrEmpty(_token))
            {
                request.Headers["Authorization"] = "Bearer " + _token;
            }

            try
            {
                // A body is written only for POST and PUT. For GET it is ignored.
                if (body != null && (method == "POST" || method == "PUT"))
                {
                    string payload = _json.Serialize(body);
                    byte[] bytes = Encoding.UTF8.GetBytes(payload);
                    request.ContentType = "application/json; charset=utf-8";
                    // ContentLength must be set before GetRequestStream, because the header is sent
                    // when the stream opens.
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    // A 2xx reply that is empty or not a JSON object still throws, carrying the
                    // success status code.
                    return ParseJsonDict(text, (int)response.StatusCode);
                }
            }
            catch (WebException ex)
            {
                // status stays 0 when no HTTP response was received, for example on DNS failure or
                // connection refusal.
                int status = 0;
                string responseText = "";
                if (ex.Response != null)
                {
                    var http = ex.Response as HttpWebResponse;
                    if (http != null)
                    {
                        status = (int)http.StatusCode;
                    }
                    try
                    {
                        using (Stream stream = ex.Response.GetResponseStream())
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            responseText = reader.ReadToEnd();
                        }
                    }
                    catch { }
                    // Closing the error response releases its connection. With KeepAlive and a
                    // per-host limit, an unclosed response would hold a pooled connection.
                    ex.Response.Close();
                }

                Dictionary<string, object> errObj = TryParseDict(responseText);
                string errCode = GetStr(errObj, "error");
                string errMsg = GetStr(errObj, "message");

                // A server-supplied message takes precedence over every generic mapping below,
                // including the gateway status codes.
                if (!string.IsNullOrEmpty(errMsg))
                {
                    throw new AlvitixApiException(status, errCode, errMsg);
                }

                // These statuses get a retryable "gateway_unavailable" code with a user-facing
                // message.
                if (status == 502 || status == 503 || status == 530 || status == 522 || status == 524)
                {
                    throw new AlvitixApiException(status, "gateway_unavailable",
                        string.Format("云端通道短暂波动（HTTP {0}），稍等几秒重试即可。", status));
                }

                // A timeout has no HTTP response, so 504 is reported in place of the 0 that status
                // would otherwise hold.
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    throw new AlvitixApiException(504, "timeout", "请求云端超时，请检查网络后重试。");
                }

                throw new AlvitixApiException(status, "network_error", "连接陪TA云端失败：" + ex.Message);
            }
        }

        private Dictionary<string, object> ParseJsonDict(string text, int status)
        {
            Dictionary<string, object> dict = TryParseDict(text);
            if (dict == null)
            {
                throw new AlvitixApiException(status, "invalid_response", "云端返回内容无法解析，请确认服务器地址正确。");
            }
            return dict;
        }

        /// <summary>
        /// Returns null for empty text, invalid JSON, or a top-level value that is not an object,
        /// such as an array.
        /// </summary>
        private Dictionary<string, object> TryParseDict(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            try
            {
                return _json.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Image helpers
        // ---------------------------------------------------------------

        /// <summary>Encode Bitmap to JPEG base64, optionally resize.</summary>
        public static string EncodeBitmapToJpegBase64(Bitmap source, int maxWidth, long quality)
        {
            if (source == null)
            {
                return "";
            }
            Bitmap target = source;
            bool disposeTarget = false;
            try
            {
                if (maxWidth > 0 && source.Width > maxWidth)
                {
                    int newW = maxWidth;
                    // Keeps the aspect ratio with a minimum height of 1. Example: 1920x1080 with
                    // maxWidth 960 gives 960x540.
                    int newH = Math.Max(1, (int)Math.Round(source.Height * (newW / (double)source.Width)));
                    target = new Bitmap(newW, newH, PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(target))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.DrawImage(source, 0, 0, newW, newH);
                    }
                    disposeTarget = true;
                }

                ImageCodecInfo jpgEncoder = FindJpegCodec();
                using (var ms = new MemoryStream())
                {
                    if (jpgEncoder != null)
                    {
                        using (var encParams = new EncoderParameters(1))
                        {
                            // quality is a long so the Int64 EncoderParameter overload is chosen,
                            // which is the type the JPEG Quality parameter takes.
                            encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                            target.Save(ms, jpgEncoder, encParams);
                        }
                    }
                    else
                    {
                        // When no JPEG encoder is registered, the image is still saved as JPEG but
                        // at the encoder's default quality.
                        target.Save(ms, ImageFormat.Jpeg);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            finally
            {
                if (disposeTarget && target != null)
                {
                    target.Dispose();
                }
            }
        }

        private static ImageCodecInfo FindJpegCodec()
        {
            ImageCodecInfo[] all = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < all.Length; i++)
            {
                if (string.Equals(all[i].MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    return all[i];
                }
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Static parse helpers (public for service layer)
        // ---------------------------------------------------------------

        public static AiReplyResult ParseAiReplyResult(Dictionary<string, object> d)
        {
            var result = new AiReplyResult();
            if (d == null)
            {
                return result;
            }
            result.Ok = GetBool(d, "ok");
            result.Model = GetStr(d, "model");
            result.DetectedTargetName = GetStr(d, "detectedTargetName");
            result.Subtext = GetStr(d, "subtext");
            // Subtext is taken from the first non-empty of subtext, diagnosis, tip and critique,
            // in that order.
            if (string.IsNullOrEmpty(result.Subtext)) result.Subtext = GetStr(d, "diagnosis");
            if (string.IsNullOrEmpty(result.Subtext)) result.Subtext = GetStr(d, "tip");
            if (string.IsNullOrEmpty(result.Subtext)) result.Subtext = GetStr(d, "critique");
            result.BillingSource = GetStr(d, "billingSource");
            result.NewMemoryTags = ParseStringList(d.ContainsKey("newMemoryTags") ? d["newMemoryTags"] : null);
            result.MatchedTarget = ParseTarget(GetDict(d, "matchedTarget"));
            result.User = ParseUser(GetDict(d, "user"));

            object repliesRaw = null;
            if (d.ContainsKey("replies")) repliesRaw = d["replies"];
            // options is used only when replies is absent or null. An empty replies array does not
            // fall back.
            if (repliesRaw == null && d.ContainsKey("options")) repliesRaw = d["options"];
            IEnumerable list = repliesRaw as IEnumerable;
            // Strings are excluded because a string is IEnumerable of chars.
            if (list != null && !(repliesRaw is string))
            {
                int idx = 0;
                foreach (object item in list)
                {
                    // idx counts every item, including skipped ones, so default tags can skip
                    // numbers. Example: [ "", "hi" ] yields one card tagged with index 2 and keyed
                    // "opt_2".
                    idx++;
                    var entry = item as Dictionary<string, object>;
                    if (entry != null)
                    {
                        string text = GetStr(entry, "text");
                        if (!string.IsNullOrEmpty(text))
                        {
                            var card = new ReplyCard();
                            card.Key = GetStr(entry, "key");
                            card.Tag = GetStr(entry, "tag");
                            if (string.IsNullOrEmpty(card.Tag))
                            {
                                card.Tag = "建议 " + idx;
                            }
                            card.Text = text;
                            result.Replies.Add(card);
                        }
                    }
                    else if (item is string)
                    {
                        string raw = ((string)item).Trim();
                        if (!string.IsNullOrEmpty(raw))
                        {
                            var card = new ReplyCard();
                            card.Key = "opt_" + idx;
                            card.Tag = "建议 " + idx;
                            card.Text = raw;
                            result.Replies.Add(card);
                        }
                    }
                }
            }
            return result;
        }

        private static AuthSessionResult ParseAuthResult(Dictionary<string, object> d)
        {
            return new AuthSessionResult
            {
                Token = GetStr(d, "token"),
                User = ParseUser(GetDict(d, "user")),
                Targets = ParseTargets(d != null && d.ContainsKey("targets") ? d["targets"] : null)
            };
        }

        private static UserProfile ParseUser(Dictionary<string, object> d)
        {
            if (d == null)
            {
                return null;
            }
            return new UserProfile
            {
                Id = GetInt(d, "id"),
                Username = GetStr(d, "username"),
                Nickname = GetStr(d, "nickname"),
                Role = GetStr(d, "role"),
                QuotaBalance = d.ContainsKey("quotaRemaining") ? GetInt(d, "quotaRemaining") : GetInt(d, "quotaBalance"),
                VipUntil = GetStr(d, "vipUntil"),
                VipDailyLimit = GetInt(d, "vipDailyLimit"),
                VipUsedToday = GetInt(d, "vipUsedToday"),
                IsVipActive = d.ContainsKey("vipActive") ? GetBool(d, "vipActive") : GetBool(d, "isVipActive"),
                ShortcutToken = GetStr(d, "shortcutToken"),
                InviteCode = GetStr(d, "inviteCode")
            };
        }

        /// <summary>
        /// Drops entries that are not objects or whose id is 0 or less, including ids that failed
        /// to convert.
        /// </summary>
        private static List<TargetItem> ParseTargets(object raw)
        {
            var list = new List<TargetItem>();
            IEnumerable enumerable = raw as IEnumerable;
            if (enumerable == null || raw is string)
            {
                return list;
            }
            foreach (object item in enumerable)
            {
                TargetItem target = ParseTarget(item as Dictionary<string, object>);
                if (target != null && target.Id > 0)
                {
                    list.Add(target);
                }
            }
            return list;
        }

        private static TargetItem ParseTarget(Dictionary<string, object> d)
        {
            if (d == null)
            {
                return null;
            }
            return new TargetItem
            {
                Id = GetInt(d, "id"),
                Name = GetStr(d, "name"),
                Mode = GetStr(d, "mode"),
                Stage = GetStr(d, "stage"),
                AvoidNotes = GetStr(d, "avoidNotes"),
                Summary = GetStr(d, "summary"),
                Tags = ParseStringList(d.ContainsKey("tags") ? d["tags"] : null)
            };
        }

        /// <summary>
        /// Non-string items are kept as their ToString text. Blank entries after trimming are
        /// dropped.
        /// </summary>
        private static List<string> ParseStringList(object raw)
        {
            var list = new List<string>();
            IEnumerable enumerable = raw as IEnumerable;
            if (enumerable == null || raw is string)
            {
                return list;
            }
            foreach (object item in enumerable)
            {
                if (item != null)
                {
                    string s = item.ToString().Trim();
                    if (!string.IsNullOrEmpty(s))
                    {
                        list.Add(s);
                    }
                }
            }
            return list;
        }

        private static Dictionary<string, object> GetDict(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key))
            {
                return null;
            }
            return d[key] as Dictionary<string, object>;
        }

        private static string GetStr(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null)
            {
                return "";
            }
            // Non-string values are rendered with ToString. Example: the number 5 gives "5" and
            // the boolean true gives "True".
            return d[key].ToString();
        }

        private static int GetInt(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null)
            {
                return 0;
            }
            try
            {
                // Handles numeric strings and rounds decimals to even, so 2.5 becomes 2. Values
                // that cannot convert or are out of range return 0.
                return Convert.ToInt32(d[key]);
            }
            catch
            {
                return 0;
            }
        }

        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null)
            {
                return false;
            }
            try
            {
                // Accepts booleans, "true"/"false" strings and numbers, where non-zero is true.
                // Anything else returns false.
                return Convert.ToBoolean(d[key]);
            }
            catch
            {
                return false;
            }
        }
    }
}
