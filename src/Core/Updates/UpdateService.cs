using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using RentaVo.Core.Features;

namespace RentaVo.Core.Updates;

public sealed record UpdateProgress(long BytesDone, long BytesTotal);

public sealed record ReleaseFile(string Path, long Size, string Sha256, bool Executable);

/// <summary>A published release: its signed manifest and the files that it lists.</summary>
public sealed class Release
{
    internal Release(Version version, IReadOnlyList<ReleaseFile> files, byte[] manifest, Uri address)
    {
        Version = version;
        Files = files;
        Manifest = manifest;
        Address = address;
    }

    public Version Version { get; }
    public string DisplayVersion => Version.ToString(3);
    public IReadOnlyList<ReleaseFile> Files { get; }
    internal byte[] Manifest { get; }
    internal Uri Address { get; }
}

public sealed record UpdateCheck(bool IsNewer, Release Release, int DownloadCount, long DownloadBytes);

/// <summary>The feature is offered only with a release of another version.</summary>
public sealed class FeatureNeedsUpdateException : Exception
{
    public FeatureNeedsUpdateException() : base("The published release is another version of RentaVo.") { }
}

/// <summary>
/// Updates and features from the release server named in update-config.json. The release's
/// manifest lists each file's path, size and SHA-256 and is signed with RSA; a manifest whose
/// signature fails, or a file whose hash differs, is refused. A new version is put together in a
/// folder of its own under the data folder, which gets its final name only when it is complete.
/// </summary>
public static class UpdateService
{
    public const string ManifestName = "release-manifest.json";
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static Version CurrentVersion => Normalize(typeof(UpdateService).Assembly.GetName().Version!);

    private static string VersionsFolder => Path.Combine(Platform.DataRoot, "Versions");

    public static async Task<UpdateCheck> CheckAsync(string root, CancellationToken token)
    {
        Release release = await LoadReleaseAsync(root, token).ConfigureAwait(false);
        List<ReleaseFile> needed = Wanted(release, root).Where(file => !Matches(Path.Combine(root, file.Path), file)).ToList();
        return new UpdateCheck(release.Version > CurrentVersion, release, needed.Count, needed.Sum(file => file.Size));
    }

