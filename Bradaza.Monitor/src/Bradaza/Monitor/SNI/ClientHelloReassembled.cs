/*
 * Collects the outbound TCP segments that carry a TLS ClientHello, one stream per source port.
 * The SYN gives the sequence number where the first data byte must start; the empty ACK that ends
 * the handshake opens the stream only when its sequence number is that one, so the stream begins
 * at the first byte of the connection. Data segments with the same acknowledgement number are
 * then appended in order, and the stream is handed out once it holds the whole TLS record.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BRADAZA.Monitor.SNI
{
    internal class ClientHelloReassembled
    {
        private const int TLS_HEADER_LEN = 5;
        private const byte TLS_HANDSHAKE_CONTENT_TYPE = 0x16;

        private class HelloStream
        {
            public uint Ack;
            public MemoryStream Data = new MemoryStream();
        }

        /// <summary>
        /// Sequence number of the first data byte per source port, from the SYN.
        /// </summary>
        private readonly Dictionary<ushort, uint> _synSeqs = new Dictionary<ushort, uint>();
        /// <summary>
        /// One stream per source port; a new handshake on the port replaces the old one.
        /// </summary>
        private readonly Dictionary<ushort, HelloStream> _streams = new Dictionary<ushort, HelloStream>();

        public void AddSynAckPacket(ushort port, uint seq)
        {
            lock (_streams)
            {
                _synSeqs[port] = seq;
                _streams.Remove(port);
            }
        }

        public void AddNew(ushort port, uint ack, uint seq)
        {
            lock (_streams)
            {
                // Only the ACK that follows the SYN seen for this port, before any data, opens a
                // stream; a connection caught midway never does.
                if (_synSeqs.TryGetValue(port, out var synSeq) && synSeq == seq)
                {
                    _synSeqs.Remove(port);
                    _streams[port] = new HelloStream { Ack = ack };
                }
            }
        }

        public void Add(ushort port, uint ack, byte[] payload)
        {
            lock (_streams)
            {
                if (!_streams.TryGetValue(port, out var stream) || stream.Ack != ack)
                {
                    return;
                }
                // Segments arrive in sequence order, so each one continues the stream.
                stream.Data.Write(payload, 0, payload.Length);
                // A stream that does not start with a handshake record is no ClientHello.
                if (stream.Data.Length > 0 && stream.Data.GetBuffer()[0] != TLS_HANDSHAKE_CONTENT_TYPE)
                {
                    _streams.Remove(port);
                }
            }
        }

        /// <summary>
        /// Returns the whole TLS record once the stream holds the length its header names, and
        /// forgets the stream; returns null while bytes are missing.
        /// </summary>
        public byte[] ReassembledTCP(ushort port, uint ack)
        {
            lock (_streams)
            {
                if (!_streams.TryGetValue(port, out var stream) || stream.Ack != ack || stream.Data.Length < TLS_HEADER_LEN)
                {
                    return null;
                }
                var data = stream.Data.GetBuffer();
                var recordLength = (data[3] << 8) + data[4] + TLS_HEADER_LEN;
                if (stream.Data.Length < recordLength)
                {
                    return null;
                }
                _streams.Remove(port);
                return data.AsSpan(0, recordLength).ToArray();
            }
        }
    }
}
