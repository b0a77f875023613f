/*
 * Drives the instrument's modules through IHardwareInfo, the program's module initializers and its
 * HTTP API. The shared host may already have started a module, or another test may have left it in
 * some state. So most tests first check the current state and bring the module to a known one,
 * initialized and with the drawer retracted, before acting. Outcomes are read from module states,
 * actuator flags and drawer audit rows fetched in a fresh database scope. They are also read from
 * the hardware statistics service and from raw TCP reads of the imager's MJPEG live stream.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.Coordinate;
using Flash.DataModel.AuditTrail;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Modules;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Core;
using Flash.Module.Common.States;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Entities;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Talbetra.Flash.Common.Logger;

namespace Flash.Tests;

/// <summary>
/// The instrument the start builds from the shipped settings, its modules brought up by the program's initializers.
/// Each test works with modules no other test touches.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class InstrumentTests
{
    private readonly FlashHost _host;

    public InstrumentTests(FlashHost host)
    {
        _host = host;
    }

    /// <summary>
    /// These properties resolve the service again on every access.
    /// </summary>
    private IHardwareInfo Hardware => Get<IHardwareInfo>();

    private ICacheService Cache => Get<ICacheService>();

    private ICSWLogger Logger => Get<ICSWLogger>();

    [Fact]
    public void TheStartBuildsTheShippedInstrumentAndItsInitializersBringUpEachModule()
    {
        Assert.Equal("TCLA", Hardware.InstrumentSettings.Type.ToString());
        // Assert.Single fails unless there is exactly one drawer module, and that module must have
        // four slots.
        Assert.Equal(4, Assert.Single(Hardware.DrawerModules).SlotCount);
        var cycler = Assert.Single(Hardware.ThermoCyclerModules);

        // Each initializer is run directly, and the assertions that follow give the state each one
        // must leave its module in.
        new ThermoCyclerInitializer(Hardware, Cache, Logger).PerformInitialization(cycler);
        new PrimerRollerInitializer(Hardware, Logger, Cache).PerformInitialization();
        new ImagerInitializer(Hardware, Logger, Cache).PerformInitialization();
        new BarcodeScannerInitializer(Hardware, Logger, Cache).PerformInitialization();

        Assert.Equal(TCModuleState.Clamped, cycler.CurrentState);
        Assert.Equal(PrimerRollerModuleState.ClampP2, Hardware.PrimerRollerModule.CurrentState);
        Assert.Equal(ModuleState.Ready, Hardware.ImagerModule.CurrentState);
        Assert.Equal(ModuleState.Standby, Hardware.BarcodeScannerModule.CurrentState);
        Assert.False(Hardware.PrimerRollerModule.HasPlate());
        Assert.False(Hardware.AllModules.Any(module => module.IsFaulted));
        // The cycler's device ID must appear among the keys of the serial-number map.
        Assert.Contains(cycler.ThermoController.TCDeviceID, Hardware.GetDeviceSerialNumber().Keys);
    }

    [Fact]
    public void TheHandInitializesAndHomesToItsOrigin()
    {
        var hand = Hardware.HandModule;

        // the start may have brought the hand up already
        if (hand.CurrentState == ModuleState.Uninitialized)
        {
            // Only an uninitialized hand is initialized here, and Initialize alone leaves it
            // NotReady until it is homed.
            hand.Initialize();
            Assert.Equal(ModuleState.NotReady, hand.CurrentState);
        }

        // Home runs in either case and must end Ready at the origin with no plate.
        hand.Home();

        Assert.Equal(ModuleState.Ready, hand.CurrentState);
        Assert.Equal(new Coordinates(0, 0, 0), hand.Position);
        Assert.False(hand.HasPlate());
    }

    [Fact]
    public void TheDrawerRefusesToEjectBeforeItIsUpThenEjectsAndRetracts()
    {
        var drawer = Assert.Single(Hardware.DrawerModules);
        // The refusal is checked only when the drawer is still uninitialized; an ejected drawer is
        // retracted instead, so every path reaches IdleRetracted.
        if (drawer.CurrentState == DrawerModuleState.Uninitialized)
        {
            // Eject on an uninitialized drawer must throw ServiceResponseException.
            Assert.Throws<ServiceResponseException>(() => drawer.Eject());
            new DrawerInitializer(Hardware, Cache, Logger).PerformInitialization(drawer);
        }
        else if (drawer.CurrentState == DrawerModuleState.IdleEjected)
        {
            drawer.Retract();
        }

        Assert.Equal(DrawerModuleState.IdleRetracted, drawer.CurrentState);

        drawer.Eject();
        Assert.Equal(DrawerModuleState.IdleEjected, drawer.CurrentState);
        Assert.True(drawer.DrawerArm.Actuator.BaseActuator.IsFullyActivated);

        drawer.Retract();
        Assert.Equal(DrawerModuleState.IdleRetracted, drawer.CurrentState);
        Assert.False(drawer.DrawerArm.Actuator.BaseActuator.IsFullyActivated);
        Assert.False(drawer.IsFaulted);
    }

    [Fact]
    public async Task AnEjectAndARetractOverTheApiAuditTheDrawerEjectedThenRetracted()
    {
        var drawer = Assert.Single(Hardware.DrawerModules);
        if (drawer.CurrentState == DrawerModuleState.Uninitialized)
        {
            new DrawerInitializer(Hardware, Cache, Logger).PerformInitialization(drawer);
        }
        else if (drawer.CurrentState == DrawerModuleState.IdleEjected)
        {
            drawer.Retract();
        }

        // Assert.IsType fails unless the token service granted a token.
        string token = Assert.IsType<TokenGrantedResult<TokenResponse>>(
            await Get<ILocalTokenService>().GetUserAccessTokenAsync("DPCRService", "Service-1234")).Value.AccessToken;
        // The highest existing drawer audit ID, or 0 when there is none, so only rows written by
        // these two requests are compared. For example, with IDs 3 and 7 present, before is 7 and
        // the new rows are 8 and 9.
        int before = DrawerAudits().Select(audit => audit.Id).DefaultIfEmpty().Max();

        foreach (string action in new[] { "eject", "retract" })
        {
            // The route uses the drawer's Name, and EnsureSuccessStatusCode throws on any non-2xx
            // status.
            using var response = await _host.Client.SendAsync(_host.Request(HttpMethod.Post, $"api/instrument/{drawer.Name}/{action}", token));
            response.EnsureSuccessStatusCode();
        }

        // Each new audit row's Parameter4 is JSON with a State field, and in ID order they must
        // read Open then Close.
        Assert.Equal(new[] { DrawerState.Open, DrawerState.Close }, DrawerAudits().Where(audit => audit.Id > before)
            .Select(audit => JObject.Parse(audit.Parameter4)["State"]!.ToObject<DrawerState>()));
    }

    [Fact]
    public void HardwareStatisticsCountAModulesUseAndAResetZeroesIt()
    {
        var statistics = Get<IHardwareStatisticsService>();
        var cycler = Assert.Single(Hardware.ThermoCyclerModules);

        // The count is shared with every test that uses the cycler, so only a value above zero is
        // checked, not an exact one.
        cycler.IncrementModuleUsageCount();
        var collection = statistics.GetHardwareStatistics();
        Assert.Equal(cycler.Name, collection.Thermocycler0Statistic.ModuleName);
        Assert.True(collection.Thermocycler0Statistic.HardwareStatistic.ModuleUsageCount > 0);
        Assert.Equal(Hardware.HandModule.Name, collection.HandStatistic.ModuleName);

        // ResetStatistic must bring the cycler's usage count back to zero.
        statistics.ResetStatistic(cycler);
        Assert.Equal(0, statistics.GetHardwareStatistics().Thermocycler0Statistic.HardwareStatistic.ModuleUsageCount);
    }

    [Fact]
    public void TheImagersLiveStreamServesJpegFramesToTwoClientsUntilItStops()
    {
        var imager = Hardware.ImagerModule;
        // Records whether this test did the initialization, so that only then does it shut the
        // imager down at the end.
        bool initializing = imager.CurrentState == ModuleState.Uninitialized;
        if (initializing)
        {
            new ImagerInitializer(Hardware, Logger, Cache).PerformInitialization();
        }

        // Binding to port 0 and stopping again yields a free port number, and the listener is kept
        // to test later that the port was released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        imager.StartLiveStreaming(port, (_, _) => { });
        using var first = new TcpClient("127.0.0.1", port);
        using var second = new TcpClient("127.0.0.1", port);
        foreach (var client in new[] { first, second })
        {
            var stream = client.GetStream();
            // A ten-second read timeout makes a stalled stream fail with an IOException instead of
            // hanging.
            stream.ReadTimeout = 10000;
            // A minimal HTTP/1.1 GET, written as UTF-8 bytes from the u8 literal.
            stream.Write("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"u8);
            string jpeg = ReadFirstJpeg(stream);
            // FF D8 and FF D9 are the JPEG start and end-of-image markers, and Latin-1 maps each
            // byte to the char of the same value, so the string checks test raw bytes.
            Assert.StartsWith("\xFF\xD8", jpeg);
            Assert.EndsWith("\xFF\xD9", jpeg);
            // baseline frame header: height, width of the simulated camera's live frames (2448 x 2048 binned by 4)
            int frame = jpeg.IndexOf("\xFF\xC0", StringComparison.Ordinal);
            Assert.Equal((612, 512), (jpeg[frame + 7] << 8 | jpeg[frame + 8], jpeg[frame + 5] << 8 | jpeg[frame + 6]));
        }

        imager.StopLiveStreaming();

        // CopyTo returns only at end of stream, so this waits until the server side has closed the
        // connection after streaming stopped.
        first.GetStream().CopyTo(Stream.Null);
        // Starting a listener again on the same port shows that the streaming server has let it
        // go; Start throws SocketException while the port is still bound.
        listener.Start();
        listener.Stop();
        if (initializing)
        {
            // as the other tests find it
            imager.Shutdown();
        }
    }

    // the response read as Latin-1 text, one char per byte, up to the end of the first JPEG part
    private static string ReadFirstJpeg(Stream stream)
    {
        var buffer = new byte[4096];
        string text = "";
        Match part;
        // Reads until the first JPEG part header is found and the text holds Content-Length
        // characters past it. For example, a header ending at index 200 with length 5000 needs at
        // least 5200 characters. The regex is rerun over the whole text each round.
        while (!(part = Regex.Match(text, "Content-Type: image/jpeg\r\nContent-Length: (\\d+)\r\n\r\n")).Success
               || text.Length < part.Index + part.Length + int.Parse(part.Groups[1].Value))
        {
            int read = stream.Read(buffer);
            // A read of 0 means the server closed before the frame was complete, so the test fails
            // instead of looping forever.
            Assert.NotEqual(0, read);
            text += Encoding.Latin1.GetString(buffer, 0, read);
        }

        Assert.StartsWith("HTTP/1.1 200 OK", text);
        Assert.Contains("Content-Type: multipart/x-mixed-replace; boundary=frame", text);
        // Exactly Content-Length characters are returned, and anything after them belongs to later
        // parts.
        return text.Substring(part.Index + part.Length, int.Parse(part.Groups[1].Value));
    }

    private List<Flash.Storages.Entities.Models.SynchronizationTask> DrawerAudits()
    {
        // A scope is needed to resolve the DbContext, and ToList materializes the rows before the
        // scope and its context are disposed.
        using var scope = _host.App.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<FlashDbContext>().SynchronizationTasks
            .Where(task => task.SynchronizationAudit == SynchronizationAuditEnum.Drawer).OrderBy(task => task.Id).ToList();
    }

    private T Get<T>() => _host.App.Services.GetRequiredService<T>();
}
