using Flash.DataModel.Microplate;
using Flash.DataModel.Tasks;
using System.Collections.Generic;

namespace Flash.DataModel.Plates
{
    /// <summary>
    /// Generic information about plate. This interface will be returning on runqueue diagnostic.
    /// </summary>
    public interface IPlateInfo
    {
        /// <summary>
        /// Every member is read-only, because this contract only exposes plate state for runqueue
        /// diagnostics.
        /// </summary>
        string Uuid { get; }

        string Barcode { get; }

        /// <summary>
        /// User name who ordered the run
        /// </summary>
        string RunSequenceBy { get; }

        IMicroplateReference MicroplateReference { get; }

        int Priority { get; }

        PlatePositionAtDrawer InitialPositionAtDrawer { get; }

        /// <summary>
        /// Holds the tasks still left for this plate.
        /// </summary>
        IEnumerable<TaskWithPlateBase> RemainingTask { get; }
    }
}
