/*
 * Stand-in for the DnsClient package's internal DnsRecordFactory class, written from its caller
 * (DnsMessageHandler): reads resource records from the wire through a shared DnsDatagramReader.
 * A and AAAA records are built from their data; any other record keeps its raw data in an
 * UnknownRecord, so the reader always ends just past the record.
 */
using System.Linq;
using DnsClient.Protocol;

namespace DnsClient
{
    public class DnsRecordFactory
    {
        private readonly DnsDatagramReader _reader;

        public DnsRecordFactory(DnsDatagramReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Reads the fixed part of a resource record: name, type, class, TTL and data length.
        /// </summary>
        public ResourceRecordInfo ReadRecordInfo()
        {
            var domainName = _reader.ReadDnsName();
            var recordType = (ResourceRecordType)_reader.ReadUInt16NetworkOrder();
            var recordClass = (QueryClass)_reader.ReadUInt16NetworkOrder();
            var timeToLive = (int)_reader.ReadUInt32NetworkOrder();
            var rawDataLength = _reader.ReadUInt16NetworkOrder();

            return new ResourceRecordInfo(domainName, recordType, recordClass, timeToLive, rawDataLength);
        }

        /// <summary>
        /// Reads the record data that follows <paramref name="info"/>.
        /// </summary>
        public DnsResourceRecord GetRecord(ResourceRecordInfo info)
        {
            if (info.RecordType == ResourceRecordType.A && info.RawDataLength == 4)
            {
                return new ARecord(info, _reader.ReadIPAddress());
            }

            if (info.RecordType == ResourceRecordType.AAAA && info.RawDataLength == 16)
            {
                return new AaaaRecord(info, _reader.ReadIPv6Address());
            }

            return new UnknownRecord(info, _reader.ReadBytes(info.RawDataLength).ToArray());
        }
    }
}
