namespace Flash.DataModel.Modules
{
    /// <summary>
    /// A module able to clamp a plate
    /// </summary>
    public interface IModuleWithClamper : IModule
    {
        /// <summary>
        /// IsReadyToUnclamp and CanBeClamped are the checks paired with UnClamp and Clamp.
        /// </summary>
        void Clamp();

        bool IsReadyToUnclamp();

        bool CanBeClamped();

        void UnClamp();
    }
}
