/*
 * Renders the localisation workspace as layers: region overlays, ground-texture images, a grid,
 * live sensor points, keyframe point clouds, coupling links, tag sites, the ceiling map and the
 * cart outline. There are two parallel paths. PaintWorkSpace draws into a GDI+ Graphics and
 * PaintWorkSpaceSoft draws into a CycleGUI SoftwareBitmap. Both hold the D.inst monitor, record
 * paintW/paintH and call the layer methods back to front, and every layer maps world coordinates
 * to pixels through centerX, centerY and scale, with world y increasing upward on screen.
 * Afterwards the entries of DetourLiteMain.Painters get the same view and replay their recorded
 * actions on top. Layer switches, the FPS counter and the cached overlays in lidarDg are static
 * and shared by all instances.
 */
using CycleGUI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;

using DetourCore.LocatorTypes;
using DetourCore.Types;
using FundamentalLib.Utilities;

using System.Diagnostics.CodeAnalysis;

using System.Drawing.Printing;
using DetourCore.Algorithms;
using DetourCore;
using DetourCore.CartDefinition.LayoutDefinition;
using DetourCore.CartDefinition.Lidar;
using Newtonsoft.Json;
using DetourCore.Debug;
using System.Numerics;
using DetourCore.CartDefinition.Camera;
using DetourDance;
using DetourDance.CeilingSLAM;
using System.Runtime.InteropServices;

namespace DetourLite
{
    /// <summary>
    /// Holds one view (centre, scale, target size) plus the layer drawers; the same instance can
    /// paint either to GDI+ or to a SoftwareBitmap, and SetDrawer keeps one instance alive inside
    /// the D.drawer callback.
    /// </summary>
    public class WorkspacePainter
    {
        public static bool paintable = false;
        /// <summary>
        /// Layer switches read by both paint paths: drawLidar gates both the region overlay and the
        /// keyframe point clouds, drawGtex the ground-texture images and VO trace, drawTag and
        /// drawCeiling their own maps; grid, sensors, links and the cart are always drawn.
        /// </summary>
        public static bool drawGtex = true;
        public static bool drawLidar = true;
        public static bool drawTag = true;
        public static bool drawCeiling = true;
        public static bool drawGtexLocked = true;
        public static bool drawGtexRecoding = true;
        /// <summary>
        /// Process-wide counter: each constructor copies its current value into myN and then
        /// advances it, so instances are numbered 0, 1, 2 in creation order.
        /// </summary>
        public static int wpN = 0;
        public int myN;
        /// <summary>
        /// lastsec, fps and lastFps form one FPS counter shared by every instance and both paint
        /// paths; fps counts paints within one wall-clock second and is copied to lastFps when
        /// DateTime.Now.Second changes.
        /// </summary>
        private static int lastsec = 0;
        private static int fps = 0;
        private static int lastFps = 0;
        /// <summary>
        /// Pixel size of the current target, written at the start of each paint; every projection
        /// puts the view centre at (paintW/2, paintH/2).
        /// </summary>
        private int paintH;
        private int paintW;
        /// <summary>
        /// World point shown at the screen centre and pixels per world unit: with centerX 1000,
        /// scale 0.1 and paintW 1024, world x 2000 lands at (2000-1000)*0.1+512 = 612; y uses the
        /// same formula negated.
        /// </summary>
        public float centerX;
        public float centerY;
        public float scale = 0.1f;
        /// <summary>
        /// Last region overlay per LidarMap or GroundTexMap settings object, at 1/8 of the paint
        /// size; drawLidarMapRegion draws it into the new overlay shifted to the current view and
        /// then replaces it, disposing the previous bitmap.
        /// </summary>
        private static Dictionary<DetourCore.LocatorTypes.Locator.PosSettings, Bitmap> lidarDg = new Dictionary<DetourCore.LocatorTypes.Locator.PosSettings, Bitmap>();
        public int frames;

        /// <summary>
        /// View of the previous overlay: lastCX/lastCY are the world coordinates of the old
        /// top-left corner, and lastW/lastH times the current scale give the old overlay's size in
        /// 1/8-resolution pixels, exactly paintW/8 by paintH/8 when the zoom has not changed.
        /// </summary>
        private double lastCX;
        private double lastCY;
        private double lastW;
        private double lastH;

        /// <summary>
        /// Grid spacing in world units before auto-scaling, and the suffix on its labels; labels
        /// print the world coordinate divided by 1000, so a line at 5000 reads "5m".
        /// </summary>
        public double baseGridInterval = 1000;
        public string gridunit = "m";
        /// <summary>
        /// Black at alpha 50, used to shade the inside of the chassis polygon in drawKart so the
        /// map beneath stays visible.
        /// </summary>
        private System.Drawing.Brush kartBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(50, 0, 0, 0));

        public WorkspacePainter()
        {
            this.myN = wpN++;
        }
        /// <summary>
        /// Installs the D.drawer callback, which renders a snapshot on demand and returns it as a
        /// GDI bitmap. The single WorkspacePainter created here is reused by every call, so each
        /// call overwrites its view: centred on CartLocation.latest, at the requested scale, 1024
        /// by 1024 pixels.
        /// </summary>
        public static void SetDrawer()
        {
            var wp = new WorkspacePainter();
            D.drawer = (title, scale) =>
            {
                var sb = new SoftwareBitmap(1024, 1024, Colors.Rgba(0, 0, 0, 255));

                wp.centerX = CartLocation.latest.x;
                wp.centerY = CartLocation.latest.y;
                wp.scale = scale;

                // Paints the base layers under D.inst; this also sets wp.paintW/paintH to 1024,
                // which the loop below then hands to each painter.
                wp.PaintWorkSpaceSoft(sb, 1024, 1024);

                // The title goes at y 17, one text line below the FPS line that is written last at
                // y 10.
                sb.DrawText(10, 17, $"({G.CompileInfo}){title}", Colors.Rgba(255, 255, 255, 255));

                // ToArray snapshots the painter collection and each action list, so entries added
                // while drawing do not disturb the loops. Each painter receives the view first, so
                // actions that project through those fields line up with the base layers; these
                // gsa actions take the SoftwareBitmap, unlike the ga actions of the GDI path.
                foreach (var p in DetourLiteMain.Painters.ToArray())
                {
                    p.Value.centerX = wp.centerX;
                    p.Value.centerY = wp.centerY;
                    p.Value.scale = wp.scale;
                    p.Value.paintH = wp.paintH;
                    p.Value.paintW = wp.paintW;

                    foreach (var a1 in p.Value.gsa.ToArray())
                    {
                        a1(sb);
                    }
                }

                // The paint that sees a new second moves the running count into lastFps and resets
                // fps to 0 without counting itself, so N paints during one second show as N-1 from
                // the first paint of the next second. The text also shows G.StartTime and the
                // whole seconds elapsed since it.
                if (DateTime.Now.Second != lastsec)
                {
                    lastsec = DateTime.Now.Second;
                    lastFps = fps;
                    fps = 0;
                }
                else fps++;
                sb.DrawText(10, 10, $"FPS:{lastFps}, i{G.StartTime:yyyy-MM-dd/HH:mm:ss}({(DateTime.Now - G.StartTime).TotalSeconds:0}s)", Colors.Rgba(255, 255, 255, 255));

                return sb.ToGdiBitmap();
            };
        }

        /// <summary>
        /// GDI+ paint of the whole workspace into g at width by height. The D.inst monitor is held
        /// for the whole paint, painter actions included; the finally releases it even when a
        /// painter action throws. Layer errors are caught separately so the overlays and the FPS
        /// line are still drawn.
        /// </summary>
        public void PaintWorkSpace(Graphics g, int width, int height)
        {
            Monitor.Enter(D.inst);

            g.Clear(System.Drawing.Color.Black);

            paintH = height;
            paintW = width;
            // Collects one letter per finished layer: m region, g ground texture, G grid plus
            // sensors, p point clouds, t links, a tags, c ceiling, k cart. If a layer throws, the
            // remaining layers are skipped and the catch prints this string at (10, 30), so the
            // last letter shows how far the paint got.
            string des = "";
            try
            {
                // Back-to-front order: translucent region overlays and ground images go first,
                // then the grid and live scans, then keyframe point clouds, links, tags and the
                // ceiling map, with the cart last so it stays on top.
                if (drawLidar)
                {
                    drawLidarMapRegion(g);
                    des += "m";
                }

                if (drawGtex)
                {
                    drawGtexMap(g);
                    des += "g";
                }

                drawGrid(g);

                drawSensor(g);
                des += "G";

                if (drawLidar)
                {
                    drawLidarMapPC(g);
                    des += "p";
                }

                drawTCMap(g);
                des += "t";

                if (drawTag)
                {
                    drawTagMap(g);
                    des += "a";
                }

                if (drawCeiling)
                {
                    drawCeilingMap(g);
                    des += "c";
                }

                drawKart(g);
                des += "k";
            }
            catch
            {
                g.DrawString(des, SystemFonts.DefaultFont, Brushes.White, 10, 30);
            }

            // Painter overlays run whether or not the layers above completed; they get the same
            // centre, scale and size first so their own projections match.
            try
            {
                foreach (var p in DetourLiteMain.Painters.ToArray())
                {
                    p.Value.centerX = centerX;
                    p.Value.centerY = centerY;
                    p.Value.scale = scale;
                    p.Value.paintH = paintH;
                    p.Value.paintW = paintW;

                    foreach (var a in p.Value.ga.ToArray())
                    {
                        a(g);
                    }
                }

                if (DateTime.Now.Second != lastsec)
                {
                    lastsec = DateTime.Now.Second;
                    lastFps = fps;
                    fps = 0;
                }
                else fps++;
                g.DrawString($"FPS:{lastFps}, i{G.StartTime:yyyy-MM-dd/HH:mm:ss}({(DateTime.Now - G.StartTime).TotalSeconds:0}s)", SystemFonts.DefaultFont, Brushes.White, 10, 10);
            }
            finally { Monitor.Exit(D.inst); }
        }
        /// <summary>
        /// Same layer order as PaintWorkSpace, drawn onto a SoftwareBitmap under the same D.inst
        /// monitor. There is no catch here: an exception from any layer releases the lock,
        /// propagates to the caller and leaves later layers undrawn. Painter actions and the FPS
        /// text are added afterwards by the D.drawer callback.
        /// </summary>
        public void PaintWorkSpaceSoft(SoftwareBitmap sb, int width, int height)
        {
            Monitor.Enter(D.inst);
            paintH = height;
            paintW = width;
            sb.Clear(Colors.Rgba(0, 0, 0, 255));
            try
            {
                if (drawLidar)
                    drawLidarMapRegionSoft(sb);

                if (drawGtex)
                    drawGtexMapSoft(sb);

                drawGridSoft(sb);
                drawSensorSoft(sb);

                if (drawLidar)
                    drawLidarMapPCSoft(sb);

                drawTCMapSoft(sb);

                if (drawTag)
                    drawTagMapSoft(sb);

                if (drawCeiling)
                    drawCeilingMapSoft(sb);

                drawKartSoft(sb);
            }
            finally { Monitor.Exit(D.inst); }
        }

