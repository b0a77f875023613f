using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.DataModel.Plates;

namespace Flash.Features.Business.PlateProcessing.Abstractions;

/// <summary>
/// The time estimations of the plates in the instrument (total, elapsed and remaining run time), told to the UI.
/// </summary>
public interface IPlateProgressService
{
    /// <summary>
    /// The plates now in the instrument.
    /// </summary>
    Task UpdatePlatesInInstrument(List<IPlate> plates);

    /// <summary>
    /// Computes the plates' times again from their run steps and tells the UI; the reason goes to the log.
    /// </summary>
    Task RecalculateEstimations(string reason);
}
