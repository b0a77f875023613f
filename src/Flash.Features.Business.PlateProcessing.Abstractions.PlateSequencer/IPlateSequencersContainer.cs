/*
 * Contract for a fixed set of plate slots addressed by index, each able to hold a PlateSequencer.
 * It supports lookup by barcode or by running priority, and enumerates all slots, occupied slots,
 * or running plates in priority order.
 */
namespace Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;

public interface IPlateSequencersContainer
{
    int SlotCount { get; }
    int RunningPlatesCount { get; }
    void SetPlate(int plateIndex, PlateSequencer plateSequencer);
    PlateSequencer GetPlate(int plateIndex);
    void RemovePlate(int plateIndex);
    bool IsPlatePresent(int plateIndex);
    PlateSequencer FindPlateByBarcode(string barcode);
    PlateSequencer FindRunningPlateByPriority(int priority);
    IEnumerable<PlateSequencer> EnumerateAllSlots();
    IEnumerable<PlateSequencer> EnumerateSlotsWithPlates();
    IEnumerable<PlateSequencer> EnumerateRunningPlatesByPriority();
    void RestoreAllPlates();
}
