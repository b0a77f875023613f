/*
 * Moves one plate between its drawer slot and the imager with the hand module, and records whether
 * the plate is at the imager and the code of the last move. RunAsync and ReturnAsync each run one
 * move on a worker thread. A successful move flips IsPlateAtImager; a failed one leaves it
 * unchanged and sets ErrorCode. The calling service keeps the command in its maintenance container
 * between the two calls, so the return goes to the slot the plate came from.
 */
using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.Module.Hand;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Imager.Concrete
{
    /// <summary>
    /// Imager servicing with a plate: the plate goes from its drawer slot to the imager, stays there while the command
    /// is held by the maintenance container, and goes back to the same slot.
    /// </summary>
    public class ImagerCalibrationCommand : ICommand
    {
        private readonly IHandModule _handModule;
        private readonly ICSWLogger _logger;
        private readonly PlatePosition _imagerPosition;

        public ImagerCalibrationCommand(IHandModule handModule, string barcode, PlatePositionAtDrawer drawerPosition,
            IModule imagerModule, ICSWLogger logger)
        {
            _handModule = handModule;
            _logger = logger;
            Barcode = barcode;
            DrawerPosition = drawerPosition;
            // The imager position is built once here, so both directions use the same target.
            _imagerPosition = new PlatePosition(imagerModule);
        }

        public string Barcode { get; }

        public PlatePositionAtDrawer DrawerPosition { get; }

        public bool IsPlateAtImager { get; private set; }

        public ServiceResponseCode ErrorCode { get; private set; } = ServiceResponseCode.Success;

        /// <summary>
        /// Brings the plate to the imager.
        /// </summary>
        public Task RunAsync()
        {
            return Task.Run(() =>
            {
                if (Move(DrawerPosition, _imagerPosition)) IsPlateAtImager = true;
            });
        }

        /// <summary>
        /// Brings the plate back to its drawer slot.
        /// </summary>
        public Task ReturnAsync()
        {
            return Task.Run(() =>
            {
                if (Move(_imagerPosition, DrawerPosition)) IsPlateAtImager = false;
            });
        }

        private bool Move(PlatePosition from, PlatePosition to)
        {
            _logger.LogInfo($"Imager calibration: moving plate {Barcode} from {from.GetTargetName()} to {to.GetTargetName()}.");
            // The hand is booked by this command for the move and released in finally, even when
            // Retrieve or Store throws.
            _handModule.BookedBy = this;
            try
            {
                _handModule.Retrieve(from);
                _handModule.Store(to);
                // Success is written here so that a later successful move clears a code left by an
                // earlier failure.
                ErrorCode = ServiceResponseCode.Success;
                return true;
            }
            catch (ServiceResponseException e)
            {
                _logger.LogException($"Imager calibration: moving plate {Barcode} failed.", e);
                // A ServiceResponseException keeps its own code; any other exception becomes
                // Failed. Both end in a false return, not a rethrow.
                ErrorCode = e.ResponseCode;
            }
            catch (Exception e)
            {
                _logger.LogException($"Imager calibration: moving plate {Barcode} failed.", e);
                ErrorCode = ServiceResponseCode.Failed;
            }
            finally
            {
                _handModule.BookedBy = null;
            }

            return false;
        }
    }
}
