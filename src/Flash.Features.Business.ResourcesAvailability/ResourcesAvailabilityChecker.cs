using System.Linq;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Features.Business.ResourcesAvailability.Core
{
    /// <summary>
    /// The instrument's disk must hold the data of a run of every plate in the drawers, above the space its logs keep
    /// free (500 MB, as the loggers). The data of a plate run is taken as <see cref="RequiredSpacePerPlateInMegabytes" />.
    /// </summary>
    public class ResourcesAvailabilityChecker : IResourcesAvailabilityChecker
    {
        public const long MinimumFreeSpaceInMegabytes = 500;
        public const long RequiredSpacePerPlateInMegabytes = 500;

        private readonly IInstrumentDiskSpaceService _diskSpaceService;
        private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;

        public ResourcesAvailabilityChecker(IInstrumentDiskSpaceService diskSpaceService, IFlashPlateInfoRepository flashPlateInfoRepository)
        {
            _diskSpaceService = diskSpaceService;
            _flashPlateInfoRepository = flashPlateInfoRepository;
        }

        public bool HasFreeDiskSpaceToRunAllPlates()
        {
            long plates = _flashPlateInfoRepository.GetAllPlateInfosWithLocalization().Count();
            long requiredMegabytes = MinimumFreeSpaceInMegabytes + plates * RequiredSpacePerPlateInMegabytes;
            return _diskSpaceService.FreeSpaceInBytes >= requiredMegabytes * 1024 * 1024;
        }
    }
}
