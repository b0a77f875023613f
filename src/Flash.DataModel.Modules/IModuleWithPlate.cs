using Flash.Common.ServiceResponse;

namespace Flash.DataModel.Modules
{
    /// <summary>
    /// A module with "plate detection" sensor
    /// </summary>
    public interface IModuleWithPlate
    {
        /// <summary>
        /// Return true if current detection sensor shown there's a plate in module.
        /// </summary>
        bool HasPlate();

        /// <summary>
        /// Return true if current detection sensor shown there's a plate in module.
        /// If the module is faulted, the hasPlate will be null.
        /// </summary>
        bool? HasPlate(out ServiceResponseCode resultCode);
    }
}
