using System.Drawing;

namespace RemoteOne
{
    /// <summary>
    /// Dark colours: MkBtn's white text reads on Accent, Btn and Danger, and Text and Muted read on
    /// Bg and Panel.
    /// </summary>
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(30, 32, 38);
        public static readonly Color Panel = Color.FromArgb(44, 47, 56);
        public static readonly Color Text = Color.FromArgb(236, 238, 242);
        public static readonly Color Muted = Color.FromArgb(156, 162, 175);
        public static readonly Color Accent = Color.FromArgb(37, 99, 235);
        public static readonly Color Btn = Color.FromArgb(70, 76, 92);
        public static readonly Color Danger = Color.FromArgb(200, 48, 48);
        public static readonly Color Warn = Color.FromArgb(240, 180, 50);
        public static readonly Color Ok = Color.FromArgb(70, 190, 120);
    }
}
