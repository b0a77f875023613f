using System.Threading.Tasks;

namespace Flash.DataModel.Modules
{
    /// <summary>
    /// Command interface
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Run Asynchronously
        /// </summary>
        public Task RunAsync();
    }
}
