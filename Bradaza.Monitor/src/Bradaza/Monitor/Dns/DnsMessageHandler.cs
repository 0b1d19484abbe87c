/*
 * Parses a raw DNS reply into a DnsClient response message by walking the wire format in order:
 * the fixed header, then the question, answer, authority and additional sections. One reader holds
 * the read position, and the record factory reads through that same reader. Every section must
 * therefore be consumed in sequence so that the next one starts at the right byte.
 */
namespace BRADAZA.Monitor.Dns;

using DnsClient;
using DnsClient.Protocol;

using System;

internal class DnsMessageHandler
{
    public static DnsResponseMessage GetResponseMessage(ArraySegment<byte> responseData)
    {
        // Reading starts at offset 0 of the segment, so the segment must begin exactly at the DNS
        // header.
        DnsDatagramReader reader = new DnsDatagramReader(responseData, 0);
        DnsRecordFactory factory = new DnsRecordFactory(reader);

        // Six big-endian 16-bit header fields in wire order: id, flags, then the four section
        // counts.
        var id = reader.ReadUInt16NetworkOrder();
        var flags = reader.ReadUInt16NetworkOrder();
        var queryCount = reader.ReadUInt16NetworkOrder();
        var answerCount = reader.ReadUInt16NetworkOrder();
        var nameServerCount = reader.ReadUInt16NetworkOrder();
        var additionalCount = reader.ReadUInt16NetworkOrder();

        var header = new DnsResponseHeader(id, flags, queryCount, answerCount, additionalCount, nameServerCount);
        var message = new DnsResponseMessage(header, responseData.Count);

        // Question
        for (int i = 0; i < queryCount; i++)
        {
            var queryString = reader.ReadQuestionQueryString();
            var queryType = (QueryType)reader.ReadUInt16NetworkOrder();
            var queryClass = (QueryClass)(short)reader.ReadUInt16NetworkOrder();

            var question = new DnsQuestion(queryString, queryType, queryClass);
            message.AddQuestion(question);
        }

        // Answer
        for (int i = 0; i < answerCount; i++)
        {
            // Reads the record header, after which GetRecord parses that record's data and moves
            // the shared reader past it.
            DnsClient.Protocol.ResourceRecordInfo info = factory.ReadRecordInfo();
            var record = factory.GetRecord(info);
            message.AddAnswer(record);
        }

        // Authority
        for (int i = 0; i < nameServerCount; i++)
        {
            DnsClient.Protocol.ResourceRecordInfo info = factory.ReadRecordInfo();
            var record = factory.GetRecord(info);
            message.AddAuthority(record);
        }

        // Additional
        for (int i = 0; i < additionalCount; i++)
        {
            DnsClient.Protocol.ResourceRecordInfo info = factory.ReadRecordInfo();
            var record = factory.GetRecord(info);
            message.AddAdditional(record);
        }

        return message;
    }
}
