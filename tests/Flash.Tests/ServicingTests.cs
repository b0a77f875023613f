using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Core;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Module.Common.States;
using Flash.Module.Hand.Enums;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Cache.Core;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Talbetra.Flash.Common.Logger;

namespace Flash.Tests;

/// <summary>
/// Servicing (api/servicing through the service operator) and hand calibration settings on the simulated instrument.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class ServicingTests
{
    private readonly FlashHost _host;

    public ServicingTests(FlashHost host)
    {
        _host = host;
    }

    private IHardwareInfo Hardware => Get<IHardwareInfo>();

    [Fact]
    public async Task AMaintenanceUserEjectsTheDrawerThroughApiServicingAndAnOperatorIsRefused()
    {
        var drawer = Assert.Single(Hardware.DrawerModules);
        if (drawer.CurrentState != DrawerModuleState.IdleRetracted)
        {
            new DrawerInitializer(Hardware, Get<ICacheService>(), Get<ICSWLogger>()).PerformInitialization(drawer);
        }

        var token = await TokenAsync("DPCRService", "Service-1234");
        Assert.Equal(ServiceResponseCode.Success, await PostAsync($"api/servicing/drawer/{drawer.Name}/eject", token));
        Assert.Equal(DrawerModuleState.IdleEjected, drawer.CurrentState);

        var operatorToken = await TokenAsync("Operator", "Operator-1234");
        var refused = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/servicing/drawer/{drawer.Name}/retract", operatorToken));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal(DrawerModuleState.IdleEjected, drawer.CurrentState);

        drawer.Retract();
    }

    [Fact]
    public async Task TheServiceOperatorGripsAndUngripsTheHandAndRefusesAnUnknownModule()
    {
        var hand = Hardware.HandModule;
        if (hand.CurrentState != ModuleState.Ready)
        {
            hand.Initialize();
            hand.Home();
        }

        var serviceOperator = Get<IServiceOperator>();
        Assert.Equal(ServiceResponseCode.Success, await serviceOperator.GripArmAsync());
        Assert.Equal(GripperPosition.Gripped, hand.GetGripperPosition());
        Assert.Equal(ServiceResponseCode.Success, await serviceOperator.UnGripArmAsync());
        Assert.NotEqual(GripperPosition.Gripped, hand.GetGripperPosition());

        Assert.Throws<NotSupportedException>(() => serviceOperator.HomeDrawer("NoSuchDrawer"));
    }

    [Fact]
    public void AHandTeachingOffsetSavedIsReadBackFromItsFile()
    {
        var offsets = Get<IHandTeachingOffsetService>();
        var shipped = Get<ICacheService>().GetHandTeachingOffset();
        var before = new HandTeachingOffset { X1 = shipped.X1, X2 = shipped.X2, Y = shipped.Y, Z = shipped.Z };
        try
        {
            offsets.SetSettings(new HandTeachingOffset { X1 = 0.4, X2 = -0.3, Y = 1.25, Z = -0.5 });
            offsets.SaveSettings();

            var read = new CacheService().GetHandTeachingOffset();
            Assert.Equal((0.4, -0.3, 1.25, -0.5), (read.X1, read.X2, read.Y, read.Z));
        }
        finally
        {
            offsets.SetSettings(before);
            offsets.SaveSettings();
        }
    }

    private async Task<string> TokenAsync(string user, string password)
    {
        var tokens = Get<ILocalTokenService>();
        return Assert.IsType<TokenGrantedResult<TokenResponse>>(await tokens.GetUserAccessTokenAsync(user, password)).Value.AccessToken;
    }

    private async Task<ServiceResponseCode> PostAsync(string path, string token)
    {
        var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, path, token));
        response.EnsureSuccessStatusCode();
        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
        return json.GetValue("code", StringComparison.OrdinalIgnoreCase)!.ToObject<ServiceResponseCode>();
    }

    private T Get<T>() => _host.App.Services.GetRequiredService<T>();
}
