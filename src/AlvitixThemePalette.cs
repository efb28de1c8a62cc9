/*
 * Holds the colours the dialogs draw with as public, changeable fields; each new instance starts
 * from these defaults.
 */
using System.Drawing;

namespace NormeRo
{
    /// <summary>Colours of the client's dialogs.</summary>
    public class AlvitixThemePalette
    {
        public Color WindowBg = Color.FromArgb(250, 247, 249);
        public Color TextPrimary = Color.FromArgb(40, 36, 44);
        public Color TextMuted = Color.FromArgb(128, 120, 134);
        public Color CardBg = Color.FromArgb(238, 232, 238);
        public Color Accent = Color.FromArgb(232, 84, 128);
        public Color InputBg = Color.White;
    }
}
