/*
 * Tests the client's static helpers and its dialogs without any server. It covers JPEG encoding,
 * parsing of reply JSON, the visual difference detector, the new-target dialog's defaults and tag
 * splitting, and base URL normalisation. Each case states its input and expected result inline, so
 * a changed rule shows up as the exact case that breaks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Forms and the loopback servers are not shared across threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeRo.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void EncodeBitmapToJpegBase64_ScalesDownToMaxWidth()
        {
            using (var source = new Bitmap(1920, 1080))
            using (var decoded = Image.FromStream(new MemoryStream(Convert.FromBase64String(
                AlvitixApiClient.EncodeBitmapToJpegBase64(source, 960, 80L)))))
            {
                // The 1920x1080 source must come back as a JPEG scaled to width 960 with its
                // aspect kept, that is 960x540; a null bitmap gives an empty string.
                Assert.Equal(ImageFormat.Jpeg.Guid, decoded.RawFormat.Guid);
                Assert.Equal(new Size(960, 540), decoded.Size);
            }
            Assert.Equal("", AlvitixApiClient.EncodeBitmapToJpegBase64(null, 960, 80L));
        }

        [Theory]
        [InlineData("{'ok':true,'replies':[{'key':'k','tag':'T','text':'a'},{'text':''},{'text':'b'},' c ',''],'options':['x']}",
            "k|T|a;|建议 3|b;opt_4|建议 4|c", "")]
        [InlineData("{'options':['x'],'subtext':'s','diagnosis':'d'}", "opt_1|建议 1|x", "s")]
        [InlineData("{'replies':[],'options':['x'],'tip':'t','critique':'c'}", "", "t")]
        [InlineData("{'replies':null,'critique':'c'}", "", "c")]
        public void ParseAiReplyResult_ReadsRepliesAndSubtext(string json, string cards, string subtext)
        {
            // Single quotes are swapped for double quotes before parsing. Cards with empty text
            // are expected to be dropped, and a missing key or tag is filled from the item's
            // one-based position (建议 3, opt_4). Bare strings are expected to be trimmed. Options
            // are read only when there is no replies key, so an empty replies list gives no cards.
            // Subtext is preferred over diagnosis, and tip over critique.
            var data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json.Replace('\'', '"'));
            AiReplyResult result = AlvitixApiClient.ParseAiReplyResult(data);
            Assert.Equal(cards, string.Join(";", result.Replies.Select(c => c.Key + "|" + c.Tag + "|" + c.Text)));
            Assert.Equal(subtext, result.Subtext);
        }

        [Fact]
        public void VisualDiffDetector_FlagsHeaderChangeButNotNoise()
        {
            using (var bmp = new Bitmap(320, 320))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                byte[] before = VisualDiffDetector.ComputeFingerprint(bmp);
                Assert.False(VisualDiffDetector.Compare(before, VisualDiffDetector.ComputeFingerprint(bmp)).IsMeaningfulChange());

                // Ten cells of the 128 in the header band: too few for the whole-grid rules.
                using (Graphics g = Graphics.FromImage(bmp)) g.FillRectangle(Brushes.Black, 0, 0, 100, 10);
                VisualDiffMetrics header = VisualDiffDetector.Compare(before, VisualDiffDetector.ComputeFingerprint(bmp));
                Assert.True(header.ChangedCellRatio < 0.015);
                Assert.True(header.IsMeaningfulChange());
            }
            // A null earlier fingerprint is scored as the largest mean delta, 255, and counts as a
            // change.
            VisualDiffMetrics unusable = VisualDiffDetector.Compare(null, new byte[VisualDiffDetector.GridSize * VisualDiffDetector.GridSize]);
            Assert.Equal(255, unusable.MeanAbsDelta);
            Assert.True(unusable.IsMeaningfulChange());
        }

        [Fact]
        public void NewTargetDialog_SelectsModeAndStageAndSplitsTags()
        {
            // Mode matching is expected to ignore case. Tags split on ASCII and full-width commas,
            // on spaces and on 、, with empty pieces dropped and duplicates kept.
            using (var dialog = new NewTargetDialog(new AlvitixThemePalette(), "CHASE_MALE", "flirt"))
            {
                Assert.Equal("chase_male", dialog.TargetMode);
                Assert.Equal("flirt", dialog.TargetStage);
                dialog.Controls.OfType<TextBox>().ElementAt(1).Text = "养猫,,爱喝拿铁，看 电影、养猫";
                Assert.Equal(new[] { "养猫", "爱喝拿铁", "看", "电影", "养猫" }, dialog.TargetTags);
            }
            // A null mode and an unknown stage fall back to chase_female and daily.
            using (var dialog = new NewTargetDialog(new AlvitixThemePalette(), null, "no_such_stage"))
            {
                Assert.Equal("chase_female", dialog.TargetMode);
                Assert.Equal("daily", dialog.TargetStage);
            }
        }

        [Theory]
        [InlineData("cloud.example.org/", "https://cloud.example.org")]
        [InlineData(" HTTP://localhost:8787// ", "HTTP://localhost:8787")]
        [InlineData("  ", "https://cloud.example")]
        [InlineData(null, "https://cloud.example")]
        public void SetBaseUrl_NormalisesTheUrl(string url, string expected)
        {
            // A bare host gets an https scheme, and surrounding spaces and trailing slashes are
            // removed. The scheme's case is kept, and blank or null input restores the default
            // base URL.
            var client = new AlvitixApiClient("x", null);
            client.SetBaseUrl(url);
            Assert.Equal(expected, client.BaseUrl);
        }
    }
}
