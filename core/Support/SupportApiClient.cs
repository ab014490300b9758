/*
 * Posts a support request as camel-case JSON to the configured service and turns the expected
 * failures into a SupportTicketResult instead of an exception. SubmitTicketAsync reads the
 * optional attachment first, then builds an anonymous payload, posts it, and reads an optional
 * reply body for an id or error text. GetUserErrorMessage maps the resulting error kind to text
 * for the user.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CustomQuickChats.Settings;
using CustomQuickChats.Updates;

namespace CustomQuickChats.Support;

/// <summary>
/// Sends support tickets to the web service.
/// </summary>
public sealed class SupportApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so a reply's "id" or "error"
    /// fills Reply.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Settings are fetched on each submission, so a changed service address takes effect without
    /// rebuilding the client.
    /// </summary>
    private readonly Func<AppSettings> _getSettings;
    private readonly HttpClient _httpClient;
    private readonly string _appVersion;

    public SupportApiClient(Func<AppSettings> getSettings, HttpClient? httpClient = null, string? appVersion = null)
    {
        _getSettings = getSettings;
        _httpClient = httpClient ?? new HttpClient();
        _appVersion = appVersion ?? AppUpdateService.ReadRunningVersionLabel();
    }

    public async Task<SupportTicketResult> SubmitTicketAsync(
        string email,
        string category,
        string subject,
        string message,
        string? attachmentPath,
        CancellationToken cancellationToken)
    {
        string? attachmentText = null;
        // A blank path means no attachment. An unreadable file returns Attachment here, before any
        // network call is made.
        if (!string.IsNullOrWhiteSpace(attachmentPath))
        {
            try
            {
                attachmentText = await File.ReadAllTextAsync(attachmentPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new SupportTicketResult { Error = SupportTicketError.Attachment };
            }
        }

        var ticket = new
        {
            email,
            category,
            subject,
            message,
            appVersion = _appVersion,
            attachmentName = attachmentText is null ? null : Path.GetFileName(attachmentPath),
            attachmentText,
        };

        try
        {
            // TrimEnd strips every trailing slash from the base, so exactly one slash comes before
            // support/tickets.
            var url = _getSettings().ServiceBaseUrl.TrimEnd('/') + "/support/tickets";
            using var response = await _httpClient.PostAsJsonAsync(url, ticket, JsonOptions, cancellationToken).ConfigureAwait(false);
            Reply? reply = null;
            try
            {
                // The body is optional: an empty or non-JSON body leaves reply null, and the
                // status code alone decides the result.
                reply = await response.Content.ReadFromJsonAsync<Reply>(JsonOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
            }

            if (response.IsSuccessStatusCode)
            {
                return new SupportTicketResult { TicketId = reply?.Id };
            }

            return new SupportTicketResult
            {
                Error = (int)response.StatusCode >= 500 ? SupportTicketError.Server : SupportTicketError.Rejected,
                ErrorMessage = reply?.Error,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new SupportTicketResult { Error = SupportTicketError.Network };
        }
    }

    public static string GetUserErrorMessage(SupportTicketError error) => error switch
    {
        SupportTicketError.None => string.Empty,
        SupportTicketError.Network => "Could not reach the support service. Check your internet connection and try again.",
        SupportTicketError.Rejected => "The support service did not accept the ticket. Check the fields and try again.",
        SupportTicketError.Attachment => "The attached report could not be read. Remove it or generate a new one.",
        _ => "The support service had a problem. Please try again later.",
    };

    private sealed class Reply
    {
        public string? Id { get; set; }

        public string? Error { get; set; }
    }
}
