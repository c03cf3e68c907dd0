/*
 * Tests the signed update flow against a stub server that serves a release folder to a scratch
 * program folder. The constructor gives both folders the same same.txt and a different RentaVo,
 * and puts added.txt only in the release, so the expected download is known. Publish starts the
 * server, which also writes the program's update settings, and a test that skips it sees the copy
 * as unconfigured. Installs go to a Versions folder under the data root, and DisposeAsync deletes
 * that folder as well as stopping the server.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using RentaVo.Core;
using RentaVo.Core.Updates;
using RentaVo.Stubs;
using static RentaVo.Tests.TestSupport;

namespace RentaVo.Tests;

public sealed class UpdateTests : IAsyncDisposable
{
    /// <summary>
    /// Used as the newer release; TheSameVersionIsUpToDate publishes CurrentVersion instead.
    /// </summary>
    private static readonly Version Newer = new(9, 0, 0, 0);
    private readonly string _program = Scratch("program");
    private readonly string _release = Scratch("release");
    private WebApplication? _server;

    public UpdateTests()
    {
        foreach (string folder in new[] { _program, _release })
        {
            File.WriteAllText(Path.Combine(folder, "RentaVo"), "program");
            File.WriteAllText(Path.Combine(folder, "same.txt"), "unchanged");
        }
        File.WriteAllText(Path.Combine(_release, "RentaVo"), "new program");
        File.WriteAllText(Path.Combine(_release, "added.txt"), "added");
    }

    public async ValueTask DisposeAsync()
    {
        if (_server != null) await _server.DisposeAsync();
        if (Directory.Exists(Path.Combine(Platform.DataRoot, "Versions"))) Directory.Delete(Path.Combine(Platform.DataRoot, "Versions"), true);
    }

    /// <summary>
    /// The key path sits in a new scratch folder on each call.
    /// </summary>
    private void Publish(Version version) =>
        _server = UpdateServer.Start(0, _release, Path.Combine(Scratch("key"), "key"), new[] { _program }, version);

    [Fact]
    public async Task ANewerReleaseIsCheckedAndPutTogetherBesideThisCopy()
    {
        Publish(Newer);
        UpdateCheck check = await UpdateService.CheckAsync(_program, CancellationToken.None);
        Assert.True(check.IsNewer);
        // The display form drops the fourth part of 9.0.0.0.
        Assert.Equal("9.0.0", check.Release.DisplayVersion);
        // RentaVo and added.txt differ; same.txt and update-config.json are already here.
        Assert.Equal((2, "new program".Length + "added".Length), (check.DownloadCount, check.DownloadBytes));

        // The release is put together beside the program rather than over it, with same.txt taken
        // from the existing copy. The returned folder then becomes the newer version to hand off
        // to.
        string folder = await UpdateService.InstallAsync(check.Release, _program, null, CancellationToken.None);
        Assert.Equal("new program", File.ReadAllText(Path.Combine(folder, "RentaVo")));
        Assert.Equal("unchanged", File.ReadAllText(Path.Combine(folder, "same.txt")));
        Assert.True(File.Exists(Path.Combine(folder, UpdateService.ManifestName)));
        Assert.Equal(folder, UpdateService.FindNewerInstalledVersion(_program));
    }

    [Fact]
    public async Task TheSameVersionIsUpToDate()
    {
        Publish(UpdateService.CurrentVersion);
        Assert.False((await UpdateService.CheckAsync(_program, CancellationToken.None)).IsNewer);
    }

    [Fact]
    public async Task AManifestChangedAfterSigningIsRefused()
    {
        Publish(Newer);
        // A single space appended after signing must fail the signature check in CheckAsync,
        // before any download starts.
        File.AppendAllText(Path.Combine(_release, UpdateService.ManifestName), " ");
        await Assert.ThrowsAsync<CryptographicException>(() => UpdateService.CheckAsync(_program, CancellationToken.None));
    }

    [Fact]
    public async Task AFileChangedAfterSigningIsRefusedAndNothingIsLeft()
    {
        Publish(Newer);
        UpdateCheck check = await UpdateService.CheckAsync(_program, CancellationToken.None);
        // The manifest still verifies but a file no longer matches it, so the install must throw
        // and leave no version folder behind.
        File.WriteAllText(Path.Combine(_release, "added.txt"), "tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.InstallAsync(check.Release, _program, null, CancellationToken.None));
        Assert.Empty(Directory.GetDirectories(Path.Combine(Platform.DataRoot, "Versions")));
        Assert.Null(UpdateService.FindNewerInstalledVersion(_program));
    }

    [Fact]
    public async Task ACopyWithoutUpdateSettingsSaysSo()
    {
        // Without Publish, the program folder has no update settings.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CheckAsync(_program, CancellationToken.None));
        Assert.Contains("no update settings", error.Message);
    }

    [Fact]
    public void AnIncompleteVersionFolderIsNotHandedOffTo()
    {
        string versions = Path.Combine(Platform.DataRoot, "Versions");
        foreach (string name in new[] { "9.0.0.0.partial", "8.0.0.0" })
            Directory.CreateDirectory(Path.Combine(versions, name));
        File.WriteAllText(Path.Combine(versions, "9.0.0.0.partial", "RentaVo"), "program");
        Assert.Null(UpdateService.FindNewerInstalledVersion(_program));
    }
}
