using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CustomQuickChats.Settings;

namespace CustomQuickChats.Licensing;

/// <summary>
/// Activates, deactivates and starts trials through the license service.
/// license.json changes only when the service answers with success.
/// </summary>
public sealed class LicenseApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Func<AppSettings> _getSettings;
    private readonly LicenseStateService _stateService;
    private readonly HttpClient _httpClient;

    public LicenseApiClient(Func<AppSettings> getSettings, LicenseStateService stateService, HttpClient? httpClient = null)
    {
        _getSettings = getSettings;
        _stateService = stateService;
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<LicenseApiResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var key = licenseKey.Trim();
        var (result, _) = await SendAsync("activate", key, cancellationToken).ConfigureAwait(false);
        if (result.Ok)
        {
            var state = _stateService.Load();
            state.LicenseKey = key;
            state.IsActivated = true;
            state.ActivatedUtc = DateTime.UtcNow;
            _stateService.Save(state);
        }

        return result;
    }

    /// <summary>Frees the saved key on this PC.</summary>
    public async Task<LicenseApiResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var (result, _) = await SendAsync("deactivate", _stateService.Load().LicenseKey, cancellationToken).ConfigureAwait(false);
        if (result.Ok)
        {
            var state = _stateService.Load();
            state.LicenseKey = null;
            state.IsActivated = false;
            state.ActivatedUtc = null;
            _stateService.Save(state);
        }

        return result;
    }

    public async Task<LicenseApiResult> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        var (result, reply) = await SendAsync("trial", null, cancellationToken).ConfigureAwait(false);
        if (!result.Ok)
        {
            return result;
        }

        if (reply?.TrialExpiresUtc is not { } trialExpiresUtc)
        {
            return new LicenseApiResult(false, "The license service gave no trial end date.");
        }

        var state = _stateService.Load();
        state.TrialExpiresUtc = trialExpiresUtc;
        _stateService.Save(state);
        return result;
    }

    private async Task<(LicenseApiResult Result, Reply? Reply)> SendAsync(string action, string? licenseKey, CancellationToken cancellationToken)
    {
        try
        {
            var url = _getSettings().ServiceBaseUrl.TrimEnd('/') + "/license/" + action;
            using var response = await _httpClient.PostAsJsonAsync(url, new { licenseKey, machineId = MachineId }, JsonOptions, cancellationToken).ConfigureAwait(false);
            Reply? reply = null;
            try
            {
                reply = await response.Content.ReadFromJsonAsync<Reply>(JsonOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
            }

            var ok = response.IsSuccessStatusCode && reply is not null;
            var message = reply?.Message ?? reply?.Error
                ?? (ok ? "Done." : $"The license service refused the request ({(int)response.StatusCode}).");
            return (new LicenseApiResult(ok, message), reply);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (new LicenseApiResult(false, "Could not reach the license service. Check your internet connection and try again."), null);
        }
    }

    private static string MachineId { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))[..32];

    private sealed class Reply
    {
        public string? Message { get; set; }

        public string? Error { get; set; }

        public DateTime? TrialExpiresUtc { get; set; }
    }
}
