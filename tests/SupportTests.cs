using System.Text.Json;
using CustomQuickChats.Support;

namespace CustomQuickChats.Tests;

public sealed class SupportTests : IClassFixture<ServiceStubFixture>
{
    private readonly ServiceStubFixture _stub;

    /// <summary>
    /// One stub process is shared by all tests in this class.
    /// </summary>
    public SupportTests(ServiceStubFixture stub) => _stub = stub;

    private SupportApiClient CreateClient(string? baseUrl = null)
    {
        var settings = _stub.CreateSettings();
        settings.ServiceBaseUrl = baseUrl ?? settings.ServiceBaseUrl;
        // The client reads settings through this delegate. The app version given here is stored
        // with the ticket.
        return new SupportApiClient(() => settings, appVersion: "1.4.0");
    }

    [Fact]
    public async Task AcceptedTicketIsStoredWithItsAttachment()
    {
        var report = Path.Combine(_stub.RootDirectory, "support-report.txt");
        File.WriteAllText(report, "log tail");

        var result = await CreateClient().SubmitTicketAsync("me@example.com", "bug", "Crash", "It crashed.", report, CancellationToken.None);

        Assert.True(result.Ok);
        // The stub stores each ticket as "{TicketId}.json" in its tickets folder.
        using var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(_stub.TicketsDirectory, result.TicketId + ".json")));
        Assert.Equal("me@example.com", stored.RootElement.GetProperty("email").GetString());
        Assert.Equal("1.4.0", stored.RootElement.GetProperty("appVersion").GetString());
        Assert.Equal("support-report.txt", stored.RootElement.GetProperty("attachmentName").GetString());
        Assert.Equal("log tail", stored.RootElement.GetProperty("attachmentText").GetString());
    }

    [Fact]
    public async Task RejectedTicketCarriesTheServersMessage()
    {
        // The server rejects the address, and its message is passed through unchanged.
        var result = await CreateClient().SubmitTicketAsync("not-an-email", "bug", "Crash", "It crashed.", null, CancellationToken.None);

        Assert.False(result.Ok);
        Assert.Equal(SupportTicketError.Rejected, result.Error);
        Assert.Equal("Enter a valid email address.", result.ErrorMessage);
    }

    [Fact]
    public async Task StoppedServerGivesTheNetworkError()
    {
        // Nothing listens on this port, so the request fails to connect. The result is a Network
        // error with no server message.
        var client = CreateClient($"http://127.0.0.1:{ServiceStubFixture.GetFreePort()}/");

        var result = await client.SubmitTicketAsync("me@example.com", "bug", "Crash", "It crashed.", null, CancellationToken.None);

        Assert.Equal(SupportTicketError.Network, result.Error);
        Assert.Null(result.ErrorMessage);
        Assert.Contains("support service", SupportApiClient.GetUserErrorMessage(result.Error));
    }
}
