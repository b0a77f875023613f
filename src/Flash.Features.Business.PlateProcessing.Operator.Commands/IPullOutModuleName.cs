namespace Flash.Features.Business.PlateProcessing.Operator.Commands
{
    /// <summary>
    /// cannot use interface IModule because of cyclic dependency
    /// There interface is still required
    /// </summary>
    public interface IPullOutModuleName
    {
        /// <summary>
        /// Returns only the module's name, as a plain string.
        /// </summary>
        string GetModuleName();
    }
}
