/*
 * Publishes manual drawer close or open notices on the message bus after an eject or retract
 * completes. Which notice goes out depends on the reported drawer state, the logged user's
 * OverrideDrawerStatus permission and a hand-push flag.
 */
using Flash.DataModel.Modules;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawerManually;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawerManually;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Drawer;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.DataModel.Norvolio.Enums.Permissions;

namespace Flash.Features.Business.LabAutomation.Abstractions;

public class MessagePublisherHelper
{
    public MessagePublisherHelper(IMessageBus messageBus, ILoggedUserService loggedUserService)
    {
        _messageBus = messageBus;
        _loggedUserService = loggedUserService;
    }

    public async Task PublishDrawerManualAction(IDrawerModule drawer, EjectRetractCompletedResponse response, bool drawerPushedManually = false)
    {
        // Read once here so that both checks below use the same answer.
        bool userHasPermission = _loggedUserService.HasPermission(NorvoLioPermission.OverrideDrawerStatus.ToString());
        // A hand push allows the close notice without the permission; for example, flag true,
        // permission false and ClosedNoCarrier publish it.
        if (drawerPushedManually || userHasPermission)
        {
            if (response.State == DrawerModuleState.ClosedNoCarrier)
            {
                await _messageBus.PublishRequest(new CloseDrawerManuallyPayload { DrawerName = drawer!.Name });
            }
        }

        // Opening always needs the permission; a state cannot match both branches, so each call
        // publishes at most one notice.
        if (userHasPermission)
        {
            if (response.State == DrawerModuleState.OpenedNoCarrier)
            {
                await _messageBus.PublishRequest(new OpenDrawerManuallyPayload() { DrawerName = drawer.Name });
            }
        }
    }

    private readonly IMessageBus _messageBus;
    private readonly ILoggedUserService _loggedUserService;
}
