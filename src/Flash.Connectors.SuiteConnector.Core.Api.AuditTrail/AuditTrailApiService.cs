/*
 * Posts one audit-trail event to the Suite. The event is copied into an anonymous object with
 * camelCase names, with its creation time written in UTC using the configured time format and its
 * enum member sent under the name its Description attribute gives. That object is serialized and
 * sent through the shared Suite client, and the caller learns only whether the answer's status was
 * a success.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail;
using Flash.Connectors.SuiteConnector.Core.Client;
using Flash.DataModel.Suite;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Newtonsoft.Json;

namespace Flash.Connectors.SuiteConnector.Core.Api.AuditTrail
{
    /// <summary>
    /// POST instrument/v0/audit-trail/events (from the server root): one event as camelCase JSON.
    /// </summary>
    internal class AuditTrailApiService : IAuditTrailApiService
    {
        private readonly ICommonHttpClient<SuiteApiClient, AuditTrailApiService> _commonHttpClient;
        private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;

        public AuditTrailApiService(ICommonHttpClient<SuiteApiClient, AuditTrailApiService> commonHttpClient,
            ISoftwareSuiteConfiguration softwareSuiteConfiguration)
        {
            _commonHttpClient = commonHttpClient;
            _softwareSuiteConfiguration = softwareSuiteConfiguration;
        }

        public async Task<bool> PostEventAsync(IFlashAuditTrailTask auditTrailTask)
        {
            // The date is converted to UTC before formatting, so an event created at 14:00 with
            // offset +02:00 goes out as 12:00.
            string content = JsonConvert.SerializeObject(new
            {
                createdDate = auditTrailTask.CreatedDate.UtcDateTime.ToString(_softwareSuiteConfiguration.TimeFormat),
                synchronizationAudit = Describe(auditTrailTask.SynchronizationAudit),
                plateId = auditTrailTask.PlateId,
                eventValue = auditTrailTask.EventValue,
                userName = auditTrailTask.UserName
            });

            var response = await _commonHttpClient.SendPostAsync<string>(SuiteEndpoints.AUDIT_TRAIL_POST_EVENTS, content);
            return response.IsSuccessStatusCode;
        }

        // the event's name the Suite knows, e.g. USER_LOGON_SUCCESS
        private static string Describe(Enum value)
        {
            // With no Description attribute on the member, or when the value names no single field
            // (as with combined flags), GetField or the attribute lookup yields null and the plain
            // member name is sent.
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
