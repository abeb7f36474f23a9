// Stand-in for FundamentalLib's exception formatting, written for this project from its callers
// (DetourLiteMain, PicoHttpServer): type, message and stack of an exception and of each inner one.
using System.Text;

namespace FundamentalLib
{
    public static class ExceptionFormat
    {
        public static string FormatEx(this Exception ex)
        {
            var sb = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e != ex) sb.AppendLine("--- inner exception:");
                sb.AppendLine($"{e.GetType().FullName}: {e.Message}");
                if (e.StackTrace != null) sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }
    }
}
