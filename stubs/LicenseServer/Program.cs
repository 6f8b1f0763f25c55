// Stand-in for the LannoLio licence server. It refuses every request: it makes no licence, key or
// gate, and no argument or setting changes that.
using System.Net;
using System.Text;

namespace LannoLio.Stubs;

internal static class Program
{
    private static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5071/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"Licence server stand-in: refusing every request at {prefix}");

        // One body binds both as a status (Kind None) and as an update check (neither ok nor entitled).
        var body = Encoding.UTF8.GetBytes("""{"kind":"None","ok":false,"entitled":false,"message":"The license server refused the request."}""");
        while (true)
        {
            var context = listener.GetContext();
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath}: refused");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }
}
