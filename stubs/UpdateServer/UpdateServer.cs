// STAND-IN for RentaVo's release server, which can't be reached here. It publishes a built program
// folder as a release: release-manifest.json (version, and each file's path, size and SHA-256),
// signed with an RSA key of its own into release-manifest.json.sig, and serves the folder on
// 127.0.0.1. It writes the matching update-config.json into the release and into each program
// folder that it is given.
// Usage: dotnet run --project stubs/UpdateServer -- PORT RELEASE-FOLDER KEY-FILE [PROGRAM-FOLDER ...]
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace RentaVo.Stubs;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: UpdateServer PORT RELEASE-FOLDER KEY-FILE [PROGRAM-FOLDER ...]");
            Environment.Exit(2);
        }
        WebApplication app = Start(int.Parse(args[0]), args[1], args[2], args.Skip(3));
        Console.WriteLine("Release server stand-in on " + app.Urls.First() + ", serving " + Path.GetFullPath(args[1]));
        app.WaitForShutdown();
    }

    /// <summary>
    /// Port 0 takes a free port. The version is that of the release's RentaVo.dll unless given.
    /// The key file is made on first use and kept, so configured folders stay valid.
    /// </summary>
    public static WebApplication Start(int port, string release, string keyFile, IEnumerable<string> programFolders, Version? version = null)
    {
        release = Path.GetFullPath(release);
        using RSA key = RSA.Create(2048);
        if (File.Exists(keyFile)) key.ImportRSAPrivateKey(File.ReadAllBytes(keyFile), out _);
        else File.WriteAllBytes(keyFile, key.ExportRSAPrivateKey());

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(release), ServeUnknownFileTypes = true });
        app.StartAsync().GetAwaiter().GetResult();

        string settings = JsonSerializer.Serialize(new
        {
            manifestUrl = app.Urls.First() + "/release-manifest.json",
            publicKeyModulus = Convert.ToBase64String(key.ExportParameters(false).Modulus!)
        });
        foreach (string folder in programFolders.Append(release))
            File.WriteAllText(Path.Combine(folder, "update-config.json"), settings);

        version ??= AssemblyName.GetAssemblyName(Path.Combine(release, "RentaVo.dll")).Version!;
        var files = Directory.EnumerateFiles(release, "*", SearchOption.AllDirectories)
            .Where(path => !Path.GetFileName(path).StartsWith("release-manifest.json", StringComparison.Ordinal))
            .Select(path => new
            {
                path = Path.GetRelativePath(release, path).Replace('\\', '/'),
                size = new FileInfo(path).Length,
                sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))),
                executable = !OperatingSystem.IsWindows() && File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute)
            }).ToList();
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new { version = version.ToString(), files });
        File.WriteAllBytes(Path.Combine(release, "release-manifest.json"), manifest);
        File.WriteAllBytes(Path.Combine(release, "release-manifest.json.sig"), key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return app;
    }
}
