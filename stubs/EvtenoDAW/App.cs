// Stand-in for the Evteno DAW app: only the local quit API that Setup.cs calls.
using System.Net;

internal static class App
{
    private static void Main(string[] args)
    {
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:5370/");
        l.Start();
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            bool quit = c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/api/quit" && c.Request.Headers["X-Evteno"] == "1";
            c.Response.StatusCode = quit ? 200 : 404;
            c.Response.Close();
            if (quit) break;
        }
        l.Stop();
    }
}
