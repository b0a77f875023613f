/*
 * Turns a drawer-slot LED request into one of three LED states and sends it to the drawer module
 * that holds the slot. A missing plate state clears the LED. An error-like plate state, or any
 * non-success error code on an otherwise normal plate, gives the error colour. Anything else shows
 * the item-in-drawer colour.
 */
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.DataModel.Plates;
using Flash.Features.Business.HumanMachineInterfaces.Abstractions.LED.Bus;
using Flash.Module.Drawer;
using MediatR;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HumanMachineInterfaces.Core
{
    /// <summary>
    /// Lights a drawer slot's LED: cleared without a plate, the error colour for a plate in error, else the plate colour.
    /// </summary>
    public sealed class LedEventRequestHandler : IRequestHandler<LedEventRequest>
    {
        private readonly ICSWLogger _logger;

        public LedEventRequestHandler(ICSWLogger logger)
        {
            _logger = logger;
        }

        public Task Handle(LedEventRequest request, CancellationToken cancellationToken)
        {
            // A null position, or a module that is not a drawer, makes the request a no-op: no LED
            // is set and nothing is logged.
            if (request.InitialPosition?.Module is not IDrawerState drawer)
            {
                return Task.CompletedTask;
            }

            // The arms are checked in order, so a null state gives Clear even when error codes are
            // set, and a non-error state with ErrorStatus Success but LastErrorStatus not Success
            // still gives Error.
            HmiLedEvent ledEvent = request.PlateState switch
            {
                null => HmiLedEvent.Clear,
                PlateState.Error or PlateState.Failed or PlateState.Faulted
                    or PlateState.AbortedWithPendingError or PlateState.FailedWithPendingError => HmiLedEvent.Error,
                _ when request.ErrorStatus != ServiceResponseCode.Success
                       || request.LastErrorStatus != ServiceResponseCode.Success => HmiLedEvent.Error,
                _ => HmiLedEvent.ItemInDrawer
            };

            _logger.LogDebug($"{drawer.Name}, slot {request.InitialPosition.DrawerSlot}: LED {ledEvent}");
            drawer.SetHmiLed(request.InitialPosition.DrawerSlot, ledEvent);
            return Task.CompletedTask;
        }
    }
}
