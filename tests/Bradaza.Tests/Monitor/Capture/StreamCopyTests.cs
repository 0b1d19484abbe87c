using BRADAZA.Monitor.Common;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Bradaza.Tests.Monitor.Capture
{
    public class StreamCopyTests
    {
        // Cancelled while a read that ignores the token is pending: the next renter on this thread
        // must not get the buffer that read still writes into.
        [Fact]
        public void CopyToAsync_KeepsBufferOfPendingReadOutOfPool()
        {
            Task.Run(() =>
            {
                var input = new PendingReadStream();
                using var cancel = new CancellationTokenSource();
                var copy = input.CopyToAsync(new MemoryStream(), null, new DefaultBufferPool(), cancel.Token);
                cancel.Cancel();
                copy.Wait();

                Assert.NotSame(input.Buffer, ArrayPool<byte>.Shared.Rent(0x2000));
                input.Read.SetResult(0);
            }).Wait();
        }

        private sealed class PendingReadStream : MemoryStream
        {
            public byte[] Buffer;
            public readonly TaskCompletionSource<int> Read = new TaskCompletionSource<int>();

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Buffer = buffer;
                return Read.Task;
            }
        }
    }
}
