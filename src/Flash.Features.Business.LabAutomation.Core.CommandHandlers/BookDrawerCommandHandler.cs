/*
 * Books a named drawer for external use. DrawerHelper first checks that the drawer can be booked,
 * then the drawer module is asked to book itself. On success the reply is an acknowledge carrying
 * the free slots of all drawers, serialized as JSON. A failed precondition, an unknown name or a
 * refusal by the module gives a null reply.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.BookDrawer;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Drawer;
using Flash.Utils.Serialization.Json;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.LabAutomation.Core.CommandHandlers;

public sealed class BookDrawerCommandHandler : IMessageWithResponseHandler<BookDrawerCommandPayload, AcknowledgeBase>
{
    /// <summary>
    /// Drawer modules taken from the hardware info at construction; the name lookup and the
    /// free-slot report both read this array.
    /// </summary>
    private readonly IDrawerModule[] _drawers;
    private readonly IJsonConverter _jsonConverter;
    private readonly ICSWLogger _logger;

    public BookDrawerCommandHandler(IHardwareInfo hardwareInfo, IJsonConverter jsonConverter, ICSWLogger logger)
    {
        _drawers = hardwareInfo.DrawerModules;
        _jsonConverter = jsonConverter;
        _logger = logger;
    }

    public async Task<AcknowledgeBase?> Handle(BookDrawerCommandPayload request, CancellationToken cancellationToken)
    {
        // Failing this check ends the request with no acknowledge, and the module is never asked
        // to book.
        if (!CanProcessBooking(request))
        {
            _logger.LogInfo(
                $"{Constant.HandlerLogPrefix(request)} done. Drawer not meet preconditions.");
            return null;
        }

        bool isDone = TryBook(request);
        if (isDone)
        {
            var serializedEventDataDrawerBooked = _jsonConverter
                .SerializeObject(new { drawer_slots = DrawerHelper.GetDrawersFreeSlots(_drawers) });
            return new DrawerBookedAcknowledge(serializedEventDataDrawerBooked);
        }

        return null;
    }

    private bool TryBook(BookDrawerCommandPayload request)
    {
        IDrawerModule? drawerToBook = DrawerHelper.GetDrawerModule(request.DrawerName, _drawers);
        if (drawerToBook is null)
        {
            _logger.LogInfo(
                $"{Constant.HandlerLogPrefix(request)}: drawer is null: {drawerToBook is not null}, drawer selected name: {drawerToBook?.Name}");
            return false;
        }

        // BookExternally reports whether the module accepted the booking; a refusal is logged with
        // the drawer state and its count of slots without a plate.
        if (drawerToBook.BookExternally())
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(request)} done. Drawer booked !!!");
            return true;
        }

        _logger.LogInfo(
            $"{Constant.HandlerLogPrefix(request)}: drawer NOT booked, CurrentState {drawerToBook.CurrentState}, " +
            $"Slots: {drawerToBook.Slots.Count(c => c.IsPlatePresentInSlot is false)}");

        return false;
    }

    private bool CanProcessBooking(BookDrawerCommandPayload request)
    {
        return DrawerHelper.CanBook(request.DrawerName, _drawers);
    }
}
