/*
 * Frames byte payloads over a Stream and reads them back. Each frame is a SegmentType byte:
 * Content is followed by an Int32 length and the payload, Empty by nothing, and EndOfStream by an
 * Int32 status code that closes the stream. WriteToAsync produces these frames from an async
 * sequence of buffers, and ConsumeAsync parses them, handing each payload to a callback and
 * returning the final status. The Worker classes run a producer delegate on the thread pool that
 * fills an unbounded channel and report its status as a task. HttpResult drains such a source into
 * an ASP.NET Core response, and MemoryReader walks a payload when deserializing items.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Interfaces;
using MITEVEX.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace MITEVEX.Common.Http;

public static class MitevexStream
{
    /// <summary>
    /// Initial size of ConsumeAsync's read buffer, the largest piece read per call while receiving
    /// a payload, and the default chunk size of EnumerateStream.
    /// </summary>
    public const int DefaultStride = 131072; // 128 KB

    /// <summary>
    /// The leading byte of every frame; ConsumeAsync treats any other value as a malformed stream.
    /// </summary>
    public enum SegmentType : byte
    {
        EndOfStream = 0x00,
        Content = 0x01,
        Empty = 0x02
    }

    /// <summary>
    /// Attempts to read exactly <paramref name="bytesToRead"/> bytes from the stream and returns whether that was successful.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, int bytesToRead, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(buffer.Length, bytesToRead); // a new local buffer would never reach the caller
        
        // With throwOnEndOfStream false, a stream that ends early returns fewer bytes instead of
        // throwing, so a frame cut short becomes a false result.
        return await stream.ReadAtLeastAsync(buffer.AsMemory(0, bytesToRead), bytesToRead, false, cancellationToken) == bytesToRead;
    }

    /// <summary>
    /// The byte lands in buffer[0], overwriting whatever the shared buffer held.
    /// </summary>
    private static async Task<bool> ReadByteAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        return await ReadExactlyAsync(stream, buffer, 1, cancellationToken);
    }

    /// <summary>
    /// Fills buffer[0..4]; the caller decodes it with BitConverter, which reads the first four
    /// bytes in machine byte order to match the writer's BitConverter.GetBytes.
    /// </summary>
    private static async Task<bool> ReadInt32Async(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        return await ReadExactlyAsync(stream, buffer, 4, cancellationToken);
    }
    
    /// <summary>
    /// Returns the status from the EndOfStream frame, or MitevexStreamMalformed for an unknown type
    /// byte, a truncated frame, a negative length, or a stream that ends with no EndOfStream frame;
    /// frames read before the failure have already been passed to the callback.
    /// </summary>
    public static async Task<MitevexStatusCode> ConsumeAsync(Stream stream, Action<Memory<byte>> buffersCallback, CancellationToken cancellationToken)
    {
        var contentLength = 0;
        // One buffer serves for the type byte, the Int32 fields and payloads, and it keeps any
        // growth for later segments.
        var buffer = new byte[DefaultStride];

        while (await ReadByteAsync(stream, buffer, cancellationToken))
        {
            switch (buffer[0])
            {
                case (byte)SegmentType.Content:
                    if (!await ReadInt32Async(stream, buffer, cancellationToken))
                        return MitevexStatusCode.MitevexStreamMalformed;

                    contentLength = BitConverter.ToInt32(buffer);
                    if (contentLength < 0)
                        return MitevexStatusCode.MitevexStreamMalformed;

                    // Grow the buffer only as the announced content actually arrives
                    var received = 0;
                    while (received < contentLength)
                    {
                        // Example: a length of 300000 with a 131072 buffer reads 131072, then
                        // grows to 262144 for the second chunk, then to min(300000, 524288) =
                        // 300000 for the last 37856 bytes.
                        var chunk = Math.Min(contentLength - received, DefaultStride);
                        if (buffer.Length < received + chunk)
                            Array.Resize(ref buffer, (int)Math.Min(contentLength, Math.Max(2L * buffer.Length, received + chunk)));

                        if (await stream.ReadAtLeastAsync(buffer.AsMemory(received, chunk), chunk, false, cancellationToken) != chunk)
                            return MitevexStatusCode.MitevexStreamMalformed;

                        received += chunk;
                    }
                    
                    // A zero length skips the loop and passes an empty array.
                    buffersCallback(buffer.AsMemory(0, contentLength).ToArray()); // a copy: the buffer is reused for the next segment
                    break;

                case (byte)SegmentType.EndOfStream:
                    if (!await ReadInt32Async(stream, buffer, cancellationToken))
                        return MitevexStatusCode.MitevexStreamMalformed;
                    
                    // The raw Int32 is cast without a range check, so values outside the enum are
                    // passed through to the caller.
                    return (MitevexStatusCode)BitConverter.ToInt32(buffer);

                case (byte)SegmentType.Empty:
                    // Inside the switch, continue moves to the next loop pass; Empty frames carry
                    // no data and never reach the callback.
                    continue;

                default:
                    return MitevexStatusCode.MitevexStreamMalformed;
            }
        }

        // Reached when the stream ends right before a type byte where EndOfStream was expected.
        return MitevexStatusCode.MitevexStreamMalformed;
    }

    /// <summary>
    /// Each Content payload is turned into one T by the type's static Deserialize, with the reader
    /// starting at offset 0; an exception from Deserialize or the callback propagates out of
    /// ConsumeAsync.
    /// </summary>
    public static async Task<MitevexStatusCode> ConsumeAsync<T>(Stream stream, Action<T> itemsCallback, CancellationToken cancellationToken) where T : IMitevexStreamSerializable<T>
    {
        return await ConsumeAsync(stream, buffer =>
        {
            var reader = new MemoryReader(buffer);

            var item = T.Deserialize(ref reader);

            itemsCallback(item);
        }, cancellationToken);
    }

    /// <summary>
    /// Every frame is flushed on its own so a reader receives it as soon as it is written. Whatever
    /// happens, the stream gets an EndOfStream trailer: the worker status on normal completion,
    /// ConnectionDrop on cancellation, or CommunicationFailed on any exception.
    /// </summary>
    public static async Task WriteToAsync(Stream stream, IAsyncEnumerable<Memory<byte>> source, Task<MitevexStatusCode>? statusTask, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var buffer in source)
            {
                // The token is only checked when the source yields the next buffer, so
                // cancellation while waiting on the source surfaces as an exception from the
                // source instead.
                if (cancellationToken.IsCancellationRequested)
                {
                    // CancellationToken.None lets the trailer be written even though the token has
                    // already fired.
                    await stream.WriteAsync(new [] { (byte)SegmentType.EndOfStream }, CancellationToken.None);
                    await stream.WriteAsync(BitConverter.GetBytes((int)MitevexStatusCode.ConnectionDrop), CancellationToken.None);
                    await stream.FlushAsync(CancellationToken.None);
                    return;
                }

                // Empty buffers become one-byte Empty frames, which ConsumeAsync skips.
                if (buffer.Length == 0)
                {
                    await stream.WriteAsync(new [] { (byte)SegmentType.Empty }, cancellationToken);
                    await stream.FlushAsync(cancellationToken);
                    continue;
                }

                await stream.WriteAsync(new [] { (byte)SegmentType.Content }, cancellationToken);
                await stream.WriteAsync(BitConverter.GetBytes(buffer.Length), cancellationToken);
                await stream.WriteAsync(buffer, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            
            await stream.WriteAsync(new [] { (byte)SegmentType.EndOfStream }, cancellationToken);
            // Awaited only after the source is exhausted; for workers the channel is completed in
            // the task's finally block, so the status follows shortly. A null task reports OK.
            var status = statusTask is not null ? await statusTask : MitevexStatusCode.OK;
            await stream.WriteAsync(BitConverter.GetBytes((int)status), cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception here, including an OperationCanceledException from the source or a
            // write, ends up as CommunicationFailed.
            Log.Error(ex, "An error occurred during the MITEVEX Stream.");
            await stream.WriteAsync(new [] { (byte)SegmentType.EndOfStream }, CancellationToken.None); // the token may be what ended it
            await stream.WriteAsync(BitConverter.GetBytes((int)MitevexStatusCode.CommunicationFailed), CancellationToken.None);
            await stream.FlushAsync(CancellationToken.None);
        }
    }

    public static async Task WriteToAsync<T>(Stream stream, Worker<T> worker, CancellationToken cancellationToken) where T : IMitevexStreamSerializable<T>
    {
        await WriteToAsync(stream, worker.ItemChannel.SerializeChannel(cancellationToken), worker.StatusTask, cancellationToken);
    }

    public class Worker<T> where T : IMitevexStreamSerializable<T>
    {
        /// <summary>
        /// Unbounded, so items pile up in memory if the producer outpaces the HTTP writer; the
        /// options declare one reader and one writer.
        /// </summary>
        public readonly Channel<T> ItemChannel = Channel.CreateUnbounded<T>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        public readonly Task<MitevexStatusCode> StatusTask;
    
        public Worker(Func<Channel<T>, Task<MitevexStatusCode>> worker)
        {
            // The delegate starts on the thread pool as soon as the Worker is constructed, before
            // anyone reads the channel.
            StatusTask = Task.Run(async () =>
            {
                // An exception becomes Error_Exception; the finally block completes the writer so
                // the reader's enumeration ends instead of waiting forever.
                try { return await worker(ItemChannel); }
                catch (Exception ex) { Log.Error(ex, "The MITEVEX Stream worker failed."); return MitevexStatusCode.Error_Exception; }
                finally { ItemChannel.Writer.Complete(); }
            });
        }
    }

    public class Worker
    {
        public readonly Channel<Memory<byte>> BufferChannel = Channel.CreateUnbounded<Memory<byte>>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        public readonly Task<MitevexStatusCode> StatusTask;

        /// <summary>
        /// Set by the header callback; a later call overwrites this field, but HeadersReady keeps
        /// the first value.
        /// </summary>
        public Dictionary<string, string>? Headers;
        /// <summary>Completed by the header callback, or with no headers when the worker ends without calling it.</summary>
        public readonly TaskCompletionSource<Dictionary<string, string>?> HeadersReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    
        public Worker(Func<Channel<Memory<byte>>, Action<Dictionary<string, string>>, Task<MitevexStatusCode>> worker)
        {
            StatusTask = Task.Run(async () =>
            {
                // TrySetResult lets only the first header call complete HeadersReady.
                try { return await worker(BufferChannel, headers => HeadersReady.TrySetResult(Headers = headers)); }
                catch (Exception ex) { Log.Error(ex, "The MITEVEX Stream worker failed."); return MitevexStatusCode.Error_Exception; }
                finally { BufferChannel.Writer.Complete(); HeadersReady.TrySetResult(Headers); }
            });
        }
    }
    
    /// <summary>
    /// The response is sent as a MITEVEX frame stream, with the final status in the EndOfStream
    /// trailer instead of the HTTP status code.
    /// </summary>
    public class HttpResult : ActionResult
    {
        private readonly IAsyncEnumerable<Memory<byte>> _source;
        private readonly Task<MitevexStatusCode>? _statusTask;
        private readonly Dictionary<string, string>? _headers;
        private readonly CancellationToken _ct;
        /// <summary>Headers that a worker hands over later; awaited before the response starts.</summary>
        private Task<Dictionary<string, string>?>? HeadersTask { get; init; }

        public HttpResult(IAsyncEnumerable<Memory<byte>> source, Task<MitevexStatusCode>? statusTask, Dictionary<string, string>? headers, CancellationToken cancellationToken)
        {
            _source = source;
            _statusTask = statusTask;
            _headers = headers;
            _ct = cancellationToken;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            var response = context.HttpContext.Response;
            
            // Set a custom status code to not trigger any middlewares where the other status codes represent MITEVEX MitevexStatusCodes
            response.StatusCode = 261;
            response.ContentType = "application/octet-stream";

            // Headers must be set before StartAsync; for a byte-buffer worker this waits until it
            // calls the header callback or ends.
            var headers = HeadersTask is null ? _headers : await HeadersTask;
            if (headers is not null)
            {
                foreach (var (key, value) in headers)
                    response.Headers.Append(key, value);
            }
            
            // Start the response first to allow the client to read data in chunks
            await response.StartAsync();
            
            // Uses the token given at construction, not the request's abort token.
            await WriteToAsync(response.Body, _source, _statusTask,_ct);

            await response.CompleteAsync();
        }

        /// <summary>
        /// Opens the file for reading and sends it as Content frames with an OK trailer;
        /// EnumerateStream disposes the FileStream when the enumeration ends.
        /// </summary>
        public static HttpResult FromPackage(InstallPackageInformationDto packageInfo, CancellationToken cancellationToken)
        {
            if (packageInfo.FilePath is null)
                throw new ArgumentException($"{nameof(InstallPackageInformationDto)}.{nameof(InstallPackageInformationDto.FilePath)} may not be null", nameof(packageInfo));
            
            if (!File.Exists(packageInfo.FilePath))
                throw new FileNotFoundException("The provided file does not exist.", packageInfo.FilePath);
            
            var fs = new FileStream(packageInfo.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var packageInfoJson = JsonSerializer.SerializeToNode(packageInfo)!; // the caller's (cached) object keeps its FilePath
            // The key is the C# property name, which matches the serialized name under default
            // serializer options.
            packageInfoJson[nameof(packageInfo.FilePath)] = null;

            var headers = new Dictionary<string, string>
            {
                [MitevexHeaders.InstallPackageInfo] = packageInfoJson.ToJsonString(),
                [MitevexHeaders.FileSizeBytes] = fs.Length.ToString()
            };
            
            return new HttpResult(fs.EnumerateStream(), null, headers, cancellationToken);
        }

        public static HttpResult FromWorker<T>(Worker<T> worker, CancellationToken cancellationToken) where T : IMitevexStreamSerializable<T>
        {
            // Typed workers have no header callback, so no headers are sent.
            return new HttpResult(worker.ItemChannel.SerializeChannel(cancellationToken), worker.StatusTask, null, cancellationToken);
        }
        
        public static HttpResult FromWorker(Worker worker, CancellationToken cancellationToken)
        {
            // HeadersTask makes ExecuteResultAsync wait for the worker's headers.
            return new HttpResult(worker.BufferChannel.Reader.ReadAllAsync(cancellationToken), worker.StatusTask, null, cancellationToken) { HeadersTask = worker.HeadersReady.Task };
        }

        public static HttpResult FromWorker<T>(Func<Channel<T>, Task<MitevexStatusCode>> worker, CancellationToken cancellationToken) where T : IMitevexStreamSerializable<T>
            => FromWorker(new Worker<T>(worker), cancellationToken);

        public static HttpResult FromWorker(Func<Channel<Memory<byte>>, Action<Dictionary<string, string>>, Task<MitevexStatusCode>> worker, CancellationToken cancellationToken)
            => FromWorker(new Worker(worker), cancellationToken);
    }

    /// <summary>
    /// Reads fields one after another from a payload; Position only moves forward after a
    /// successful read, and callers may set it directly.
    /// </summary>
    public class MemoryReader(Memory<byte> buffer, int offset = 0)
    {
        public readonly Memory<byte> Buffer = buffer;

        public int Position = offset;

        /// <summary>
        /// Values are copied from raw bytes in machine byte order, and reading at any alignment
        /// works. Example: an int at Position 6 of an 8-byte buffer has only 2 bytes left, so the
        /// method returns false and Position stays at 6.
        /// </summary>
        public bool TryRead<T>(out T value) where T : struct
        {
            value = default;
            
            // Types that hold references are refused, since raw bytes cannot form a valid
            // reference.
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                return false;
            
            var size = Unsafe.SizeOf<T>(); // the bytes MemoryMarshal.TryRead reads (a bool is one, an enum its underlying type)
            
            if (!MemoryMarshal.TryRead(Buffer.Span[Position..], out value)) // false when fewer bytes remain
                return false;

            Position += size;
            return true;
        }

        /// <summary>
        /// A string is a ushort byte count (at most 65535) followed by that many UTF-8 bytes; a
        /// count of 0 yields null, so null and empty strings read back the same.
        /// </summary>
        public bool TryRead(out string? value)
        {
            value = null;
            
            if (!TryRead<ushort>(out var stringByteLength))
                return false;
            
            if (stringByteLength == 0)
                return true;

            // Fails when the announced length runs past the end of the buffer.
            if (Buffer.Length - Position < stringByteLength)
                return false;
            
            value = Encoding.UTF8.GetString(Buffer.Slice(Position, stringByteLength).Span);
            Position += stringByteLength;
            
            return true;
        }
    }
    
    /// <summary>
    /// Enumerates all bytes of this stream in chunks of <paramref name="stride"/> bytes.
    /// </summary>
    /// <param name="stream">The stream to be enumerated.</param>
    /// <param name="stride">The chunk size (defaults to 128 KB).</param>
    /// <returns>A new <see cref="IAsyncEnumerable{T}"/> to enumerate all buffers of the stream.</returns>
    public static async IAsyncEnumerable<Memory<byte>> EnumerateStream(this Stream stream, int? stride = null)
    {
        // The same array is yielded every time, so each Memory is only valid until the next item
        // is requested; WriteToAsync writes each buffer before asking for the next.
        var buffer = new byte[stride ?? DefaultStride];
        int bytesRead;

        try
        {
            // No cancellation token reaches ReadAsync; the loop ends when the stream reports 0
            // bytes.
            while ((bytesRead = await stream.ReadAsync(buffer)) > 0) 
                yield return buffer.AsMemory(0, bytesRead);
        }
        finally // also when the enumeration stops early
        {
            // Runs after the last chunk, on an exception, or when the consumer stops early, so the
            // stream is owned and disposed here.
            stream.Dispose();
        }
    }

    /// <summary>
    /// Enumerates a <see cref="Channel{T}"/> of <see cref="IMitevexStreamSerializable{T}"/> by reading all written items and serializing them, then providing the serialized buffers.
    /// </summary>
    /// <param name="channel">The <see cref="Channel{T}"/> to serialize the items from.</param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T">The type of items to serialize.</typeparam>
    /// <returns>A new <see cref="IAsyncEnumerable{T}"/> to enumerate all serialized buffers.</returns>
    public static async IAsyncEnumerable<Memory<byte>> SerializeChannel<T>(this Channel<T> channel, [EnumeratorCancellation] CancellationToken cancellationToken) where T : IMitevexStreamSerializable<T>
    {
        // Ends once the writer is completed and drained; if the token fires while waiting,
        // ReadAllAsync throws OperationCanceledException, which WriteToAsync turns into
        // CommunicationFailed.
        await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken))
        {
            // A null item becomes an empty buffer, written as an Empty frame, so the consumer gets
            // no item for it.
            yield return item?.Serialize() ?? [];
        }
    }
}
