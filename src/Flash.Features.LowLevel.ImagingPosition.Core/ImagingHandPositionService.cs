using Flash.Common.Coordinate;
using Flash.Features.LowLevel.ImagingPosition.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.ImagingPosition.Core
{
    /// <summary>
    /// The hand holds the plate under the camera with the plate's axes along its own: a point of the plate is seen when
    /// the hand stands at the imaging origin (ImagingSettings.ImagingOrigin: where the plate's origin is seen) moved
    /// by the point's X and Y.
    /// </summary>
    public sealed class ImagingHandPositionService : IImagingHandPositionService
    {
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        public ImagingHandPositionService(ICacheService cacheService, ICSWLogger logger)
        {
            _cacheService = cacheService;
            _logger = logger;
        }

        public Position3D GetImagingPos(Position3D positionAtPlate, bool saveMatrix)
        {
            Position3D origin = _cacheService.GetImagingSettings().ImagingOrigin;
            if (saveMatrix)
            {
                _logger.LogInfo($"Imaging position: plate to hand = translation by ({origin.X}, {origin.Y}), Z {origin.Z}.");
            }

            return new Position3D { X = origin.X + positionAtPlate.X, Y = origin.Y + positionAtPlate.Y, Z = origin.Z };
        }
    }
}
