/*
 * Finds, fetches and starts app updates from the configured web service. CheckForUpdatesAsync
 * downloads a manifest with at most one stable and one beta release. It picks the beta only when
 * the running version is a beta and there is no stable release or the beta is newer, then compares
 * the pick with the running version. DownloadInstallerAsync streams the chosen installer to the
 * temp folder while hashing it, and LaunchInstallerAndExit runs that file and then calls the exit
 * callback given to the constructor.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using CustomQuickChats.Settings;
using CustomQuickChats.Utilities;

namespace CustomQuickChats.Updates;

/// <summary>
/// Checks the web service's update manifest, downloads and verifies installers, and starts them.
/// </summary>
public sealed class AppUpdateService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Func<AppSettings> _getSettings;
    private readonly Action _exitApplication;
    private readonly HttpClient _httpClient;

    public AppUpdateService(
        Func<AppSettings> getSettings,
        Action exitApplication,
        HttpClient? httpClient = null,
        string? currentVersionLabel = null)
    {
        _getSettings = getSettings;
        _exitApplication = exitApplication;
        _httpClient = httpClient ?? new HttpClient();
        CurrentVersionLabel = currentVersionLabel ?? ReadRunningVersionLabel();
    }

    /// <summary>The running version, e.g. "1.4.0" or "1.4.0-beta.2".</summary>
    public string CurrentVersionLabel { get; }

    /// <summary>"beta" when the running version is a beta, else "stable".</summary>
    public string ResolveUpdateChannel() =>
        CurrentVersionLabel.Contains("beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";

    public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        Manifest? manifest;
        try
        {
            var url = _getSettings().ServiceBaseUrl.TrimEnd('/') + "/updates/manifest.json";
            // A body of JSON null gives a null manifest, which is not an error here: the result is
            // reachable, with no release and no update available.
            manifest = await _httpClient.GetFromJsonAsync<Manifest>(url, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new AppUpdateCheckResult
            {
                IsReachable = false,
                ErrorMessage = "Custom Quick Chats could not reach the update service. Check your internet connection and try again.\n\n" + ex.Message,
            };
        }

        var stable = manifest?.Stable;
        var release = stable;
        // For example, running 1.4.0-beta.2 with stable 1.4.0 and beta 1.5.0-beta.1 picks the
        // beta. With beta 1.4.0-beta.3 it keeps 1.4.0, because a pre-release is older than its
        // release, and 1.4.0 still counts as an update.
        if (ResolveUpdateChannel() == "beta"
            && manifest?.Beta is { } beta
            && (stable is null || AppVersion.IsVersionOlderThan(stable.Version, beta.Version)))
        {
            release = beta;
        }

        return new AppUpdateCheckResult
        {
            IsReachable = true,
            Release = release,
            StableRelease = stable,
            IsUpdateAvailable = release is not null && AppVersion.IsVersionOlderThan(CurrentVersionLabel, release.Version),
        };
    }

    /// <summary>
    /// Downloads the installer to a temporary file, reporting percent done, and returns its path.
    /// A file whose SHA-256 differs from the release's is deleted and an exception thrown.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(AppReleaseInfo release, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var uri = new Uri(release.DownloadUrl);
        // The file name joins the version with the URL's last path segment, so version 1.5.0 and a
        // path ending in Setup.exe give CustomQuickChats-1.5.0-Setup.exe. File.Create overwrites
        // an earlier download of the same release.
        var path = Path.Combine(Path.GetTempPath(), $"CustomQuickChats-{release.Version}-{Path.GetFileName(uri.LocalPath)}");

        using (var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                var lastPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    // With no Content-Length header, or a length of 0, progress stays at 0 until
                    // the final 100. For example, 40,000 of 160,000 bytes gives 25. A report is
                    // sent only when the whole percent changes.
                    var percent = total > 0 ? (int)(done * 100 / total.Value) : 0;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report(percent);
                    }
                }
            }

            // The hash covers exactly the bytes written, and the file stream is already closed at
            // this point, so the file can be deleted.
            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(actual, release.InstallerSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("The downloaded installer failed its SHA-256 check and was deleted.");
            }
        }

        // 100 is reported even when the loop already sent it or when the length was unknown.
        progress?.Report(100);
        return path;
    }

    /// <summary>Starts the installer, then exits the app.</summary>
    public void LaunchInstallerAndExit(string installerPath)
    {
        // Exit is called as soon as Process.Start returns, without waiting for the installer to
        // finish.
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        _exitApplication();
    }

    /// <summary>Records a version the user chose not to install; the caller saves the settings.</summary>
    public void MarkUpdateSkipped(AppSettings settings, string version) => settings.SkippedUpdateVersion = version;

    internal static string ReadRunningVersionLabel()
    {
        // An informational version such as 1.4.0-beta.2+abc123 becomes 1.4.0-beta.2. A missing
        // attribute gives 0.0.0, so any manifest release above 0.0.0 counts as newer.
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return string.IsNullOrWhiteSpace(version) ? "0.0.0" : version.Split('+')[0];
    }

    private sealed class Manifest
    {
        public AppReleaseInfo? Stable { get; set; }

        public AppReleaseInfo? Beta { get; set; }
    }
}
