using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace DetourLite
{
  public static class WinUiLoader
  {

    public const string AssemblyFile = "DetourWinUI.dll";    // file name of the WinUI helper assembly
    public const string HostType     = "DetourWinUI.WinUiHost";
    public  static   bool Loaded    { get; private set; }   // was loaded
    public  static   string Status { get; private set; } = "not attempted";

    private static bool resolverHooked;

    // Resolve desktop assemblies from the installed Microsoft.WindowsDesktop.App
    // bundle that matches the major version of the process runtime.
    private static void HookWindowsDesktopResolver()
    {
      // The flag is set before any checks, so a missing runtime is not searched for again and the
      // handler is attached at most once per process.
      if (resolverHooked) return;
      resolverHooked = true;

      var runtimeDir = Path.GetDirectoryName(typeof(object).Assembly.Location);
      if (string.IsNullOrEmpty(runtimeDir)) return;
      // Two levels up from the core runtime folder, e.g. <root>/shared/Microsoft.NETCore.App/8.0.4
      // gives <root>/shared.
      var dotnetRoot = Path.GetDirectoryName(Path.GetDirectoryName(runtimeDir) ?? "");
      var desktopRoot = Path.Combine(dotnetRoot ?? "", "Microsoft.WindowsDesktop.App");
      if (!Directory.Exists(desktopRoot))
      {
        Console.WriteLine($"WinUI: no WindowsDesktop runtime at {desktopRoot}");
        return;
      }

      // Highest installed version in the same major as the process runtime.
      // If you removed 10.0.x and kept 10.1.x, this picks 10.1.x — no pinning.
      var major = Environment.Version.Major;
      // Versions are compared as Version rather than as text, so 8.0.10 wins over 8.0.9. Folder
      // names that do not parse are skipped.
      var dir = Directory.GetDirectories(desktopRoot)
        .Select(p => new { p, name = Path.GetFileName(p) })
        .Where(x => Version.TryParse(x.name, out var v) && v.Major == major)
        .OrderByDescending(x => Version.Parse(x.name)) // safe after Version.TryParse filter
        .Select(x => x.p)
        .FirstOrDefault();
      if (dir == null)
      {
        Console.WriteLine($"WinUI: no WindowsDesktop v{major}.x under {desktopRoot}");
        return;
      }

      Console.WriteLine($"WinUI: resolving desktop assemblies from {dir}");

      // Last-chance resolver on the default context: load the requested
      // assembly from $dir when it exists there.
      AssemblyLoadContext.Default.Resolving += (ctx, name) =>
      {
        // Only the simple name is matched. The requested version and culture are ignored.
        var candidate = Path.Combine(dir, name.Name + ".dll");
        if (!File.Exists(candidate)) return null;
        return ctx.LoadFromAssemblyPath(candidate);
      };
    }

    public static void TryStart()
    {
      if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        Status = "skipped: not windows";
        Console.WriteLine($"WinUI: {Status}");
        return;
      }

      try
      {
        var path = Path.Combine(AppContext.BaseDirectory, AssemblyFile);
        if (!File.Exists(path))   // the assembly is not in this bundle
        {
          Status = "skipped: DetourWinUI.dll not found";
          Console.WriteLine($"WinUI: {Status}");
          return;
        }

        // Hook the resolver before the assembly is loaded.
        HookWindowsDesktopResolver();

        var asm = Assembly.LoadFrom(path);       // runtime load: no hard dep from DetourCore/DetourLite
        var t = asm.GetType(HostType);
        if (t == null)
        {
          Status = $"failed: {HostType} missing";
          Console.WriteLine($"WinUI: {Status}");
          return;
        }

        // Probe first, then Start.
        var probe = t.GetMethod("Probe", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null) as string;
        t.GetMethod("Start", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
        Loaded = true;
        Status = $"loaded: {probe}";
        Console.WriteLine($"WinUI: {Status}");
      }
      catch(Exception ex)
      {
        // Exceptions thrown inside Probe or Start arrive wrapped in TargetInvocationException, so
        // that type name is recorded here.
        Status = $"failed: {ex.GetType().Name}: {ex.Message}";
        Console.WriteLine($"WinUI: {Status}");
      }
    }
  }
}
