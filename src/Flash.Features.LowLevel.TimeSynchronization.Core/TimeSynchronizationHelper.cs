/*
 * Compares the instrument's clock with the Suite's once per request: SynchronizeTimeWithSuite
 * raises a flag, and the next SynchronizeTime clears it, reads the Date header of the Suite's
 * test-connection answer and logs its difference from the local clock.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.TimeSynchronization.Abstractions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.TimeSynchronization.Core;

/// <summary>
/// The instrument's clock is set by its operating system; this reads the Suite's clock (the Date header of its
/// test-connection answer) and logs how far the two are apart, as a warning past a minute.
/// </summary>
internal sealed class TimeSynchronizationHelper : ITimeSynchronizationHelper
{
    private static readonly TimeSpan MaxOffset = TimeSpan.FromMinutes(1);

    private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISystemClock _systemClock;
    private readonly ICSWLogger _logger;
    /// <summary>
    /// 1 when a comparison is asked for, 0 otherwise; it only changes through Interlocked, so a
    /// request made while a comparison runs stays set for the next call.
    /// </summary>
    private int _requested;

    public TimeSynchronizationHelper(ISoftwareSuiteConfiguration softwareSuiteConfiguration, IHttpClientFactory httpClientFactory,
        ISystemClock systemClock, ICSWLogger logger)
    {
        _softwareSuiteConfiguration = softwareSuiteConfiguration;
        _httpClientFactory = httpClientFactory;
        _systemClock = systemClock;
        _logger = logger;
    }

    public void SynchronizeTimeWithSuite()
    {
        Interlocked.Exchange(ref _requested, 1);
    }

    public async Task SynchronizeTime(CancellationToken cancellationToken)
    {
        // Clearing the flag here consumes the request even if the read below fails, so several
        // requests give one comparison and a failed read is not repeated until asked again.
        if (Interlocked.Exchange(ref _requested, 0) == 0)
        {
            return;
        }

        using HttpClient httpClient = _httpClientFactory.CreateClient();
        httpClient.Timeout = TimeSpan.FromSeconds(2);
        HttpResponseMessage response;
        try
        {
            // The path is appended directly, so the configured Url needs its trailing slash; the
            // answer's status is not checked, only its Date header.
            response = await httpClient.GetAsync(_softwareSuiteConfiguration.Url + "test-connection", cancellationToken);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's two-second timeout surfaces as TaskCanceledException; the filter lets a
            // cancellation by the caller propagate instead.
            _logger.LogWarn($"The Suite's clock was not read: {e.Message}");
            return;
        }

        using var _ = response;
        if (response.Headers.Date is not { } suiteTime)
        {
            return;
        }

        // Positive when the Suite is ahead: Suite 12:00:30 against instrument 12:00:00 gives +30
        // s, logged as info; -90 s has a Duration of 90 s, above MaxOffset, and is a warning.
        TimeSpan offset = suiteTime.UtcDateTime - _systemClock.UtcNow;
        string message = $"Instrument clock is {offset.TotalSeconds:F0} s off the Suite's clock.";
        if (offset.Duration() > MaxOffset)
        {
            _logger.LogWarn(message);
        }
        else
        {
            _logger.LogInfo(message);
        }
    }
}
