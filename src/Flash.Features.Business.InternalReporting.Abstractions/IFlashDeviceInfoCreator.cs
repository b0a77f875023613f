using Flash.DataModel.Service;

namespace Flash.Features.Business.InternalReporting.Abstractions;

/// <summary>
/// Puts together the instrument's status and the built-in users for the UI.
/// </summary>
public interface IFlashDeviceInfoCreator
{
    FlashDeviceInfo Create();

    HardcodedUserInfo GetHardcodedUserInfo();
}
