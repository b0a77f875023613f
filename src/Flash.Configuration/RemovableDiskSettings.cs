namespace Flash.Configuration
{
    /// <summary>
    /// RemovableDiskSettings.json: the folder that stands for the USB drive (the mount point of the removable disk);
    /// a relative path is taken from the program's folder. The drive is present when the folder exists.
    /// </summary>
    public class RemovableDiskSettings
    {
        public string RootDirectory { get; set; }
    }
}
