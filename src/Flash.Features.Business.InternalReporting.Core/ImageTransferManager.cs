/*
 * Lists the barcodes of plates that the plate-info repository returns with a localization and that
 * have at least one run step ending in a given image-transfer error code. Each of the three public
 * queries fixes one code and shares the same filter.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.Common.ServiceResponse;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Features.Business.InternalReporting.Core;

/// <summary>
/// Finds the plates in the drawers with a run step that ended in an image transfer error.
/// </summary>
public sealed class ImageTransferManager : IImageTransferManager
{
    private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;

    public ImageTransferManager(IFlashPlateInfoRepository flashPlateInfoRepository)
    {
        _flashPlateInfoRepository = flashPlateInfoRepository;
    }

    public List<string> GetPlateBarcodesForImageTransferFailed() => GetPlateBarcodes(ServiceResponseCode.ImageTransferFailed);

    public List<string> GetPlateBarcodesForGenericImageTransferError() => GetPlateBarcodes(ServiceResponseCode.ImageTransferError);

    public List<string> GetPlateBarcodesForImageTransferNotificationFails() => GetPlateBarcodes(ServiceResponseCode.ImageTransferNotificationFailed);

    private List<string> GetPlateBarcodes(ServiceResponseCode error)
    {
        // Plates without run steps are skipped instead of throwing. A plate with two matching
        // steps gives its barcode once, because filtering is per plate. No match gives an empty
        // list.
        return _flashPlateInfoRepository.GetAllPlateInfosWithLocalization()
            .Select(p => p.FlashPlateInfo)
            .Where(plate => plate.DpcrRunSteps != null && plate.DpcrRunSteps.Any(step => step.ErrorStatus == error))
            .Select(plate => plate.Barcode)
            .ToList();
    }
}
