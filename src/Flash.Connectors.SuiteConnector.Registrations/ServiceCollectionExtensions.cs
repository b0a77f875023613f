/*
 * Registers the Suite connector with the dependency-injection container. Two named HttpClients
 * share one configuration callback, which reads the Suite address and timeout each time a client
 * is built. Only the first client gets a retry handler, and it applies only to requests whose
 * Polly context holds the CommonPolicy key. Three services are resolved through a factory that
 * picks the simulated or the real implementation from SimulationMode on every resolution.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Flash.Connectors.SuiteConnector.Abstractions.Api;
using Flash.Connectors.SuiteConnector.Abstractions.Api.AuditTrail;
using Flash.Connectors.SuiteConnector.Abstractions.Api.LabwareFiles;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Notification;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Plate;
using Flash.Connectors.SuiteConnector.Abstractions.Api.RegisterInstrument;
using Flash.Connectors.SuiteConnector.Abstractions.Api.TestConnection;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Upload;
using Flash.Connectors.SuiteConnector.Core;
using Flash.Connectors.SuiteConnector.Core.Api;
using Flash.Connectors.SuiteConnector.Core.Api.AuditTrail;
using Flash.Connectors.SuiteConnector.Core.Api.AuditTrail.ConnectionVerifier;
using Flash.Connectors.SuiteConnector.Core.Api.LabwareFiles;
using Flash.Connectors.SuiteConnector.Core.Api.Notification;
using Flash.Connectors.SuiteConnector.Core.Api.Plate;
using Flash.Connectors.SuiteConnector.Core.Api.RegisterInstrument;
using Flash.Connectors.SuiteConnector.Core.Api.TestConnection;
using Flash.Connectors.SuiteConnector.Core.Api.Upload;
using Flash.Connectors.SuiteConnector.Core.Client;
using Flash.Connectors.SuiteConnector.Core.Client.Headers;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;

namespace Flash.Connectors.SuiteConnector.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    private const string POLICY_CONTEXT_KEY = "CommonPolicy";

    /// <summary>
    /// The Suite client: the named HttpClients "suite" and "testSuite" on the current Suite address, the API services,
    /// and the simulation services in their place while the Suite is simulated (SoftwareSuite.Simulation or host "simulation").
    /// </summary>
    public static void AddSuiteConnector(this IServiceCollection services)
    {
        // Polly's transient errors (network failures, 5xx and 408) are retried twice, after 1 s
        // and then 2 s, so a request is tried at most three times.
        IAsyncPolicy<HttpResponseMessage> retryPolicy = HttpPolicyExtensions.HandleTransientHttpError()
            .WaitAndRetryAsync(2, retryAttempt => TimeSpan.FromSeconds(retryAttempt));

        // requests of a service carry its name under "CommonPolicy"; the others (connection tests) are sent once
        services.AddHttpClient(Constants.SUITE_CLIENT, ConfigureSuiteClient)
            .AddPolicyHandler(request => request.GetPolicyExecutionContext()?.ContainsKey(POLICY_CONTEXT_KEY) == true
                ? retryPolicy
                : Policy.NoOpAsync<HttpResponseMessage>());
        // The test client has no policy handler at all, so its requests are never retried.
        services.AddHttpClient(Constants.TEST_SUITE_CLIENT, ConfigureSuiteClient);

        services.AddTransient<SuiteApiClient>();
        services.AddTransient<TestSuiteApiClient>();
        services.AddTransient<ICommonHeaders, SuiteCommonHeaders>();
        services.AddTransient<ICommonHeadersFactory, CommonHeadersFactory>();
        // The open generic lets each service ask for a client typed by its own class, e.g.
        // ICommonHttpClient<SuiteApiClient, PlateApiService>.
        services.AddTransient(typeof(ICommonHttpClient<,>), typeof(CommonHttpClient<,>));
        services.AddTransient<UriService>();

        services.AddTransient<ITestConnectionService, TestConnectionService>();
        services.AddTransient<ISuiteConnectionTesterClient, SuiteConnectionTesterClient>();
        services.AddTransient<IPlateApiService, PlateApiService>();
        services.AddTransient<ILabwareFilesApiService, LabwareFilesApiService>();
        services.AddTransient<INotificationApiService, NotificationApiService>();
        services.AddTransient<IAuditTrailApiService, AuditTrailApiService>();

        // The services registered above have no simulated counterpart and stay real in simulation
        // mode.
        services.AddSimulated<IRegisterInstrumentApiService, RegisterInstrumentApiService, RegisterInstrumentSimulationApiService>();
        services.AddSimulated<IUploadApiService, UploadApiService, UploadSimulationApiService>();
        services.AddSimulated<IAuditTrailConnectionVerifier, AuditTrailConnectionVerifier, AuditTrailConnectionVerifierSimulationService>();
    }

    /// <summary>
    /// The mode is read at each resolution, so switching it takes effect at the next resolution
    /// without registering again; only the chosen implementation is constructed.
    /// </summary>
    private static void AddSimulated<TService, TReal, TSimulation>(this IServiceCollection services)
        where TService : class
        where TReal : class, TService
        where TSimulation : class, TService
    {
        services.AddTransient<TReal>();
        services.AddTransient<TSimulation>();
        services.AddTransient<TService>(sp => sp.GetRequiredService<ISoftwareSuiteConfiguration>().SimulationMode
            ? sp.GetRequiredService<TSimulation>()
            : sp.GetRequiredService<TReal>());
    }

    // the Suite address may change at run time: each new client takes the current one
    private static void ConfigureSuiteClient(IServiceProvider serviceProvider, HttpClient httpClient)
    {
        var configuration = serviceProvider.GetRequiredService<ISoftwareSuiteConfiguration>();
        // When the configured address is not an absolute URI, the base address stays unset.
        if (Uri.TryCreate(configuration.Url, UriKind.Absolute, out Uri url))
        {
            // A path in the configured address is dropped and only scheme, host and port are kept,
            // plus a trailing slash, so relative endpoints such as
            // instrument/v0/audit-trail/events resolve from the server root.
            httpClient.BaseAddress = new Uri(url.GetLeftPart(UriPartial.Authority) + "/");
        }

        // ConnectionTimeout is read as seconds, so 30 means 30 s. Because the retry handler sits
        // inside the client, this limit covers all attempts of a request together.
        httpClient.Timeout = TimeSpan.FromSeconds(configuration.ConnectionTimeout);
    }
}
