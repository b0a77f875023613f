namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient
{
    /// <summary>
    /// Holds the valid return codes of the camera service
    /// </summary>
    public static class SpinCameraOperationResult
    {
        /// <summary>
        /// The camera command execution success
        /// </summary>
        public static readonly int OperationSuccess = 0;

        /// <summary>
        /// The USB-port of the operating system doesn't see the camera
        /// </summary>
        public static readonly int NodeNotAvailable = 1;

        /// <summary>
        /// Camera Communication error
        /// </summary>
        public static readonly int NodeNotReadable = 2;

        /// <summary>
        /// Camera Communication error
        /// </summary>
        public static readonly int NodeNotWritable = 3;

        /// <summary>
        /// Camera Communication error
        /// </summary>
        public static readonly int UnknownCommand = 65535;

        /// <summary>
        /// Error on getting the next available camera image frame
        /// </summary>
        public static readonly int GrabGetNextImageError = -1;

        /// <summary>
        /// Error on grabbing some image
        /// </summary>
        public static readonly int GrabImageIncompleteError = -2;
    }
}
