/*
 * Stand-in for the DnsClient package's internal DnsResponseMessage class, written from its callers
 * (DnsMessageHandler and WinDivertCapturePacket): a parsed DNS reply holding its header, its size
 * and the records of its four sections. Public here, beside the real DnsClient assembly.
 */
using System.Collections.Generic;
using DnsClient.Protocol;

namespace DnsClient
{
    public class DnsResponseMessage
    {
        private readonly DnsResponseHeader _header;
        private readonly int _messageSize;
        private readonly List<DnsResourceRecord> _authorities = new List<DnsResourceRecord>();
        private readonly List<DnsResourceRecord> _additionals = new List<DnsResourceRecord>();

        public DnsResponseMessage(DnsResponseHeader header, int messageSize)
        {
            _header = header;
            _messageSize = messageSize;
        }

        public List<DnsQuestion> Questions { get; } = new List<DnsQuestion>();

        public List<DnsResourceRecord> Answers { get; } = new List<DnsResourceRecord>();

        public void AddQuestion(DnsQuestion question) => Questions.Add(question);

        public void AddAnswer(DnsResourceRecord record) => Answers.Add(record);

        public void AddAuthority(DnsResourceRecord record) => _authorities.Add(record);

        public void AddAdditional(DnsResourceRecord record) => _additionals.Add(record);
    }
}
