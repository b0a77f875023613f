using Flash.Common.ServiceResponse;
using Flash.DataModel.Plates;
using MediatR;

namespace Flash.Features.Business.HumanMachineInterfaces.Abstractions.LED.Bus
{
    /// <summary>
    /// Sets the LED of a drawer slot from the state of the plate in it; without a plate state the LED is cleared.
    /// </summary>
    public sealed class LedEventRequest : IRequest
    {
        public LedEventRequest(PlatePositionAtDrawer initialPosition, PlateState? plateState = null,
            ServiceResponseCode errorStatus = ServiceResponseCode.Success,
            ServiceResponseCode lastErrorStatus = ServiceResponseCode.Success)
        {
            InitialPosition = initialPosition;
            PlateState = plateState;
            ErrorStatus = errorStatus;
            LastErrorStatus = lastErrorStatus;
        }

        public PlatePositionAtDrawer InitialPosition { get; }

        public PlateState? PlateState { get; }

        public ServiceResponseCode ErrorStatus { get; }

        /// <summary>
        /// The error status of the plate's last run step.
        /// </summary>
        public ServiceResponseCode LastErrorStatus { get; }
    }
}
