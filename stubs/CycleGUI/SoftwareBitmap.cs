// Stand-in for CycleGUI's SoftwareBitmap, written for this project from its callers
// (WorkspacePainter, RemotePainter): a CPU raster of RGBA bytes with real lines, circles,
// ellipses, rectangles, polygons, bitmap blits, text and conversion to and from GDI bitmaps.
// Colours are the packed uint of Colors.Rgba; every drawing call blends source-over by alpha,
// except Clear, which writes the colour as it is.
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace CycleGUI
{
    public class SoftwareBitmap
    {
        public readonly int Width;
        public readonly int Height;
        /// <summary>Rows top to bottom, 4 bytes a pixel: R, G, B, A.</summary>
        public readonly byte[] Pixels;

        public SoftwareBitmap(int width, int height, uint color)
        {
            Width = width;
            Height = height;
            Pixels = new byte[width * height * 4];
            Clear(color);
        }

        /// <summary>Wraps an RGBA byte array of width * height * 4 bytes (not copied).</summary>
        public SoftwareBitmap(int width, int height, byte[] rgba)
        {
            if (rgba.Length < width * height * 4)
                throw new ArgumentException($"need {width * height * 4} RGBA bytes, got {rgba.Length}");
            Width = width;
            Height = height;
            Pixels = rgba;
        }

        public void Clear(uint color)
        {
            byte r = (byte)color, g = (byte)(color >> 8), b = (byte)(color >> 16), a = (byte)(color >> 24);
            for (int i = 0; i < Width * Height * 4; i += 4)
            {
                Pixels[i] = r; Pixels[i + 1] = g; Pixels[i + 2] = b; Pixels[i + 3] = a;
            }
        }

        public void SetPixel(int x, int y, uint color) => Blend(x, y, color, 1f);

        private void Blend(int x, int y, uint color, float opacity)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            float sa = (byte)(color >> 24) / 255f * opacity;
            if (sa <= 0) return;
            int o = (y * Width + x) * 4;
            float da = Pixels[o + 3] / 255f;
            float oa = sa + da * (1 - sa);
            for (int c = 0; c < 3; c++)
            {
                float s = (byte)(color >> (8 * c));
                float d = Pixels[o + c];
                Pixels[o + c] = (byte)Math.Round((s * sa + d * da * (1 - sa)) / oa);
            }
            Pixels[o + 3] = (byte)Math.Round(oa * 255);
        }

        /// <summary>Bresenham line, both end points included.</summary>
        public void DrawLine(int x0, int y0, int x1, int y1, uint color)
        {
            // Clamp far-off coordinates so a line from off screen does not loop for ages.
            const int lim = 1 << 20;
            if (Math.Abs(x0) > lim || Math.Abs(y0) > lim || Math.Abs(x1) > lim || Math.Abs(y1) > lim) return;
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                SetPixel(x0, y0, color);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>Rectangle with its top-left corner at x, y; the outline covers x..x+w and y..y+h.</summary>
        public void DrawRect(int x, int y, int w, int h, uint color, bool fill)
        {
            if (fill)
            {
                for (int j = Math.Max(0, y); j < Math.Min(Height, y + h); j++)
                for (int i = Math.Max(0, x); i < Math.Min(Width, x + w); i++)
                    SetPixel(i, j, color);
                return;
            }
            DrawLine(x, y, x + w, y, color);
            DrawLine(x + w, y, x + w, y + h, color);
            DrawLine(x + w, y + h, x, y + h, color);
            DrawLine(x, y + h, x, y, color);
        }

        public void DrawCircle(int cx, int cy, int r, uint color, bool fill) =>
            DrawEllipse(cx - r, cy - r, 2 * r, 2 * r, color, fill);

        /// <summary>Ellipse inside the box whose top-left corner is x, y and size w x h.</summary>
        public void DrawEllipse(int x, int y, int w, int h, uint color, bool fill)
        {
            float cx = x + w / 2f, cy = y + h / 2f, rx = w / 2f, ry = h / 2f;
            if (fill)
            {
                for (int j = (int)Math.Floor(cy - ry); j <= (int)Math.Ceiling(cy + ry); j++)
                for (int i = (int)Math.Floor(cx - rx); i <= (int)Math.Ceiling(cx + rx); i++)
                {
                    float u = (i - cx) / (rx + 0.5f), v = (j - cy) / (ry + 0.5f);
                    if (u * u + v * v <= 1) SetPixel(i, j, color);
                }
                return;
            }
            // Outline: the points of one turn, as many as the perimeter has pixels, joined by lines.
            int n = Math.Max(8, (int)(Math.PI * (rx + ry)) + 1);
            var visited = new HashSet<(int, int)>();
            int px = (int)Math.Round(cx + rx), py = (int)Math.Round(cy);
            for (int k = 1; k <= n; k++)
            {
                double a = 2 * Math.PI * k / n;
                int qx = (int)Math.Round(cx + rx * Math.Cos(a)), qy = (int)Math.Round(cy + ry * Math.Sin(a));
                if (visited.Add((qx, qy))) DrawLine(px, py, qx, qy, color);
                px = qx; py = qy;
            }
        }

        /// <summary>Closed polygon; filled by the even-odd rule when fill is set.</summary>
        public void DrawPolygon(IReadOnlyList<(int x, int y)> points, uint color, bool fill)
        {
            if (points.Count == 0) return;
            if (fill)
            {
                int minY = Math.Max(0, points.Min(p => p.y)), maxY = Math.Min(Height - 1, points.Max(p => p.y));
                var xs = new List<float>();
                for (int y = minY; y <= maxY; y++)
                {
                    xs.Clear();
                    float sy = y + 0.5f;
                    for (int k = 0; k < points.Count; k++)
                    {
                        var a = points[k];
                        var b = points[(k + 1) % points.Count];
                        if ((a.y <= sy && b.y > sy) || (b.y <= sy && a.y > sy))
                            xs.Add(a.x + (sy - a.y) / (b.y - a.y) * (b.x - a.x));
                    }
                    xs.Sort();
                    for (int k = 0; k + 1 < xs.Count; k += 2)
                        for (int x = Math.Max(0, (int)Math.Ceiling(xs[k] - 0.5f)); x <= Math.Min(Width - 1, (int)Math.Floor(xs[k + 1] - 0.5f)); x++)
                            SetPixel(x, y, color);
                }
            }
            for (int k = 0; k < points.Count; k++)
            {
                var a = points[k];
                var b = points[(k + 1) % points.Count];
                DrawLine(a.x, a.y, b.x, b.y, color);
            }
        }

        /// <summary>Draws src scaled (nearest neighbour) into the box x, y, w, h.</summary>
        public void DrawBitmap(SoftwareBitmap src, int x, int y, int w, int h, float opacity)
        {
            if (w <= 0 || h <= 0) return;
            for (int j = Math.Max(0, y); j < Math.Min(Height, y + h); j++)
            {
                int sj = (int)((j - y) * (long)src.Height / h);
                for (int i = Math.Max(0, x); i < Math.Min(Width, x + w); i++)
                {
                    int si = (int)((i - x) * (long)src.Width / w);
                    Blend(i, j, src.PixelAt(si, sj), opacity);
                }
            }
        }

        /// <summary>
        /// Draws src as a w x h box centred on cx, cy and turned by angleDeg, clockwise on screen
        /// for a positive angle (as GDI's RotateTransform does).
        /// </summary>
        public void DrawBitmapTransformed(SoftwareBitmap src, float cx, float cy, float w, float h, float angleDeg, float opacity)
        {
            if (w <= 0 || h <= 0) return;
            double a = angleDeg / 180.0 * Math.PI, c = Math.Cos(a), s = Math.Sin(a);
            double ext = Math.Sqrt(w * w + h * h) / 2;
            for (int j = Math.Max(0, (int)(cy - ext)); j <= Math.Min(Height - 1, (int)(cy + ext)); j++)
            for (int i = Math.Max(0, (int)(cx - ext)); i <= Math.Min(Width - 1, (int)(cx + ext)); i++)
            {
                // Screen offset turned back into the box's own axes.
                double dx = i + 0.5 - cx, dy = j + 0.5 - cy;
                double u = c * dx + s * dy, v = -s * dx + c * dy;
                if (Math.Abs(u) > w / 2 || Math.Abs(v) > h / 2) continue;
                int si = Math.Min(src.Width - 1, (int)((u / w + 0.5) * src.Width));
                int sj = Math.Min(src.Height - 1, (int)((v / h + 0.5) * src.Height));
                Blend(i, j, src.PixelAt(si, sj), opacity);
            }
        }

        private uint PixelAt(int x, int y)
        {
            int o = (y * Width + x) * 4;
            return (uint)(Pixels[o] | Pixels[o + 1] << 8 | Pixels[o + 2] << 16 | Pixels[o + 3] << 24);
        }

        private static readonly Font TextFont = new Font(FontFamily.GenericMonospace, 8, GraphicsUnit.Pixel);

        /// <summary>
        /// Text whose top-left corner is x, y, about 7 px high and 5 px a character: the glyphs
        /// are rendered by GDI+ and their coverage blended in the given colour.
        /// </summary>
        public void DrawText(int x, int y, string text, uint color)
        {
            if (string.IsNullOrEmpty(text)) return;
            SizeF size;
            using (var probe = new Bitmap(1, 1))
            using (var pg = Graphics.FromImage(probe))
                size = pg.MeasureString(text, TextFont);
            int w = (int)Math.Ceiling(size.Width) + 2, h = (int)Math.Ceiling(size.Height) + 2;
            using var glyphs = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(glyphs))
            {
                g.Clear(Color.Transparent);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.DrawString(text, TextFont, Brushes.White, 0, -1);
            }
            var cover = FromGdiBitmap(glyphs);
            for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                byte alpha = cover.Pixels[(j * w + i) * 4 + 3];
                if (alpha > 0) Blend(x + i, y + j, color, alpha / 255f);
            }
        }

        public Bitmap ToGdiBitmap()
        {
            var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var row = new byte[Width * 4];
            for (int j = 0; j < Height; j++)
            {
                for (int i = 0; i < Width; i++)
                {
                    int o = (j * Width + i) * 4;
                    row[i * 4] = Pixels[o + 2];
                    row[i * 4 + 1] = Pixels[o + 1];
                    row[i * 4 + 2] = Pixels[o];
                    row[i * 4 + 3] = Pixels[o + 3];
                }
                Marshal.Copy(row, 0, data.Scan0 + j * data.Stride, row.Length);
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        public static SoftwareBitmap FromGdiBitmap(Bitmap bmp)
        {
            if (bmp == null) throw new ArgumentNullException(nameof(bmp));
            int w = bmp.Width, h = bmp.Height;
            var px = new byte[w * h * 4];
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var row = new byte[w * 4];
            for (int j = 0; j < h; j++)
            {
                Marshal.Copy(data.Scan0 + j * data.Stride, row, 0, row.Length);
                for (int i = 0; i < w; i++)
                {
                    int o = (j * w + i) * 4;
                    px[o] = row[i * 4 + 2];
                    px[o + 1] = row[i * 4 + 1];
                    px[o + 2] = row[i * 4];
                    px[o + 3] = row[i * 4 + 3];
                }
            }
            bmp.UnlockBits(data);
            return new SoftwareBitmap(w, h, px);
        }
    }
}
