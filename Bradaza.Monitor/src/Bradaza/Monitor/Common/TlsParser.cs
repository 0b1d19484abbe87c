/*
 * Pulls the server name out of a TLS ClientHello at the start of a byte buffer. On success it
 * returns the name's byte length; otherwise it returns a negative code. -1 means the buffer is
 * shorter than the record header or the record, -2 means the hello has an older format or carries
 * no name, and -5 means the bytes break the expected layout. ParseTlsHeader walks the record and
 * handshake headers to the extensions block, and ParseExtensions finds the server_name extension.
 * ParseServerNameExtension then writes the first host_name entry into the ref argument, which is
 * left untouched on every failure path.
 */
using System;
using System.Linq;
using System.Text;

namespace BRADAZA.Monitor.Common
{
    class TlsParser
    {
        /// <summary>
        /// The record header is 5 bytes: content type, a 2-byte version and a 2-byte length.
        /// </summary>
        private const int TLS_HEADER_LEN = 5;
        private const uint TLS_HANDSHAKE_CONTENT_TYPE = 0x16;
        private const uint TLS_HANDSHAKE_TYPE_CLIENT_HELLO = 0x01;

        public static int ParseTlsHeader(byte[] data, int data_len, ref string hostname)
        {
            var res = TLS_HEADER_LEN;
            if (data_len < TLS_HEADER_LEN)
            {
                return -1;
            }

            // A set high bit in byte 0 together with 1 in byte 2 matches the SSL 2.0 ClientHello
            // layout, which has no extensions.
            if ((((data[0] & 0x80) != 0) && data[2] == TLS_HANDSHAKE_TYPE_CLIENT_HELLO))
            {
                return -2;
            }

            if (data[0] != TLS_HANDSHAKE_CONTENT_TYPE)
            {
                return -5;
            }

            uint ver_maj = data[1];
            uint ver_min = data[2];

            if (ver_maj < 3)
            {
                return -2;
            }

            // The record length is read from bytes 3 and 4, big-endian, plus the header: length
            // bytes 0x02 0x00 give 512 + 5 = 517.
            int len = ((int)data[3] << 8) + (int)data[4] + TLS_HEADER_LEN;

            // Bytes past the first record are ignored; a buffer holding only part of the record
            // gives -1, like a short header.
            data_len = Math.Min(data_len, len);
            if (data_len < len)
            {
                return -1;
            }

            // gets handshake type
            if (res + 1 > data_len)
            {
                return -5;
            }
            if (data[res] != TLS_HANDSHAKE_TYPE_CLIENT_HELLO)
            {
                return -5;
            }

            // skips handshake type (1), length (3), version (2), random (32)
            res += 4 + 2 + 32;
            if (res + 1 > data_len)
            {
                return -5;
            }

            // Skips session ID
            len = (int)data[res];
            res += 1 + len;
            if (res + 2 > data_len)
            {
                return -5;
            }

            // Skips cipher suites
            len = ((int)data[res] << 8) + (int)data[res + 1];
            res += 2 + len;
            if (res + 1 > data_len)
            {
                return -5;
            }

            // Skips compression methods
            len = (int)data[res];
            res += 1 + len;
            // An SSL 3.0 hello may end right after compression methods; other versions that end
            // there fail the -5 check below.
            if ((res == data_len && ver_maj == 3 && ver_min == 0))
            {
                Console.WriteLine("Received SSL 3.0 handshake without extensions");
                return -2;
            }
            if ((res + 2) > data_len)
            {
                return -5;
            }

            // Gets extensions length
            len = ((int)data[res] << 8) + (int)data[res + 1];
            res += 2;
            if ((res + len) > data_len)
            {
                return -5;
            }

            // The extensions block is copied so that ParseExtensions indexes from 0; len, not the
            // copy's length, bounds it.
            return ParseExtensions(data.Skip(res).ToArray(), len, ref hostname);
        }

        private static int ParseExtensions(byte[] data, int dataLen, ref string hostname)
        {
            var pos = 0;

            // Each extension has a 2-byte type and a 2-byte big-endian length; type 0x0000 is
            // server_name.
            while (pos + 4 <= dataLen)
            {
                // Gets extension length
                var len = ((int)data[(pos + 2)] << 8) + (int)data[(pos + 3)];

                // Checks if it's a server name extension
                if (data[pos] == 0x00 && data[(pos + 1)] == 0x00)
                {
                    // There can be only one extension of each type, so we break
                    // our state and move p to beinnging of the extension here
                    if (pos + 4 + len > dataLen) { return -5; }
                    return ParseServerNameExtension(data.Skip(pos + 4).ToArray(), len, ref hostname);
                }
                pos += 4 + len; // Advance to the next extension header
            }
            // An extension length that runs past the block, or 1 to 3 leftover bytes, leaves pos
            // off dataLen; ending exactly with no server_name gives -2.
            if (pos != dataLen)
            {
                return -5;
            }


            return -2;
        }

        /// <summary>
        /// After a 2-byte list length, each entry is a 1-byte type and a 2-byte length; only type 0
        /// is read, and the others are stepped over.
        /// </summary>
        private static int ParseServerNameExtension(byte[] data, int data_len, ref string hostname)
        {
            var pos = 2; // skip server name list length

            while (pos + 3 < data_len)
            {
                var len = ((int)data[(pos + 1)] << 8) + (int)data[(pos + 2)];

                if (pos + 3 + len > data_len)
                {
                    return -5;
                }

                switch (data[pos])
                {
                    case 0x00: /* host_name */
                        // The count returned is bytes, not characters: the 3-byte name a.b returns
                        // 3.
                        hostname = Encoding.UTF8.GetString(data.Skip(pos + 3).Take(len).ToArray());
                        return len;
                    default:
                        break;
                }
                pos += 3 + len;
            }
            // Check we ended where we expected to
            if (pos != data_len)
            {
                return -5;
            }

            return -2;
        }

    }
}
