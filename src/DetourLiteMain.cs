/*
 * Starts the DetourLite process. It finds *Plugin.dll assemblies under ./plugins and records each
 * parameterless static void Main found on a public type named Plugin. It then initialises
 * DetourLib, preloads the OpenCV native library on Linux, and only afterwards runs the plugin
 * entries. Next it installs a crash handler, routes painter creation to RemotePainter instances
 * kept in the shared Painters table, and starts the UI, the WinUI loader, all DetourLib components
 * and the Lite API. Painting setup runs last, and a failure there is only logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using CycleGUI;
using DetourCore;
using DetourCore.CartDefinition;
using DetourCore.Debug;
using DetourCore.Types;
using DetourCore.UI;
using DetourDance;
using FundamentalLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DetourLite
{
    public class DetourLiteMain
    {
        /// <summary>
        /// Keyed by painter name; a repeated name replaces the earlier painter.
        /// </summary>
        public static Dictionary<string, RemotePainter> Painters = new Dictionary<string, RemotePainter>();

        /// <summary>
        /// Installed as D.inst.createPainter, so painters requested later are remote and registered
        /// under the dictionary lock.
        /// </summary>
        public static MapPainter CreatePainter(string name)
        {
            RemotePainter painter = new RemotePainter(name);
            lock (Painters)
            {
                Painters[name] = painter;
            }
            return painter;
        }

        public static void Main(string[] args)
        {
            Console.WriteLine($"> DetourLite Starting");
            string currDir = Directory.GetCurrentDirectory();

            List<ValueTuple<MethodInfo, string>> pluginMain = new List<ValueTuple<MethodInfo, string>>();
            string pluginsDir = Path.Combine(currDir, "plugins");
            if (Directory.Exists(pluginsDir))
            {
                // Subfolders are searched too, and only names ending in Plugin.dll load.
                string[] dlls = Directory.GetFiles(pluginsDir, "*Plugin.dll", SearchOption.AllDirectories);
                Console.WriteLine("DetourLite plugins: " + string.Join(", ", dlls));
                foreach (var dll in dlls)
                {
                    Assembly pluginAssembly = Assembly.LoadFrom(dll);
                    Console.WriteLine("Loaded "+pluginAssembly.FullName+" from "+dll);
                    // GetExportedTypes lists only public types, so Plugin must be public, though
                    // its Main may be non-public.
                    Type? pluginMainClass = pluginAssembly.GetExportedTypes().FirstOrDefault(p => p.Name == "Plugin");
                    if (pluginMainClass!=null)
                    {
                        MethodInfo? pluginMainEntry = pluginMainClass.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                            .FirstOrDefault(m => m.Name == "Main" && m.ReturnType == typeof(void) && m.GetParameters().Length == 0);
                        if (pluginMainEntry != null)
                        {
                            pluginMain.Add((pluginMainEntry,dll));
                            Console.WriteLine($"Static void Main() method found");
                        }
                        else
                        {
                            Console.WriteLine($"Static void Main() method not found in class Plugin.");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Class 'Plugin' not found in the assembly "+pluginAssembly.FullName+", skip initialization");
                    }
                }
            }
            else
            {
                Console.WriteLine($"The plugins folder does not exist at path: {pluginsDir}");
            }
            
            DetourLib.Init();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // try not throw DLL load exception
                Console.WriteLine("> Running on linux core, preload library....");
                NativeLibrary.Load("libOpenCvSharpExtern",Assembly.GetCallingAssembly(),DllImportSearchPath.AssemblyDirectory);
            }

            // Plugin entries run after DetourLib.Init and the Linux preload but before painters
            // and components start; an exception inside one propagates out of Main wrapped in
            // TargetInvocationException.
            foreach (var main in pluginMain)
            {
                Console.WriteLine(">> Invoke "+main.Item2+".Main()...");
                main.Item1.Invoke(null, null);
            }
        

            // Holding CartLocation.sync while printing and waiting for a key blocks any other
            // thread taking that lock until a key is pressed.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                lock (CartLocation.sync)
                {
                    Console.WriteLine(((Exception) e.ExceptionObject).FormatEx());
                    Console.ReadKey();
                }
            };
            
            D.inst.createPainter = CreatePainter;
            // Painters registered before the hook are replaced by remote ones under the same keys;
            // ToArray snapshots the keys before the loop writes into the dictionary.
            foreach (var key in D.inst.painters.Keys.ToArray())
            {
                D.inst.painters[key] = Painters[key] = new RemotePainter(key);
            }

            string evn = JsonConvert.SerializeObject("", Formatting.Indented);
            DetourCore.UI.DetourUI.Start();
            WinUiLoader.TryStart();
            DetourLib.StartAll();
            LiteAPI.LoadLiteAPI();
            // An exception from painting setup is logged and Main returns normally instead of
            // failing.
            try
            {
                WorkspacePainter.SetDrawer();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Should install libGDIplus to allow painting!: ex="+ex.FormatEx());
                Console.WriteLine(evn);
            }
            
        }
    }
}
