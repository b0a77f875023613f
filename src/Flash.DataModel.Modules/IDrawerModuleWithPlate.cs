using Flash.Common.ServiceResponse;

namespace Flash.DataModel.Modules
{
    /// <summary>
    /// A drawer module with plate detection per slot
    /// </summary>
    public interface IDrawerModuleWithPlate
    {
        /// <summary>
        /// The overload below also hands back a ServiceResponseCode through errorCode.
        /// </summary>
        bool IsPlateExist(int slotIndex);

        bool IsPlateExist(int slotIndex, out ServiceResponseCode errorCode);

        bool HasPlateInSlot(int slotIndex);
    }
}
