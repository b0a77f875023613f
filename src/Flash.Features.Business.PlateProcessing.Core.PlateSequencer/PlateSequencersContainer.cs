/*
 * Keeps one plate sequencer per physical plate slot in a fixed array sized at construction from
 * the drawer hardware, with a null entry marking an empty slot. Callers address slots by index,
 * and the lookup methods scan the array in slot order, returning the first match.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;

namespace Flash.Features.Business.PlateProcessing.Core.PlateSequencer
{
    public sealed class PlateSequencersContainer : IPlateSequencersContainer
    {
        private readonly IHardwareInfo _hardwareInfo;
        private readonly Abstractions.PlateSequencer.PlateSequencer[] _plateSequencers;

        public PlateSequencersContainer(IHardwareInfo hardwareInfo)
        {
            _hardwareInfo = hardwareInfo;
            // Example: drawer modules with 4 and 6 slots give 10 slots, indexed 0 to 9; the size
            // never changes afterwards, so an index outside that range throws
            // IndexOutOfRangeException.
            int plateSlotsCount = _hardwareInfo.DrawerModules.Sum(x => x.SlotCount);
            _plateSequencers = new Abstractions.PlateSequencer.PlateSequencer[plateSlotsCount];
        }

        public int SlotCount => _plateSequencers.Length;

        /// <summary>
        /// Empty slots are treated as not running.
        /// </summary>
        public int RunningPlatesCount => _plateSequencers.Count(x => x?.IsRunning() ?? false);

        public void SetPlate(int plateIndex, Abstractions.PlateSequencer.PlateSequencer plateSequencer)
        {
            // Replaces whatever plate the slot already held.
            _plateSequencers[plateIndex] = plateSequencer;
        }

        public Abstractions.PlateSequencer.PlateSequencer GetPlate(int plateIndex) 
            => _plateSequencers[plateIndex];

        public void RemovePlate(int plateIndex)
        {
            _plateSequencers[plateIndex] = null;
        }

        public bool IsPlatePresent(int plateIndex)
        {
            return _plateSequencers[plateIndex] != null;
        }

        public Abstractions.PlateSequencer.PlateSequencer FindPlateByBarcode(string barcode) 
            => _plateSequencers.FirstOrDefault(x => x?.PlateInfo.Barcode == barcode);

        public Abstractions.PlateSequencer.PlateSequencer FindRunningPlateByPriority(int priority) 
            => _plateSequencers.FirstOrDefault(x => (x?.IsRunning() == true || x?.Postponed == true)
                                                    && x.PlateInfo!.Priority == priority);

        public IEnumerable<Abstractions.PlateSequencer.PlateSequencer> EnumerateAllSlots()
        {
            // Yields one entry per slot, including nulls for empty slots.
            return _plateSequencers;
        }

        public IEnumerable<Abstractions.PlateSequencer.PlateSequencer> EnumerateSlotsWithPlates()
        {
            return _plateSequencers.Where(x => x is { });
        }

        public IEnumerable<Abstractions.PlateSequencer.PlateSequencer> EnumerateRunningPlatesByPriority()
        {
            return EnumerateSlotsWithPlates()
                .Where(c => c.IsRunning()).OrderBy(c => c.PlateInfo.Priority);
        }

        public void RestoreAllPlates()
        {
            foreach (Abstractions.PlateSequencer.PlateSequencer plateSequencer in _plateSequencers)
            {
                // Empty slots are skipped.
                plateSequencer?.RestorePlate();
            }
        }
    }
}
