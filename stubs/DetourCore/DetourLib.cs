// Stand-in for DetourCore's DetourLib, written for this project from its callers (DetourLiteMain).
// Init is a working replacement: it reads the settings and the layout from detourlite.json in the
// working directory. StartAll is a plain stand-in for the engine's runtime: it only starts the
// layout's 2D lidars as file-fed devices (see Lidar2D); no positioning or odometry runs.
using DetourCore.CartDefinition.Lidar;
using FundamentalLib;

namespace DetourCore
{
    public static class DetourLib
    {
        public const string SettingsFile = "detourlite.json";

        public static void Init()
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), SettingsFile);
            if (File.Exists(path))
            {
                Configuration.conf = Configuration.FromJson(File.ReadAllText(path));
                Console.WriteLine($"> Settings read from {path}");
            }
            else
                Console.WriteLine($"> No {SettingsFile} in {Directory.GetCurrentDirectory()}, using empty settings");

            var conf = Configuration.conf;
            PicoHttpServer.Port = conf.httpPort;
            Console.WriteLine($"> Layout: {conf.layout.components.Count} components ({string.Join(", ", conf.layout.components.Select(c => c.GetType().Name + " " + c.name))}), " +
                              $"{conf.positioning.Count} positioning, {conf.odometries.Count} odometries, http port {conf.httpPort}");
        }

        public static void StartAll()
        {
            foreach (var lidar in Configuration.conf.layout.components.OfType<Lidar2D>())
                lidar.StartFileDevice();
        }
    }
}
namespace DetourCore.UI
{
    /// <summary>Plain stand-in for the engine's UI: there is none in DetourLite, so Start does nothing.</summary>
    public static class DetourUI
    {
        public static void Start() { }
    }
}
