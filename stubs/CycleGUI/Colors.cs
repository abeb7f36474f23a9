// Stand-in for CycleGUI's colour helpers, written for this project from its callers
// (WorkspacePainter, RemotePainter): a colour is a uint holding the bytes R, G, B, A from the
// lowest byte up, the layout SoftwareBitmap stores.
using System.Drawing;

namespace CycleGUI
{
    public static class Colors
    {
        public static uint Rgba(int r, int g, int b, int a) =>
            (uint)((r & 255) | (g & 255) << 8 | (b & 255) << 16 | (a & 255) << 24);
    }

    public static class Extensions
    {
        public static uint RGBA8(this Color color) => Colors.Rgba(color.R, color.G, color.B, color.A);
    }
}
