/*
 * Drives a separate camera process over TCP using a binary request/reply protocol. Each request
 * writes a command code as an int, then either a parameter (a length-prefixed, NUL-terminated
 * string or a raw value type) or an int 0 placeholder, and optionally a second value. It then
 * reads an int status; on success, get-requests go on to read a marshaled struct or a
 * length-prefixed byte block. Each request and its reply run under the one lock, so replies from
 * different threads never interleave. Create starts the system service, InitializeConnection must
 * succeed before any command, and Close either shuts the service down gracefully or kills it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Talbetra.Flash.Common.Logger;
using Flash.Utils.Processes;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient.Dto;
using System.Threading.Tasks;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient
{
    public sealed class SpinCameraLib
    {
        /// <summary>
        /// Used both as the killall target and in log text.
        /// </summary>
        public const string PROCESS_NAME = "SpinCamera.App";

        private readonly ICSWLogger _logger;
        private readonly CameraSettings _cameraSettings;
        private TcpClient _client;
        private NetworkStream _stream;
        /// <summary>
        /// Set by CloseSocket (also reached from the Shutdown task on a pool thread) and read by
        /// Close, so it means the socket is gone and a graceful shutdown can no longer be sent.
        /// </summary>
        private volatile bool _systemClosed = default;
        /// <summary>
        /// Monitor locks are reentrant, so the public getters can hold it while GetCommand takes it
        /// again.
        /// </summary>
        private readonly object _sync = new();

        /// <summary>
        /// Does not connect; instances come from Create and need InitializeConnection before any
        /// command.
        /// </summary>
        private SpinCameraLib(CameraSettings cameraSettings, ICSWLogger logger)
        {
            _logger = logger;
            _logger.LogInfo("Enter");
            _cameraSettings = cameraSettings;
        }

        public int BeginAcquisition()
        {
            // With no parameters, SetCommand still sends an int 0 after the command code.
            return SetCommand(SpinCameraCommand.BeginAcquisitionCommand, null, null);
        }

        public int EndAcquisition()
        {
            return SetCommand(SpinCameraCommand.EndAcquisitionCommand, null, null);
        }

        public int Execute(string param)
        {
            return SetCommand(SpinCameraCommand.ExecuteCommand, param, null);
        }

        /// <summary>
        /// The lock spans both the struct read in GetCommand and the following byte read, so the
        /// string payload is consumed before any other thread can send a request.
        /// </summary>
        public int GetParamString(string param, out string output)
        {
            lock (_sync)
            {
                var result = GetCommand<SpinCameraParamString>(SpinCameraCommand.GetParamStringCommand, param,
                    out var state);
                if (state != SpinCameraOperationResult.OperationSuccess)
                {
                    output = null;
                    return state;
                }


                // The reply struct carries the byte count of the text that follows; those bytes
                // are decoded with the same Encoding.Default used for sending.
                var buffer = ReadResult((int)result.Length);
                output = System.Text.Encoding.Default.GetString(buffer);
                return SpinCameraOperationResult.OperationSuccess;
            }
        }

        public int SetParamEnumeration(string param, string name)
        {
            return SetCommand(SpinCameraCommand.SetParamEnumerationCommand, param, name);
        }

        public int GetParamEnumeration(string param, out string output)
        {
            lock (_sync)
            {
                // Same two-step read as GetParamString: a length struct, then that many text
                // bytes.
                var result = GetCommand<SpinCameraParamString>(SpinCameraCommand.GetParamEnumerationCommand, param,
                    out var state);
                if (state != SpinCameraOperationResult.OperationSuccess)
                {
                    output = null;
                    return state;
                }

                var buffer = ReadResult((int)result.Length);
                output = System.Text.Encoding.Default.GetString(buffer);
                return SpinCameraOperationResult.OperationSuccess;
            }
        }

        public int SetParamInteger(string param, uint value)
        {
            // Because SetCommand takes dynamic arguments, this sends the command, the name as a
            // length-prefixed string, then the uint as raw bytes.
            return SetCommand(SpinCameraCommand.SetParamIntegerCommand, param, value);
        }

        public int SetParamFloat64(string param, double value)
        {
            // The double is written raw via the generic value-type overload, chosen at runtime.
            return SetCommand(SpinCameraCommand.SetParamFloat64Command, param, value);
        }

        public int SetParamBoolean(string param, bool value)
        {
            return SetCommand(SpinCameraCommand.SetParamBooleanCommand, param, value);
        }

        public int Grab(out SpinCameraParamImage result, int timeoutMs)
        {
            // The timeout travels as a decimal string, e.g. 500 becomes "500". Locking is left to
            // GetCommand, and on failure the result is default.
            result = GetCommand<SpinCameraParamImage>(SpinCameraCommand.GrabCommand, timeoutMs.ToString("D"), out var state);
            return state;
        }

        /// <summary>
        /// Unlike the other commands, this writes its frame directly (command, then an int 0), so
        /// socket failures surface straight from Send/ReceiveTcpMessage. On success it reads a
        /// ulong byte count followed by the image bytes; on failure it returns an empty array with
        /// the status.
        /// </summary>
        public int Retrieve(out byte[] result)
        {
            lock (_sync)
            {
                _logger.LogDebug("Enter, start retrieve");
                var imageData = new byte[0];
                WriteCommand(SpinCameraCommand.RetrieveCommand);
                WriteCommand(0);
                var state = ReadResult<int>();
                if (state == SpinCameraOperationResult.OperationSuccess)
                {
                    // The ulong length is narrowed with an unchecked cast before the read.
                    var imageLength = (int)ReadResult<ulong>();
                    imageData = ReadResult(imageLength);
                }

                result = imageData;
                return state;
            }
        }

        /// <summary>
        /// If the socket is already closed, the process is killed outright. Otherwise Shutdown runs
        /// on a pool thread and gets ParameterTimeout milliseconds; on timeout the process is
        /// killed and marked closed.
        /// </summary>
        public void Close()
        {
            if (_systemClosed)
            {
                var ecKilling = KillCameraService();
                _logger.LogInfo($"System was already closed, killing error code: {ecKilling}.");
            }
            else
            {
                _logger.LogInfo("Shutting down Spincamera.App service");
                var task = Task.Run(Shutdown);
                // Wait reports only whether the task finished in time, not Shutdown's bool result.
                var isSuccessShutdown = task.Wait(_cameraSettings.ParameterTimeout);
                if (isSuccessShutdown)
                {
                    _logger.LogInfo("Spin camera server shutdown completed.");
                }
                else
                {
                    _logger.LogError("Could not gracefully shutdown camera service, so we will killing it.");
                    KillCameraService();
                    _systemClosed = true;
                }
            }
        }

        public static SpinCameraLib Create(CameraSettings cameraSettings, ICSWLogger logger)
        {
            logger.LogInfo("Starting the camera service.");
            var serviceName = cameraSettings.TCPServiceName;
            if (serviceName == null || !serviceName.All(c => char.IsLetterOrDigit(c) || ":-_.@\\".IndexOf(c) >= 0))
            {
                logger.LogError($"The camera service name '{serviceName}' is not valid, the camera service was not started.");
                return new SpinCameraLib(cameraSettings, logger);
            }

            int ec = ProcessUtility.RunProcessAsSuperUser(app: "systemctl",
                args: $"start {serviceName}",
                output: out _);
            logger.LogInfo($"The camera service was started, error code: {ec}.");
            return new SpinCameraLib(cameraSettings, logger);
        }

        /// <summary>
        /// Sends SIGKILL, via killall run as superuser, to every process named PROCESS_NAME, and
        /// returns killall's exit code.
        /// </summary>
        public static int KillCameraService()
        {
            return ProcessUtility.RunProcessAsSuperUser(app: "killall",
                args: $"-s SIGKILL {PROCESS_NAME}",
                output: out _);
        }

        /// <summary>
        /// When ignoreNotAvailableOrNotReadable is set, NodeNotAvailable and NodeNotReadable become
        /// success with Value false. Any other failure returns its status with a default struct.
        /// </summary>
        public int GetParamBoolean(string param, out SpinCameraParamBoolean result,
            bool ignoreNotAvailableOrNotReadable = false)
        {
            result = GetCommand<SpinCameraParamBoolean>(SpinCameraCommand.GetParamBooleanCommand, param, out var state);
            if (ignoreNotAvailableOrNotReadable && (state == SpinCameraOperationResult.NodeNotAvailable ||
                                                    state == SpinCameraOperationResult.NodeNotReadable))
            {
                result.Value = false;
                return SpinCameraOperationResult.OperationSuccess;
            }

            return state;
        }

        public int GetParamInteger(string param, out SpinCameraParamInteger result)
        {
            result = GetCommand<SpinCameraParamInteger>(SpinCameraCommand.GetParamIntegerCommand, param, out var state);
            return state;
        }

        public int GetParamFloat64(string param, out SpinCameraParamFloat64 result,
            bool ignoreNotAvailableOrNotReadable = false)
        {
            // A null param is sent as an empty string, because null + "\0" yields "\0".
            result = GetCommand<SpinCameraParamFloat64>(SpinCameraCommand.GetParamFloat64Command, param, out var state);
            if (ignoreNotAvailableOrNotReadable && (state == SpinCameraOperationResult.NodeNotAvailable ||
                                                    state == SpinCameraOperationResult.NodeNotReadable))
            {
                // NaN in all three fields marks the value as unavailable while still reporting
                // success.
                result = new SpinCameraParamFloat64
                {
                    Value = double.NaN,
                    Min = double.NaN,
                    Max = double.NaN
                };
                return SpinCameraOperationResult.OperationSuccess;
            }

            return state;
        }

        /// <summary>
        /// Only a client that still reports Connected blocks this; a null, disposed or dropped
        /// client lets a new connection be made.
        /// </summary>
        public void InitializeConnection()
        {
            if (_client is {Connected: true})
            {
                throw new InvalidOperationException(
                    $"The connection was already established, a new connection cannot be made!");
            }

            EstablishConnectionToCameraService();
        }

        /// <summary>
        /// Retries every RetryConnectionMilliseconds until a connect succeeds. The deadline is
        /// checked only after a failed attempt, so at least one attempt is always made. With a
        /// 10000 ms timeout, a 1000 ms retry and instant failures, about eleven attempts run before
        /// the last SocketException is rethrown. Exceptions other than SocketException escape at
        /// once.
        /// </summary>
        private void EstablishConnectionToCameraService()
        {
            _logger.LogInfo($"Start initializing a connection to {PROCESS_NAME} service with timeout {_cameraSettings.InitConnectTimeoutMilliseconds}ms.");
            var stopWatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    lock (_sync)
                    {
                        TryConnect();
                        _logger.LogInfo($"The connection to {PROCESS_NAME} service has been established within {stopWatch.Elapsed.Seconds}seconds.");
                        return;
                    }
                }
                catch (SocketException e)
                {
                    if (stopWatch.ElapsedMilliseconds > _cameraSettings.InitConnectTimeoutMilliseconds)
                    {
                        _logger.LogError($"Cannot establish a connection to SpinCamera.App, no mor retry!", e);
                        throw;
                    }

                    _logger.LogWarn($"Cannot establish a connection to {PROCESS_NAME}." +
                                    $"The retry attempt to establish a connection will occur within {_cameraSettings.RetryConnectionMilliseconds}ms.");
                    Thread.Sleep(_cameraSettings.RetryConnectionMilliseconds);
                }
            }
        }

        private void TryConnect()
        {
            // This TcpClient constructor connects synchronously and throws SocketException when
            // the server refuses or is unreachable, which drives the retry loop.
            _client = new TcpClient(_cameraSettings.TCPServerIP, _cameraSettings.TCPServerPort)
            {
                ReceiveTimeout = _cameraSettings.ParameterTimeout,
                SendTimeout = _cameraSettings.ParameterTimeout,
                LingerState = new LingerOption(true, 0)
            };
            _stream = _client.GetStream();
            _logger.LogDebug($"Setting timeout on stream to {_cameraSettings.ParameterTimeout}.");
            // Read and write timeouts make a stalled service raise an IOException, which
            // Send/ReceiveTcpMessage turn into a closed socket plus SpinCameraLibException.
            _stream.WriteTimeout = _cameraSettings.ParameterTimeout;
            _stream.ReadTimeout = _cameraSettings.ParameterTimeout;
            _logger.LogInfo("TCP Server connected");
        }

        /// <summary>
        /// param1 and param2 are dynamic, so WriteCommand resolves at runtime to the string
        /// overload or the value-type overload. A non-success status is returned, not thrown. Any
        /// exception, including those already raised by Send/ReceiveTcpMessage, is logged and
        /// rethrown as a new SpinCameraLibException without the inner exception.
        /// </summary>
        private int SetCommand(SpinCameraCommand command, dynamic param1 = null, dynamic param2 = null)
        {
            lock (_sync)
            {
                try
                {
                    _logger.LogDebug($"SetCommand {command} => {param1}, {param2}");
                    WriteCommand(command);
                    if (param1 != null)
                    {
                        WriteCommand(param1);
                    }
                    else
                    {
                        // Keeps every frame with at least one word after the command code: a
                        // parameterless command sends the code followed by an int 0.
                        WriteCommand(0);
                    }

                    // A null second value sends nothing at all, unlike a null first value.
                    if (param2 != null)
                    {
                        WriteCommand(param2);
                    }

                    var result = ReadResult<int>();
                    if (result != SpinCameraOperationResult.OperationSuccess)
                    {
                        _logger.LogDebug($"SetCommand {command} => {param1}, {param2} returned non success result: {result}.");
                    }
                    return result;
                }
                catch (Exception e)
                {
                    string message = $"An error occurred while executing SetCommand: {command} => {param1}, {param2}.";
                    _logger.LogError(message, e);
                    throw new SpinCameraLibException(message);
                }
            }
        }


        /// <summary>
        /// T must marshal to exactly the reply's byte size, because Marshal.SizeOf&lt;T&gt;() bytes
        /// are read after a success status. On failure no payload is read and default T is
        /// returned.
        /// </summary>
        private T GetCommand<T>(SpinCameraCommand command, string param, out int state) where T : struct
        {
            lock (_sync)
            {
                try
                {
                    _logger.LogDebug($"GetCommand {command} => {param}.");

                    var result = new T();
                    WriteCommand(command);
                    WriteCommand(param);
                    var returned = ReadResult<int>();
                    if (returned == SpinCameraOperationResult.OperationSuccess)
                    {
                        result = ReadResult<T>();
                    }
                    else
                    {
                        _logger.LogWarn($"GetCommand {command} => ({param}) returned non success result: {returned}.");
                    }

                    state = returned;
                    _logger.LogDebug($"GetCommand {command} => {param}, " +
                                     $"execution command result: {returned}, " +
                                     $"command returned value: {result}.");
                    return result;
                }
                catch (Exception e)
                {
                    var message = $"An error occurred while executing GetCommand: {command} => {param}.";
                    _logger.LogError(message, e);
                    throw new SpinCameraLibException(message);
                }
            }
        }

        /// <summary>
        /// EndAcquisition must succeed before ShutdownCommand is sent. Exceptions are swallowed and
        /// yield false, and the finally block always closes the socket, so _systemClosed ends up
        /// true on every path.
        /// </summary>
        private bool Shutdown()
        {
            _logger.LogInfo("Shutting down the camera.");
            try
            {
                var result = EndAcquisition();
                _logger.LogInfo($"End camera acquisition. result: {result}");
                if (result != SpinCameraOperationResult.OperationSuccess)
                {
                    return false;
                }

                // Sent without parameters, so only the int 0 placeholder follows the command code.
                result = SetCommand(SpinCameraCommand.ShutdownCommand);
                _logger.LogInfo($"Shutdown command sent. result: {result}");
                return result == SpinCameraOperationResult.OperationSuccess;
            }
            catch (Exception e)
            {
                _logger.LogError($"Error occurred while shutting down camera, ignoring it.", e);
            }
            finally
            {
                CloseSocket();
            }

            return false;
        }

        #region Protocol Write members

        // Write SpinCameraCommand
        private void WriteCommand(SpinCameraCommand value)
        {
            _logger.LogDebug($"Start sending type: SpinCameraCommand, value: {value}");
            // The command travels as its underlying int value.
            var buffer = MarshalUtils.GetBytes((int)value);
            SendTcpMessage(buffer);
            _logger.LogDebug($"End sending type: SpinCameraCommand, value: {value}. Length = {buffer.Length}");
        }

        // Write string
        private void WriteCommand(string value)
        {
            _logger.LogDebug("Start sending type: string, value: " + value);
            // The size prefix counts the encoded bytes including the terminating NUL. For example,
            // "Width" is sent as int 6 followed by six bytes.
            var buffer = System.Text.Encoding.Default.GetBytes(value + "\0");
            int size = buffer.Length;
            WriteCommand(size);
            SendTcpMessage(buffer);
            _logger.LogDebug($"End sending type: string, value: {value}. Length = {size}");
        }

        // Write another type (value types only!)
        private void WriteCommand<T>(T value) where T : struct
        {
            _logger.LogDebug($"Start sending type: {typeof(T).Name}, value: {value}");
            var buffer = MarshalUtils.GetBytes(value);
            SendTcpMessage(buffer);
            _logger.LogDebug($"End sending type: {typeof(T).Name}, value: {value}. Length = {buffer.Length}");
        }

        #endregion

        # region Protocol Read members

        // Read value types only!
        private T ReadResult<T>() where T : struct
        {
            // Reads the struct's marshaled size and converts those bytes; a short read at end of
            // stream passes fewer bytes to the conversion.
            return MarshalUtils.FromBytes<T>(ReadResult(Marshal.SizeOf<T>()));
        }

        /// <summary>
        /// Loops until expectedSize bytes arrive or the peer closes the stream. Each Read asks only
        /// for the remaining count, so it never consumes bytes belonging to the next reply. For
        /// example, with 10 expected, reads of 6 and then 4 give 10. A size of 0 skips the loop and
        /// returns an empty array; a negative size throws when the buffer is allocated.
        /// </summary>
        private byte[] ReadResult(int expectedSize)
        {
            _logger.LogDebug($"Start read {expectedSize} bytes.");
            var buffer = new byte[expectedSize];

            var imageBuffer = new System.Collections.Generic.List<byte>();
            int totalRead = 0;
            bool readSuccess = true;
            while (totalRead < expectedSize && readSuccess)
            {
                int sizeRead = ReceiveTcpMessage(buffer, expectedSize - totalRead);
                _logger.LogDebug($"Bytes received: {sizeRead}\\{expectedSize}.");
                // A zero-byte Read means the peer closed the connection; the partial data is still
                // returned, and the warning below records the shortfall.
                if (sizeRead == 0)
                {
                    readSuccess = false;
                    _logger.LogDebug($"ReadResult EOF => size={expectedSize}, totalRead={totalRead}.");
                }
                else if (sizeRead < 0)
                {
                    throw new InvalidOperationException($"Read syscall error (return value: {sizeRead}).");
                }

                // The scratch buffer is reused on every pass, so only its first sizeRead bytes are
                // valid.
                imageBuffer.AddRange(buffer.Take(sizeRead));
                totalRead += sizeRead;
            }

            if (totalRead == expectedSize)
            {
                _logger.LogDebug($"End reading ({totalRead} bytes). Requested read size ({expectedSize} bytes).");
            }
            else
            {
                _logger.LogWarn($"End reading ({totalRead} bytes) differs with requested read size ({expectedSize} bytes).");
            }

            return imageBuffer.ToArray();
        }
        #endregion

        #region Send/Receive methods

        /// <summary>
        /// Any write failure, including a timeout or a never-opened stream, disposes the socket and
        /// throws with the innermost exception's message; after that, Close kills the process.
        /// </summary>
        private void SendTcpMessage(byte[] data)
        {
            try
            {
                _stream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                var error = ex.GetBaseException().Message;
                _logger.LogError("An error occurred while write to socket " + error);
                CloseSocket();
                throw new SpinCameraLibException(error);
            }
        }

        /// <summary>
        /// A read timeout expires here and is handled the same way as a write failure.
        /// </summary>
        private int ReceiveTcpMessage(byte[] data, int size)
        {
            try
            {
                return _stream.Read(data, 0, size);
            }
            catch (Exception ex)
            {
                var error = ex.GetBaseException().Message;
                _logger.LogError("An error occurred while reading from socket " + error);
                CloseSocket();
                throw new SpinCameraLibException(error);
            }
        }

        /// <summary>
        /// Each disposal is guarded separately so a failing stream dispose still lets the client be
        /// disposed; repeated calls are harmless.
        /// </summary>
        private void CloseSocket()
        {
            _logger.LogInfo("Closing socket to camera service.");
            SafeCall(() => { _stream?.Dispose(); });
            SafeCall(() => { _client?.Dispose(); });
            _systemClosed = true;
        }

        /// <summary>
        /// Logs and swallows the exception so cleanup steps keep running.
        /// </summary>
        private void SafeCall(Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                _logger.LogError("An error occurred:", error);
            }
        }

        #endregion
    }

    /// <summary>
    /// Raised for socket failures and for any failure inside SetCommand or GetCommand; it carries
    /// only a message.
    /// </summary>
    public class SpinCameraLibException : Exception
    {
        public SpinCameraLibException(string message) : base(message)
        {
        }
    }
}
