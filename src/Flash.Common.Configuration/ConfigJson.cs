namespace Flash.Common.Configuration
{
    /// <summary>
    /// The base of every settings file's class.
    /// </summary>
    public abstract class ConfigJson<T> where T : ConfigJson<T>
    {
    }
}
