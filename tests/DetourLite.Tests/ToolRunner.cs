using System.Text;

namespace DetourLite.Tests;

/// <summary>
/// Runs a tool's own entry point with the console captured. Tools write to Console and set
/// Environment.ExitCode, so the tests that use this run one at a time.
/// </summary>
internal static class ToolRunner
{
    private static readonly object Gate = new();

    public static (int exitCode, string output) Run(Action<string[]> entry, params string[] args)
    {
        lock (Gate)
        {
            var oldOut = Console.Out;
            var sb = new StringBuilder();
            var writer = new StringWriter(sb);
            Console.SetOut(writer);
            Environment.ExitCode = 0;
            try
            {
                entry(args);
            }
            finally
            {
                writer.Flush();
                Console.SetOut(oldOut);
            }
            return (Environment.ExitCode, sb.ToString());
        }
    }
}
