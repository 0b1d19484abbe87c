using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BRADAZA.Monitor.Common
{
    /// <summary>
    /// Thin wrapper over the shared ArrayPool. Rented arrays may be longer than requested, so
    /// callers must use their own lengths, not buffer.Length alone.
    /// </summary>
    public class DefaultBufferPool
    {
        public int BufferSize { get; set; } = 0x2000; // 8192 bytes

        public byte[] GetBuffer()
        {
            return ArrayPool<byte>.Shared.Rent(BufferSize);
        }

        public byte[] GetBuffer(int bufferSize)
        {
            return ArrayPool<byte>.Shared.Rent(bufferSize);
        }

        /// <summary>
        /// Return each buffer only once and stop using it after; the shared pool hands it out
        /// again.
        /// </summary>
        public void ReturnBuffer(byte[] buffer)
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    internal static class StreamExtensions
    {
        internal static Task CopyToAsync(this Stream input, Stream output, Action<byte[], int, int> onCopy, DefaultBufferPool bufferPool)
        {
            return input.CopyToAsync(output, onCopy, bufferPool, CancellationToken.None);
        }

        /// <summary>
        /// Copies until end of stream or cancellation, calling onCopy with each chunk after it is
        /// written. The buffer is always returned, even when a read or write throws; after a
        /// cancellation that leaves a read pending, only once that read ends.
        /// </summary>
        internal static async Task CopyToAsync(this Stream input, Stream output, Action<byte[], int, int> onCopy, DefaultBufferPool bufferPool, CancellationToken cancellationToken)
        {
            var buffer = bufferPool.GetBuffer();
            Task<int> read = null;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // WithCancellation yields 0 when cancelled first, which the check below treats
                    // like end of stream. The underlying read may still finish later into the
                    // buffer, so the finally block holds it back until then.
                    read = input.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    var bytesRead = await read.WithCancellation(cancellationToken);

                    if (bytesRead == 0 || cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Writes are not cancellable, so a chunk already read is never half-forwarded
                    // because of cancellation.
                    await output.WriteAsync(buffer, 0, bytesRead, CancellationToken.None);

                    onCopy?.Invoke(buffer, 0, bytesRead);
                }
            }
            finally
            {
                if (read == null || read.IsCompleted)
                {
                    bufferPool.ReturnBuffer(buffer);
                }
                else
                {
                    _ = read.ContinueWith(_ => bufferPool.ReturnBuffer(buffer), TaskScheduler.Default);
                }
            }
        }

        /// <summary>
        /// Waits for the task or for cancellation, whichever comes first; on cancellation returns
        /// default(T) and leaves the task running.
        /// </summary>
        internal static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken) where T : struct
        {
            var tcs = new TaskCompletionSource<bool>();

            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                {
                    return default(T);
                }
            }

            return await task;
        }
    }
}
