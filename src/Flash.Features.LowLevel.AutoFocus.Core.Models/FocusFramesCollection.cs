using System;
using System.Collections.Generic;
using System.Linq;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

namespace Flash.Features.LowLevel.AutoFocus.Core.Models
{
    /// <summary>
    /// A frame captured during an autofocus search, at hand height Z, with its focus score.
    /// </summary>
    public sealed record FocusFrame(double Z, IFrame Frame, double Focus);

    /// <summary>
    /// The frames of one autofocus search; disposing it disposes them.
    /// </summary>
    public sealed class FocusFramesCollection : IDisposable
    {
        private readonly List<FocusFrame> _frames = new();

        public IReadOnlyList<FocusFrame> Frames => _frames;

        public void Add(double z, IFrame frame, double focus) => _frames.Add(new FocusFrame(z, frame, focus));

        public bool Contains(double z) => _frames.Any(f => Math.Abs(f.Z - z) < 1e-6);

        /// <summary>
        /// The frame with the highest score (the lowest Z of equal scores).
        /// </summary>
        public FocusFrame Best => _frames.OrderByDescending(f => f.Focus).ThenBy(f => f.Z).FirstOrDefault();

        public void Dispose() => _frames.ForEach(f => f.Frame?.Dispose());
    }
}
