/*
 * Exercises the live runtime over real loopback HTTP and a real bitmap. The first Get call forces
 * ServerPort, which picks a free port, gives it to PicoHttpServer and loads LiteAPI's handlers
 * once for the whole class. OneLidar replaces Configuration.conf with a single lidar whose latest
 * capture is a given scan. The tests read /getRawSensors and /getView as BinaryReader streams,
 * render the workspace drawer, and check that a throwing overlay leaves D.inst's monitor free.
 * Configuration.conf, DetourLiteMain.Painters and the server are static and shared, so each test
 * resets what it uses, and AssemblyInfo turns off parallel test runs.
 */
#pragma warning disable CA1416 // System.Drawing runs on Linux here through libgdiplus (System.Drawing.EnableUnixSupport)
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using DetourCore;
using DetourCore.CartDefinition.Lidar;
using DetourCore.Debug;
using FundamentalLib;
using Xunit;

namespace DetourLite.Tests;

/// <summary>
/// The live runtime's pieces: /getRawSensors and /getView served by LiteAPI on a running
/// PicoHttpServer, and the workspace drawer's snapshot.
/// </summary>
public class LiveRuntimeTests
{
    /// <summary>
    /// A TcpListener on port 0 gets a free port from the OS and is stopped again so the server can
    /// bind that port. Port is set before LoadLiteAPI because the listener is built with Port when
    /// the first GET handler is added. Lazy runs this once, on the first Get.
    /// </summary>
    private static readonly Lazy<int> ServerPort = new(() =>
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        PicoHttpServer.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        LiteAPI.LoadLiteAPI();
        return PicoHttpServer.Port;
    });

    /// <summary>
    /// Blocks on .Result. A non-success status makes GetByteArrayAsync throw, and .Result wraps
    /// that in an AggregateException, so a missing handler fails the test.
    /// </summary>
    private static byte[] Get(string path)
    {
        using var client = new HttpClient();
        return client.GetByteArrayAsync($"http://127.0.0.1:{ServerPort.Value}{path}").Result;
    }

    /// <summary>A configuration holding one Lidar2D at the cart centre whose latest scan is the given raw points.</summary>
    private static Lidar2DStat OneLidar(params (float th, float d)[] scan)
    {
        var lidar = new Lidar2D { name = "front" };
        // A fresh Configuration drops components left by earlier tests, so the lidar added next is
        // the only one served.
        Configuration.conf = new Configuration();
        Configuration.conf.layout.components.Add(lidar);
        var stat = (Lidar2DStat)lidar.status;
        // raw keeps the polar readings (th in degrees, d in mm). original holds the same points as
        // Cartesian x = d·cos th, y = d·sin th, so (90, 2000) becomes about (0, 2000).
        stat.lastCapture = new LidarFrame
        {
            raw = scan.Select(p => new RawLidar { th = p.th, d = p.d }).ToArray(),
            original = scan.Select(p => new System.Numerics.Vector2(
                (float)(Math.Cos(p.th / 180 * Math.PI) * p.d), (float)(Math.Sin(p.th / 180 * Math.PI) * p.d))).ToArray(),
        };
        stat.lidar_tick = 1;
        return stat;
    }

    [Fact]
    public void GetRawSensors_SendsLatestScanOnce()
    {
        // Scan (0°, 1000) and (90°, 2000), which the endpoint should return as the points (1000,
        // 0) and (0, 2000).
        OneLidar((0, 1000), (90, 2000));

        // The expected body is the lidar name as a length-prefixed BinaryWriter string, then a
        // point count, then x,y float pairs. Ending with position equal to length proves nothing
        // else follows.
        using var reader = new BinaryReader(new MemoryStream(Get("/getRawSensors")));
        Assert.Equal("front", reader.ReadString());
        Assert.Equal(2, reader.ReadInt32());
        Assert.Equal(1000, reader.ReadSingle(), 2);
        Assert.Equal(0, reader.ReadSingle(), 2);
        Assert.Equal(0, reader.ReadSingle(), 2);
        Assert.Equal(2000, reader.ReadSingle(), 2);
        Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

        // A second request with no new capture gets an empty body, so each scan is sent once.
        Assert.Empty(Get("/getRawSensors"));
    }

    [Fact]
    public void RemotePainter_LineBytesServedByGetView()
    {
        // Painters is static, so clearing it keeps painters made by other tests out of the
        // /getView bytes.
        DetourLiteMain.Painters.Clear();
        var painter = DetourLiteMain.CreatePainter("plugin");
        painter.drawLine(Color.Lime, 2, 0, 0, 3000, 1000);

        // The expected line record is opcode byte 1, the colour as an ARGB int32, then the five
        // float arguments of drawLine in call order.
        using var reader = new BinaryReader(new MemoryStream(Get("/getView")));
        Assert.Equal(1, reader.ReadByte());
        Assert.Equal(Color.Lime.ToArgb(), reader.ReadInt32());
        Assert.Equal(new[] { 2f, 0f, 0f, 3000f, 1000f }, Enumerable.Range(0, 5).Select(_ => reader.ReadSingle()).ToArray());
        Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

        // Once cleared, the painter contributes nothing, so the view body is empty.
        painter.clear();
        Assert.Empty(Get("/getView"));
    }

    [Fact]
    public void Drawer_ShowsScanAroundCartWithTitleAndFps()
    {
        // A point 1250 mm ahead and 1550 mm left of the cart lands, at scale 0.1, on pixel
        // (512 + 125, 512 - 155).
        OneLidar(((float)(Math.Atan2(1550, 1250) * 180 / Math.PI), (float)Math.Sqrt(1250 * 1250 + 1550 * 1550)));
        // Painters are cleared so that only the scan is drawn, and SetDrawer installs the drawer
        // that D.drawer calls below.
        DetourLiteMain.Painters.Clear();
        WorkspacePainter.SetDrawer();

        using var image = D.drawer("t", 0.1f);
        // The PNG is written to the temp folder and is not read back by the test.
        image.Save(Path.Combine(Path.GetTempPath(), "detourlite-drawer.png"));

        Assert.Equal((1024, 1024), (image.Width, image.Height));
        // The scan point is expected at (637, 357) in opaque gray 169,169,169.
        Assert.Equal(Color.FromArgb(255, 169, 169, 169), image.GetPixel(637, 357));
        // Title and FPS lines: white text in the top-left corner.
        var white = 0;
        // The test counts bright pixels in a 192×20 band rather than matching glyphs. More than
        // 150 of them means text was drawn, whatever the font.
        for (var y = 8; y < 28; y++)
            for (var x = 8; x < 200; x++)
                if (image.GetPixel(x, y) is { R: > 120, G: > 120, B: > 120 }) white++;
        Assert.True(white > 150, $"only {white} white text pixels");
    }

    [Fact]
    public void PaintWorkSpace_FailingOverlayReleasesTheMonitor()
    {
        // A configuration with no components leaves only the overlay to run.
        Configuration.conf = new Configuration();
        DetourLiteMain.Painters.Clear();
        ((RemotePainter)DetourLiteMain.CreatePainter("plugin")).ga.Add(_ => throw new InvalidOperationException("overlay"));
        using var bitmap = new Bitmap(256, 256);
        using var g = Graphics.FromImage(bitmap);

        // The overlay's exception must reach the caller of PaintWorkSpace.
        Assert.Throws<InvalidOperationException>(() => new WorkspacePainter().PaintWorkSpace(g, 256, 256));

        var free = false;
        // The check runs on a second thread because Monitor is reentrant, and the test thread
        // could re-enter a lock it still held. TryEnter waits up to 1 s.
        var other = new Thread(() => { free = Monitor.TryEnter(D.inst, 1000); if (free) Monitor.Exit(D.inst); });
        other.Start();
        other.Join();
        // If the paint left the lock held on this thread, it is released so that later tests do
        // not block on it.
        if (Monitor.IsEntered(D.inst)) Monitor.Exit(D.inst);
        Assert.True(free, "a paint whose overlay threw still holds D.inst");
    }
}
