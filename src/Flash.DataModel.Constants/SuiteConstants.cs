namespace Flash.DataModel.Constants
{
    /// <summary>
    /// Constants used within the software.
    /// </summary>
    public static class SuiteConstants
    {
        /// <summary>
        /// Software constants.
        /// </summary>
        public static class Software
        {
            /// <summary>
            /// Software build date.
            /// </summary>
            public static readonly string BuildDate = "build-date";

            /// <summary>
            /// Software Download URL.
            /// </summary>
            public static readonly string DownloadUrl = "download-url";

            /// <summary>
            /// Software name.
            /// </summary>
            public static readonly string Name = "software-name";

            /// <summary>
            /// Software version.
            /// </summary>
            public static readonly string Version = "software-version";
        }
    }
}
