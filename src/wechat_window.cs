using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace NormeRo
{
    /// <summary>
    /// Snapshot of a detected WeChat window that might contain a chat.
    /// </summary>
    public class WeChatWindowInfo
    {
        public IntPtr Handle;
        public string ClassName;
        public string Title;
        public string ProcessName;
        public Rectangle Bounds;
        public bool IsPopoutChat;
        public bool IsForeground;
    }

    /// <summary>Output of comparing two thumbnails.</summary>
    public class VisualDiffMetrics
    {
        /// <summary>0.0..1.0 — fraction of pixels whose gray delta exceeds the noise floor.</summary>
        public double ChangedCellRatio;
        /// <summary>0.0..1.0 — same metric restricted to the top “header” band of the window.</summary>
        public double HeaderChangedRatio;
        /// <summary>0..255 — mean absolute gray delta across the whole thumbnail.</summary>
        public double MeanAbsDelta;

        /// <summary>
        /// Any one rule is enough. Counted on the 1024-cell grid, rule two needs at least 16
        /// changed cells and rule three at least 31. Rule one needs 8 of the 128 header cells.
        /// </summary>
        public bool IsMeaningfulChange()
        {
            if (HeaderChangedRatio >= 0.06 && MeanAbsDelta >= 1.2) return true;
            if (ChangedCellRatio >= 0.015 && MeanAbsDelta >= 0.9) return true;
            if (ChangedCellRatio >= 0.03) return true;
            return false;
        }
    }

    /// <summary>
    /// Pure-managed visual diff between two WeChat window snapshots.
    /// We deliberately downsample to a 32x32 luma thumbnail.
    /// </summary>
    public static class VisualDiffDetector
    {
        public const int GridSize = 32;

        /// <summary>Compute a 32x32 gray fingerprint of the supplied bitmap.</summary>
        public static byte[] ComputeFingerprint(Bitmap bmp)
        {
            // A null or empty bitmap yields a zero-filled buffer of the normal length, so Compare
            // still gets equal-length inputs.
            var fp = new byte[GridSize * GridSize];
            if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0)
            {
                return fp;
            }

            using (var thumb = new Bitmap(GridSize, GridSize, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(thumb))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                    g.DrawImage(bmp, 0, 0, GridSize, GridSize);
                }

                BitmapData bd = thumb.LockBits(
                    new Rectangle(0, 0, GridSize, GridSize),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format24bppRgb);
                try
                {
                    int stride = bd.Stride;
                    int rowBytes = Math.Abs(stride);
                    var buf = new byte[rowBytes * GridSize];
                    // Format24bppRgb stores each pixel as B, G, R in memory, which is the order
                    // read below. Each 32-pixel row is 96 bytes.
                    Marshal.Copy(bd.Scan0, buf, 0, buf.Length);

                    for (int y = 0; y < GridSize; y++)
                    {
                        int rowOffset = y * stride;
                        for (int x = 0; x < GridSize; x++)
                        {
                            int p = rowOffset + x * 3;
                            byte b = buf[p];
                            byte g = buf[p + 1];
                            byte r = buf[p + 2];
                            // The weights sum to 256, so the shift divides by 256 and keeps the
                            // result within 0..255. Example: pure white (255,255,255) gives 255.
                            int gray = (r * 77 + g * 150 + b * 29) >> 8;
                            fp[y * GridSize + x] = (byte)gray;
                        }
                    }
                }
                finally
                {
                    thumb.UnlockBits(bd);
                }
            }
            return fp;
        }

        /// <summary>Compare previous vs current fingerprint buffers.</summary>
        public static VisualDiffMetrics Compare(byte[] prev, byte[] curr)
        {
            var m = new VisualDiffMetrics();
            // Unusable input reports maximal change, so IsMeaningfulChange returns true and the
            // caller treats it as changed.
            if (prev == null || curr == null || prev.Length != curr.Length || prev.Length == 0)
            {
                m.ChangedCellRatio = 1.0;
                m.HeaderChangedRatio = 1.0;
                m.MeanAbsDelta = 255;
                return m;
            }

            int total = prev.Length;
            int headerCount = GridSize * 4; // top ~12.5% of the thumbnail
            if (headerCount > total) headerCount = total;

            int changed = 0;
            int headerChanged = 0;
            long sumDelta = 0;
            for (int i = 0; i < total; i++)
            {
                int d = Math.Abs(curr[i] - prev[i]);
                sumDelta += d;
                // Differences below 12 gray levels count as noise for the ratios but still add to
                // MeanAbsDelta.
                if (d >= 12)
                {
                    changed++;
                    if (i < headerCount) headerChanged++;
                }
            }

            m.ChangedCellRatio = changed / (double)total;
            m.HeaderChangedRatio = headerChanged / (double)headerCount;
            m.MeanAbsDelta = sumDelta / (double)total;
            return m;
        }
    }
}
