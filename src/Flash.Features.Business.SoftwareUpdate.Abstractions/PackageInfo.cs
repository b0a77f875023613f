namespace Flash.Features.Business.SoftwareUpdate.Abstractions
{
    /// <summary>
    /// The package.json of an update package.
    /// </summary>
    public class PackageInfo
    {
        public string Version { get; set; }
    }
}