        /// <summary>
        /// Draws each TightCoupler connection as a translucent aqua line from the template pose to
        /// the compared pose. A line is kept when at least one endpoint lies strictly inside the
        /// view, so a link whose two ends are both off screen is skipped even if it crosses the
        /// view.
        /// </summary>
        private void drawTCMap(Graphics g)
        {
            foreach (var pair in TightCoupler.DumpConns())
            {
                var t = pair.template;
                var templateX = t.x;
                var templateY = t.y;
                var paintX1 = (templateX - centerX) * scale + paintW / 2;
                var paintY1 = -(templateY - centerY) * scale + paintH / 2;

                var c = pair.compared;
                var comparedX = c.x;
                var comparedY = c.y;
                var paintX2 = (comparedX - centerX) * scale + paintW / 2;
                var paintY2 = -(comparedY - centerY) * scale + paintH / 2;
                if (paintX1 > 0 && paintX1 < paintW && paintY1 > 0 && paintY1 < paintH || paintX2 > 0 && paintX2 < paintW && paintY2 > 0 && paintY2 < paintH)
                    g.DrawLine(TCconPen, paintX1, paintY1, paintX2, paintY2);
            }
        }

        /// <summary>
        /// Aqua at alpha 84 for coupling links; created per instance, while the ceiling pen below
        /// is static and shared.
        /// </summary>
        private readonly System.Drawing.Pen TCconPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(84, System.Drawing.Color.Aqua));

        private static readonly System.Drawing.Pen ceilingConnPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(110, System.Drawing.Color.DeepSkyBlue), 1f);

        /// <summary>
        /// Soft version of drawTCMap: endpoints are rounded to whole pixels before the same
        /// either-endpoint test, and the line colour uses alpha 164 instead of the GDI pen's 84.
        /// </summary>
        private void drawTCMapSoft(SoftwareBitmap sb)
        {
            uint connColor = Colors.Rgba(0, 255, 255, 164);
            foreach (var pair in TightCoupler.DumpConns())
            {
                var t = pair.template;
                float templateX = t.x;
                float templateY = t.y;
                int px1 = (int)Math.Round((templateX - centerX) * scale + paintW / 2);
                int py1 = (int)Math.Round(-(templateY - centerY) * scale + paintH / 2);

                var c = pair.compared;
                float comparedX = c.x;
                float comparedY = c.y;
                int px2 = (int)Math.Round((comparedX - centerX) * scale + paintW / 2);
                int py2 = (int)Math.Round(-(comparedY - centerY) * scale + paintH / 2);

                if (px1 > 0 && px1 < paintW && py1 > 0 && py1 < paintH ||
                    px2 > 0 && px2 < paintW && py2 > 0 && py2 < paintH)
                {
                    sb.DrawLine(px1, py1, px2, py2, connColor);
                }
            }
        }

        /// <summary>
        /// Paints a coarse map-quality overlay for every LidarMap and GroundTexMap setting. The
        /// overlay is built at 1/8 of the paint size and stretched over the view with
        /// nearest-neighbour sampling. Each call starts from that setting's previous overlay,
        /// shifted into the current view, and re-tests only a batch of random cells. The picture
        /// therefore fills in and refreshes over successive paints rather than being sampled
        /// everywhere at once.
        /// </summary>
        private unsafe void drawLidarMapRegion(Graphics g)
        {
            foreach (var pos in DetourCore.Configuration.conf.positioning)
            {
                if (pos is DetourCore.LocatorTypes.LidarMapSettings || pos is GroundTexMapSettings)
                {
                    // new Bitmap(w, h) is 32bpp ARGB; with paintW 1024 the overlay has 128
                    // columns, each covering 8 screen pixels.
                    var bmpp = new Bitmap(paintW / 8, paintH / 8);
                    {
                        using var g2 = System.Drawing.Graphics.FromImage(bmpp);
                        g2.InterpolationMode = InterpolationMode.Bilinear;
                        if (lidarDg.ContainsKey(pos))
                        {
                            // The old top-left corner (lastCX, lastCY) is projected with the
                            // current centre and scale and divided by 8, and the old size becomes
                            // lastW*scale by lastH*scale. If the view pans right by 80 screen
                            // pixels at the same zoom, the old content lands 10 overlay pixels
                            // further left; if the zoom doubles, it is drawn twice as large.
                            var cp1 = new System.Drawing.Rectangle((int)Math.Round(((lastCX - centerX) * scale + paintW / 2) / 8), (int)Math.Round((-(lastCY - centerY) * scale + paintH / 2) / 8), (int)Math.Round(lastW * scale), (int)Math.Round(lastH * scale));
                            g2.DrawImage(lidarDg[pos], cp1);
                        }
                    }

                    // Locked in the bitmap's own ARGB format so FillRectangle can write bytes
                    // directly; row r starts at Scan0 + Stride*r and each pixel is stored as B, G,
                    // R, A.
                    var bmpData = bmpp.LockBits(new System.Drawing.Rectangle(0, 0, bmpp.Width, bmpp.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, bmpp.PixelFormat);
                    System.Byte* pixels = (System.Byte*)bmpData.Scan0;

                    // Writes colour c into the 2x2 block whose top-left overlay pixel is (pt, qt),
                    // dropping the right or bottom neighbour at the edge; a top-left outside the
                    // bitmap writes nothing. Two overlay pixels span 16 screen pixels, the size of
                    // one sample cell, so one call recolours one cell.
                    void FillRectangle(System.Drawing.Color c, int pt, int qt)
                    {
                        if (pt >= bmpp.Width || pt < 0 || qt < 0 || qt >= bmpp.Height) return;
                        pixels[bmpData.Stride * (0 + qt) + (0 + pt) * 4 + 0] = c.B;
                        pixels[bmpData.Stride * (0 + qt) + (0 + pt) * 4 + 1] = c.G;
                        pixels[bmpData.Stride * (0 + qt) + (0 + pt) * 4 + 2] = c.R;
                        pixels[bmpData.Stride * (0 + qt) + (0 + pt) * 4 + 3] = c.A;
                        if (1 + qt < bmpp.Height)
                        {
                            pixels[bmpData.Stride * (1 + qt) + (0 + pt) * 4 + 0] = c.B;
                            pixels[bmpData.Stride * (1 + qt) + (0 + pt) * 4 + 1] = c.G;
                            pixels[bmpData.Stride * (1 + qt) + (0 + pt) * 4 + 2] = c.R;
                            pixels[bmpData.Stride * (1 + qt) + (0 + pt) * 4 + 3] = c.A;
                        }
                        if (1 + pt < bmpp.Width)
                        {
                            pixels[bmpData.Stride * (0 + qt) + (1 + pt) * 4 + 0] = c.B;
                            pixels[bmpData.Stride * (0 + qt) + (1 + pt) * 4 + 1] = c.G;
                            pixels[bmpData.Stride * (0 + qt) + (1 + pt) * 4 + 2] = c.R;
                            pixels[bmpData.Stride * (0 + qt) + (1 + pt) * 4 + 3] = c.A;
                        }
                        if (1 + qt < bmpp.Height && 1 + pt < bmpp.Width)
                        {
                            pixels[bmpData.Stride * (1 + qt) + (1 + pt) * 4 + 0] = c.B;
                            pixels[bmpData.Stride * (1 + qt) + (1 + pt) * 4 + 1] = c.G;
                            pixels[bmpData.Stride * (1 + qt) + (1 + pt) * 4 + 2] = c.R;
                            pixels[bmpData.Stride * (1 + qt) + (1 + pt) * 4 + 3] = c.A;
                        }
                    }

                    {
                        // siz is the sample cell size in screen pixels; cells sit on a 16-pixel
                        // grid, so with paintW 1024 there are 64 possible columns.
                        float siz = 16;
                        if (pos is DetourCore.LocatorTypes.LidarMapSettings settings1)
                        {
                            var source = (DetourCore.LocatorTypes.LidarMap)settings1.GetInstance();
                            var kfs = source.frames.Values.ToArray();
                            var points = kfs.Select(p => new System.Numerics.Vector2 { X = p.x, Y = p.y }).ToArray();
                           
                            // Three neighbour-search structures over the keyframe positions, built
                            // with increasing rect values and rebuilt on every call; lookups try
                            // the first and fall back to the next whenever fewer than 4 neighbours
                            // come back.
                            var fr = new SI1Stage(points);
                            fr.rect = 2368;
                            fr.Init();

                            var trr = new SI1Stage(points);
                            trr.rect = 8145;
                            trr.Init();

                            var trr2 = new SI1Stage(points);
                            trr2.rect = 23559;
                            trr2.Init();

                            // 256 random cells per LidarMap each paint; a cell can be drawn more
                            // than once, and cells not drawn keep whatever the reprojected old
                            // overlay left there.
                            for (int j = 0;j<256;j++)
                            {
                                // x and y pick a random cell and fx, fy are its left and top edges
                                // in pixels; pX, pY invert the projection at the cell centre. With
                                // paintW 1024, scale 0.1, centerX 0 and x 10: fx is 160 and pX =
                                // (160-512+8)/0.1 = -3440.
                                int x = (int)(paintW / siz * G.rnd.NextDouble());
                                int y = (int)(paintH / siz * G.rnd.NextDouble());
                                float fx = x * siz;
                                float fy = y * siz;
                                float pX = (fx - paintW / 2 + siz / 2) / scale + centerX;
                                float pY = -(fy - paintH / 2 + siz / 2) / scale + centerY;
                                // Hard-only cells are yellow, moving-only red and cells that are
                                // both orange. Any other cell turns translucent green if testWalk
                                // passes or a nearby keyframe's scan reaches it. Failing both, it
                                // is written fully transparent, which clears colour carried over
                                // from the old overlay.
                                bool m = source.testMoving(pX, pY);
                                bool h = source.testHard(pX, pY);
                                bool w = source.testWalk(pX, pY);
                                if (h && !m) FillRectangle(Color.FromArgb(110, 255, 255, 0), (int)(fx / 8), (int)(fy / 8));
                                else if (m && !h) FillRectangle(Color.FromArgb(110, 255, 0, 0), (int)(fx / 8), (int)(fy / 8));
                                else if (m && h) FillRectangle(Color.FromArgb(128, 255, 150, 0), (int)(fx / 8), (int)(fy / 8));
                                else
                                {
                                    int sameAs = 0;

                                    if (!w)
                                    {
                                        var nns = fr.NNs(pX, pY);
                                        if (nns.Length < 4) nns = trr.NNs(pX, pY);
                                        if (nns.Length < 4) nns = trr2.NNs(pX, pY);

                                        int count = 0;
                                        // Candidates are ordered by squared distance and at most
                                        // the 8 nearest are checked; the loop stops at the first
                                        // keyframe that covers the point, so sameAs ends as 0 or
                                        // 1.
                                        foreach (var nnframe in nns.Select(nn => kfs[nn.id]).Select(kf => new { kf, d2 = (pY - kf.y) * (pY - kf.y) + (pX - kf.x) * (pX - kf.x) }).OrderBy(p => p.d2).Take(8).ToArray())
                                        {
                                            var nframe = nnframe.kf;
                                            // The bearing of the point from the keyframe, minus
                                            // the keyframe heading in radians, is mapped to one of
                                            // 128 sectors: -π gives 0, 0 gives 64, π/2 gives 96. A
                                            // relative angle past ±π, such as -1.5π giving -32, is
                                            // wrapped into 0..127 by the next line, so -32 becomes
                                            // 96.
                                            int index = (int)((Math.Atan2(pY - nframe.y, pX - nframe.x) - (nframe.th / 180.0f) * Math.PI) / Math.PI * 64 + 64);
                                            index = (int)(index - Math.Floor(index / 128.0) * 128);
                                            // ths holds one distance per sector; the point counts
                                            // as covered when its distance from the keyframe is
                                            // below the value for its sector.
                                            var th = nframe.ths[index];
                                            if (Math.Sqrt(nnframe.d2) < th)
                                            {
                                                sameAs++;
                                                count++;
                                                if (count == 1) break;
                                            }
                                        }

                                    }
                                    if (sameAs > 0 || w) FillRectangle(Color.FromArgb(80, 0, 160, 0), (int)(fx / 8), (int)(fy / 8));
                                    else { FillRectangle(Color.FromArgb(0, 0, 0, 0), (int)(fx / 8), (int)(fy / 8)); }
                                }
                            }
                        }
                        else if (pos is GroundTexMapSettings settings2)
                        {
                            // For a GroundTexMap, 1024 random cells per paint are classified by
                            // testNoReg and testNoVO: blue for the first only, purple for the
                            // second only, violet for both, and transparent for neither.
                            var source = (DetourCore.LocatorTypes.GroundTexMap)settings2.GetInstance();

                            for (int j = 0; j < 1024; j++)
                            {
                                int x = (int)(paintW / siz * G.rnd.NextDouble());
                                int y = (int)(paintH / siz * G.rnd.NextDouble());
                                float fx = x * siz;
                                float fy = y * siz;
                                float pX = (fx - paintW / 2 + siz / 2) / scale + centerX;
                                float pY = -(fy - paintH / 2 + siz / 2) / scale + centerY;
                                bool m = source.testNoReg(pX, pY);
                                bool h = source.testNoVO(pX, pY);
                                if (m && !h) FillRectangle(Color.FromArgb(110, 0, 70, 255), (int)(fx / 8), (int)(fy / 8));
                                else if (h && !m) FillRectangle(Color.FromArgb(110, 160, 0, 128), (int)(fx / 8), (int)(fy / 8));
                                else if (m && h) FillRectangle(Color.FromArgb(128, 150, 80, 255), (int)(fx / 8), (int)(fy / 8));
                                else FillRectangle(Color.FromArgb(0, 0, 0, 0), (int)(fx / 8), (int)(fy / 8));
                            }
                        }
                    }

                    // The bits are unlocked before the bitmap is stored or drawn; the earlier
                    // overlay for this setting is disposed because the new one, which already
                    // contains it, takes its place.
                    bmpp.UnlockBits(bmpData);
                    if (lidarDg.TryGetValue(pos, out var prevBmp))
                    {
                        prevBmp.Dispose();
                    }
                    lidarDg[pos] = bmpp;

                    // Nearest-neighbour stretching keeps each cell a hard-edged block instead of
                    // blurring it into its neighbours.
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.DrawImage(lidarDg[pos], new System.Drawing.Rectangle(0, 0, paintW, paintH));
                }
            }

            // Saves this view for the next call's reprojection; all settings share these four
            // values. With paintW 1024, scale 0.1 and centerX 0, lastCX is -5120 and lastW is
            // 1280, which times 0.1 gives back 128 overlay pixels.
            lastCX = -paintW / 2 / scale + centerX;
            lastCY = paintH / 2 / scale + centerY;
            lastW = paintW / 8 / scale;
            lastH = paintH / 8 / scale;
        }
        /// <summary>
        /// Draws each LidarMap keyframe near the view as a red circle, adding a red X when
        /// labeledTh or labeledXY is set. Their scan points and reflector points are rasterised
        /// into byte masks, which are tinted and stretched over the view: white at half resolution,
        /// red at quarter resolution. Finally, when regReflexOnHardCase is on, the map's reflectors
        /// are marked in orange.
        /// </summary>
        unsafe private void drawLidarMapPC(Graphics g)
        {
            // Wraps a (paintW/fac) by (paintH/fac) byte mask in an 8-bit indexed bitmap; palette
            // entry 0 becomes fully transparent and entry 255 becomes color, so only the set bytes
            // appear.
            void drawBytes(byte[] bytes, Color color, int fac)
            {
                using (var bmpp = new Bitmap(paintW / fac, paintH / fac, PixelFormat.Format8bppIndexed))
                {
                    var bmpData = bmpp.LockBits(new System.Drawing.Rectangle(0, 0, paintW / fac, paintH / fac), System.Drawing.Imaging.ImageLockMode.ReadWrite, bmpp.PixelFormat);
                    System.IntPtr pixels = bmpData.Scan0;
                    System.Drawing.Imaging.ColorPalette palette;
                    // 8bpp rows are padded to a multiple of 4 bytes. When the width is a multiple
                    // of 4 the packed mask already matches the stride and copies in one call;
                    // otherwise each row goes to Scan0 + Stride*row. Width 256 copies at once,
                    // width 257 row by row.
                    if (paintW / fac % 4 == 0)
                        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, pixels, bytes.Length);
                    else
                    {
                        var stride = bmpData.Stride;
                        for (int j = 0; j < paintH / fac; j++)
                        {
                            Marshal.Copy(bytes, paintW / fac * j, pixels + stride * j, paintW / fac);
                        }
                    }
                    bmpp.UnlockBits(bmpData);
                    // Palette returns a copy, so the entries are edited on that copy and assigned
                    // back for the change to take effect.
                    palette = bmpp.Palette;
                    palette.Entries[0] = System.Drawing.Color.FromArgb(0, 0, 0, 0);
                    palette.Entries[255] = color;
                    bmpp.Palette = palette;

                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.DrawImage(bmpp, new System.Drawing.Rectangle(0, 0, paintW, paintH));
                }
            }

            // Both masks are packed with no padding, (paintW/fac) bytes per row: fac 4 for
            // reflectors and fac 2 for scan points.
            byte[] reflexBmp = new byte[(paintW / 4) * (paintH / 4)];
            byte[] pcBmp = new byte[(paintW / 2) * (paintH / 2)];
            foreach (var pos in DetourCore.Configuration.conf.positioning)
            {
                if (pos is DetourCore.LocatorTypes.LidarMapSettings)
                    foreach (var pair in (((DetourCore.LocatorTypes.LidarMap)(pos as DetourCore.LocatorTypes.LidarMapSettings).GetInstance()).frames).ToArray())
                    {
                        float x = pair.Value.x;
                        float y = pair.Value.y;
                        double paintX = (x - centerX) * scale + paintW / 2;
                        double paintY = -(y - centerY) * scale + paintH / 2;
                        // Keyframes up to 300 pixels outside the view are still processed, so
                        // scans from a frame just off screen can reach into it.
                        if (paintX > -300 && paintX < paintW + 300 && paintY > -300 && paintY < paintH + 300)
                        {
                            if (pair.Value.labeledTh || pair.Value.labeledXY)
                            {
                                g.DrawLine(Pens.Red, (float)paintX - 10, (float)paintY - 10, (float)paintX + 10, (float)paintY + 10);
                                g.DrawLine(Pens.Red, (float)paintX + 10, (float)paintY - 10, (float)paintX - 10, (float)paintY + 10);
                            }
                            g.DrawEllipse(Pens.Red, (float)paintX - 5, (float)paintY - 5, 10, 10);
                            if (pair.Value.pc != null)
                            {
                                // Local scan points are rotated by the keyframe heading th in
                                // degrees and moved to its position, then projected and divided by
                                // fac; a point (1000, 0) on a frame at (0, 0) with heading 90
                                // lands at world (0, 1000).
                                double dir = ((pair.Value.th) / 180.0) * Math.PI;
                                double c = Math.Cos(dir);
                                double s = Math.Sin(dir);
                                // useB is fixed at 0, so scan points always go to pcBmp at factor
                                // 2.
                                int useB = 0;
                                var bmpToUse = useB == 0 ? pcBmp : reflexBmp;
                                var fac = useB == 0 ? 2 : 4;
                                for (int i = 0; i < pair.Value.pc.Length; i++)
                                {
                                    var xx = pair.Value.pc[i].X;
                                    var yy = pair.Value.pc[i].Y;
                                    var rx = (float)(x + c * xx - s * yy);
                                    var ry = (float)(y + s * xx + c * yy);
                                    var p2X = ((rx - centerX) * scale + paintW / 2) / fac;
                                    var p2Y = (-(ry - centerY) * scale + paintH / 2) / fac;
                                    // The upper bound is one below the mask size, so rounding p2X
                                    // or p2Y up still stays inside the row and column range.
                                    if (p2X >= 0 && p2X < paintW / fac - 1 && p2Y >= 0 && p2Y < paintH / fac - 1)
                                    {
                                        bmpToUse[(paintW / fac) * ((int)Math.Round(p2Y)) + ((int)Math.Round(p2X))] = 255;
                                    }
                                }
                            }
                            if (pair.Value.reflexes != null)
                            {
                                double dir = ((pair.Value.th) / 180.0) * Math.PI;
                                double c = Math.Cos(dir);
                                double s = Math.Sin(dir);
                                byte[] bmpToUse = reflexBmp;
                                var fac = 4;
                                for (int i = 0; i < pair.Value.reflexes.Length; i++)
                                {
                                    var xx = pair.Value.reflexes[i].X;
                                    var yy = pair.Value.reflexes[i].Y;
                                    var rx = (float)(x + c * xx - s * yy);
                                    var ry = (float)(y + s * xx + c * yy);
                                    var p2X = ((rx - centerX) * scale + paintW / 2) / fac;
                                    var p2Y = (-(ry - centerY) * scale + paintH / 2) / fac;
                                    if (p2X >= 0 && p2X < paintW / fac - 1 && p2Y >= 0 && p2Y < paintH / fac - 1)
                                    {
                                        bmpToUse[(paintW / fac) * ((int)Math.Round(p2Y)) + ((int)Math.Round(p2X))] = 255;
                                    }
                                }
                            }
                        }
                    }
            }
            drawBytes(pcBmp, Color.White, 2);
            drawBytes(reflexBmp, Color.Red, 4);


            // Reflector markers are an orange X with a 17-pixel circle, drawn only for maps that
            // have Reflexes and have regReflexOnHardCase set.
            foreach (var pos in DetourCore.Configuration.conf.positioning)
            {
                if (pos is DetourCore.LocatorTypes.LidarMapSettings settings)
                {
                    LidarMap lmap = (LidarMap)settings.GetInstance();
                    using var pen = new Pen(Color.Orange, 3);
                    if (lmap.Reflexes != null && lmap.settings.regReflexOnHardCase)
                        foreach (var pt in lmap.Reflexes)
                        {
                            var x = (pt.X - centerX) * scale + paintW / 2;
                            var y = -(pt.Y - centerY) * scale + paintH / 2;
                            g.DrawLine(pen, x - 7, y - 7, x + 7, y + 7);
                            g.DrawLine(pen, x + 7, y - 7, x - 7, y + 7);
                            g.DrawEllipse(pen, x - 9, y - 9, 17, 17);
                        }
                }
            }
        }

        /// <summary>
        /// Soft version of drawLidarMapPC: the same masks are built, but only the points are drawn,
        /// without keyframe circles or label crosses, and the masks are blitted pixel by pixel
        /// instead of going through an indexed bitmap.
        /// </summary>
        private void drawLidarMapPCSoft(SoftwareBitmap sb)
        {
            // For every set byte, fills the fac by fac block of sb it stands for; a mask pixel (3,
            // 5) at fac 2 covers screen pixels x 6-7, y 10-11.
            void BlitBytes(byte[] bytes, uint color, int fac)
            {
                for (int y = 0; y < paintH / fac; y++)
                {
                    for (int x = 0; x < paintW / fac; x++)
                    {
                        if (bytes[(paintW / fac) * y + x] != 0)
                        {
                            int px = x * fac;
                            int py = y * fac;
                            for (int j = 0; j < fac; j++)
                                for (int i = 0; i < fac; i++)
                                    sb.SetPixel(px + i, py + j, color);
                        }
                    }
                }
            }

            byte[] reflexBmp = new byte[(paintW / 4) * (paintH / 4)];
            byte[] pcBmp = new byte[(paintW / 2) * (paintH / 2)];
            foreach (var pos in DetourCore.Configuration.conf.positioning)
            {
                if (pos is DetourCore.LocatorTypes.LidarMapSettings settings)
                {
                    foreach (var pair in ((DetourCore.LocatorTypes.LidarMap)settings.GetInstance()).frames.ToArray())
                    {
                        float x = pair.Value.x;
                        float y = pair.Value.y;
                        double paintX = (x - centerX) * scale + paintW / 2;
                        double paintY = -(y - centerY) * scale + paintH / 2;
                        if (paintX > -300 && paintX < paintW + 300 && paintY > -300 && paintY < paintH + 300)
                        {
                            if (pair.Value.pc != null)
                            {
                                double dir = ((pair.Value.th) / 180.0) * Math.PI;
                                double c = Math.Cos(dir);
                                double s = Math.Sin(dir);
                                byte[] bmpToUse = pcBmp;
                                var fac = 2;
                                for (int i = 0; i < pair.Value.pc.Length; i++)
                                {
                                    var xx = pair.Value.pc[i].X;
                                    var yy = pair.Value.pc[i].Y;
                                    var rx = (float)(x + c * xx - s * yy);
                                    var ry = (float)(y + s * xx + c * yy);
                                    var p2X = ((rx - centerX) * scale + paintW / 2) / fac;
                                    var p2Y = (-(ry - centerY) * scale + paintH / 2) / fac;
                                    if (p2X >= 0 && p2X < paintW / fac - 1 && p2Y >= 0 && p2Y < paintH / fac - 1)
                                    {
                                        bmpToUse[(paintW / fac) * ((int)Math.Round(p2Y)) + ((int)Math.Round(p2X))] = 255;
                                    }
                                }
                            }
                            if (pair.Value.reflexes != null)
                            {
                                double dir = ((pair.Value.th) / 180.0) * Math.PI;
                                double c = Math.Cos(dir);
                                double s = Math.Sin(dir);
                                byte[] bmpToUse = reflexBmp;
                                var fac = 4;
                                for (int i = 0; i < pair.Value.reflexes.Length; i++)
                                {
                                    var xx = pair.Value.reflexes[i].X;
                                    var yy = pair.Value.reflexes[i].Y;
                                    var rx = (float)(x + c * xx - s * yy);
                                    var ry = (float)(y + s * xx + c * yy);
                                    var p2X = ((rx - centerX) * scale + paintW / 2) / fac;
                                    var p2Y = (-(ry - centerY) * scale + paintH / 2) / fac;
                                    if (p2X >= 0 && p2X < paintW / fac - 1 && p2Y >= 0 && p2Y < paintH / fac - 1)
                                    {
                                        bmpToUse[(paintW / fac) * ((int)Math.Round(p2Y)) + ((int)Math.Round(p2X))] = 255;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            BlitBytes(pcBmp, Colors.Rgba(255, 255, 255, 255), 2);
            BlitBytes(reflexBmp, Colors.Rgba(255, 0, 0, 255), 4);

            // reflex markers
            foreach (var pos in DetourCore.Configuration.conf.positioning)
            {
                if (pos is DetourCore.LocatorTypes.LidarMapSettings settings)
                {
                    LidarMap lmap = (LidarMap)settings.GetInstance();
                    if (lmap.Reflexes != null && lmap.settings.regReflexOnHardCase)
                    {
                        foreach (var pt in lmap.Reflexes)
                        {
                            int x = (int)Math.Round((pt.X - centerX) * scale + paintW / 2);
                            int y = (int)Math.Round(-(pt.Y - centerY) * scale + paintH / 2);
                            sb.DrawLine(x - 7, y - 7, x + 7, y + 7, Colors.Rgba(255, 165, 0, 255));
                            sb.DrawLine(x + 7, y - 7, x - 7, y + 7, Colors.Rgba(255, 165, 0, 255));
                            sb.DrawCircle(x, y, 9, Colors.Rgba(255, 165, 0, 255), false);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Draws the ground-texture keyframe images of each GroundTexMap with ui_show set. It then
        /// draws the visual-odometry trace and reference image of every GroundTexVO. Last, it puts
        /// an X on every map keyframe.
        /// </summary>
        private void drawGtexMap(Graphics g)
        {
            var cm1 = new System.Drawing.Imaging.ColorMatrix();
            cm1.Matrix33 = 1;
            var ia1 = new System.Drawing.Imaging.ImageAttributes();
            ia1.SetColorMatrix(cm1, System.Drawing.Imaging.ColorMatrixFlag.Default,
                System.Drawing.Imaging.ColorAdjustType.Bitmap);
            foreach (var pos in DetourCore.Configuration.conf.positioning.OfType<GroundTexMapSettings>())
            {
                if (pos.ui_show)
                {
                    var source = (DetourCore.LocatorTypes.GroundTexMap)pos.GetInstance();
                    GroundTexKeyframe[] pts;
                    // Points are copied under source.sync so the map can keep changing while this
                    // loop draws from the copy.
                    lock (source.sync)
                        pts = source.points.Values.ToArray();
                    // Images are skipped when one view field would span 24 pixels or less; with a
                    // viewField of 300 the scale must exceed 0.08.
                    if (source.settings.viewField * scale > 24)
                        foreach (var pt in pts)
                        {
                            float tx = (pt.x - centerX) * scale;
                            float ty = -(pt.y - centerY) * scale;
                            // Only keyframes whose centre is inside the view are drawn; an image
                            // whose centre is just off screen is skipped even if part of it would
                            // show.
                            if (Math.Abs(ty) > paintH / 2f || Math.Abs(tx) > paintW / 2f) continue;
                            ty += paintH / 2;
                            tx += paintW / 2;
                            // The image is drawn centred on the keyframe. The origin moves to its
                            // pixel and rotates by -th, because screen y points down and a
                            // counter-clockwise world heading is a negative screen rotation. The
                            // destination square spans viewField*scale around that origin, and
                            // ResetTransform returns to identity before the next item.
                            g.TranslateTransform(tx, ty);
                            g.RotateTransform(-pt.th);
                            g.DrawImage(pt.bmp, new System.Drawing.Rectangle((int)(-source.settings.viewField / 2 * scale),
                                (int)(-source.settings.viewField / 2 * scale), (int)(source.settings.viewField * scale), (int)(source.settings.viewField * scale)),
                                0, 0, pt.bmp.Width, pt.bmp.Height, GraphicsUnit.Pixel);
                            g.ResetTransform();
                        }
                }
            }
            // ia2 scales the alpha channel by 0.5 through Matrix33, so trace images are half
            // transparent over the map images.
            var cm2 = new System.Drawing.Imaging.ColorMatrix();
            cm2.Matrix33 = 0.5f;
            var ia2 = new System.Drawing.Imaging.ImageAttributes();
            ia2.SetColorMatrix(cm2, System.Drawing.Imaging.ColorMatrixFlag.Default,
                System.Drawing.Imaging.ColorAdjustType.Bitmap);
            foreach (var vo in DetourCore.Configuration.conf.odometries.OfType<DetourCore.Algorithms.GroundTexVOSettings>())
            {
                var vv = (DetourCore.Algorithms.GroundTexVO)vo.GetInstance();
                // The trace is drawn only once vv.oldness reaches 10, and it is copied under a
                // lock on the trace itself.
                if (vv.oldness >= 10)
                {
                    (DetourCore.Types.GroundTexKeyframe, RegPair)[] arr;
                    lock (vv.trace)
                        arr = vv.trace.ToArray();
                    foreach (var pv in arr)
                    {
                        System.Drawing.Bitmap pvBmp = pv.Item1.bmp as Bitmap;
                        float px = (pv.Item1.x - centerX) * scale;
                        float py = -(pv.Item1.y - centerY) * scale;
                        py += paintH / 2;
                        px += paintW / 2;
                        g.TranslateTransform(px, py);
                        g.RotateTransform(-pv.Item1.th);
                        var r = new System.Drawing.Rectangle((int)(-vo.viewField / 2 * scale), (int)(-vo.viewField / 2 * scale), (int)(vo.viewField * scale),
                            (int)(vo.viewField * scale));
                        g.DrawImage(pvBmp, r,
                            0, 0, pvBmp.Width, pvBmp.Height, GraphicsUnit.Pixel, ia2);
                        g.DrawRectangle(Pens.DarkRed, r);
                        g.ResetTransform();
                        // When BestComputed's third value is above -10, a dark red line joins
                        // BestComputed's position to the keyframe position, labelled "X" plus that
                        // value. The line is drawn only when both ends are inside the view.
                        if (pv.Item1.BestComputed.Item3 > -10)
                        {
                            var px1 = (pv.Item1.BestComputed.Item1 - centerX) * scale;
                            var py1 = -(pv.Item1.BestComputed.Item2 - centerY) * scale;
                            var px2 = (pv.Item1.x - centerX) * scale;
                            var py2 = -(pv.Item1.y - centerY) * scale;
                            if (Math.Abs(py1) > paintH / 2f || Math.Abs(px1) > paintW / 2f || Math.Abs(py2) > paintH / 2f || Math.Abs(px2) > paintW / 2f)
                            {

                            }
                            else
                            {
                                py1 += paintH / 2;
                                px1 += paintW / 2;
                                py2 += paintH / 2;
                                px2 += paintW / 2;
                                var ppt1 = new System.Drawing.Point((int)px1, (int)py1);
                                var ppt2 = new System.Drawing.Point((int)px2, (int)py2);
                                g.DrawLine(Pens.DarkRed, ppt1, ppt2);
                                g.DrawString("X" + pv.Item1.BestComputed.Item3.ToString("0.0"), SystemFonts.DefaultFont, Brushes.DarkRed,
                                    (px1 + px2) / 2, (py1 + py2) / 2);
                            }
                        }
                    }
                }
                // The current reference image is drawn at full opacity with a green outline,
                // whatever oldness is.
                if (vv.reference != null)
                {
                    Bitmap vBmp = vv.reference.bmp as Bitmap;
                    float px = (vv.reference.x - centerX) * scale;
                    float py = -(vv.reference.y - centerY) * scale;
                    py += paintH / 2;
                    px += paintW / 2;
                    g.TranslateTransform(px, py);
                    g.RotateTransform(-vv.reference.th);
                    var r = new System.Drawing.Rectangle((int)(-vo.viewField / 2 * scale), (int)(-vo.viewField / 2 * scale), (int)(vo.viewField * scale),
                        (int)(vo.viewField * scale));
                    g.DrawImage(vBmp, r,
                        0, 0, vBmp.Width, vBmp.Height, GraphicsUnit.Pixel);
                    g.DrawRectangle(Pens.Green, r);
                    g.ResetTransform();
                }
  }

            foreach (var pos in DetourCore.Configuration.conf.positioning.OfType<GroundTexMapSettings>())
            {
                {
                    var source = (DetourCore.LocatorTypes.GroundTexMap)pos.GetInstance();
                    // These markers are drawn for every keyframe whatever ui_show says, from a
                    // copy of the points taken under source.sync.
                    GroundTexKeyframe[] pts;
                    lock (source.sync) pts = source.points.Values.ToArray();
                    foreach (var pt in pts)
                    {
                        float tx = (pt.x - centerX) * scale;
                        float ty = -(pt.y - centerY) * scale;
                        if (Math.Abs(ty) > paintH / 2f || Math.Abs(tx) > paintW / 2f) continue;
                        ty += paintH / 2;
                        tx += paintW / 2;
                        Pen penZero = Pens.PaleVioletRed;
                        Pen penOldZero = Pens.Red;
                        Pen penLabeled = Pens.Gold;
                        // Gold marks keyframes with labeledTh or labeledXY and pale violet red the
                        // rest; the X spans 10 pixels each way.
                        Pen pen = penZero;
                        if (pt.labeledTh || pt.labeledXY)
                            pen = penLabeled;
                        Point pt1 = new System.Drawing.Point((int)(tx - 5), (int)(ty - 5));
                        Point pt2 = new System.Drawing.Point((int)(tx + 5), (int)(ty + 5));
                        g.DrawLine(pen, pt1, pt2);
                        pt1 = new System.Drawing.Point((int)(tx + 5), (int)(ty - 5));
                        pt2 = new System.Drawing.Point((int)(tx - 5), (int)(ty + 5));
                        g.DrawLine(pen, pt1, pt2);
                    }
                }
            }
        }

        /// <summary>
        /// Draws dark blue axes through the screen centre and blue-violet grid lines with labels.
        /// The spacing starts at baseGridInterval and is multiplied by 5 until it is at least 50
        /// pixels. At scale 0.1 a 1000 spacing is 100 pixels and stays; at 0.01 it becomes 5000; at
        /// 0.001 it becomes 125000.
        /// </summary>
        private void drawGrid(Graphics g)
        {
            int i = 0;
            double ginterval = baseGridInterval;
            double xinterval = baseGridInterval;
            double fac1 = 1;
            double fac2 = 1;
            while (ginterval * fac1 * scale < 50)
                fac1 *= 5;
            while (xinterval * fac2 * scale < 50)
                fac2 *= 5;
            ginterval *= fac1;
            xinterval *= fac2;
            // These axes mark the view centre (centerX, centerY), not the world origin.
            g.DrawLine(Pens.DarkBlue, paintW / 2, 0, paintW / 2, paintH);
            g.DrawLine(Pens.DarkBlue, 0, paintH / 2, paintW, paintH / 2);
            while (true)
            {
                // Vertical lines start at the grid line at or left of the view's left edge and
                // step right until one passes paintW. With centerX 0, scale 0.1, paintW 1024 and
                // spacing 1000, the left edge is -5120 and gf starts at -6. That first line lands
                // at x -88, off screen.
                var gf = Math.Floor((-paintW / 2 / scale + centerX) / ginterval + i);
                var gxs = (int)((gf * ginterval - centerX) * scale) + paintW / 2;
                if (gxs > paintW) break;
                g.DrawLine(Pens.BlueViolet, gxs, 0, gxs, paintH);
                // gf*fac1*baseGridInterval is the line's world coordinate, printed divided by 1000
                // with at most one decimal; gf -6 at spacing 1000 prints "-6m".
                g.DrawString((gf * fac1 * baseGridInterval / 1000.0).ToString("0.#") + gridunit, SystemFonts.DefaultFont, Brushes.BlueViolet, gxs, paintH - 18);
                i++;
            }
            i = 0;
            while (true)
            {
                // Horizontal lines start at the line at or above the top edge and step downward,
                // with gf decreasing, until one passes paintH. Labels are right-aligned to the
                // view's right edge using the measured text width.
                var gf = Math.Floor((paintH / 2 / scale + centerY) / xinterval - i);
                var gys = -(int)((gf * xinterval - centerY) * scale) + paintH / 2;
                if (gys > paintH) break;
                g.DrawLine(Pens.BlueViolet, 0, gys, paintW, gys);
                var size = g.MeasureString((gf * fac2 * baseGridInterval / 1000.0).ToString("0.#") + gridunit, SystemFonts.DefaultFont);
                g.DrawString((gf * fac2 * baseGridInterval / 1000.0).ToString("0.#") + gridunit, SystemFonts.DefaultFont, Brushes.BlueViolet, paintW - size.Width, gys);
                i++;
            }
        }
        /// <summary>
        /// Draws each TagMap site inside the view as a wheat circle of radius max(5, 40*scale)
        /// pixels, which is 5 at scale 0.1 and 20 at 0.5. An arrowed line points along the site's
        /// heading, and the ID label, plus ":TagExt" when that is not blank, sits to the right.
        /// </summary>
        private void drawTagMap(Graphics g)
        {
            using AdjustableArrowCap st = new AdjustableArrowCap(3, 3, true);
            using var tagpen = new Pen(Color.Wheat, 1);
            tagpen.CustomEndCap = st;
            foreach (var pos in DetourCore.Configuration.conf.positioning.OfType<TagMapSettings>())
            {
                var source = (DetourCore.LocatorTypes.TagMap)pos.GetInstance();
                foreach (var site in source.tags)
                {
                    var px = (site.x - centerX) * scale + paintW / 2;
                    var py = -(site.y - centerY) * scale + paintH / 2;
                    var th = (site.th / 180.0f) * Math.PI;
                    float r = Math.Max(5, 40 * scale);
                    if (px > 0 && px < paintW && py > 0 && py < paintH)
                    {
                        g.DrawEllipse(Pens.Wheat, px - r, py - r, r * 2, r * 2);
                        // Screen y grows downward, so the sine of the heading is subtracted to
                        // make the arrow point the world direction.
                        g.DrawLine(tagpen, px, py, (float)(px + Math.Cos(th) * r), (float)(py - Math.Sin(th) * r));
                        g.DrawString($"ID{site.TagID}" + (string.IsNullOrWhiteSpace(site.TagExt) ? "" : $":{site.TagExt}"), SystemFonts.DefaultFont, Brushes.Wheat, px + r + 5, py);
                    }
                }
            }
        }
        /// <summary>
        /// Soft version of drawTagMap: the radius is rounded to whole pixels and the heading line
        /// has no arrowhead.
        /// </summary>
        private void drawTagMapSoft(SoftwareBitmap sb)
        {
            foreach (var pos in DetourCore.Configuration.conf.positioning.OfType<TagMapSettings>())
            {
                var source = (DetourCore.LocatorTypes.TagMap)pos.GetInstance();
                foreach (var site in source.tags)
                {
                    int px = (int)Math.Round((site.x - centerX) * scale + paintW / 2);
                    int py = (int)Math.Round(-(site.y - centerY) * scale + paintH / 2);
                    double th = (site.th / 180.0f) * Math.PI;
                    int r = Math.Max(5, (int)Math.Round(40 * scale));
                    if (px > 0 && px < paintW && py > 0 && py < paintH)
                    {
                        sb.DrawCircle(px, py, r, Colors.Rgba(245, 222, 179, 255), false);
                        int fx = px + (int)Math.Round(Math.Cos(th) * r);
                        int fy = py - (int)Math.Round(Math.Sin(th) * r);
                        sb.DrawLine(px, py, fx, fy, Colors.Rgba(245, 222, 179, 255));
                        string txt = "ID" + site.TagID + (string.IsNullOrWhiteSpace(site.TagExt) ? "" : $":{site.TagExt}");
                        sb.DrawText(px + r + 5, py, txt, Colors.Rgba(245, 222, 179, 255));
                    }
                }
            }
        }
        /// <summary>
        /// For each CeilingMap with ui_show set, draws valid connections that have either end on
        /// screen. Each keyframe within 50 pixels of the view gets a circle and a 12-pixel heading
        /// line, gold when labelled and cyan otherwise. Settings whose instance is not a CeilingMap
        /// are skipped.
        /// </summary>
        private void drawCeilingMap(Graphics g)
        {
            foreach (var posSetting in DetourCore.Configuration.conf.positioning.OfType<CeilingMapSettings>())
            {
                if (!posSetting.ui_show) continue;
                var map = posSetting.GetInstance() as CeilingMap;
                if (map == null) continue;
                foreach (var conn in map.validConnections.Dump())
                {
                    var t = conn.template; var c = conn.compared;
                    float tx = (t.x - centerX) * scale + paintW / 2;
                    float ty = -(t.y - centerY) * scale + paintH / 2;
                    float cx = (c.x - centerX) * scale + paintW / 2;
                    float cy = -(c.y - centerY) * scale + paintH / 2;
                    if ((tx > 0 && tx < paintW && ty > 0 && ty < paintH) || (cx > 0 && cx < paintW && cy > 0 && cy < paintH))
                        g.DrawLine(ceilingConnPen, tx, ty, cx, cy);
                }
                foreach (var kv in map.frames)
                {
                    var f = kv.Value;
                    float x = (f.x - centerX) * scale + paintW / 2;
                    float y = -(f.y - centerY) * scale + paintH / 2;
                    if (x < -50 || x > paintW + 50 || y < -50 || y > paintH + 50) continue;
                    // Ceiling points appear only above 30 pixels per 1000 world units, that is
                    // scale above 0.03. Each is rotated by the frame heading, moved to the frame
                    // position and filled as a 1x1 square if on screen.
                    if (f.pc2d != null && (scale * 1000) > 30) // only at larger zoom
                    {
                        double th = (f.th / 180.0) * Math.PI;
                        double c = Math.Cos(th); double s = Math.Sin(th);
                        using var brush = new SolidBrush(System.Drawing.Color.FromArgb(140, System.Drawing.Color.LightCyan));
                        foreach (var p in f.pc2d)
                        {
                            double wx = f.x + c * p.X - s * p.Y;
                            double wy = f.y + s * p.X + c * p.Y;
                            float pxp = (float)((wx - centerX) * scale + paintW / 2);
                            float pyp = (float)(-(wy - centerY) * scale + paintH / 2);
                            if (pxp >= 0 && pxp < paintW && pyp >= 0 && pyp < paintH)
                                g.FillRectangle(brush, pxp, pyp, 1, 1);
                        }
                    }
                    using var pen = new Pen((f.labeledTh || f.labeledXY) ? System.Drawing.Color.Gold : System.Drawing.Color.Cyan, 2);
                    g.DrawEllipse(pen, x - 5, y - 5, 10, 10);
                    double hd = (f.th / 180.0) * Math.PI;
                    g.DrawLine(pen, x, y, (float)(x + Math.Cos(hd) * 12), (float)(y - Math.Sin(hd) * 12));
                }
            }
        }

        // Soft (CPU) variants
        private void drawCeilingMapSoft(SoftwareBitmap sb)
        {
            // Soft version of drawCeilingMap with rounded pixel positions; the connection colour
            // keeps the GDI pen's deep sky blue and alpha 110.
            foreach (var posSetting in DetourCore.Configuration.conf.positioning.OfType<CeilingMapSettings>())
            {
                if (!posSetting.ui_show) continue;
                var map = posSetting.GetInstance() as CeilingMap;
                if (map == null) continue;

                uint connColor = Colors.Rgba(0, 191, 255, 110);
                foreach (var conn in map.validConnections.Dump())
                {
                    var t = conn.template; var c = conn.compared;
                    int tx = (int)Math.Round((t.x - centerX) * scale + paintW / 2);
                    int ty = (int)Math.Round(-(t.y - centerY) * scale + paintH / 2);
                    int cx = (int)Math.Round((c.x - centerX) * scale + paintW / 2);
                    int cy = (int)Math.Round(-(c.y - centerY) * scale + paintH / 2);
                    if ((tx > 0 && tx < paintW && ty > 0 && ty < paintH) || (cx > 0 && cx < paintW && cy > 0 && cy < paintH))
                        sb.DrawLine(tx, ty, cx, cy, connColor);
                }
                foreach (var kv in map.frames)
                {
                    var f = kv.Value;
                    int px = (int)Math.Round((f.x - centerX) * scale + paintW / 2);
                    int py = (int)Math.Round(-(f.y - centerY) * scale + paintH / 2);
                    if (px < -50 || px > paintW + 50 || py < -50 || py > paintH + 50) continue;

                    // Same zoom gate as drawCeilingMap: frame point clouds only above scale 0.03,
                    // each plotted as one pixel.
                    if (f.pc2d != null && (scale * 1000) > 30)
                    {
                        double hdg = (f.th / 180.0) * Math.PI;
                        double c = Math.Cos(hdg); double s = Math.Sin(hdg);
                        uint pointColor = Colors.Rgba(224, 255, 255, 140);
                        foreach (var p in f.pc2d)
                        {
                            double wx = f.x + c * p.X - s * p.Y;
                            double wy = f.y + s * p.X + c * p.Y;
                            int pxp = (int)Math.Round((wx - centerX) * scale + paintW / 2);
                            int pyp = (int)Math.Round(-(wy - centerY) * scale + paintH / 2);
                            if (pxp >= 0 && pxp < paintW && pyp >= 0 && pyp < paintH)
                                sb.SetPixel(pxp, pyp, pointColor);
                        }
                    }

                    uint color = (f.labeledTh || f.labeledXY) ? Colors.Rgba(255, 215, 0, 255) : Colors.Rgba(0, 255, 255, 255);
                    sb.DrawCircle(px, py, 5, color, false);
                    double hd = (f.th / 180.0) * Math.PI;
                    int hx = px + (int)Math.Round(Math.Cos(hd) * 12);
                    int hy = py - (int)Math.Round(Math.Sin(hd) * 12);
                    sb.DrawLine(px, py, hx, hy, color);
                }
            }
        }

        /// <summary>
        /// Draws the chassis contour at the cart's latest pose as a shaded, white-outlined polygon.
        /// When the cart centre is inside the view, it adds a red 50-pixel heading arrow and a
        /// 20-pixel circle.
        /// </summary>
        private void drawKart(Graphics g)
        {
            // kart
            {
                var px1 = (CartLocation.latest.x - centerX) * scale;
                var py1 = -(CartLocation.latest.y - centerY) * scale;

                double c2 = Math.Cos(CartLocation.latest.th / 180.0f * Math.PI);
                double s2 = Math.Sin(CartLocation.latest.th / 180.0f * Math.PI);

                // The contour is a flat list x0, y0, x1, y1, …; grouping by index/2 pairs
                // consecutive values into points, so {-300,-200, 300,-200, 300,200, -300,200}
                // gives four corners.
                var points = DetourCore.Configuration.conf.layout.chassis.contour.Select((w, i) => new { w, i }).
                  GroupBy(x => x.i / 2, p1 => p1.w).Select(k => { var ls = k.ToArray(); return new PointF(ls[0], ls[1]); }).ToArray();

                // Each contour point is rotated by the cart heading, moved to the cart position
                // and projected. A one-point contour is shown as a 5-pixel circle; longer ones are
                // filled with kartBrush and outlined with pen.
                void poly(System.Drawing.Graphics graphics, Pen pen, PointF[] points)
                {
                    var cp1s = points.Select(pt =>
                    {
                        double gx = CartLocation.latest.x + c2 * pt.X - s2 * pt.Y;
                        double gy = CartLocation.latest.y + s2 * pt.X + c2 * pt.Y;
                        return new PointF
                        {
                            X = (float)(paintW / 2 + gx * scale - centerX * scale),
                            Y = (float)(paintH / 2 - gy * scale + centerY * scale)
                        };
                    }).ToArray();
                    if (points.Length < 2)
                    {
                        graphics.DrawEllipse(pen, cp1s[0].X - 3, cp1s[0].Y - 3, 5, 5);
                        return;
                    }
                    graphics.FillPolygon(this.kartBrush, cp1s);
                    graphics.DrawPolygon(pen, cp1s);
                }

                poly(g, Pens.White, points);

                using AdjustableArrowCap st = new AdjustableArrowCap(6, 6, true);
                using var startpen = new Pen(Color.Red, 4);
                startpen.CustomEndCap = st;

                // px1, py1 are still relative to the view centre here, so this checks the cart is
                // within half the view in each axis before shifting to screen coordinates.
                if (Math.Abs(py1) < paintH / 2 && Math.Abs(px1) < paintW / 2)
                {
                    py1 += paintH / 2;
                    px1 += paintW / 2;
                    System.Drawing.Point pt1 = new System.Drawing.Point((int)px1, (int)py1)
                        , pt2 = new System.Drawing.Point((int)(px1 + 50 * c2), (int)(py1 - 50 * s2));

                    g.DrawLine(startpen, pt1, pt2);
                    g.DrawEllipse(startpen, px1 - 10, py1 - 10, 20, 20);
                }
            }

        }

        /// <summary>
        /// Soft version of drawKart: the contour is outlined only, with no fill, when it has at
        /// least two points. The heading line and 10-pixel circle are drawn without the in-view
        /// test.
        /// </summary>
        private void drawKartSoft(SoftwareBitmap sb)
        {
            // kart
            {
                double c2 = Math.Cos(CartLocation.latest.th / 180.0f * Math.PI);
                double s2 = Math.Sin(CartLocation.latest.th / 180.0f * Math.PI);

                var points = DetourCore.Configuration.conf.layout.chassis.contour.Select((w, i) => new { w, i }).
                  GroupBy(x => x.i / 2, p1 => p1.w).Select(g => { var ls = g.ToArray(); return new PointF(ls[0], ls[1]); }).ToArray();

                // transform local to world, then to pixel coords
                List<(int x, int y)> worldScreenPts = new List<(int x, int y)>(points.Length);
                foreach (var pt in points)
                {
                    double gx = CartLocation.latest.x + c2 * pt.X - s2 * pt.Y;
                    double gy = CartLocation.latest.y + s2 * pt.X + c2 * pt.Y;
                    // convert to pixel coords used by painter
                    int px = (int)Math.Round(paintW / 2 + (gx - centerX) * scale);
                    int py = (int)Math.Round(paintH / 2 - (gy - centerY) * scale);
                    worldScreenPts.Add((px, py));
                }
                if (worldScreenPts.Count >= 2)
                {
                    // draw polygon outline
                    sb.DrawPolygon(worldScreenPts, Colors.Rgba(255, 255, 255, 255), false);
                }

                // heading arrow
                int px1 = (int)Math.Round((CartLocation.latest.x - centerX) * scale + paintW / 2);
                int py1 = (int)Math.Round(-(CartLocation.latest.y - centerY) * scale + paintH / 2);
                int ex = px1 + (int)Math.Round(50 * c2);
                int ey = py1 - (int)Math.Round(50 * s2);
                sb.DrawLine(px1, py1, ex, ey, Colors.Rgba(255, 0, 0, 255));
                sb.DrawCircle(px1, py1, 10, Colors.Rgba(255, 0, 0, 255), false);
            }
        }

        /// <summary>
        /// Overlays the latest live data as dark grey dots: ceiling points from every Camera3D and
        /// scan points from every Lidar2D that is not part of an AggregateLidar. Reflector hits
        /// from those lidars are drawn as larger yellow dots.
        /// </summary>
        public void drawSensor(Graphics g)

        {
            int displayedImage = 0;

            foreach (var cameraVo in DetourCore.Configuration.conf.layout.components.OfType<DownCamera>())
            {

                var cam = cameraVo as DownCamera; var stat = (CameraStat)cam.status;
            }
            foreach (var cameraVo in DetourCore.Configuration.conf.layout.components.Where(p => p is Camera3D))
            {

                var cam = cameraVo as Camera3D;
                var stat = (Camera3D.Camera3DStat)cam.status;
                // The default pose is the sensor mount (x, y, th) composed onto the cart's latest
                // pose. It is replaced by the pose stored in lastComputed when one exists;
                // otherwise the points come from lastCapture at that default pose.
                var tp = LessMath.Transform2D(Tuple.Create(CartLocation.latest.x, CartLocation.latest.y, CartLocation.latest.th), Tuple.Create(cam.x, cam.y, cam.th));
                var frm = stat.lastComputed;
                if (frm != null) tp = Tuple.Create(frm.x, frm.y, frm.th);
                if (frm == null)
                    frm = stat.lastCapture;
                if (frm != null)
                {

                    double c22 = Math.Cos(tp.Item3 / 180.0f * Math.PI);
                    double s22 = Math.Sin(tp.Item3 / 180.0f * Math.PI);
                    var pts3a = frm.ceiling2D;
                    if (pts3a is not null)
                    {

                        foreach (var pt in pts3a)
                        {
                            double rfx = tp.Item1 + pt.X * c22 - pt.Y * s22;
                            double rfy = tp.Item2 + pt.X * s22 + pt.Y * c22;
                            double x11 = (rfx - centerX) * scale;
                            double y11 = -(rfy - centerY) * scale;
                            y11 += paintH / 2;
                            x11 += paintW / 2;
                            g.FillEllipse(Brushes.DarkGray, (float)(x11 - 1), (float)(y11 - 1), 2, 2);
                        }
                        displayedImage += 1;
                    }
                }
            }

            // Lidars named in any AggregateLidar's comma-separated names list, trimmed and with
            // unknown names dropped, are skipped below.
            var aggregatedLidars = DetourCore.Configuration.conf.layout.components.OfType<DetourDance.AggregateLidar>().
                SelectMany(p => p.names.Split(',').Select(a => DetourCore.Configuration.conf.layout.FindByName<Lidar2D>(a.Trim()))).
                Where(p => p != null).ToArray();

            foreach (var component in DetourCore.Configuration.conf.layout.components.Where(p => p is Lidar2D))
            {
                if (aggregatedLidars.Contains(component)) continue;

                var lidar = component as Lidar2D;
                var stat = (Lidar2DStat)lidar.status;
                var tp = LessMath.Transform2D(Tuple.Create(CartLocation.latest.x, CartLocation.latest.y, CartLocation.latest.th), Tuple.Create(lidar.x, lidar.y, lidar.th));
                var frm = stat.lastComputed;
                // A computed frame whose st_time is more than 1000 ms behind
                // G.watch.TimeStampMillis is ignored, so the last capture is shown at the mount
                // pose instead.
                if (frm != null && frm.st_time < G.watch.TimeStampMillis - 1000) frm = null;
                if (frm != null) tp = Tuple.Create(frm.x, frm.y, frm.th);
                if (frm == null)
                    frm = stat.lastCapture;
                if (frm != null)
                {
                    double c2 = Math.Cos(tp.Item3 / 180.0f * Math.PI);
                    double s2 = Math.Sin(tp.Item3 / 180.0f * Math.PI);
                    // Motion-corrected points are preferred; otherwise the raw points are
                    // converted to Vector2 with the same X and Y.
                    var pts3 = frm.corrected ?? frm.original.Select(pt => new Vector2 { X = pt.X, Y = pt.Y }).ToArray();
                    foreach (var pt in pts3)
                    {
                        {
                            double rx = tp.Item1 + pt.X * c2 - pt.Y * s2;
                            double ry = tp.Item2 + pt.X * s2 + pt.Y * c2;
                            double x1 = (rx - centerX) * scale;
                            double y1 = -(ry - centerY) * scale;
                            y1 += paintH / 2;
                            x1 += paintW / 2;
                            g.FillEllipse(Brushes.DarkGray, (float)(x1 - 1), (float)(y1 - 1), 2, 2);
                        }
                    }
                    // Reflector points follow the same rule, corrected first and raw otherwise,
                    // and are skipped when both are null.
                    pts3 = frm.correctedReflex ?? frm.originalReflex;
                    if (pts3 != null)
                    {
                        foreach (var pt in pts3)
                        {
                            double rx = tp.Item1 + pt.X * c2 - pt.Y * s2;
                            double ry = tp.Item2 + pt.X * s2 + pt.Y * c2;
                            double x1 = (rx - centerX) * scale;
                            double y1 = -(ry - centerY) * scale;
                            y1 += paintH / 2;
                            x1 += paintW / 2;
                            g.FillEllipse(Brushes.Yellow, (float)(x1 - 5), (float)(y1 - 5), 10, 10);
                        }
                    }
                    displayedImage += 1;
                }
            }
        }

        /// <summary>
        /// Soft version of drawSensor with the same sensor selection, pose choice and 1000 ms
        /// freshness rule; dots are filled ellipses at rounded pixel positions.
        /// </summary>
        private void drawSensorSoft(SoftwareBitmap sb)
        {
            foreach (var cameraVo in DetourCore.Configuration.conf.layout.components.Where(p => p is Camera3D))
            {
                var cam = cameraVo as Camera3D;
                var stat = (Camera3D.Camera3DStat)cam.status;
                var tp = LessMath.Transform2D(Tuple.Create(CartLocation.latest.x, CartLocation.latest.y, CartLocation.latest.th), Tuple.Create(cam.x, cam.y, cam.th));
                var frm = stat.lastComputed;
                if (frm != null) tp = Tuple.Create(frm.x, frm.y, frm.th);
                if (frm == null) frm = stat.lastCapture;
                if (frm != null)
                {
                    double c22 = Math.Cos(tp.Item3 / 180.0f * Math.PI);
                    double s22 = Math.Sin(tp.Item3 / 180.0f * Math.PI);
                    var pts3a = frm.ceiling2D;
                    if (pts3a is not null)
                    {
                        foreach (var pt in pts3a)
                        {
                            double rfx = tp.Item1 + pt.X * c22 - pt.Y * s22;
                            double rfy = tp.Item2 + pt.X * s22 + pt.Y * c22;
                            int x11 = (int)Math.Round((rfx - centerX) * scale + paintW / 2);
                            int y11 = (int)Math.Round(-(rfy - centerY) * scale + paintH / 2);
                            sb.DrawEllipse(x11 - 1, y11 - 1, 2, 2, Colors.Rgba(169, 169, 169, 255), true);
                        }
                    }
                }
            }

            var aggregatedLidars = DetourCore.Configuration.conf.layout.components.OfType<DetourDance.AggregateLidar>().
                SelectMany(p => p.names.Split(',').Select(a => DetourCore.Configuration.conf.layout.FindByName<Lidar2D>(a.Trim()))).
                Where(p => p != null).ToArray();

            foreach (var component in DetourCore.Configuration.conf.layout.components.Where(p => p is Lidar2D))
            {
                if (aggregatedLidars.Contains(component)) continue;
                var lidar = component as Lidar2D;
                var stat = (Lidar2DStat)lidar.status;
                var tp = LessMath.Transform2D(Tuple.Create(CartLocation.latest.x, CartLocation.latest.y, CartLocation.latest.th), Tuple.Create(lidar.x, lidar.y, lidar.th));
                var frm = stat.lastComputed;
                if (frm != null && frm.st_time < G.watch.TimeStampMillis - 1000) frm = null;
                if (frm != null) tp = Tuple.Create(frm.x, frm.y, frm.th);
                if (frm == null) frm = stat.lastCapture;
                if (frm != null)
                {
                    double c2 = Math.Cos(tp.Item3 / 180.0f * Math.PI);
                    double s2 = Math.Sin(tp.Item3 / 180.0f * Math.PI);
                    var pts3 = frm.corrected ?? frm.original.Select(pt => new Vector2 { X = pt.X, Y = pt.Y }).ToArray();
                    foreach (var pt in pts3)
                    {
                        double rx = tp.Item1 + pt.X * c2 - pt.Y * s2;
                        double ry = tp.Item2 + pt.X * s2 + pt.Y * c2;
                        int x1 = (int)Math.Round((rx - centerX) * scale + paintW / 2);
                        int y1 = (int)Math.Round(-(ry - centerY) * scale + paintH / 2);
                        sb.DrawEllipse(x1 - 1, y1 - 1, 2, 2, Colors.Rgba(169, 169, 169, 255), true);
                    }
                    pts3 = frm.correctedReflex ?? frm.originalReflex;
                    if (pts3 != null)
                    {
                        foreach (var pt in pts3)
                        {
                            double rx = tp.Item1 + pt.X * c2 - pt.Y * s2;
                            double ry = tp.Item2 + pt.X * s2 + pt.Y * c2;
                            int x1 = (int)Math.Round((rx - centerX) * scale + paintW / 2);
                            int y1 = (int)Math.Round(-(ry - centerY) * scale + paintH / 2);
                            sb.DrawEllipse(x1 - 5, y1 - 5, 10, 10, Colors.Rgba(255, 255, 0, 255), true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Soft version of drawGrid with the same 5x spacing rule. X labels sit 2 pixels right of
        /// each line near the bottom. Y labels are right-aligned by estimating 6 pixels per
        /// character and clamped at 0, since no text measuring is used.
        /// </summary>
        private void drawGridSoft(SoftwareBitmap sb)
        {
            int i = 0;
            double ginterval = baseGridInterval;
            double xinterval = baseGridInterval;
            double fac1 = 1;
            double fac2 = 1;
            while (ginterval * fac1 * scale < 50) fac1 *= 5;
            while (xinterval * fac2 * scale < 50) fac2 *= 5;
            ginterval *= fac1;
            xinterval *= fac2;

            uint gridColor = Colors.Rgba(0, 0, 139, 255);
            sb.DrawLine(paintW / 2, 0, paintW / 2, paintH, gridColor);
            sb.DrawLine(0, paintH / 2, paintW, paintH / 2, gridColor);

            uint tickColor = Colors.Rgba(138, 43, 226, 255);
            while (true)
            {
                var gf = Math.Floor((-paintW / 2 / scale + centerX) / ginterval + i);
                var gxs = (int)((gf * ginterval - centerX) * scale) + paintW / 2;
                if (gxs > paintW) break;
                sb.DrawLine(gxs, 0, gxs, paintH, tickColor);
                sb.DrawText(gxs + 2, paintH - 7 - 2, (gf * fac1 * baseGridInterval / 1000.0).ToString("0.#") + gridunit, tickColor);
                i++;
            }
            i = 0;
            while (true)
            {
                var gf = Math.Floor((paintH / 2 / scale + centerY) / xinterval - i);
                var gys = -(int)((gf * xinterval - centerY) * scale) + paintH / 2;
                if (gys > paintH) break;
                sb.DrawLine(0, gys, paintW, gys, tickColor);
                string s2 = (gf * fac2 * baseGridInterval / 1000.0).ToString("0.#") + gridunit;
                sb.DrawText(Math.Max(0, paintW - s2.Length * 6 - 2), gys + 2, s2, tickColor);
                i++;
            }
        }
        /// <summary>
        /// Soft version of the region overlay. A new RGBA mask of paintW/8 by paintH/8 is built on
        /// each call and stretched over sb. Nothing from earlier calls is reused, so only the cells
        /// sampled in this call are coloured. The classification matches drawLidarMapRegion, but
        /// uncovered cells are simply left at the mask's zero value.
        /// </summary>
        private void drawLidarMapRegionSoft(SoftwareBitmap sb)
        {
            foreach (var pos in DetourCore.Configuration.conf.positioning)
            {
                if (pos is DetourCore.LocatorTypes.LidarMapSettings || pos is GroundTexMapSettings)
                {
                    int lw = paintW / 8;
                    int lh = paintH / 8;
                    byte[] mask = new byte[lw * lh * 4];
                    // Same 2x2 block write as the GDI helper, but into a tightly packed buffer in
                    // R, G, B, A order, so pixel (col, row) starts at (row*lw + col)*4.
                    void FillRectangle(byte r, byte g, byte b, byte a, int pt, int qt)
                    {
                        if (pt >= lw || pt < 0 || qt < 0 || qt >= lh) return;
                        int offs = (qt * lw + pt) * 4;
                        mask[offs + 0] = r; mask[offs + 1] = g; mask[offs + 2] = b; mask[offs + 3] = a;
                        if (pt + 1 < lw) { int o2 = (qt * lw + (pt + 1)) * 4; mask[o2 + 0] = r; mask[o2 + 1] = g; mask[o2 + 2] = b; mask[o2 + 3] = a; }
                        if (qt + 1 < lh) { int o3 = ((qt + 1) * lw + pt) * 4; mask[o3 + 0] = r; mask[o3 + 1] = g; mask[o3 + 2] = b; mask[o3 + 3] = a; }
                        if (pt + 1 < lw && qt + 1 < lh) { int o4 = ((qt + 1) * lw + (pt + 1)) * 4; mask[o4 + 0] = r; mask[o4 + 1] = g; mask[o4 + 2] = b; mask[o4 + 3] = a; }
                    }

                    float siz = 16;
                    if (pos is DetourCore.LocatorTypes.LidarMapSettings settings1)
                    {
                        var source = (DetourCore.LocatorTypes.LidarMap)settings1.GetInstance();
                        var kfs = source.frames.Values.ToArray();
                        // Three neighbour-search structures over the keyframe positions, with the
                        // same increasing rect values and the same fallback when fewer than 4
                        // neighbours come back.
                        var fr = new SI1Stage(kfs.Select(p => new System.Numerics.Vector2 { X = p.x, Y = p.y }).ToArray()) { rect = 2368 };
                        fr.Init();
                        var trr = new SI1Stage(kfs.Select(p => new System.Numerics.Vector2 { X = p.x, Y = p.y }).ToArray()) { rect = 8145 };
                        trr.Init();
                        var trr2 = new SI1Stage(kfs.Select(p => new System.Numerics.Vector2 { X = p.x, Y = p.y }).ToArray()) { rect = 23559 };
                        trr2.Init();

                        for (int j = 0; j < 256; j++)
                        {
                            int x = (int)(paintW / siz * G.rnd.NextDouble());
                            int y = (int)(paintH / siz * G.rnd.NextDouble());
                            float fx = x * siz;
                            float fy = y * siz;
                            float pX = (fx - paintW / 2 + siz / 2) / scale + centerX;
                            float pY = -(fy - paintH / 2 + siz / 2) / scale + centerY;
                            bool m = source.testMoving(pX, pY);
                            bool h = source.testHard(pX, pY);
                            bool w = source.testWalk(pX, pY);
                            if (h && !m) FillRectangle(255, 255, 0, 110, (int)(fx / 8), (int)(fy / 8));
                            else if (m && !h) FillRectangle(255, 0, 0, 110, (int)(fx / 8), (int)(fy / 8));
                            else if (m && h) FillRectangle(255, 150, 0, 128, (int)(fx / 8), (int)(fy / 8));
                            else
                            {
                                int sameAs = 0;
                                if (!w)
                                {
                                    var nns = fr.NNs(pX, pY);
                                    if (nns.Length < 4) nns = trr.NNs(pX, pY);
                                    if (nns.Length < 4) nns = trr2.NNs(pX, pY);
                                    // At most the 8 nearest candidates are checked, and the break
                                    // stops at the first keyframe whose sector distance reaches
                                    // the point.
                                    foreach (var nnframe in nns.Select(nn => kfs[nn.id]).Select(kf => new { kf, d2 = (pY - kf.y) * (pY - kf.y) + (pX - kf.x) * (pX - kf.x) }).OrderBy(p => p.d2).Take(8).ToArray())
                                    {
                                        var nframe = nnframe.kf;
                                        int index = (int)((Math.Atan2(pY - nframe.y, pX - nframe.x) - (nframe.th / 180.0f) * Math.PI) / Math.PI * 64 + 64);
                                        // Dividing by a double keeps the floor correct for
                                        // negative sectors: -32/128.0 floors to -1 and the index
                                        // becomes 96, whereas integer division would give 0 and
                                        // leave -32.
                                        index = (int)(index - Math.Floor(index / (double)128) * 128);
                                        var th = nframe.ths[index];
                                        if (Math.Sqrt(nnframe.d2) < th)
                                        {
                                            sameAs++;
                                            break;
                                        }
                                    }
                                }
                                if (sameAs > 0 || w)
                                    FillRectangle(0, 160, 0, 80, (int)(fx / 8), (int)(fy / 8));
                            }
                        }
                    }
                    else if (pos is GroundTexMapSettings settings2)
                    {
                        var source = (DetourCore.LocatorTypes.GroundTexMap)settings2.GetInstance();
                        for (int j = 0; j < 1024; j++)
                        {
                            int x = (int)(paintW / siz * G.rnd.NextDouble());
                            int y = (int)(paintH / siz * G.rnd.NextDouble());
                            float fx = x * siz;
                            float fy = y * siz;
                            float pX = (fx - paintW / 2 + siz / 2) / scale + centerX;
                            float pY = -(fy - paintH / 2 + siz / 2) / scale + centerY;
                            bool m = source.testNoReg(pX, pY);
                            bool h = source.testNoVO(pX, pY);
                            if (m && !h) FillRectangle(0, 70, 255, 110, (int)(fx / 8), (int)(fy / 8));
                            else if (h && !m) FillRectangle(160, 0, 128, 110, (int)(fx / 8), (int)(fy / 8));
                            else if (m && h) FillRectangle(150, 80, 255, 128, (int)(fx / 8), (int)(fy / 8));
                        }
                    }

                    // The packed mask is wrapped as a SoftwareBitmap and stretched to the full
                    // paint area at opacity 1.0.
                    var maskSb = new CycleGUI.SoftwareBitmap(lw, lh, mask);
                    sb.DrawBitmap(maskSb, 0, 0, paintW, paintH, 1.0f);
                }
            }
        }

        /// <summary>
        /// Soft version of drawGtexMap. Every keyframe and trace image is converted from GDI each
        /// paint and drawn centred, rotated by -th. Outlines are axis-aligned rectangles rather
        /// than rotated ones. BestComputed lines are drawn without the in-view test.
        /// </summary>
        private void drawGtexMapSoft(SoftwareBitmap sb)
        {
            foreach (var pos in DetourCore.Configuration.conf.positioning.OfType<GroundTexMapSettings>())
            {
                if (!pos.ui_show) continue;
                var source = (DetourCore.LocatorTypes.GroundTexMap)pos.GetInstance();
                GroundTexKeyframe[] pts;
                lock (source.sync) pts = source.points.Values.ToArray();
                if (source.settings.viewField * scale > 24)
                {
                    foreach (var pt in pts)
                    {
                        float tx = (pt.x - centerX) * scale;
                        float ty = -(pt.y - centerY) * scale;
                        if (Math.Abs(ty) > paintH / 2f || Math.Abs(tx) > paintW / 2f) continue;
                        ty += paintH / 2;
                        tx += paintW / 2;
                        var pb = CycleGUI.SoftwareBitmap.FromGdiBitmap(pt.bmp);
                        sb.DrawBitmapTransformed(pb, tx, ty, (float)(source.settings.viewField * scale), (float)(source.settings.viewField * scale), -pt.th, 1.0f);
                    }
                }
            }

            // VO recorded frames (trace and reference)
            foreach (var vo in DetourCore.Configuration.conf.odometries.OfType<DetourCore.Algorithms.GroundTexVOSettings>())
            {
                var vv = (DetourCore.Algorithms.GroundTexVO)vo.GetInstance();
                if (vv.oldness >= 10)
                {
                    (DetourCore.Types.GroundTexKeyframe, RegPair)[] arr;
                    lock (vv.trace) arr = vv.trace.ToArray();
                    foreach (var pv in arr)
                    {
                        var bmp = pv.Item1.bmp as System.Drawing.Bitmap;
                        float px = (pv.Item1.x - centerX) * scale;
                        float py = -(pv.Item1.y - centerY) * scale;
                        py += paintH / 2;
                        px += paintW / 2;
                        var b = CycleGUI.SoftwareBitmap.FromGdiBitmap(bmp);
                        // Trace images use opacity 0.5, matching the half-alpha colour matrix of
                        // the GDI path.
                        sb.DrawBitmapTransformed(b, px, py, (float)(vo.viewField * scale), (float)(vo.viewField * scale), -pv.Item1.th, 0.5f);
                        int half = (int)(vo.viewField * scale / 2.0f);
                        sb.DrawRect((int)(px - half), (int)(py - half), (int)(vo.viewField * scale), (int)(vo.viewField * scale), Colors.Rgba(139, 0, 0, 255), false);
                        if (pv.Item1.BestComputed.Item3 > -10)
                        {
                            int px1 = (int)Math.Round((pv.Item1.BestComputed.Item1 - centerX) * scale + paintW / 2);
                            int py1 = (int)Math.Round(-(pv.Item1.BestComputed.Item2 - centerY) * scale + paintH / 2);
                            int px2 = (int)Math.Round((pv.Item1.x - centerX) * scale + paintW / 2);
                            int py2 = (int)Math.Round(-(pv.Item1.y - centerY) * scale + paintH / 2);
                            sb.DrawLine(px1, py1, px2, py2, Colors.Rgba(139, 0, 0, 255));
                            sb.DrawText((px1 + px2) / 2, (py1 + py2) / 2, "X" + pv.Item1.BestComputed.Item3.ToString("0.0"), Colors.Rgba(139, 0, 0, 255));
                        }
                    }
                }
                if (vv.reference != null)
                {
                    var vBmp = vv.reference.bmp as System.Drawing.Bitmap;
                    float px = (vv.reference.x - centerX) * scale;
                    float py = -(vv.reference.y - centerY) * scale;
                    py += paintH / 2;
                    px += paintW / 2;
                    var rb = CycleGUI.SoftwareBitmap.FromGdiBitmap(vBmp);
                    sb.DrawBitmapTransformed(rb, px, py, (float)(vo.viewField * scale), (float)(vo.viewField * scale), -vv.reference.th, 1.0f);
                    int half = (int)(vo.viewField * scale / 2.0f);
                    sb.DrawRect((int)(px - half), (int)(py - half), (int)(vo.viewField * scale), (int)(vo.viewField * scale), Colors.Rgba(0, 255, 0, 255), false);
                }
            }

            // points markers
            foreach (var pos in DetourCore.Configuration.conf.positioning.OfType<GroundTexMapSettings>())
            {
                var source = (DetourCore.LocatorTypes.GroundTexMap)pos.GetInstance();
                GroundTexKeyframe[] pts;
                lock (source.sync) pts = source.points.Values.ToArray();
                foreach (var pt in pts)
                {
                    float tx = (pt.x - centerX) * scale;
                    float ty = -(pt.y - centerY) * scale;
                    if (Math.Abs(ty) > paintH / 2f || Math.Abs(tx) > paintW / 2f) continue;
                    ty += paintH / 2;
                    tx += paintW / 2;
                    // Gold for labelled keyframes and pale violet red otherwise, the same colours
                    // as the GDI markers.
                    uint color = (pt.labeledTh || pt.labeledXY) ? CycleGUI.Extensions.RGBA8(System.Drawing.Color.Gold) : Colors.Rgba(219, 112, 147, 255);
                    // draw X marker
                    sb.DrawLine((int)(tx - 5), (int)(ty - 5), (int)(tx + 5), (int)(ty + 5), color);
                    sb.DrawLine((int)(tx + 5), (int)(ty - 5), (int)(tx - 5), (int)(ty + 5), color);
                }
            }
        }

        /// <summary>
        /// A MapPainter that records drawing calls as actions in an AddOnlyList instead of drawing
        /// at once. Each action converts world coordinates to pixels only when it runs, reading
        /// centerX, centerY, scale, paintW and paintH at that moment. The same recorded list
        /// therefore follows the view as it pans and zooms.
        /// </summary>
        public class DetourPainter : MapPainter
        {
            /// <summary>
            /// View parameters to be set before replay; they start at zero except scale, which
            /// starts at 0.1.
            /// </summary>
            public float centerX;
            public float centerY;
            public int paintH;
            public int paintW;
            public float scale = 0.1f;
            /// <summary>
            /// Recorded actions, replayed in order against a Graphics; each creates and disposes
            /// its own pen or brush.
            /// </summary>
            public AddOnlyList<Action<Graphics>> actions = new AddOnlyList<Action<Graphics>>();

            public override void drawLine(Color color, float width, float x1, float y1, float x2, float y2)
            {
                actions.Add(g =>
                {
                    using var pen = new Pen(color, width);
                    // Subtracting 1 moves the 3-pixel end circles so they sit roughly centred on
                    // the line ends; the line itself is drawn between the same shifted points.
                    float sx1 = paintW / 2 + x1 * scale - centerX * scale - 1;
                    float sy1 = paintH / 2 - y1 * scale + centerY * scale - 1;
                    float sx2 = paintW / 2 + x2 * scale - centerX * scale - 1;
                    float sy2 = paintH / 2 - y2 * scale + centerY * scale - 1;
                    g.DrawEllipse(pen, sx1, sy1, 3, 3);
                    g.DrawEllipse(pen, sx2, sy2, 3, 3);
                    g.DrawLine(pen, sx1, sy1, sx2, sy2);
                });
            }

            public override void drawDotG(Color pen, float w, float x1, float y1)
            {
                actions.Add(g =>
                {
                    using var dotPen = new Pen(pen, w);
                    // A 5-pixel circle offset by 2 so it is centred on the projected point.
                    g.DrawEllipse(dotPen, paintW / 2 + x1 * scale - centerX * scale - 2, paintH / 2 - y1 * scale + centerY * scale - 2, 5, 5);
                });
            }

            public override void drawText(string str, Color color, float x1, float y1)
            {
                actions.Add(g =>
                {
                    using var brush = new SolidBrush(color);
                    g.DrawString(str, SystemFonts.DefaultFont, brush, paintW / 2 + x1 * scale - centerX * scale - 1, paintH / 2 - y1 * scale + centerY * scale - 1);
                });
            }

            public override void drawEllipse(Color color, float x1, float y1, float w, float h)
            {
                actions.Add(g =>
                {
                    using var pen = new Pen(color, 1);
                    // (x1, y1) is the centre and w, h the world size, so the top-left corner is
                    // (x1 - w/2, y1 + h/2) with y flipped. A 200 by 100 ellipse at (0, 0), scale
                    // 0.1, centre 0 on a 1024 by 768 view spans 20 by 10 pixels from (502, 379).
                    g.DrawEllipse(pen, paintW / 2 + (x1 - w / 2) * scale - centerX * scale, paintH / 2 - (y1 + h / 2) * scale + centerY * scale, w * scale, h * scale);
                });
            }

            /// <summary>
            /// Assigns a new list rather than emptying the old one, so anything still iterating the
            /// old list keeps its contents, while later replays start empty.
            /// </summary>
            public override void clear()
            {
                actions = new AddOnlyList<Action<Graphics>>();
            }
        }
    }
}
