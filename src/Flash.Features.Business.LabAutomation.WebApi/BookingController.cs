/*
 * Releases the external booking on a named drawer module through an HTTP DELETE endpoint. The
 * drawer name is matched against the hardware's drawer modules. A missing drawer is logged and
 * answered with Error. The partial-unloading permission is required only while the instrument is
 * connected to the suite. A refusal is answered with BookReject.
 */
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Talbetra.Flash.Common.Logger;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;

namespace Flash.Features.Business.LabAutomation.WebApi;

[ApiController]
[Route("api/lab-automation/booking")]
[NorvoLioAuthorization()]
public class BookingController : ControllerBase
{
    private readonly ICSWLogger _logger;
    private readonly IHardwareInfo _hardwareInfo;
    private readonly ILoggedUserService _loggedUserService;
    private readonly ISuiteConnectionStatusService _suiteConnectionStatus;


    public BookingController(
        ICSWLogger logger, 
        IHardwareInfo hardwareInfo, 
        ILoggedUserService loggedUserService, 
        ISuiteConnectionStatusService suiteConnectionStatus)
    {
        _logger = logger;
        _hardwareInfo = hardwareInfo;
        _loggedUserService = loggedUserService;
        _suiteConnectionStatus = suiteConnectionStatus;
    }

    [HttpDelete]
    public async Task<ServiceResponse<bool>> RemoveDrawerBooking(string drawerName)
    {
        // The match is exact and case-sensitive, and SingleOrDefault throws if two drawer modules
        // share the name.
        var drawer = _hardwareInfo.DrawerModules.SingleOrDefault(c => c.Name == drawerName);
        if (drawer is null)
        {
            _logger.LogError($"Required module {drawerName} not found. Possible problem with initialization of module, please reboot the instrument.");
            return new ServiceResponse<bool>(ServiceResponseCode.Error, false);
        }

        var isConnectedToSuite = _suiteConnectionStatus.IsConnected;
        // The permission is read even when disconnected, so both flags can appear in the log lines
        // below.
        var hasPermission = _loggedUserService.HasPermission(NorvoLioPermission.LibraryTubePartialUnloading.ToString());
        // This reduces to "not connected or has permission". For example, connected with no
        // permission is refused, while disconnected always releases, whatever the permission.
        if (isConnectedToSuite && hasPermission || !isConnectedToSuite)
        {
            drawer.ReleaseExternalBooking();
            _logger.LogInfo($"Releasing external booking success. -- isConnectedToSuite:{isConnectedToSuite}, hasPermission:{hasPermission}");
            return new ServiceResponse<bool>(ServiceResponseCode.Ok, true);
        }

        _logger.LogWarn($"Releasing external booking refused. -- isConnectedToSuite:{isConnectedToSuite}, hasPermission:{hasPermission}");
        return new ServiceResponse<bool>(ServiceResponseCode.BookReject, false);
    }
}
