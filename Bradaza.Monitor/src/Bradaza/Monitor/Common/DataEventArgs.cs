/*
 * Event arguments for a slice of a byte buffer: Count bytes starting at Offset, holding the array
 * reference as passed.
 */
using System;

namespace BRADAZA.Monitor.Common
{
    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(byte[] buffer, int offset, int count)
        {
            Buffer = buffer;
            Offset = offset;
            Count = count;
        }

        public byte[] Buffer { get; }
        public int Offset { get; }
        public int Count { get; }
    }
}
