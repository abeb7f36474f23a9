using System.Drawing;
using CycleGUI;
using DetourCore.Debug;
using FundamentalLib.Utilities;

namespace DetourLite
{
    /// <summary>
    /// Map painter handed out to plugins by name. Each draw call is recorded three ways: as bytes
    /// for /getView, as an action on a SoftwareBitmap for the snapshot drawer, and as an action on
    /// a Graphics for the screen path. The actions read centerX, centerY, scale, paintW and paintH
    /// when they run, so WorkspacePainter sets those first; the mapping is DetourPainter's.
    /// </summary>
    public class RemotePainter : MapPainter
    {
        public readonly string name;
        public float centerX;
        public float centerY;
        public int paintH;
        public int paintW;
        public float scale = 0.1f;

        /// <summary>
        /// One byte array per draw call, little-endian: byte op, int32 colour as ARGB
        /// (Color.ToArgb), then by op: 1 line = float32 width, x1, y1, x2, y2; 2 dot = float32 w,
        /// x, y; 3 text = string (7-bit length-prefixed UTF-8, as BinaryWriter writes it), float32
        /// x, y; 4 ellipse = float32 centre x, y, width, height. Coordinates are world mm.
        /// </summary>
        public AddOnlyList<byte[]> actions = new AddOnlyList<byte[]>();
        public AddOnlyList<Action<SoftwareBitmap>> gsa = new AddOnlyList<Action<SoftwareBitmap>>();
        public AddOnlyList<Action<Graphics>> ga = new AddOnlyList<Action<Graphics>>();

        public RemotePainter(string name)
        {
            this.name = name;
        }

        private static byte[] Record(byte op, Color color, Action<BinaryWriter> args)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(op);
                w.Write(color.ToArgb());
                args(w);
            }
            return ms.ToArray();
        }

        private float SX(float x) => paintW / 2 + x * scale - centerX * scale;
        private float SY(float y) => paintH / 2 - y * scale + centerY * scale;

        public override void drawLine(Color color, float width, float x1, float y1, float x2, float y2)
        {
            actions.Add(Record(1, color, w => { w.Write(width); w.Write(x1); w.Write(y1); w.Write(x2); w.Write(y2); }));
            gsa.Add(sb =>
            {
                var c = color.RGBA8();
                int sx1 = (int)Math.Round(SX(x1) - 1), sy1 = (int)Math.Round(SY(y1) - 1);
                int sx2 = (int)Math.Round(SX(x2) - 1), sy2 = (int)Math.Round(SY(y2) - 1);
                sb.DrawEllipse(sx1, sy1, 3, 3, c, false);
                sb.DrawEllipse(sx2, sy2, 3, 3, c, false);
                sb.DrawLine(sx1, sy1, sx2, sy2, c);
            });
            ga.Add(g =>
            {
                using var pen = new Pen(color, width);
                float sx1 = SX(x1) - 1, sy1 = SY(y1) - 1, sx2 = SX(x2) - 1, sy2 = SY(y2) - 1;
                g.DrawEllipse(pen, sx1, sy1, 3, 3);
                g.DrawEllipse(pen, sx2, sy2, 3, 3);
                g.DrawLine(pen, sx1, sy1, sx2, sy2);
            });
        }

        public override void drawDotG(Color pen, float w, float x1, float y1)
        {
            actions.Add(Record(2, pen, b => { b.Write(w); b.Write(x1); b.Write(y1); }));
            gsa.Add(sb => sb.DrawEllipse((int)Math.Round(SX(x1) - 2), (int)Math.Round(SY(y1) - 2), 5, 5, pen.RGBA8(), false));
            ga.Add(g =>
            {
                using var p = new Pen(pen, w);
                g.DrawEllipse(p, SX(x1) - 2, SY(y1) - 2, 5, 5);
            });
        }

        public override void drawText(string str, Color color, float x1, float y1)
        {
            actions.Add(Record(3, color, w => { w.Write(str ?? ""); w.Write(x1); w.Write(y1); }));
            gsa.Add(sb => sb.DrawText((int)Math.Round(SX(x1) - 1), (int)Math.Round(SY(y1) - 1), str, color.RGBA8()));
            ga.Add(g =>
            {
                using var brush = new SolidBrush(color);
                g.DrawString(str, SystemFonts.DefaultFont, brush, SX(x1) - 1, SY(y1) - 1);
            });
        }

        public override void drawEllipse(Color color, float x1, float y1, float w, float h)
        {
            actions.Add(Record(4, color, b => { b.Write(x1); b.Write(y1); b.Write(w); b.Write(h); }));
            // x1, y1 is the centre; the top-left corner uses y1 + h / 2 because y is flipped.
            gsa.Add(sb => sb.DrawEllipse((int)Math.Round(SX(x1 - w / 2)), (int)Math.Round(SY(y1 + h / 2)), (int)Math.Round(w * scale), (int)Math.Round(h * scale), color.RGBA8(), false));
            ga.Add(g =>
            {
                using var pen = new Pen(color, 1);
                g.DrawEllipse(pen, SX(x1 - w / 2), SY(y1 + h / 2), w * scale, h * scale);
            });
        }

        public override void clear()
        {
            // New lists are assigned, so a reader still enumerating the old ones is not disturbed.
            actions = new AddOnlyList<byte[]>();
            gsa = new AddOnlyList<Action<SoftwareBitmap>>();
            ga = new AddOnlyList<Action<Graphics>>();
        }
    }
}
