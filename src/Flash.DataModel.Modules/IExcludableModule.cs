using Flash.Common.ServiceResponse;

namespace Flash.DataModel.Modules
{
    /// <summary>
    /// A module that can be excluded from operation
    /// </summary>
    public interface IExcludableModule
    {
        /// <summary>
        /// These are read-only here; they change only through SetExcluded and SetTemporaryError.
        /// </summary>
        bool Excluded { get; }

        ServiceResponseCode TemporaryError { get; }

        void SetTemporaryError(ServiceResponseCode errorCode);

        void SetExcluded(bool excluded);
    }
}
