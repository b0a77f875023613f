using System;

namespace Flash.DataModel.Suite
{
    /// <summary>
    /// Interface for Data Access Layer Plate Status Contract
    /// </summary>
    public interface IFlashPlateToUpload : IFlashTaskParam, IDisposable
    {
        /// <summary>
        /// The plate status travels as one serialized string rather than as typed fields.
        /// </summary>
        string SerializedString { get; set; }
    }
}
