/*
 * Serves the camera's live frames as an MJPEG stream on the loopback interface. The camera's
 * callback encodes each frame to a gray JPEG and publishes it through a shared
 * TaskCompletionSource. An accept loop starts one task per connected client, and each client task
 * writes every frame it can await under a multipart boundary. Start must come before frames flow;
 * Stop cancels the shared token and stops the listener, which ends the accept loop and every
 * client task.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.Services.SystemInfo.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using JpegLibrary;
using Talbetra.Flash.Common.Logger;

namespace Flash.Module.Imager.Streamer
{
    /// <summary>
    /// Streams the camera's live frames, encoded as JPEG (JpegLibrary), on http://127.0.0.1:port as an MJPEG stream
    /// (multipart/x-mixed-replace), to any number of clients.
    /// </summary>
    public sealed class JpegStreamServer : IDisposable
    {
        private const string Boundary = "frame";
        private const int Quality = 75;

        private readonly ICamera _camera;
        private readonly ICSWLogger _logger;
        private readonly Action<IFrame, string> _saveFrameCallback;
        /// <summary>
        /// Pending source of the next encoded frame; OnFrame swaps in a fresh one and completes the
        /// old, so every waiting client gets the same bytes and a slow client skips frames instead
        /// of queueing them.
        /// </summary>
        private TaskCompletionSource<byte[]> _nextFrame = NewFrameSource();
        private CancellationTokenSource _cancellation;
        private TcpListener _listener;

        public JpegStreamServer(ICamera camera, ICSWLogger logger, ISystemInformationProvider systemInformationProvider,
            Action<IFrame, string> saveFrameCallback)
        {
            _camera = camera;
            _logger = logger;
            _saveFrameCallback = saveFrameCallback;
        }

        public void Start(int port)
        {
            // A second Start stops the camera stream and disposes the previous listener and token
            // source before new ones are made.
            if (_listener != null)
            {
                // started again: the new stream replaces the running one
                Stop();
                Dispose();
            }

            _cancellation = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _camera.StartLiveStreaming(OnFrame);
            // Not awaited: the loop runs until the token is cancelled or the listener is stopped.
            _ = AcceptClientsAsync(_listener, _cancellation.Token);
            _logger.LogInfo($"Live streaming (MJPEG) on http://127.0.0.1:{port}/");
        }

        public void Stop()
        {
            _camera.StopLiveStreaming();
            _cancellation?.Cancel();
            _listener?.Stop();
            _logger.LogInfo("Live streaming stopped");
        }

        public void Dispose()
        {
            _listener?.Dispose();
            _cancellation?.Dispose();
        }

        /// <summary>
        /// Continuations run asynchronously, so TrySetResult in OnFrame does not run client writes
        /// on the camera's callback thread.
        /// </summary>
        private static TaskCompletionSource<byte[]> NewFrameSource() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private void OnFrame(IFrame frame)
        {
            try
            {
                // The frame is disposed here after encoding; an encoding failure is logged and
                // that frame is dropped, leaving clients waiting for the next one.
                using (frame)
                {
                    var jpeg = Encode(frame);
                    Interlocked.Exchange(ref _nextFrame, NewFrameSource()).TrySetResult(jpeg);
                }
            }
            catch (Exception exception)
            {
                _logger.LogError("Live frame not encoded", exception);
            }
        }

        private async Task AcceptClientsAsync(TcpListener listener, CancellationToken token)
        {
            try
            {
                // Each client is served without awaiting, so one slow client does not hold up the
                // next accept.
                while (true)
                    _ = ServeClientAsync(await listener.AcceptTcpClientAsync(token), token);
            }
            catch (Exception exception) when (token.IsCancellationRequested)
            {
                _logger.LogDebug($"Live stream listener ended: {exception.Message}");
            }
        }

        private async Task ServeClientAsync(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    // The request headers are read up to the empty line and ignored, so any path
                    // gets the stream; leaveOpen keeps the reader's disposal from closing the
                    // stream the client owns.
                    using var request = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    while (!string.IsNullOrEmpty(await request.ReadLineAsync(token)))
                    {
                    }

                    await WriteAsync(stream, "HTTP/1.1 200 OK\r\nConnection: close\r\nCache-Control: no-cache\r\n" +
                                             $"Content-Type: multipart/x-mixed-replace; boundary={Boundary}\r\n\r\n", token);
                    while (true)
                    {
                        // Volatile.Read picks up the source OnFrame last swapped in, so each pass
                        // waits for a frame newer than the one just written.
                        var jpeg = await Volatile.Read(ref _nextFrame).Task.WaitAsync(token);
                        await WriteAsync(stream, $"--{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n", token);
                        await stream.WriteAsync(jpeg, token);
                        await WriteAsync(stream, "\r\n", token);
                    }
                }
                catch (Exception exception) when (exception is OperationCanceledException or IOException)
                {
                    // Cancellation by Stop and a disconnected client both end here; the using then
                    // closes the connection.
                    _logger.LogDebug($"Live stream client left: {exception.Message}");
                }
            }
        }

        private static ValueTask WriteAsync(Stream stream, string text, CancellationToken token) =>
            stream.WriteAsync(Encoding.ASCII.GetBytes(text), token);

        private static byte[] Encode(IFrame frame)
        {
            // 8-bit encoding of one component, with the standard luminance quantization table
            // scaled to Quality and the standard luminance Huffman tables.
            var encoder = new JpegEncoder();
            encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(
                JpegStandardQuantizationTable.GetLuminanceTable(JpegElementPrecision.Precision8Bit, 0), Quality));
            encoder.SetHuffmanTable(true, 0, JpegStandardHuffmanEncodingTable.GetLuminanceDCTable());
            encoder.SetHuffmanTable(false, 0, JpegStandardHuffmanEncodingTable.GetLuminanceACTable());
            encoder.AddComponent(1, 0, 0, 0, 1, 1);
            encoder.SetInputReader(new GrayFrameReader(frame));
            var output = new ArrayBufferWriter<byte>();
            encoder.SetOutput(output);
            encoder.Encode();
            return output.WrittenSpan.ToArray();
        }

        /// <summary>
        /// The frame's pixels as one gray component: the most significant byte of each pixel, edges repeated.
        /// </summary>
        private sealed class GrayFrameReader : JpegBlockInputReader
        {
            private readonly byte[] _pixels;
            private readonly int _width;
            private readonly int _height;
            private readonly int _bytesPerPixel;

            public GrayFrameReader(IFrame frame)
            {
                _pixels = frame.RawData.ToArray();
                _width = frame.Width;
                _height = frame.Height;
                // Bytes per pixel rounded up: 8 bits give 1, 12 or 16 bits give 2.
                _bytesPerPixel = (frame.BitPerPixel + 7) / 8;
            }

            public override int Width => _width;

            public override int Height => _height;

            public override void ReadBlock(ref short blockRef, int componentIndex, int x, int y)
            {
                for (var row = 0; row < 8; row++)
                for (var column = 0; column < 8; column++)
                {
                    // Coordinates past the edge are clamped to the last row or column: with width
                    // 636, the block at x=632 reads columns 632 to 635 and repeats 635 four times.
                    var pixel = Math.Min(y + row, _height - 1) * _width + Math.Min(x + column, _width - 1);
                    // The pixel's last byte is taken as its gray value: with 2 bytes per pixel,
                    // pixel 5 reads index 11.
                    Unsafe.Add(ref blockRef, row * 8 + column) = _pixels[pixel * _bytesPerPixel + _bytesPerPixel - 1];
                }
            }
        }
    }
}
