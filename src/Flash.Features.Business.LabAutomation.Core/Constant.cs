/*
 * Holds the shared log prefix for lab automation messages and builds handler log prefixes from a
 * payload's Type or an event type name.
 */
using Flash.Features.Business.LabAutomation.Abstractions.Commands;

namespace Flash.Features.Business.LabAutomation.Core;

internal static class Constant
{
    internal const string LA_LOG_PREF = "LabAutomation -";

    /// <summary>
    /// A null payload leaves the text after "Handling" empty.
    /// </summary>
    internal static string HandlerLogPrefix(PayloadBase? payloadBase)
    {
        return $"{Constant.LA_LOG_PREF} Handling {payloadBase?.Type}";
    }

    internal static string HandlerLogPrefix(string eventType)
    {
        return $"{Constant.LA_LOG_PREF} Handling {eventType}";
    }
}
