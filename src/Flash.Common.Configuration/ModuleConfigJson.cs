namespace Flash.Common.Configuration
{
    /// <summary>
    /// The base of a module's settings file: what the program writes back into it besides the device settings.
    /// </summary>
    public abstract class ModuleConfigJson<T> : ConfigJson<T> where T : ModuleConfigJson<T>
    {
        /// <summary>
        /// The error the module was faulted with (a ServiceResponseCode; 0 when none); it is kept over a restart.
        /// </summary>
        public int LatchingError { get; set; }
    }
}
