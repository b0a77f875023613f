/*
 * Applies the camera's startup settings through the native camera library and then checks that the
 * written values took effect. InitParameters first validates the configured list; if it is missing
 * or malformed, a built-in default list is written instead and not read back. Otherwise each
 * parameter becomes a deferred setter delegate handed to SpinCamera.InvokeInterop. After that,
 * boolean, float and integer values are read back and compared, while enumeration values are not
 * checked. A failure while setting or reading the configured list surfaces as an exception with a
 * logged message.
 */
using Talbetra.Flash.Common.Logger;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient;
using Newtonsoft.Json;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.SpinCamera
{
    internal class CameraParametersInitializer
    {
        private readonly ICSWLogger _logger;
        private readonly SpinCameraClient.SpinCameraLib _cameraLib;
        private readonly SpinCamera _spinCamera;
        private readonly CameraSettings _camSettings;
        /// <summary>
        /// Reused buffer of pending setter calls. SetParameters clears it before filling it again,
        /// so each call passes only its own list. Each delegate returns the library's int status
        /// from BuildCameraRequest.
        /// </summary>
        private readonly List<Func<int>> _spinCameraRequestsList = new();
        /// <summary>
        /// Taken only by GetParameters in this class, so two read-back passes on the same instance
        /// run one after the other.
        /// </summary>
        private readonly object _syncRoot = new();

        public CameraParametersInitializer(SpinCamera spinCamera, CameraSettings cameraSettings, SpinCameraLib spinCameraLib, ICSWLogger logger)
        {
            _spinCamera = spinCamera;
            _cameraLib = spinCameraLib;
            _logger = logger;
            _camSettings = cameraSettings;
        }

        public void InitParameters()
        {
            _logger.LogInfo("Initialize Camera Parameters.");

            // A failed check does not throw. The default list is written outside the try below, so
            // errors while writing it propagate without the wrapped message.
            if(!ValidateParameters(_camSettings.InitParameters))
            {
                _logger.LogWarn("Parameters for Camera Setting are incorrect using default parameters");
                SetDefaultParameters();
                return;
            }

            try
            {
                // Values are written first and then read back from the camera. A read failure or
                // mismatch in GetParameters throws and is reported through the catch below.
                SetParameters(_camSettings.InitParameters);
                GetParameters(_camSettings.InitParameters);
            }
            catch (Exception exception)
            {
                var errorMessage = $"Could not initialize parameters: {exception.Message}";
                _logger.LogError(errorMessage);
                throw new Exception(errorMessage);
            }
        }

        /// <summary>
        /// Returns false for a null or empty list, for any entry with a null or empty Interface,
        /// Value or Name, and for an Interface that is not a CameraInterfaceParam name or is
        /// IString. Enumeration values are accepted as any non-empty text.
        /// </summary>
        private static bool ValidateParameters(List<CameraInitParameter> parameters)
        {
            if(parameters == null || !parameters.Any())
            {
                return false;
            }

            foreach (var parameter in parameters)
            {
                if(string.IsNullOrEmpty(parameter.Interface) || 
                   string.IsNullOrEmpty(parameter.Value) ||
                   string.IsNullOrEmpty(parameter.Name))
                {
                    return false;
                }

                // Enum.TryParse here is case-sensitive, like the exact string comparisons in
                // GetParameters. It also accepts numeric strings such as "2".
                var convertSucceeded = Enum.TryParse<CameraInterfaceParam>(parameter.Interface, out var param);

                if(!convertSucceeded || param == CameraInterfaceParam.IString)
                {
                    return false;
                }

                switch (param)
                {
                    case CameraInterfaceParam.IEnumeration:
                        break;
                    default:
                        // A value passes if it parses as a double, uint or bool; for example "0.5"
                        // and "true" pass, while "fast" does not.
                        if(double.TryParse(parameter.Value, out _) || uint.TryParse(parameter.Value, out _) ||
                           bool.TryParse(parameter.Value, out _))
                        {
                            return true;
                        }
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs inside a queued delegate, so parsing happens only when that delegate is invoked. A
        /// Value that does not fit its interface makes uint.Parse throw at that point, for example
        /// "1.5" or "-3" for IInteger. The returned int is the native status code, and IString
        /// writes nothing and reports 0.
        /// </summary>
        private int BuildCameraRequest(string propertyInterface, string propertyName, string propertyValue)
        {
            var isPropertyExist = Enum.TryParse<CameraInterfaceParam>(propertyInterface, out var propertyNode);

            if (!isPropertyExist)
            {
                throw new InvalidOperationException("Unknown type of interface: " + propertyInterface);
            }

            switch (propertyNode)
            {
                case CameraInterfaceParam.IBoolean:
                    var boolValue = bool.Parse(propertyValue);
                    return _cameraLib.SetParamBoolean(propertyName, boolValue);
                case CameraInterfaceParam.IEnumeration:
                    return _cameraLib.SetParamEnumeration(propertyName, propertyValue);
                case CameraInterfaceParam.IFloat:
                    var floatValue = double.Parse(propertyValue);
                    return _cameraLib.SetParamFloat64(propertyName, floatValue);
                case CameraInterfaceParam.IInteger:
                    var uintValue = uint.Parse(propertyValue);
                    return _cameraLib.SetParamInteger(propertyName, uintValue);
                case CameraInterfaceParam.IString:
                    return 0;
            }

            throw new InvalidOperationException($"Unknown type of value for {propertyNode} in {propertyName}.");
        }

        private void SetDefaultParameters()
        {
            // The defaults are logged as JSON before being written. GetDefaultInitialParameters
            // builds a fresh list on each call, so logging and writing use separate but identical
            // lists.
            var alternativeSettingsAsJson = JsonConvert.SerializeObject(GetDefaultInitialParameters());
            _logger.LogInfo(alternativeSettingsAsJson);
            SetParameters(GetDefaultInitialParameters());
        }

        private void SetParameters(IReadOnlyList<CameraInitParameter> parameters)
        {
            _spinCameraRequestsList.Clear();
            foreach (var param in parameters)
            {
                _logger.LogInfo($"Parameter '{param.Name}' initialize: {param.Value}");
                // The lambda captures the foreach variable, which C# gives a fresh copy per
                // iteration, so each delegate uses its own parameter's values when it runs later.
                _spinCameraRequestsList.Add(() => BuildCameraRequest(param.Interface, param.Name, param.Value));
            }

            // Only the delegates are passed here; when BuildCameraRequest actually runs is up to
            // InvokeInterop.
            _spinCamera.InvokeInterop(_spinCameraRequestsList);
        }

        private void GetParameters(IReadOnlyList<CameraInitParameter> parameters)
        {
            lock (_syncRoot)
            {
                foreach (var param in parameters)
                {
                    // Interface strings are compared ordinally against enum names. Enumeration
                    // entries are skipped, and any other value, such as IString, falls through
                    // unread.
                    if (param.Interface == CameraInterfaceParam.IEnumeration.ToString())
                    {
                        continue;
                    }
                    if (param.Interface == CameraInterfaceParam.IBoolean.ToString())
                    {
                        ReadBooleanParameter(param);
                        continue;
                    }

                    if (param.Interface == CameraInterfaceParam.IFloat.ToString())
                    {
                        ReadFloatParameter(param);
                        continue;
                    }

                    if (param.Interface == CameraInterfaceParam.IInteger.ToString())
                    {
                        ReadIntegerParameter(param);
                        continue;
                    }
                }
            }
        }

        private void ReadIntegerParameter(CameraInitParameter param)
        {
            _logger.LogInfo($"Reading integer parameter '{param.Name}' from camera");

            var operationResult =
                _cameraLib.GetParamInteger(param.Name, out var paramIntegerObj);

            if (operationResult != SpinCameraOperationResult.OperationSuccess)
            {
                var errorMessage = $"Cannot read integer parameter '{param.Name}', operation result: {operationResult}.";
                _logger.LogError(errorMessage);

                throw new InvalidOperationException(errorMessage);
            }

            // The configured value is parsed as a double and compared with a 1% tolerance relative
            // to it. An expected 1000 accepts 990 to 1010, while an expected 0 allows no
            // difference at all.
            var expectedParameter = double.Parse(param.Value);
            if (Math.Abs(expectedParameter - paramIntegerObj.Value) >
                Math.Abs(expectedParameter * 0.01))
            {
                var errorMessage =
                    $"Parameter integer '{param.Name}' mismatch. Expected: {param.Value}, current value is: {paramIntegerObj.Value}.";

                _logger.LogError(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            _logger.LogInfo($"Parameter integer '{param.Name}' is: {paramIntegerObj.Value}.");
        }

        private void ReadFloatParameter(CameraInitParameter param)
        {
            _logger.LogInfo($"Reading float parameter '{param.Name}' from camera");

            var operationResult =
                _cameraLib.GetParamFloat64(param.Name, out var paramFloatObject, false);

            if (operationResult != SpinCameraOperationResult.OperationSuccess)
            {
                var errorMessage = $"Cannot read float param '{param.Name}', operation result: {operationResult}.";
                _logger.LogError(errorMessage);

                throw new InvalidOperationException(errorMessage);
            }

            var expectedParameter = double.Parse(param.Value);

            // Same 1% relative rule as for integers, so for an expected 20.0 any read value from
            // 19.8 to 20.2 passes.
            if (Math.Abs(paramFloatObject.Value - expectedParameter) > Math.Abs(0.01 * expectedParameter))
            {
                var errorMessage =
                    $"Parameter float param '{param.Name}' mismatch. Expected: {param.Value}, current value is: {paramFloatObject.Value}.";

                _logger.LogError(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            _logger.LogInfo($"Parameter float '{param.Name}' is {paramFloatObject.Value}.");
        }

        private void ReadBooleanParameter(CameraInitParameter param)
        {
            _logger.LogInfo($"Reading boolean parameter '{param.Name}' from camera");

            var operationResult =
                _cameraLib.GetParamBoolean(param.Name, out var paramBooleanObj, false);

            if (operationResult != SpinCameraOperationResult.OperationSuccess)
            {
                var errorMessage = $"Cannot read boolean parameter '{param.Name}', operation result: {operationResult}.";
                _logger.LogWarn(errorMessage);

                throw new InvalidOperationException(errorMessage);
            }

            // Booleans need an exact match. bool.Parse accepts "True" or "false" in any casing and
            // ignores surrounding spaces.
            if (paramBooleanObj.Value != bool.Parse(param.Value))
            {
                var errorMessage =
                    $"Parameter boolean '{param.Name}' mismatch. Expected: {param.Value}, current value is: {paramBooleanObj.Value}.";

                _logger.LogError(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            _logger.LogInfo($"Parameter boolean '{param.Name}' is: {paramBooleanObj.Value}.");
        }

        /// <summary>
        /// The list is applied in order, so TriggerMode is first set to Off and ends On, because
        /// its second entry comes after TriggerSource and TriggerOverlap. TriggerDelay is the only
        /// non-enumeration entry.
        /// </summary>
        private static IReadOnlyList<CameraInitParameter> GetDefaultInitialParameters()
        {
            var parameters = new List<CameraInitParameter>() { 
                new() { Interface = "IEnumeration", Name = "AcquisitionMode", Value = "Continuous" },
                new() { Interface = "IEnumeration", Name = "PixelFormat", Value = "Mono8" },
                new() { Interface = "IEnumeration", Name = "ExposureAuto", Value = "Off" },
                new() { Interface = "IEnumeration", Name = "ExposureMode", Value = "Timed" },
                new() { Interface = "IEnumeration", Name = "GainAuto", Value = "Off" },
                new() { Interface = "IEnumeration", Name = "TriggerMode", Value = "Off" },
                new() { Interface = "IEnumeration", Name = "TriggerSource", Value = "Software" },
                new() { Interface = "IEnumeration", Name = "TriggerOverlap", Value = "Off" },
                new() { Interface = "IFloat", Name = "TriggerDelay", Value = "0" },
                new() { Interface = "IEnumeration", Name = "TriggerMode", Value = "On" },
                new() { Interface = "IEnumeration", Name = "BinningSelector", Value = "All" },
            };
            return parameters;
        }
    }
}
