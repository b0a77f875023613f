/*
 * Fills Suite endpoint templates with string.Format under the invariant culture. Slot {0} takes
 * the configured Suite address, read at each call, so an address change applies to the next
 * request. The further slots take either one escaped parameter, an image's uuid, run step and
 * position, or a support package's date range.
 */
using System;
using System.Globalization;
using Flash.DataModel.Database.Interface;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;

namespace Flash.Connectors.SuiteConnector.Core
{
    /// <summary>
    /// Fills a Suite endpoint template: {0} is the current Suite address, the others come from the request's subject.
    /// </summary>
    internal class UriService
    {
        private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;

        public UriService(ISoftwareSuiteConfiguration softwareSuiteConfiguration)
        {
            _softwareSuiteConfiguration = softwareSuiteConfiguration;
        }

        public string CreateUri(string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, _softwareSuiteConfiguration.Url);
        }

        public string CreateUri(string template, string parameter)
        {
            // The ?? stops EscapeDataString from throwing on null, so a null parameter fills its
            // slot with an empty string, e.g. {0}plate/{1} becomes {Url}plate/.
            return string.Format(CultureInfo.InvariantCulture, template, _softwareSuiteConfiguration.Url, Uri.EscapeDataString(parameter ?? string.Empty));
        }

        public string CreateUri(string template, IFlashImageToUpload image)
        {
            // Unlike the single-parameter overload, these values are inserted without escaping.
            return string.Format(CultureInfo.InvariantCulture, template, _softwareSuiteConfiguration.Url,
                image.GetUuid(), image.GetRunStepId(), image.Position);
        }

        public string CreateUri(string template, IFlashSupportPckgToUpload supportPackage)
        {
            return string.Format(CultureInfo.InvariantCulture, template, _softwareSuiteConfiguration.Url,
                FormatDate(supportPackage.FromDate), FormatDate(supportPackage.ToDate));
        }

        private string FormatDate(DateTime date)
        {
            // A date read back from the synchronization queue has no kind: it was written as UTC.
            date = date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date;
            // A local date is converted to UTC, and a date already marked UTC stays as it is. The
            // formatted text is escaped so that separators in the configured format cannot break
            // the path.
            return Uri.EscapeDataString(date.ToUniversalTime().ToString(_softwareSuiteConfiguration.TimeFormat, CultureInfo.InvariantCulture));
        }
    }
}
