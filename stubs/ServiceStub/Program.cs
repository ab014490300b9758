// Stand-in: a local substitute for the product's web service, which can't be had here.
// dotnet run --project stubs/ServiceStub -- --urls http://127.0.0.1:5057 --releases DIR --tickets DIR
//   GET  /updates/manifest.json  {"stable": release, "beta": release} from DIR/releases.json
//        ([{version, displayVersion, channel, releaseNotes, file}], the last entry per channel wins)
//        and the installer files beside it (SHA-256 computed, download URLs pointing here).
//   GET  /downloads/{file}       those installer files.
//   POST /support/tickets        checked, stored as TICKETS/{id}.json, answers {"id"}; else 400 {"error"}.
//   POST /license/activate|deactivate|trial  always 403 {"message"}.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var releasesDir = Path.GetFullPath(builder.Configuration["releases"] ?? "releases");
var ticketsDir = Path.GetFullPath(builder.Configuration["tickets"] ?? "tickets");
var app = builder.Build();
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
string[] categories = ["bug", "license", "billing", "feature", "other"];

app.MapGet("/updates/manifest.json", (HttpRequest request) =>
{
    var entries = JsonSerializer.Deserialize<ReleaseEntry[]>(File.ReadAllText(Path.Combine(releasesDir, "releases.json")), web) ?? [];
    var manifest = new Dictionary<string, object>();
    foreach (var entry in entries)
    {
        manifest[entry.Channel] = new
        {
            entry.Version,
            entry.DisplayVersion,
            entry.Channel,
            entry.ReleaseNotes,
            DownloadUrl = $"{request.Scheme}://{request.Host}/downloads/{Uri.EscapeDataString(entry.File)}",
            InstallerSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(releasesDir, entry.File)))),
        };
    }

    return Results.Json(manifest, web);
});

app.MapGet("/downloads/{file}", (string file) =>
{
    var path = Path.Combine(releasesDir, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.MapPost("/support/tickets", (Ticket ticket) =>
{
    var error =
        !Regex.IsMatch(ticket.Email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? "Enter a valid email address."
        : !categories.Contains(ticket.Category) ? "Choose a known category."
        : string.IsNullOrWhiteSpace(ticket.Subject) || ticket.Subject.Length > 200 ? "The subject must be 1 to 200 characters."
        : string.IsNullOrWhiteSpace(ticket.Message) || ticket.Message.Length > 10000 ? "The message must be 1 to 10000 characters."
        : ticket.AttachmentText?.Length > 1_500_000 ? "The attachment is larger than 1.5 MB."
        : null;
    if (error is not null)
    {
        return Results.Json(new { error }, web, statusCode: 400);
    }

    var id = Guid.NewGuid().ToString("N")[..12];
    Directory.CreateDirectory(ticketsDir);
    File.WriteAllText(Path.Combine(ticketsDir, id + ".json"), JsonSerializer.Serialize(ticket with { Id = id, ReceivedUtc = DateTime.UtcNow }, web));
    return Results.Json(new { id }, web);
});

foreach (var action in new[] { "activate", "deactivate", "trial" })
{
    app.MapPost("/license/" + action, () => Results.Json(
        new { message = "This stand-in service does not issue licenses or trials." }, web, statusCode: 403));
}

app.Run();

// Stand-in: the shapes the stand-in service reads.
record ReleaseEntry(string Version, string? DisplayVersion, string Channel, string ReleaseNotes, string File);

record Ticket(string? Email, string? Category, string? Subject, string? Message, string? AppVersion,
    string? AttachmentName, string? AttachmentText, string? Id, DateTime? ReceivedUtc);
