// Stand-in for FundamentalLib's PicoHttpServer, written for this project from its callers
// (LiteAPI): GET handlers served by the framework's HttpListener on loopback. The port is Port,
// which DetourLib.Init sets from the settings before the first handler is added. Requests are
// served one at a time on the server's own thread, because the handlers reuse shared buffers.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace FundamentalLib
{
    public static class PicoHttpServer
    {
        public static int Port = 4321;

        private static readonly ConcurrentDictionary<string, Func<object>> handlers = new();
        private static HttpListener listener;

        /// <summary>
        /// Serves GET path with handler's result: byte[] as the bytes themselves, a string as
        /// UTF-8 text, anything else as JSON. The first handler starts the server; adding a path
        /// again replaces its handler.
        /// </summary>
        public static void AddGetHandler<T>(string path, Func<T> handler)
        {
            handlers[path] = () => handler();
            lock (handlers)
            {
                if (listener != null) return;
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                listener.Start();
                new Thread(Serve) { IsBackground = true, Name = "PicoHttpServer" }.Start();
                Console.WriteLine($"PicoHttpServer: listening on http://127.0.0.1:{Port}/");
            }
        }

        private static void Serve()
        {
            while (true)
            {
                var ctx = listener.GetContext();
                var resp = ctx.Response;
                try
                {
                    byte[] body;
                    if (ctx.Request.HttpMethod != "GET" || !handlers.TryGetValue(ctx.Request.Url.AbsolutePath, out var h))
                    {
                        resp.StatusCode = ctx.Request.HttpMethod != "GET" ? 405 : 404;
                        body = Encoding.UTF8.GetBytes($"no GET handler for {ctx.Request.Url.AbsolutePath}");
                        resp.ContentType = "text/plain; charset=utf-8";
                    }
                    else
                    {
                        var result = h();
                        switch (result)
                        {
                            case byte[] bytes:
                                body = bytes;
                                resp.ContentType = "application/octet-stream";
                                break;
                            case string s:
                                body = Encoding.UTF8.GetBytes(s);
                                resp.ContentType = "text/plain; charset=utf-8";
                                break;
                            default:
                                body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
                                resp.ContentType = "application/json";
                                break;
                        }
                    }
                    resp.ContentLength64 = body.Length;
                    resp.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception ex)
                {
                    try
                    {
                        resp.StatusCode = 500;
                        var msg = Encoding.UTF8.GetBytes(ex.FormatEx());
                        resp.OutputStream.Write(msg, 0, msg.Length);
                    }
                    catch { }
                }
                finally
                {
                    try { resp.Close(); } catch { }
                }
            }
        }
    }
}
