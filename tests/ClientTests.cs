/*
 * Exercises the client end to end against the in-process cloud stub and against one-shot servers
 * with fixed replies. StubFixture starts one CloudServer on a free loopback port, and xUnit shares
 * it across all ClientTests, so each test signs up a fresh random username to keep users apart.
 * FixedReplyServer answers a single request with a chosen status and body to drive the client's
 * error mapping. Dialog tests fill the forms' text boxes by their order in Controls and pass the
 * dialog's properties to the client, as the example program does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using CloudStub;
using Xunit;

namespace NormeRo.Tests
{
    /// <summary>The cloud stand-in, started in this process on a free loopback port.</summary>
    public sealed class StubFixture : IDisposable
    {
        public readonly CloudServer Server;
        public readonly string BaseUrl;

        public StubFixture()
        {
            int port = FreePort();
            Server = new CloudServer(port);
            Server.Start();
            BaseUrl = "http://127.0.0.1:" + port;
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped at once so
            // that the real listener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // xUnit disposes the fixture after the last ClientTests test; closing the listener
            // makes GetContext throw, which ends the server's accept loop.
            Server.Stop();
        }
    }

    /// <summary>Answers the one request it gets with a fixed status and body.</summary>
    internal sealed class FixedReplyServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string BaseUrl = "http://127.0.0.1:" + StubFixture.FreePort();

        public FixedReplyServer(int status, string body)
        {
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // Only one context is taken, so a second request to this server gets no answer.
            _listener.BeginGetContext(ar =>
            {
                HttpListenerContext ctx = _listener.EndGetContext(ar);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }, null);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class ClientTests : IClassFixture<StubFixture>
    {
        private readonly StubFixture _stub;

        public ClientTests(StubFixture stub)
        {
            _stub = stub;
        }

        private static string NewName()
        {
            // Eight hex digits from a fresh GUID keep names unique, so the shared stub never
            // refuses one as already taken.
            return "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private AlvitixApiClient SignedUpClient()
        {
            var client = new AlvitixApiClient(_stub.BaseUrl, null);
            client.Register(NewName(), "pw", null);
            return client;
        }

        [Fact]
        public void CheckHealth_GivesVersionOrFalse()
        {
            string version;
            Assert.True(new AlvitixApiClient(_stub.BaseUrl, null).CheckHealth(out version));
            Assert.Equal("cloudstub-1.0", version);
            // A port just freed by FreePort has no listener, so the health check must report false
            // instead of throwing.
            Assert.False(new AlvitixApiClient("http://127.0.0.1:" + StubFixture.FreePort(), null).CheckHealth(out version));
        }

        [Fact]
        public void RegisterAndLogin_StoreTheTokenAndKeepItOnRefusal()
        {
            string name = NewName();
            var client = new AlvitixApiClient(_stub.BaseUrl, null);
            AuthSessionResult registered = client.Register(name, "secret", null);
            Assert.Equal(registered.Token, client.Token);
            Assert.Equal(name, registered.User.Username);
            Assert.False(registered.User.IsVipActive);

            // The invite code is sent padded with spaces; the stub compares it untrimmed, so this
            // passes only if the client trims it.
            AuthSessionResult invited = new AlvitixApiClient(_stub.BaseUrl, null).Register(NewName(), "pw", " " + registered.User.InviteCode + " ");
            Assert.NotEqual(registered.User.Id, invited.User.Id);

            AuthSessionResult login = client.Login(name, "secret");
            Assert.Equal(login.Token, client.Token);
            Assert.Equal(registered.User.Id, login.User.Id);
            // A refused login must throw with the server's message and leave the token from the
            // earlier login in place.
            var ex = Assert.Throws<AlvitixApiException>(() => client.Login(name, "wrong"));
            Assert.Equal("用户名或密码错误。", ex.Message);
            Assert.Equal(login.Token, client.Token);
        }

        [Fact]
        public void CreateTarget_FromTheDialog_IsListedByGetMe()
        {
            AlvitixApiClient client = SignedUpClient();
            TargetItem created;
            using (var dialog = new NewTargetDialog(new AlvitixThemePalette(), "chase_male", "date"))
            {
                // The text boxes come in Controls order as name, tags and avoid notes. The spaces
                // around the name are expected to be dropped, and the tags are expected to split
                // on the full-width comma.
                List<TextBox> boxes = dialog.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = " 小林 ";
                boxes[1].Text = "爬山，咖啡";
                boxes[2].Text = "不吃辣";
                created = client.CreateTarget(dialog.TargetName, dialog.TargetMode, dialog.TargetStage, dialog.TargetTags, dialog.AvoidNotes, "");
            }
            Assert.Equal("小林|chase_male|date|爬山,咖啡|不吃辣",
                string.Join("|", created.Name, created.Mode, created.Stage, string.Join(",", created.Tags), created.AvoidNotes));

            AuthSessionResult me = client.GetMe();
            // The stub's /api/me reply carries no token, so this expects the client to fill in the
            // token it already holds.
            Assert.Equal(client.Token, me.Token);
            Assert.Equal(created.Id, Assert.Single(me.Targets).Id);
        }

        [Fact]
        public void GenerateReply_FromChatTextOrScreenshot()
        {
            AlvitixApiClient client = SignedUpClient();
            TargetItem target = client.CreateTarget("小林", "", "", new List<string> { "爬山" }, "", "");
            // No target id is sent, but the stub still matches the target because its name appears
            // in the chat. Its subtext quotes the last chat line, which is why 你在干嘛 is expected
            // there.
            AiReplyResult fromText = client.GenerateReply(null, "小林：周末好无聊\n小林：你在干嘛", 0, null, null, null, null, 0);
            Assert.Equal("小林", fromText.DetectedTargetName);
            Assert.Equal(target.Id, fromText.MatchedTarget.Id);
            Assert.Equal(3, fromText.Replies.Count(c => c.Tag != "" && c.Text != ""));
            Assert.Contains("你在干嘛", fromText.Subtext);

            string image;
            using (var shot = new Bitmap(1920, 1080))
            {
                // Scaling 1920x1080 to width 960 keeps the ratio and gives 960x540; the stub
                // decodes the image and reports that size in its subtext.
                image = AlvitixApiClient.EncodeBitmapToJpegBase64(shot, 960, 75L);
            }
            AiReplyResult fromImage = client.GenerateReply(image, null, 0, null, null, null, null, 0);
            Assert.Null(fromImage.MatchedTarget);
            Assert.Equal(3, fromImage.Replies.Count);
            Assert.Contains("960x540", fromImage.Subtext);
        }

        [Fact]
        public void PolishDraft_GivesCardsAndTheDiagnosisAsSubtext()
        {
            AiReplyResult result = SignedUpClient().PolishDraft("今天好累。", 0, "chase_female", "daily");
            // The stub trims the trailing 。 and appends ～, and it counts 今天好累。 as five characters.
            // The test expects the client to carry the stub's diagnosis as Subtext.
            Assert.Equal("今天好累～", result.Replies[0].Text);
            Assert.StartsWith("草稿共 5 字", result.Subtext);
        }

        [Fact]
        public void RedeemCdk_FromTheDialog_RefusesUnknownCodesAndGrantsVip()
        {
            AlvitixApiClient client = SignedUpClient();
            string planLabel = null;
            UserProfile user;
            using (var dialog = new RedeemCdkDialog(new AlvitixThemePalette()))
            {
                TextBox box = dialog.Controls.OfType<TextBox>().Single();
                box.Text = "NOPE-0000";
                // The stub refuses every code until AddCdk registers one. The added code is then
                // typed with padding and a line break, which the stub trims, and it redeems once.
                var ex = Assert.Throws<AlvitixApiException>(() => client.RedeemCdk(dialog.Code, out planLabel));
                Assert.Equal("卡密无效或已被使用。", ex.Message);

                _stub.Server.AddCdk("VIP-MONTH-42", "月卡 VIP");
                box.Text = "  VIP-MONTH-42\r\n";
                user = client.RedeemCdk(dialog.Code, out planLabel);
            }
            Assert.Equal("月卡 VIP", planLabel);
            Assert.True(user.IsVipActive);
            // The stub sets a VIP end date on redeem, so an empty VipUntil would mean the client
            // did not take the updated user.
            Assert.NotEqual("", user.VipUntil);
        }

        [Theory]
        [InlineData(502, "{\"error\":\"maintenance\",\"message\":\"维护中\"}", "maintenance", "维护中")]
        [InlineData(502, "", "gateway_unavailable", "云端通道短暂波动（HTTP 502），稍等几秒重试即可。")]
        [InlineData(200, "<html></html>", "invalid_response", "云端返回内容无法解析，请确认服务器地址正确。")]
        public void RequestJson_MapsFailedReplies(int status, string body, string code, string message)
        {
            // The cases are as follows. A JSON error body gives its own code and message. An empty
            // 502 body gives a gateway message. A 200 with a non-JSON body gives invalid_response,
            // with the status still reported.
            using (var server = new FixedReplyServer(status, body))
            {
                var ex = Assert.Throws<AlvitixApiException>(() => new AlvitixApiClient(server.BaseUrl, "t").GetMe());
                Assert.Equal(status, ex.StatusCode);
                Assert.Equal(code, ex.ErrorCode);
                Assert.Equal(message, ex.Message);
            }
        }

        [Fact]
        public void RequestJson_RefusedConnectionIsNetworkError()
        {
            var client = new AlvitixApiClient("http://127.0.0.1:" + StubFixture.FreePort(), null);
            var ex = Assert.Throws<AlvitixApiException>(() => client.Login("a", "b"));
            // A connection that gets no HTTP reply at all is reported as status 0 with the
            // network_error code.
            Assert.Equal(0, ex.StatusCode);
            Assert.Equal("network_error", ex.ErrorCode);
        }
    }
}
