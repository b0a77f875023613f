namespace Flash.DataModel.Modules
{
    /// <summary>
    /// Module with internal sequence that cannot be interrupted.
    /// </summary>
    public interface IModuleWithSequence : IModule
    {
        /// <summary>
        /// Run the sequence (unstoppable)
        /// </summary>
        public void RunSequence(string sequenceName);
    }
}
