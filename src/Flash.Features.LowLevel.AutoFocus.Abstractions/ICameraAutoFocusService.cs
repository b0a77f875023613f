using System.Collections.Generic;
using System.Threading;
using Flash.Common.Coordinate;
using Flash.DataModel.Microplate;
using Flash.Features.Debugging.ExecutionTimeCounters;

namespace Flash.Features.LowLevel.AutoFocus.Abstractions
{
    /// <summary>
    /// Finds the hand's Z at which the camera sees an imaging target (a well section) sharpest.
    /// </summary>
    public interface ICameraAutoFocusService
    {
        /// <param name="target">the well section to image</param>
        /// <param name="handPosition">the hand's X/Y (and start Z) for the target</param>
        /// <param name="extensive">search the whole range (first target, or a target far from the last one)</param>
        /// <param name="bestZPositions">the best Z found so far per target of the plate</param>
        /// <returns>the hand position with the best Z</returns>
        Position3D DetermineTargetOptimalZPosition(MicroplatePos target, Position3D handPosition, bool extensive,
            IDictionary<MicroplatePos, double> bestZPositions, IMicroplateReference microplateReference,
            ITimeSubCounterCreator counterCreator, CancellationToken cancellationToken);
    }
}
