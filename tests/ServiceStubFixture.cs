using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CustomQuickChats.Settings;

namespace CustomQuickChats.Tests;

/// <summary>
/// Starts stubs/ServiceStub (its built dll, referenced by the tests project) on a free 127.0.0.1 port
/// with temporary releases and tickets folders, and stops it and deletes them on dispose.
/// Use as IClassFixture&lt;ServiceStubFixture&gt;; point clients at it with <see cref="CreateSettings"/>.
/// </summary>
public sealed class ServiceStubFixture : IDisposable
{
    private readonly Process _process;

    public ServiceStubFixture()
    {
        RootDirectory = Directory.CreateTempSubdirectory("cqc-stub-").FullName;
        ReleasesDirectory = Directory.CreateDirectory(Path.Combine(RootDirectory, "releases")).FullName;
        TicketsDirectory = Directory.CreateDirectory(Path.Combine(RootDirectory, "tickets")).FullName;
        BaseUrl = $"http://127.0.0.1:{GetFreePort()}/";

        // The stub dll is found by walking up from tests/bin/{Configuration}/net10.0: the first
        // parent gives the configuration name, and four parents up is the folder holding both
        // tests and stubs. The stub must therefore be built with the same configuration and target
        // framework.
        var testsBin = new DirectoryInfo(AppContext.BaseDirectory); // tests/bin/{Configuration}/net10.0
        var configuration = testsBin.Parent!.Name;
        var stubDll = Path.Combine(testsBin.Parent.Parent!.Parent!.Parent!.FullName,
            "stubs", "ServiceStub", "bin", configuration, "net10.0", "ServiceStub.dll");
        // Uses the host named by DOTNET_HOST_PATH when it is set, otherwise "dotnet" from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each item as its own argument, so temp paths need no quoting. The
        // listen URL is passed without its trailing slash.
        foreach (var arg in new[] { stubDll, "--urls", BaseUrl.TrimEnd('/'), "--releases", ReleasesDirectory, "--tickets", TicketsDirectory })
        {
            start.ArgumentList.Add(arg);
        }

        _process = Process.Start(start)!;
        // Redirected output is read and discarded so that a full pipe buffer cannot block the
        // stub.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        // Polls every 100 ms for up to about 15 s (150 retries). Any HTTP response counts as
        // ready. Once the retries run out or the stub exits, the exception leaves the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.GetAsync(BaseUrl).GetAwaiter().GetResult().Dispose();
                return;
            }
            catch (HttpRequestException) when (attempt < 150 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string RootDirectory { get; }

    public string ReleasesDirectory { get; }

    public string TicketsDirectory { get; }

    /// <summary>"http://127.0.0.1:PORT/".</summary>
    public string BaseUrl { get; }

    public AppSettings CreateSettings() => new() { ServiceBaseUrl = BaseUrl };

    /// <summary>
    /// Writes releases.json and an installer file "setup-{version}.exe" per release into the releases folder.
    /// </summary>
    public void WriteReleases(params (string Version, string Channel)[] releases)
    {
        // The lowercase member names become the JSON keys exactly as written.
        var entries = releases.Select(r => new
        {
            version = r.Version,
            displayVersion = r.Version,
            channel = r.Channel,
            releaseNotes = "Notes for " + r.Version,
            file = $"setup-{r.Version}.exe",
        }).ToArray();
        foreach (var entry in entries)
        {
            // Each installer is 200 000 zero bytes; the download test expects more than two
            // progress reports from it.
            File.WriteAllBytes(Path.Combine(ReleasesDirectory, entry.file), new byte[200_000]);
        }

        File.WriteAllText(Path.Combine(ReleasesDirectory, "releases.json"), JsonSerializer.Serialize(entries));
    }

    /// <summary>A 127.0.0.1 port nothing listens on (also a "stopped server" address).</summary>
    public static int GetFreePort()
    {
        // Port 0 makes the OS choose an unused port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // The stub tree is ended before the folders it was serving are deleted.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(RootDirectory, recursive: true);
    }
}
