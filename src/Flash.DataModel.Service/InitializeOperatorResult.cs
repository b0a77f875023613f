namespace Flash.DataModel.Service
{
    /// <summary>
    /// How the module initialization ended, and how many devices had their firmware updated first.
    /// </summary>
    public class InitializeOperatorResult
    {
        public InitializeOperatorResult(Flash.Common.ServiceResponse.ServiceResponseCode serviceResponseCode, int numberOfUpdatedDevices)
        {
            ServiceResponseCode = serviceResponseCode;
            NumberOfUpdatedDevices = numberOfUpdatedDevices;
        }

        public Flash.Common.ServiceResponse.ServiceResponseCode ServiceResponseCode { get; }

        public int NumberOfUpdatedDevices { get; }

        public bool WasUpdatePerformed => NumberOfUpdatedDevices > 0;
    }
}
