using System.Net;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Profile;
using Flash.DataModel.RunSteps;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Validation;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Module.Drawer;
using Flash.Storages.Entities.Repositories.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Flash.Tests;

/// <summary>
/// Plate processing: the drawer commands of the operator through InstrumentController, the task sequencer through
/// LifetimeController.
/// </summary>
[Collection(FlashHostCollection.Name)]
public sealed class PlateProcessingTests
{
    private readonly FlashHost _host;

    public PlateProcessingTests(FlashHost host)
    {
        _host = host;
    }

    private IServiceProvider Services => _host.App.Services;

    private IDrawerModule Drawer => Services.GetRequiredService<IHardwareInfo>().DrawerModules.Single();

    private async Task<string> LocalTokenAsync()
    {
        var token = Assert.IsType<TokenGrantedResult<TokenResponse>>(
            await Services.GetRequiredService<ILocalTokenService>().GetUserAccessTokenAsync("DPCRService", "Service-1234"));
        return token.Value.AccessToken;
    }

    [Fact]
    public async Task EjectThenRetractThroughTheInstrumentControllerMoveTheSimulatedDrawer()
    {
        string token = await LocalTokenAsync();
        if (Drawer.CurrentState == DrawerModuleState.Uninitialized)
        {
            // as the start-up initialization does (ApplicationInitializer)
            Drawer.Initialize();
        }

        using var homed = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/home", token));
        Assert.Equal(HttpStatusCode.OK, homed.StatusCode);
        Assert.Equal(DrawerModuleState.IdleRetracted, Drawer.CurrentState);

        using var ejected = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/eject", token));
        Assert.Equal(HttpStatusCode.OK, ejected.StatusCode);
        Assert.Equal(DrawerModuleState.IdleEjected, Drawer.CurrentState);

        using var retracted = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/retract", token));
        Assert.Equal(HttpStatusCode.OK, retracted.StatusCode);
        Assert.Equal(DrawerModuleState.IdleRetracted, Drawer.CurrentState);
    }

    [Fact]
    public async Task AnInstrumentCommandWithoutTokenIsUnauthorized()
    {
        using var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{Drawer.Name}/eject"));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task ThePendingTasksAreTheQueuedSynchronizationTasksOtherThanAuditTrail()
    {
        using var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Get, "api/lifetime/pending-tasks/count", await LocalTokenAsync()));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var scope = Services.CreateScope();
        int queued = scope.ServiceProvider.GetRequiredService<IFlashTaskRepository>().GetAllQueuedTasksWithoutAuditTrail().Count();
        Assert.Equal(queued, JObject.Parse(await response.Content.ReadAsStringAsync()).Value<int>("payload"));
    }

    private static ThermocycleProfileCycling Cycling(float temperature, float rampingSpeed) => new()
    {
        Index = 0,
        NumberOfCycles = 2,
        CyclingSteps = new List<ThermocycleProfileStep> { new(new[] { temperature }, 10, rampingSpeed, "denature") }
    };

    [Fact]
    public void AThermocyclingRunStepBecomesATaskOnlyWithCyclesAndRunsOnlyInACyclerThatReachesItsTemperatures()
    {
        var validator = Services.GetRequiredService<IProfileValidator>();
        Assert.Equal(ServiceResponseCode.None, validator.Validate(new ThermocycleRunStep { Cycles = new() { Cycling(95, 4) } }, null));
        Assert.Equal(ServiceResponseCode.RunStepGeneralError, validator.Validate(new ThermocycleRunStep { Cycles = new() }, null));

        var checker = Services.GetRequiredService<ITcCompatibilityChecker>();
        var cycler = Services.GetRequiredService<IHardwareInfo>().ThermoCyclerModules.Single();
        Assert.Equal(ServiceResponseCode.Success, checker.CheckTcModuleCapability(new[] { Cycling(95, 4) }, cycler));
        // the shipped cycler reaches 110 °C at 50 °C/s at most
        Assert.Equal(ServiceResponseCode.TCError, checker.CheckTcModuleCapability(new[] { Cycling(120, 4) }, cycler));
        Assert.Equal(ServiceResponseCode.TCError, checker.CheckTcModuleCapability(new[] { Cycling(95, 60) }, cycler));
    }

    [Fact]
    public void TheImageMetadataIsWrittenIntoThePngFileAsTextChunksAndReadBack()
    {
        string path = Path.Combine(Path.GetTempPath(), $"flash-png-{Guid.NewGuid():N}.png");
        // a 1x1 grey PNG: signature, IHDR, IDAT, IEND
        File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNoAAAAggCBd81ytgAAAABJRU5ErkJggg=="));
        try
        {
            var helper = Services.GetRequiredService<IPngMetadataHelper>();
            helper.InsertMetadata(path, new Dictionary<string, string> { ["Flash_Filter"] = "GREEN", ["Flash_Exposure"] = "100" });

            var metadata = helper.ReadMetadata(path);
            Assert.Equal("GREEN", metadata["Flash_Filter"]);
            Assert.Equal("100", metadata["Flash_Exposure"]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
