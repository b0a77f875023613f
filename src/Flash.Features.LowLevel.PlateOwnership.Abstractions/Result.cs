namespace Flash.Features.LowLevel.PlateOwnership.Abstractions
{
    /// <summary>
    /// The answer of <see cref="IPlatePermissionInfoService"/>.
    /// </summary>
    public abstract class Result
    {
    }

    /// <summary>
    /// The user may act on the plate.
    /// </summary>
    public sealed class OkResult : Result
    {
    }

    /// <summary>
    /// The user may not act on the plate.
    /// </summary>
    public sealed class UnauthorizedResult : Result
    {
    }

    /// <summary>
    /// No plate with that barcode is loaded.
    /// </summary>
    public sealed class PlateNotFound : Result
    {
    }
}