    /// <summary>Puts the release together beside this copy and returns its folder.</summary>
    public static async Task<string> InstallAsync(Release release, string root, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        string folder = Path.Combine(VersionsFolder, release.Version.ToString());
        string partial = folder + ".partial";
        if (Directory.Exists(partial)) Directory.Delete(partial, true);
        try
        {
            List<ReleaseFile> files = Wanted(release, root).ToList();
            HashSet<ReleaseFile> unchanged = files.Where(file => Matches(Path.Combine(root, file.Path), file)).ToHashSet();
            long total = files.Except(unchanged).Sum(file => file.Size), done = 0;
            foreach (ReleaseFile file in files)
            {
                string target = Path.Combine(partial, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (unchanged.Contains(file))
                    File.Copy(Path.Combine(root, file.Path), target);
                else
                    await DownloadAsync(release, file, target, count => progress?.Report(new UpdateProgress(done += count, total)), token).ConfigureAwait(false);
            }
            progress?.Report(new UpdateProgress(0, 0));
            File.WriteAllBytes(Path.Combine(partial, ManifestName), release.Manifest);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.Move(partial, folder);
            return folder;
        }
        catch
        {
            try { Directory.Delete(partial, true); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>The newest complete version folder that is newer than this copy, or null.</summary>
    public static string? FindNewerInstalledVersion(string root)
    {
        if (!Directory.Exists(VersionsFolder)) return null;
        return Directory.GetDirectories(VersionsFolder)
            .Select(folder => (folder, version: Version.TryParse(Path.GetFileName(folder), out Version? version) ? Normalize(version) : null))
            .Where(item => item.version > CurrentVersion && File.Exists(ProgramIn(item.folder)))
            .OrderByDescending(item => item.version)
            .Select(item => item.folder)
            .FirstOrDefault();
    }

    /// <summary>Starts the program in the folder; the first copy's folder stays in RENTAVO_ORIGIN.</summary>
    public static void Launch(string folder, params string[] arguments)
    {
        var start = new ProcessStartInfo(ProgramIn(folder)) { UseShellExecute = false, WorkingDirectory = folder };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RENTAVO_ORIGIN")))
            start.Environment["RENTAVO_ORIGIN"] = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        using (Process.Start(start)) { }
    }

    /// <summary>Downloads the feature's files from the release of this same version into its folder.</summary>
    public static async Task AddFeatureAsync(Feature feature, string root, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        Release release = await LoadReleaseAsync(root, token).ConfigureAwait(false);
        if (release.Version != CurrentVersion) throw new FeatureNeedsUpdateException();
        List<ReleaseFile> files = release.Files.Where(file => feature.Contains(file.Path)).ToList();
        if (files.Count == 0) throw new InvalidOperationException("The release has no files for " + feature.Name + ".");
        string partial = Path.Combine(root, "features", "." + feature.Id + ".partial");
        if (Directory.Exists(partial)) Directory.Delete(partial, true);
        try
        {
            long total = files.Sum(file => file.Size), done = 0;
            foreach (ReleaseFile file in files)
            {
                string target = Path.Combine(partial, file.Path[(feature.Folder.TrimEnd('/').Length + 1)..]);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await DownloadAsync(release, file, target, count => progress?.Report(new UpdateProgress(done += count, total)), token).ConfigureAwait(false);
            }
            RemoveFeature(feature, root);
            Directory.Move(partial, FolderOf(feature, root));
            File.WriteAllBytes(Path.Combine(root, ManifestName), release.Manifest);
        }
        catch
        {
            try { Directory.Delete(partial, true); } catch (IOException) { }
            throw;
        }
    }

    public static void RemoveFeature(Feature feature, string root)
    {
        string folder = FolderOf(feature, root);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>Downloads this version's RentaVo.exe from its release.</summary>
    public static async Task DownloadCurrentPackageAsync(string root, string destination, CancellationToken token)
    {
        Release release = await LoadReleaseAsync(root, token).ConfigureAwait(false);
        ReleaseFile package = release.Files.FirstOrDefault(file => file.Path == "RentaVo.exe" && release.Version == CurrentVersion)
            ?? throw new InvalidOperationException("The update server does not offer RentaVo " + CurrentVersion.ToString(3) + ". Choose Check for Updates.");
        await DownloadAsync(release, package, destination, _ => { }, token).ConfigureAwait(false);
    }

    private static async Task<Release> LoadReleaseAsync(string root, CancellationToken token)
    {
        string path = Path.Combine(root, "update-config.json");
        JObject? settings = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        string? manifestUrl = (string?)settings?["manifestUrl"], modulus = (string?)settings?["publicKeyModulus"];
        if (string.IsNullOrEmpty(manifestUrl) || string.IsNullOrEmpty(modulus))
            throw new InvalidOperationException("This copy of RentaVo has no update settings, so it cannot check for updates.");

        var address = new Uri(manifestUrl);
        byte[] manifest = await Http.GetByteArrayAsync(address, token).ConfigureAwait(false);
        byte[] signature = await Http.GetByteArrayAsync(new Uri(address + ".sig"), token).ConfigureAwait(false);
        using RSA rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = new byte[] { 1, 0, 1 } });
        if (!rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("The release manifest's signature does not match the update settings.");

        JObject document = JObject.Parse(System.Text.Encoding.UTF8.GetString(manifest));
        var files = (document["files"] as JArray ?? new JArray()).Select(file => new ReleaseFile(
            (string)file["path"]!, (long)file["size"]!, (string)file["sha256"]!, (bool?)file["executable"] ?? false)).ToList();
        return new Release(Normalize(Version.Parse((string)document["version"]!)), files, manifest, address);
    }

    /// <summary>The release's files less those of features that are turned off or not for this platform.</summary>
    private static IEnumerable<ReleaseFile> Wanted(Release release, string root)
    {
        IReadOnlyList<Feature> features = FeatureCatalog.Load(root).Features;
        IDictionary<string, bool> choices = FeatureChoices.Load();
        return release.Files.Where(file => !features.Any(feature => feature.Contains(file.Path)
            && (!feature.IsAvailableHere || !FeatureChoices.IsEnabled(feature, choices))));
    }

    private static async Task DownloadAsync(Release release, ReleaseFile file, string target, Action<long> progress, CancellationToken token)
    {
        var address = new Uri(release.Address, string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString)));
        using HttpResponseMessage response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        await using (FileStream output = File.Create(target))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                progress(read);
            }
        }
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(file.Path + " did not match its hash in the release manifest.");
        if (file.Executable && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    private static bool Matches(string path, ReleaseFile file)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string FolderOf(Feature feature, string root) => Path.Combine(root, feature.Folder.Replace('/', Path.DirectorySeparatorChar));

    private static string ProgramIn(string folder) => Path.Combine(folder, Platform.IsWindows ? "RentaVo.exe" : "RentaVo");

    private static Version Normalize(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
}
