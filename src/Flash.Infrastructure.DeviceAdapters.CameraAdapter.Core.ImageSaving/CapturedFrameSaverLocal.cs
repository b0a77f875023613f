/*
 * Copies a fixed sample PNG to the requested path in place of encoding the frame, whose pixels are
 * ignored; the constructor throws unless the OS is Windows. Missing source files and copy errors
 * are logged as warnings and never thrown, so Save always returns normally to the caller.
 */
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Utils.FileSystem;
using Talbetra.Flash.Common.Logger;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.ImageSaving;

[ExcludeFromCodeCoverage(Justification = "Used only in the development environment (Windows).")]
internal sealed class CapturedFrameSaverLocal : ICapturedFrameSaver
{
    private const string FRAME_CAPTURE_SIMULATION_FOLDER = "Simulator";
    private const string FRAME_CAPTURE_SIMULATION_IMAGE = "PlateWellCaptureSample.png";

    private readonly IFileProvider _fileProvider;
    private readonly ICSWLogger _logger;

    /// <summary>
    /// The platform check runs before the dependencies are stored, so no instance exists on a
    /// non-Windows OS.
    /// </summary>
    public CapturedFrameSaverLocal(IFileProvider fileProvider, ICSWLogger logger)
    {
        var isTest = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        if (!isTest)
        {
            throw new NotSupportedException("This focus scoring is for local development only!");
        }

        _fileProvider = fileProvider;
        _logger = logger;
    }
    public void Save(IFrame frame, string path)
    {
        // A relative path, "Simulator" joined with the sample file name; how it is resolved is
        // left to the file provider.
        var pathSource = Path.Combine(FRAME_CAPTURE_SIMULATION_FOLDER, FRAME_CAPTURE_SIMULATION_IMAGE);
        
        if (_fileProvider.FileExists(pathSource))
        {
            try
            {
                // The third argument allows an existing file at the target path to be overwritten.
                _fileProvider.CopyFile(pathSource, path, true);
            }
            catch (Exception e)
            {
                // Only the message is logged, and the exception is not rethrown, so the caller
                // cannot tell that no file was written.
                _logger.LogWarn($"An error occurred while copying the file: {e.Message}");
            }
        }
        else
        {
            _logger.LogWarn($"Source file not found: {pathSource}");
        }
    }
}
