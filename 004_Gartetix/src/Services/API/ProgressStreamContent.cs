/*
 * Wraps a stream as HTTP request content and reports upload progress as a fraction from 0 to 1
 * while the stream is copied to the request. The length is read once in the constructor and also
 * serves as the declared content length, so the stream must support Length.
 */
using System.Net;
using System.Net.Http;

namespace Gartetix.Services.API;

public class ProgressStreamContent : HttpContent
{
    private const int DefaultBufferSize = 81920;

    private readonly Stream _content;
    private readonly int _bufferSize;
    private readonly IProgress<double>? _progress;
    private readonly long _contentLength;
    private readonly bool _disposeStream;

    public ProgressStreamContent(
        Stream content,
        IProgress<double>? progress,
        int bufferSize = DefaultBufferSize,
        bool disposeStream = true)
    {
        _content = content;
        _progress = progress;
        _bufferSize = bufferSize;
        _contentLength = content.Length;
        _disposeStream = disposeStream;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        // The copy runs on the thread pool in chunks of _bufferSize bytes. After each write it
        // reports bytes sent divided by total, for example 40960 of 163840 bytes gives 0.25.
        return Task.Run(async () =>
        {
            byte[] buffer = new byte[_bufferSize];
            long totalBytesRead = 0;
            int bytesRead;

            while ((bytesRead = await _content.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await stream.WriteAsync(buffer, 0, bytesRead);

                totalBytesRead += bytesRead;

                // An empty stream never reports progress, which also avoids dividing by zero.
                if (_contentLength > 0)
                {
                    _progress?.Report((double)totalBytesRead / _contentLength);
                }
            }
        });
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _contentLength;
        return true;
    }

    /// <summary>
    /// The wrapped stream is disposed along with this content unless the caller passed
    /// disposeStream as false to keep it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && _disposeStream)
        {
            _content.Dispose();
        }

        base.Dispose(disposing);
    }
}
