/*
 * Adds drawing callbacks to WorkspacePainter and re-reads Configuration.conf on every paint. The
 * ceiling-map layer draws keyframe links, each keyframe's ceiling point cloud, and a heading
 * marker. The sensor layer projects each Camera3D's ceiling points into world coordinates. The
 * exclusion provider lists the Lidar2D components named by AggregateLidar entries.
 */
using CycleGUI;
using System;
using System.Linq;
using System.Numerics;
using DetourCore;
using DetourCore.CartDefinition;
using DetourCore.Debug;
using DetourDance.CeilingSLAM;
using DetourDance;
using DetourCore.CartDefinition.Lidar;

namespace DetourLite;
public static class DanceWorkspaceLayers
{
    /// <summary>
    /// Set on the first Register call, so later calls return early instead of adding each callback
    /// to the painter lists again.
    /// </summary>
    static bool registered = false;
    public static void Register()
    {
        if (registered) return;
        registered = true;

        WorkspacePainter.ExtraLayers.Add(DrawCeilingMap);
        WorkspacePainter.SensorLayers.Add(DrawCamera3DPoints);
        // The lambda runs whenever the painter calls it, so layout changes show up without
        // registering again. Each name in the comma-separated list is trimmed, and names that do
        // not resolve to a Lidar2D are dropped.
        WorkspacePainter.SensorExclusions = () => 
            Configuration.conf.layout.components.OfType<AggregateLidar>()
            .SelectMany(p => p.names.Split(',').Select(n => Configuration.conf.layout.FindByName<Lidar2D>(n.Trim())))
            .Where(p => p != null)
            .Cast<LayoutDefinition.Component>()
            .ToArray();
    }

    static void DrawCamera3DPoints(WorkspacePainter wp, SoftwareBitmap sb)
    {
        var comps = Configuration.conf.layout.components.Where(p => p is Camera3D);
        foreach (var comp in comps)
        {
            var cam = comp as Camera3D;
            var cs = (Camera3D.Camera3DStat)cam.status;
            // The default pose composes the latest cart pose with the camera's mounting offset.
            var camPos = LessMath.Transform2D(
                Tuple.Create(CartLocation.latest.x, CartLocation.latest.y, CartLocation.latest.th),
                Tuple.Create(cam.x, cam.y, cam.th));

            // A computed frame carries its own pose, which replaces the mount-derived one. If
            // there is no computed frame, the last capture is drawn at the mount-derived pose
            // instead.
            var frame = cs.lastComputed;
            if(frame != null)
            {
                camPos = Tuple.Create(frame.x, frame.y, frame.th);
            }
            frame = frame ?? cs.lastCapture;

            if(frame != null)
            {
                // Converts degrees to radians. For example, th = 90 gives cos 0 and sin 1, so a
                // local point (1, 0) lands at (camX, camY + 1).
                var dcos = Math.Cos(camPos.Item3 / 180 * Math.PI);
                var dsin = Math.Sin(camPos.Item3 / 180 * Math.PI);

                var ceiling2D = frame.ceiling2D;

                // A frame without ceiling points skips only this camera, not the whole layer.
                if(ceiling2D == null) continue;

                foreach(var point3d in ceiling2D)
                {
                    var px = camPos.Item1 + point3d.X * dcos - point3d.Y * dsin;
                    var py = camPos.Item2 + point3d.X * dsin + point3d.Y * dcos;
                    var (x, y) = wp.W2S(px, py);
                    sb.DrawEllipse(x-1, y-1, 2, 2, CycleGUI.Colors.Rgba(169, 169, 169, 255));
                }
            }
        }
    }

    static void DrawCeilingMap(WorkspacePainter wp, SoftwareBitmap sb)
    {
        var maps = Configuration.conf.positioning.OfType<CeilingMapSettings>();
        foreach(var ceilingMapSettings in maps)
        {
            if (!ceilingMapSettings.ui_show) continue;

            if (ceilingMapSettings.GetInstance() is CeilingMap ceilingMap)
            {
                var lineColor = CycleGUI.Colors.Rgba(0, 191, 255, 110);
                foreach(var pair in ceilingMap.validConnections.Dump())
                {
                    var template = pair.template;
                    var compared = pair.compared;
                    var (x1, y1) = wp.W2S((double)template.x, (double)template.y);
                    var (x2, y2) = wp.W2S((double)compared.x, (double)compared.y);
                    // A link is drawn only when at least one endpoint lies strictly inside the
                    // paint area.
                    if( (x1 > 0 && x1 < wp.paintW && y1 > 0 && y1 < wp.paintH) || (x2 > 0 && x2 < wp.paintW && y2 > 0 && y2 < wp.paintH) )
                    {
                        sb.DrawLine(x1, y1, x2, y2, lineColor);
                    }
                }

                foreach (var pair in ceilingMap.frames)
                {
                    var kf = pair.Value as CeilingKeyframe;

                    var (x, y) = wp.W2S((double)kf.x, (double)kf.y);
                    // The 50-pixel margin still lets keyframes just off-screen be processed, so
                    // parts of their point clouds can appear at the edges.
                    if (x < -50 || x > wp.paintW + 50 || y < -50 || y > wp.paintH + 50) continue;

                    // Point clouds are drawn only when zoomed in far enough. For example, scale
                    // 0.05 gives 50, which is above 30, so the cloud is drawn.
                    if(kf.pc2d != null && wp.scale * 1000 > 30)
                    {
                        var th = kf.th / 180d * Math.PI;
                        var ddx = Math.Cos(th);
                        var ddy = Math.Sin(th);
                        var clr = CycleGUI.Colors.Rgba(224, 255, 255, 140);
                        foreach (var p in kf.pc2d)
                        {
                            var mapX = kf.x + ddx * p.X - ddy * p.Y;
                            var mapY = kf.y + ddy * p.X + ddx * p.Y;
                            var (pX, pY) = wp.W2S(mapX, mapY);
                            // Pixels outside the bitmap are skipped one by one, because the margin
                            // above admits points that fall off-canvas.
                            if(pX >= 0 && pX < wp.paintW && pY >= 0 && pY < wp.paintH)
                                sb.SetPixel(pX, pY, clr);
                        }
                    }

                    // Gold marks keyframes with a labeled heading or position; cyan marks the
                    // rest.
                    var clrMark = kf.labeledTh || kf.labeledXY
                            ? CycleGUI.Colors.Rgba(255, 215, 0, 255)
                            : CycleGUI.Colors.Rgba(0, 255, 255, 255);

                    sb.DrawCircle(x, y, 5, clrMark, false);

                    var thRad = kf.th / 180d * Math.PI;
                    // Draws a 12-pixel heading tick. The sine term is subtracted, so th = 90 draws
                    // the tick toward smaller screen y.
                    sb.DrawLine(x, y, x + (int)Math.Round(Math.Cos(thRad) * 12), y - (int)Math.Round(Math.Sin(thRad) * 12), clrMark);
                }
            }
        }
    }
}
