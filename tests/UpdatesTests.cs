using System.Security.Cryptography;
using CustomQuickChats.Updates;

namespace CustomQuickChats.Tests;

public sealed class UpdatesTests : IClassFixture<ServiceStubFixture>
{
    private readonly ServiceStubFixture _stub;

    public UpdatesTests(ServiceStubFixture stub) => _stub = stub;

    private AppUpdateService CreateService(string currentVersion, string? baseUrl = null)
    {
        var settings = _stub.CreateSettings();
        settings.ServiceBaseUrl = baseUrl ?? settings.ServiceBaseUrl;
        return new AppUpdateService(() => settings, () => { }, currentVersionLabel: currentVersion);
    }

    [Theory]
    [InlineData("1.4.0", true)]
    [InlineData("1.5.0", false)]
    public async Task CheckFindsAnUpdateOnlyWhenTheStableReleaseIsNewer(string current, bool expected)
    {
        // The fixture is shared, so each test writes its own releases.json over the previous one.
        _stub.WriteReleases(("1.5.0", "stable"));

        var result = await CreateService(current).CheckForUpdatesAsync();

        Assert.True(result.IsReachable);
        Assert.Equal(expected, result.IsUpdateAvailable);
        // The release is returned even when it is not newer than the current version.
        Assert.Equal("1.5.0", result.Release!.Version);
        Assert.StartsWith(_stub.BaseUrl + "downloads/", result.Release.DownloadUrl);
    }

    [Fact]
    public async Task CheckWithoutAServerIsUnreachableWithAMessage()
    {
        var service = CreateService("1.4.0", $"http://127.0.0.1:{ServiceStubFixture.GetFreePort()}/");

        var result = await service.CheckForUpdatesAsync();

        Assert.False(result.IsReachable);
        Assert.False(result.IsUpdateAvailable);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
    }

    [Theory]
    [InlineData("1.5.0-beta.1", "1.6.0-beta.1", "1.6.0-beta.1")]
    [InlineData("1.5.0-beta.1", "1.5.0-beta.3", "1.5.0")]
    [InlineData("1.4.0", "1.6.0-beta.1", "1.5.0")]
    public async Task BetaChannelTakesTheNewerOfBetaAndStable(string current, string beta, string expected)
    {
        _stub.WriteReleases(("1.5.0", "stable"), (beta, "beta"));

        var result = await CreateService(current).CheckForUpdatesAsync();

        Assert.Equal(expected, result.Release!.Version);
        Assert.Equal("1.5.0", result.StableRelease!.Version);
        Assert.True(result.IsUpdateAvailable);
    }

    [Fact]
    public async Task DownloadReportsProgressAndKeepsOnlyAVerifiedInstaller()
    {
        _stub.WriteReleases(("1.5.0", "stable"));
        var service = CreateService("1.4.0");
        var release = (await service.CheckForUpdatesAsync()).Release!;
        var progress = new ListProgress();

        var path = await service.DownloadInstallerAsync(release, progress, CancellationToken.None);
        try
        {
            // The downloaded file's SHA-256 must equal the published hash; the comparison ignores
            // hex case.
            Assert.Equal(release.InstallerSha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), ignoreCase: true);
            Assert.True(progress.Values.Count > 2);
            Assert.Equal(100, progress.Values[^1]);
        }
        finally
        {
            File.Delete(path);
        }

        // A unique version makes the temp-file search below match only this attempt. A hash that
        // differs from the installer's must raise InvalidDataException.
        release.Version = "0.0.0-mismatch-" + Guid.NewGuid().ToString("N");
        release.InstallerSha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadInstallerAsync(release, null, CancellationToken.None));
        // A file that fails verification must not be left in the temp folder.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), $"*{release.Version}*"));
    }

    private sealed class ListProgress : IProgress<int>
    {
        /// <summary>
        /// Records every reported percentage; the last one must be 100.
        /// </summary>
        public List<int> Values { get; } = [];

        public void Report(int value) => Values.Add(value);
    }
}
