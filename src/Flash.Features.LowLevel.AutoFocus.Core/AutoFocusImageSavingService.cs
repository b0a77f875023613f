/*
 * Writes the frames from one autofocus run to disk in a folder per well and section. It also
 * writes a FocusData.txt index that lists each file's Z and focus score and then the best Z, and
 * logs each saved path with its size. The base folder and image format come from
 * AutoFocusParameters, frame encoding goes to the frame saver, and folder and text creation go to
 * the file-system utility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Flash.Common.Coordinate;
using Flash.DataModel.Microplate;
using Flash.Features.LowLevel.AutoFocus.Core.Models;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Utils.FileSystem;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.AutoFocus.Core
{
    internal sealed class AutoFocusImageSavingService : IAutoFocusImageSavingService
    {
        private readonly ICSWLogger _logger;
        private readonly AutoFocusParameters _parameters;
        private readonly ICapturedFrameSaver _capturedFrameSaver;
        private readonly IFileSystemUtility _fileSystemUtility;
        
        public AutoFocusImageSavingService(ICSWLogger logger, AutoFocusParameters parameters,
            ICapturedFrameSaver capturedFrameSaver, IFileSystemUtility fileSystemUtility)
        {
            _logger = logger;
            _parameters = parameters;
            _capturedFrameSaver = capturedFrameSaver;
            _fileSystemUtility = fileSystemUtility;
        }

        public void SaveImages(MicroplatePos pos, double bestPosition, FocusFramesCollection focusFramesCollection)
        {
            // For example, well row 2, column 3, section 0, 1 gives
            // Storage/<SaveDirectory>/well_2_3_Section_0_1, relative to the current directory.
            string dirTarget = Path.Combine("Storage", _parameters.SaveDirectory,
                $"well_{pos.WellRow}_{pos.WellCol}_Section_{pos.SectionRow}_{pos.SectionCol}");
            int imageIndex = 0;
            var filesArray = new List<(string, long)>();

            _fileSystemUtility.CreateDirectory(dirTarget);

            using (var tw = _fileSystemUtility.CreateText(Path.Combine(dirTarget, "FocusData.txt")))
            {
                foreach (var focusFrame in focusFramesCollection.Frames)
                {
                    // The index is incremented before use, so names are 1-based. It also keeps
                    // names distinct when two frames round to the same Z.
                    imageIndex++;

                    // If the rounded Z is 12.346, ".000" formats it as "12.346" and the name
                    // becomes "12_346_1". A value of 0.5 becomes ".500", which gives "_500_1"
                    // because the format has no leading zero.
                    var name = $"{PositionDoubleExtension.ToPrecisionOfPositionDouble(focusFrame.Z, 3):.000}_{imageIndex}"
                        .Replace('.', '_');
                    var filename = name + "." + _parameters.SaveFormat;
                    var pathToSave = Path.Combine(dirTarget, filename);

                    _capturedFrameSaver.Save(focusFrame.Frame, pathToSave);
                    
                    tw.WriteLine("{0}: Z={1}; FocusScore={2}", filename, focusFrame.Z, focusFrame.Focus);

                    // The size is read back after Save, so the file must exist at pathToSave or
                    // FileInfo.Length throws.
                    FileInfo fi = new FileInfo(pathToSave);
                    filesArray.Add((pathToSave, fi.Length));
                }

                // The best-Z line follows all frame lines, so readers find it at the end of the
                // index.
                tw.WriteLine($"\r\nBest Focus at Z={bestPosition}");
                LogSavedImages(filesArray);
            }
        }

        private void LogSavedImages(IReadOnlyCollection<(string, long)> files)
        {
            // Integer division truncates sizes, so a 1500-byte file is logged as 1 KiB.
            var values = files.Select(x => $"Size: {x.Item2 / 1024} KiB :: {x.Item1}");
            string logMessage = string.Join(Environment.NewLine, values);
            _logger.LogInfo($"Autofocus, saved {files.Count} image(s){Environment.NewLine}{logMessage}");
        }
    }
}
