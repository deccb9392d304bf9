using TELTATRO.Blicks.Contracts.Registry.Catalog;
using TELTATRO.Blicks.Contracts.Registry.Protocol;
using TELTATRO.Blicks.Resolver.Sources;
using TELTATRO.Common.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Blicks.Admin.UI.Registry;

/// <summary>
/// Consumes the registry's read protocol for the focused single-Blick lookup and the catalog list.
/// A 404 is <see cref="BlickLookupStatus.NotFound"/>, an unreachable registry is
/// <see cref="BlickLookupStatus.Unreachable"/>, a found row is <see cref="BlickLookupStatus.Found"/>
/// carrying the full catalog detail, and any non-success response or unreadable payload degrades the same
/// way — never a failure.
/// </summary>
public sealed class BlickRegistryReadClient(HttpClient httpClient, IErrorLogger logger) : IBlickRegistryReadClient
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly IErrorLogger _logger = logger;

    /// <summary>The registry catalog's property casing, so the contract DTOs deserialise exactly as the registry produced them.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>The wait before the one bounded retry when the registry is momentarily not answering (a 429/5xx, or the connection failing outright).</summary>
    private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>The ceiling on honouring the registry's own Retry-After advice, so a generous or wrong value can never hang the page.</summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>The number of attempts at reading the catalog list: the first one and a single retry.</summary>
    private const int CatalogAttempts = 2;

    /// <summary>
    /// Looks one Blick up by identifier. Returns <see cref="BlickLookupResult.NotFound"/> on a 404,
    /// <see cref="BlickLookupResult.Unreachable"/> when the registry cannot be reached, answers
    /// with another error, or its payload cannot be read, and
    /// <see cref="BlickLookupResult.Found"/> with the full catalog detail when the registry delivered one.
    /// </summary>
    public async Task<BlickLookupResult> Blick(string blickID, CancellationToken cancellationToken = default)
    {
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(BlickServerRoutes.Blick(blickID), cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return BlickLookupResult.NotFound;
            }
            if (!response.IsSuccessStatusCode)
            {
                _logger.AddWarningToErrorLog(
                    $"[BlicksAdmin] Registry returned {(int)response.StatusCode} for Blick '{blickID}' — showing unreachable.",
                    LogMetaData.None);
                return BlickLookupResult.Unreachable;
            }

            BlickDetail? detail = await response.Content.ReadFromJsonAsync<BlickDetail>(
                JsonOptions, cancellationToken);
            return detail is not null ? BlickLookupResult.Found(detail) : BlickLookupResult.Unreachable;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException)
        {
            _logger.AddWarningToErrorLog(
                $"[BlicksAdmin] Registry was unreachable for Blick '{blickID}' ({UrlRedaction.StripUserInfo(ex.Message)}) — showing unreachable.",
                LogMetaData.None);
            return BlickLookupResult.Unreachable;
        }
    }

    /// <summary>
    /// Reads the whole registry catalog list with a single bounded automatic retry (300 ms wait, or a
    /// positive <c>Retry-After</c> the registry asked for, capped at two seconds) on outages the
    /// registry signals as transient — a refused/timed-out connection, 429, or a 5xx. A plain
    /// non-success status that is not a 429/5xx is <em>not</em> retried. Still unreachable after that
    /// retry returns <see cref="CatalogListing.Unreachable"/> carrying the last attempt's redacted reason;
    /// an unreadable body also returns <see cref="CatalogListing.Unreachable"/>; success with a
    /// <c>null</c> body returns <see cref="CatalogListing.Reached"/> with an empty list.
    /// </summary>
    public async Task<CatalogListing> AllBlicks(CancellationToken cancellationToken = default)
    {
        for (int attempt = 1; attempt <= CatalogAttempts; attempt++)
        {
            bool isRetry = attempt == CatalogAttempts;
            try
            {
                using HttpResponseMessage response = await _httpClient.GetAsync(
                    BlickServerRoutes.Blicks, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    string reason = $"the registry answered {(int)response.StatusCode} ({response.ReasonPhrase})";
                    if (!isRetry && IsRetryableStatus(response.StatusCode))
                    {
                        _logger.AddWarningToErrorLog(
                            $"[BlicksAdmin] Registry returned {(int)response.StatusCode} for the catalog list — retrying once.",
                            LogMetaData.None);
                        await Task.Delay(RetryDelayFor(response), cancellationToken);
                        continue;
                    }

                    _logger.AddWarningToErrorLog(
                        $"[BlicksAdmin] Registry returned {(int)response.StatusCode} for the catalog list{(isRetry ? " after a retry" : "")} — showing unreachable.",
                        LogMetaData.None);
                    return CatalogListing.Unreachable(reason);
                }

                List<BlickSummary> summaries = await response.Content.ReadFromJsonAsync<List<BlickSummary>>(
                    JsonOptions, cancellationToken) ?? [];
                return CatalogListing.Reached(summaries);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // An outage signal: refused/timed-out connections. Log at Warning and retry once,
                // then show the catalog as unreachable.
                if (!isRetry)
                {
                    _logger.AddWarningToErrorLog(
                        $"[BlicksAdmin] Registry was unreachable for the catalog list ({ex.GetType().Name}: {UrlRedaction.StripUserInfo(ex.Message)}) — retrying once.",
                        LogMetaData.None);
                    await Task.Delay(DefaultRetryDelay, cancellationToken);
                }
                else
                {
                    _logger.AddWarningToErrorLog(
                        $"[BlicksAdmin] Registry was unreachable for the catalog list after a retry ({UrlRedaction.StripUserInfo(ex.Message)}) — showing unreachable.",
                        LogMetaData.None);
                    return CatalogListing.Unreachable(RedactedReason(ex));
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                _logger.AddWarningToErrorLog(
                    $"[BlicksAdmin] Registry response for the catalog list could not be read ({ex.GetType().Name}: {UrlRedaction.StripUserInfo(ex.Message)}) — showing unreachable.",
                    LogMetaData.None);
                return CatalogListing.Unreachable(RedactedReason(ex));
            }
        }

        return CatalogListing.Unreachable(null);
    }

    private static string RedactedReason(Exception ex) => ex.GetType().Name + ": " + UrlRedaction.StripUserInfo(ex.Message);

    /// <summary>
    /// 429 and every 5xx are worth one more try. Every other non-success status means the registry
    /// is up and answered; retrying would not change the answer.
    /// </summary>
    private static bool IsRetryableStatus(HttpStatusCode statusCode) =>
        statusCode == HttpStatusCode.TooManyRequests || (int)statusCode >= 500;

    /// <summary>
    /// Honours a positive <c>Retry-After</c> (delta-seconds or an HTTP date) the registry set,
    /// capped at <see cref="MaxRetryDelay"/> so long advice can never hang the page;
    /// falls back to <see cref="DefaultRetryDelay"/> when absent, non-positive, or already elapsed.
    /// </summary>
    private static TimeSpan RetryDelayFor(HttpResponseMessage response)
    {
        System.Net.Http.Headers.RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
        TimeSpan? advised = retryAfter?.Delta
            ?? (retryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null);

        return advised is { } value && value > TimeSpan.Zero
            ? (value <= MaxRetryDelay ? value : MaxRetryDelay)
            : DefaultRetryDelay;
    }
}
