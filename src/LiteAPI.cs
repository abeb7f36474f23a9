/*
 * Registers two HTTP GET handlers on the shared PicoHttpServer, each serialising live state into a
 * fixed 512 KiB static buffer and returning only the written prefix as a new array. One converts
 * each 2D lidar's latest raw capture from polar to Cartesian points and writes it only when its
 * tick differs from the last sent tick. The other concatenates every painter's queued byte chunks.
 */
using DetourCore.CartDefinition.Lidar;
using System;
using System.IO;
using System.Linq;
using System.Numerics;

namespace DetourLite
{
    public class LiteAPI
    {
        /// <summary>
        /// A MemoryStream over a supplied array cannot grow, so output beyond 512 KiB makes the
        /// write throw NotSupportedException.
        /// </summary>
        public static byte[] actionCache = new byte[1024 * 512];

        public static byte[] rawsensorCache = new byte[1024 * 512];

        public static void LoadLiteAPI()
        {
            FundamentalLib.PicoHttpServer.AddGetHandler<byte[]>("/getRawSensors", () =>
            {
                var tail = 0;
                using (var ms=new MemoryStream(rawsensorCache))
                using (var writer=new BinaryWriter(ms))
                {
                    foreach(var c in DetourCore.Configuration.conf.layout.components.Where(p=>p is DetourCore.CartDefinition.Lidar.Lidar2D))
                    {
                        var l=(Lidar2DStat)(c as Lidar2D).status;
                        // Comparing against last_sent_tick2 makes each capture go out once, so a
                        // request with no new captures returns an empty array.
                        if (l.last_sent_tick2 != l.lidar_tick && l.lastCapture!=null)
                        {
                            // Angles are in degrees: th=90 and d=2 give X≈0 and Y=2.
                            var rawpoints = l.lastCapture.raw
                                .Select(p => new Vector2()
                                    {
                                        X = (float)(Math.Cos(p.th / 180f * Math.PI) * p.d),
                                        Y = (float)(Math.Sin(p.th / 180f * Math.PI) * p.d)
                                    })
                                .ToArray();

                            // Each record is a length-prefixed name string, the point count as an
                            // int, then X,Y float pairs.
                            writer.Write(c.name);
                            writer.Write(rawpoints.Length);
                            for(var z=0;z< rawpoints.Length; z++)
                            {
                                writer.Write(rawpoints[z].X);
                                writer.Write(rawpoints[z].Y);
                            }
                            l.last_sent_tick2 = l.lidar_tick;
                        }
                    }
                    tail = (int)ms.Position;
                }
                // Only tail bytes are copied, because the buffer still holds older bytes past the
                // current write position.
                return rawsensorCache.Take(tail).ToArray();
            });

            FundamentalLib.PicoHttpServer.AddGetHandler<byte[]>("/getView", () =>
            {
                var tail = 0;
                using (var ms = new MemoryStream(actionCache))
                using (var writer = new BinaryWriter(ms))
                {
                    foreach (var p in DetourLiteMain.Painters.ToArray())
                    {
                        foreach (var data in p.Value.actions)
                            writer.Write(data);
                    }
                    tail = (int)ms.Position;
                }
                return actionCache.Take(tail).ToArray();
            });
        }
    }
}
