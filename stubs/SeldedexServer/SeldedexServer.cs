// STAND-IN for the Seldedex site, which can't be reached here, and a sign-in service that is not
// rebuilt: it listens on 127.0.0.1 only, knows the accounts given at its start, hands out sessions
// (kept in memory, so a restart forgets them), answers the session check, and keeps each upload
// (the file as received, and its details) in a folder under a new id.
// Usage: dotnet run --project stubs/SeldedexServer -- PORT UPLOAD-FOLDER NAME:PASSWORD [NAME:PASSWORD ...]
using System.Collections.Concurrent;
using System.Text.Json;

namespace RentaVo.Stubs;

public static class SeldedexServer
{
    public static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: SeldedexServer PORT UPLOAD-FOLDER NAME:PASSWORD [NAME:PASSWORD ...]");
            Environment.Exit(2);
        }
        var accounts = args.Skip(2).Select(pair => pair.Split(':', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        WebApplication app = Start(int.Parse(args[0]), args[1], accounts);
        Console.WriteLine("Seldedex stand-in on " + app.Urls.First() + ", uploads in " + Path.GetFullPath(args[1]));
        app.WaitForShutdown();
    }

    /// <summary>Port 0 takes a free port; the app's Urls name it.</summary>
    public static WebApplication Start(int port, string uploads, IReadOnlyDictionary<string, string> accounts)
    {
        var sessions = new ConcurrentDictionary<string, string>();
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();

        string? User(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && sessions.TryGetValue(header[7..], out string? name) ? name : null;
        }

        app.MapPost("/api/login", async (HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            string name = form["username"].ToString();
            if (!accounts.TryGetValue(name, out string? password) || password != form["password"].ToString())
                return Results.Unauthorized();
            string session = Guid.NewGuid().ToString("N");
            sessions[session] = name;
            return Results.Json(new { session, username = name });
        });
        app.MapGet("/api/session", (HttpRequest request) =>
            User(request) is string name ? Results.Json(new { username = name }) : Results.Unauthorized());
        app.MapPost("/api/upload", async (HttpRequest request) =>
        {
            if (User(request) is not string name) return Results.Unauthorized();
            string id = Guid.NewGuid().ToString("N")[..11];
            string folder = Path.Combine(uploads, id);
            Directory.CreateDirectory(folder);
            await using (FileStream video = File.Create(Path.Combine(folder, "video")))
                await request.Body.CopyToAsync(video);
            var details = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
            details["user"] = name;
            await File.WriteAllTextAsync(Path.Combine(folder, "details.json"), JsonSerializer.Serialize(details));
            return Results.Json(new { id });
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
