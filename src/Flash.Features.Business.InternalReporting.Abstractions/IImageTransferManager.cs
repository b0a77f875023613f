namespace Flash.Features.Business.InternalReporting.Abstractions;

/// <summary>
/// The plates whose images did not reach the Suite, by kind of failure.
/// </summary>
public interface IImageTransferManager
{
    List<string> GetPlateBarcodesForImageTransferFailed();

    List<string> GetPlateBarcodesForGenericImageTransferError();

    List<string> GetPlateBarcodesForImageTransferNotificationFails();
}
