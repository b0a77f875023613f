/*
 * Scores sharpness as the variance of a four-neighbour Laplacian over every interior pixel,
 * reading one byte per pixel in row-major order; a frame too small, or with too few bytes for its
 * size, scores 0.
 */
using Flash.Features.LowLevel.AutoFocus.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

namespace Flash.Features.LowLevel.AutoFocus.Core.Computers
{
    /// <summary>
    /// Focus score of an 8-bit frame: the variance of its Laplacian (a sharp frame has strong edges).
    /// </summary>
    internal sealed class FocusScoringLocal : IFocusScoring
    {
        public double GetFocusScore(IFrame frame)
        {
            byte[] pixels = frame.RawData.ToArray();
            int width = frame.Width;
            int height = frame.Height;
            // A 3x3 core guarantees at least one interior pixel, so count is above zero for the
            // division below; a 3x3 frame has one Laplacian value and so a variance of 0.
            if (width < 3 || height < 3 || pixels.Length < width * height)
            {
                return 0;
            }

            double sum = 0, sumOfSquares = 0;
            long count = 0;
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int i = y * width + x;
                    // With 8-bit pixels this ranges from -1020 to 1020, and a flat area gives 0.
                    double laplacian = pixels[i - 1] + pixels[i + 1] + pixels[i - width] + pixels[i + width] - 4.0 * pixels[i];
                    sum += laplacian;
                    sumOfSquares += laplacian * laplacian;
                    count++;
                }
            }

            double mean = sum / count;
            return sumOfSquares / count - mean * mean;
        }
    }
}
