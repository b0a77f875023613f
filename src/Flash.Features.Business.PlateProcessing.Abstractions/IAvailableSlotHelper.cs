/*
 * Contract for listing the drawer positions currently available as slots.
 */
using Flash.DataModel.Plates;

namespace Flash.Features.Business.PlateProcessing.Abstractions;

public interface IAvailableSlotHelper
{
    IList<PlatePositionAtDrawer> GetAllAvailableSlots();
}
