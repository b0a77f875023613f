using System.Net;
using System.Text;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Suite;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;
using Flash.Features.Business.LabAutomation.Abstractions.Models;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuiteServer;

namespace Flash.Tests;

/// <summary>
/// Lab automation: commands of Suite's robot queue (the Suite stand-in) run through MediatR and acknowledged,
/// and the booking endpoint.
/// </summary>
[Collection(FlashHostCollection.Name)]
public sealed class LabAutomationTests
{
    private readonly FlashHost _host;

    public LabAutomationTests(FlashHost host)
    {
        _host = host;
    }

    private IServiceProvider Services => _host.App.Services;

    private string DrawerName => Services.GetRequiredService<IHardwareInfo>().DrawerModules.Single().Name;

    [Fact]
    public void AnEmptyReplyEqualsTheEmptyCommandAndACommandBecomesItsHandlersRequest()
    {
        Assert.True(JsonConvert.DeserializeObject<NextCommandResult>("{}") == NextCommandResult.EmptyObject());

        const string json = "{\"id\":\"5b0c8e4a-3f7e-4c55-9d0a-4a1f0c9b7d21\",\"type\":\"RUN_EXPERIMENT\","
                            + "\"payload\":{\"drawerName\":\"Drawer1\",\"plateId\":\"9f1e2d3c-0000-4000-8000-000000000001\",\"slotId\":2}}";
        var command = JsonConvert.DeserializeObject<NextCommandResult>(json);
        Assert.Equal(JsonConvert.DeserializeObject<NextCommandResult>(json), command);
        Assert.NotEqual(NextCommandResult.EmptyObject(), command);

        var payload = command.To<RunExperimentCommandPayload>();
        Assert.Equal((command.Id, "RUN_EXPERIMENT", "Drawer1", 2), (payload.CommandId, payload.Type, payload.DrawerName, payload.SlotId));
        Assert.Equal(Guid.Parse("9f1e2d3c-0000-4000-8000-000000000001"), payload.PlateId);
    }

    [Fact]
    public async Task ACommandFromTheRobotQueueIsHandledAndAcknowledgedAndOneForAnUnknownDrawerWithTheHandlersFailure()
    {
        var suiteConfiguration = Services.GetRequiredService<ISoftwareSuiteConfiguration>();
        var connectionStatus = Services.GetRequiredService<ISuiteConnectionStatusService>();
        string shippedUrl = suiteConfiguration.Url;
        await using WebApplication suite = SuiteServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await suite.StartAsync();
        string address = suite.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var stop = new CancellationTokenSource();
        Task tokenKeeper = KeepTokenAsync(stop.Token);
        suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = $"{address}/instrument/v1/" };
        try
        {
            await WaitUntil(() => connectionStatus.IsConnected);

            JObject released = await RunNextCommandAsync(suite, address, "RELEASE_DRAWER_BOOKING", DrawerName);
            Assert.Equal(Constants.EventType.DRAWER_BOOKING_RELEASED, released.Value<string>("eventType"));
            Assert.Equal(DrawerName, JObject.Parse(released.Value<string>("event")).Value<string>("DrawerName"));
            Assert.False(Services.GetRequiredService<IHardwareInfo>().DrawerModules.Single().IsExternallyBooked);

            JObject notReleased = await RunNextCommandAsync(suite, address, "RELEASE_DRAWER_BOOKING", "NoSuchDrawer");
            Assert.Equal(Constants.EventType.DRAWER_BOOKING_NOT_RELEASED, notReleased.Value<string>("eventType"));

            Assert.Equal(NextCommandResult.EmptyObject(), await Services.GetRequiredService<ILabAutomationApiService>().GetNextCommandAsync());
        }
        finally
        {
            suiteConfiguration.ConnectionSetting = new SuiteConnectionSettings { Url = shippedUrl };
            await suite.StopAsync();
            await WaitUntil(() => !connectionStatus.IsConnected);
            stop.Cancel();
            await tokenKeeper;
        }
    }

    [Fact]
    public async Task TheBookingEndpointReleasesADrawerOnlyForALoggedInUser()
    {
        string path = $"api/lab-automation/booking?drawerName={DrawerName}";
        using var anonymous = await _host.Client.SendAsync(_host.Request(HttpMethod.Delete, path));
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

        var token = Assert.IsType<TokenGrantedResult<TokenResponse>>(
            await Services.GetRequiredService<ILocalTokenService>().GetUserAccessTokenAsync("DPCRService", "Service-1234"));
        using var released = await _host.Client.SendAsync(_host.Request(HttpMethod.Delete, path, token.Value.AccessToken));
        Assert.Equal(HttpStatusCode.OK, released.StatusCode);
        Assert.False(Services.GetRequiredService<IHardwareInfo>().DrawerModules.Single().IsExternallyBooked);
    }

    // what LabAutomationWorker does with a command: fetch it, run it through MediatR, acknowledge it to Suite
    private async Task<JObject> RunNextCommandAsync(WebApplication suite, string address, string type, string drawerName)
    {
        var id = Guid.NewGuid();
        using (var client = new HttpClient { BaseAddress = new Uri(address) })
        {
            string command = JsonConvert.SerializeObject(new { id, type, payload = new { drawerName } });
            using var queued = await client.PostAsync("stand-in/robot/commands", new StringContent(command, Encoding.UTF8, "application/json"));
            queued.EnsureSuccessStatusCode();
        }

        var api = Services.GetRequiredService<ILabAutomationApiService>();
        NextCommandResult next = await api.GetNextCommandAsync();
        Assert.Equal(id, next.Id);
        var acknowledge = await Services.GetRequiredService<ILabAutomationService>().ProceedNextAutomationCommandAsync(next, CancellationToken.None);
        Assert.True((await api.AcknowledgeCommandAsync(next.Id, acknowledge)).IsCompleted);

        RecordedRequest received = Assert.Single(suite.Services.GetRequiredService<SuiteState>().Requests,
            r => r.Path == $"/instrument/v1/robot/command/complete/{id}");
        return JObject.Parse(received.Body);
    }

    // the instrument holds a token as if NorvoLio had issued it (a connection state change drops it)
    private async Task KeepTokenAsync(CancellationToken cancellationToken)
    {
        var tokenStore = Services.GetRequiredService<ITokenStore>();
        while (!cancellationToken.IsCancellationRequested)
        {
            tokenStore.StoreAuthDetails("{\"access_token\":\"lab-automation-tests\",\"expires_in\":3600}");
            await Task.Delay(100, CancellationToken.None);
        }
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(40);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the Suite connection state");
            await Task.Delay(200);
        }
    }
}
