/*
 * Checks how the monitor derives a host name for an address: from DNS replies, from the SNI in a
 * TLS ClientHello, and from the capture path that reassembles a ClientHello split over TCP
 * segments into the proxy's DnsLookup table. The capture class needs a driver to construct, so the
 * tests create it with GetUninitializedObject. They set only the private fields the tested method
 * uses and call that private method through reflection. ClientHello gets real handshake bytes by
 * letting SslStream connect to a local listener and capturing its first record.
 */
using BRADAZA.Monitor.Common;
using BRADAZA.Monitor.Dns;
using BRADAZA.Monitor.Proxy;
using BRADAZA.Monitor.SNI;
using DnsClient.Protocol;
using PacketDotNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;
using static Bradaza.Tests.Monitor.Proxy.ProxyKit;

namespace Bradaza.Tests.Monitor.Capture
{
    public class HostNamingTests
    {
        // Replies as a resolver sends them: www.example.com A (behind a CNAME, with an EDNS OPT record) and AAAA.
        [Theory]
        [InlineData("8a418180000100020000000103777777076578616d706c6503636f6d0000010001" +
            "c00c0005000100000e1000120465646765076578616d706c65036e657400" +
            "c02d000100010000003c00045db8d70e" + "00002904d0000000000000", ResourceRecordType.A, "93.184.215.14")]
        [InlineData("8a428180000100010000000003777777076578616d706c6503636f6d00001c0001" +
            "c00c001c000100000e10001026062800022000010248189325c81946", ResourceRecordType.AAAA, "2606:2800:220:1:248:1893:25c8:1946")]
        public void DnsReply_GivesQuestionAndAddress(string reply, ResourceRecordType type, string address)
        {
            // The hex text becomes the raw reply bytes. The test then picks the first answer of
            // the requested type, so any other answer record before it is skipped.
            var message = DnsMessageHandler.GetResponseMessage(new ArraySegment<byte>(Convert.FromHexString(reply)));

            Assert.Equal("www.example.com", PacketUtil.CorrectDomainName(message.Questions.Single().QueryName));
            var answer = message.Answers.First(x => x.RecordType == type);
            Assert.Equal(IPAddress.Parse(address), answer is ARecord a ? a.Address : ((AaaaRecord)answer).Address);
        }

        // A host name is sent as SNI; an address is not, which the parser reports as -2.
        [Theory]
        [InlineData("bradaza.test", 12)]
        [InlineData("127.0.0.1", -2)]
        public void TlsParser_NamesSniHostOfRealClientHello(string targetHost, int expected)
        {
            var hello = ClientHello(targetHost);
            var host = string.Empty;

            // The same host variable is passed by ref and filled only when the hello names a host.
            Assert.Equal(expected, TlsParser.ParseTlsHeader(hello, hello.Length, ref host));
            Assert.Equal(expected > 0 ? targetHost : string.Empty, host);
            // One byte short of the full record gives -1, so a truncated hello is reported apart
            // from a complete hello that has no SNI.
            Assert.Equal(-1, TlsParser.ParseTlsHeader(hello, hello.Length - 1, ref host));
        }

        // Fed to the capture path as WinDivert hands it over: SYN, handshake ACK, then the hello in
        // two segments on one ack, the last with PSH; a connection caught after its SYN is never named.
        [Fact]
        public void CapturePath_NamesAddressFromClientHelloSplitOverTwoSegments()
        {
            var hello = ClientHello("bradaza.test");
            var proxy = NewProxy();
            // Its constructor loads the WinDivert driver (Windows only): set the two fields the path reads.
            var capture = RuntimeHelpers.GetUninitializedObject(typeof(WinDivertCapturePacket));
            FieldInfo Field(string name) => typeof(WinDivertCapturePacket).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            Field("Client").SetValue(capture, proxy);
            Field("_clientHelloPackets").SetValue(capture, new ClientHelloReassembled());
            var process = typeof(WinDivertCapturePacket).GetMethod("ProcessDetectSNIInfo", BindingFlags.NonPublic | BindingFlags.Instance);
            void Send(string to, ushort port, uint seq, bool syn, byte[] data, bool push = false)
            {
                var tcp = new TcpPacket(port, 443) { SequenceNumber = seq, AcknowledgmentNumber = syn ? 0u : 7001u, Synchronize = syn, Acknowledgment = !syn, Push = push, PayloadData = data };
                process.Invoke(capture, new object[] { new IPv4Packet(IPAddress.Parse("10.0.0.2"), IPAddress.Parse(to)) { PayloadPacket = tcp }, tcp });
            }

            Send("192.0.2.10", 50123, 1000, true, Array.Empty<byte>());
            foreach (var (to, port) in new[] { ("192.0.2.10", (ushort)50123), ("192.0.2.11", (ushort)50124) })
            {
                Send(to, port, 1001, false, Array.Empty<byte>());
                // The hello is split at byte 200. The second segment's sequence is 1001 + 200 =
                // 1201, so the two segments fit back to back.
                Send(to, port, 1001, false, hello[..200]);
                Send(to, port, 1201, false, hello[200..], push: true);
            }

            // The name reaches DnsLookup only for the connection whose SYN was seen.
            Assert.Equal("bradaza.test", proxy.DnsLookup[IPAddress.Parse("192.0.2.10")]);
            Assert.False(proxy.DnsLookup.ContainsKey(IPAddress.Parse("192.0.2.11")));
        }

        // The tunnel host does not resolve: the endpoint after it still goes into the ignore list.
        [Fact]
        public void IgnoreList_KeepsHostsAfterFailingLookup()
        {
            // Only the five fields set below are given values. The empty WNS_HOSTS array
            // contributes no addresses.
            var capture = RuntimeHelpers.GetUninitializedObject(typeof(WinDivertCapturePacket));
            var ignore = new List<IPAddress>();
            // .invalid is a reserved domain, so the first lookup fails. localhost comes after it
            // and must still be resolved and added.
            foreach (var (name, value) in new (string, object)[] { ("_zstpServerAddress", "zstp.invalid"), ("_bradazaEndpoint", "localhost"),
                ("WNS_HOSTS", Array.Empty<string>()), ("_ipAddressIgnore", ignore), ("_logger", NLog.LogManager.GetLogger("test")) })
            {
                typeof(WinDivertCapturePacket).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(capture, value);
            }

            typeof(WinDivertCapturePacket).GetMethod("GetIPAddressIgnore", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(capture, null);

            Assert.Contains(IPAddress.Loopback, ignore);
        }

        /// <summary>
        /// The first TLS record .NET's SslStream sends to a loopback listener.
        /// </summary>
        private static byte[] ClientHello(string targetHost)
        {
            // Port 0 lets the OS pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            using var server = listener.AcceptTcpClient();
            // Without this timeout a hello that never came would block the read forever. With it,
            // the read fails after 5 s and so does the test.
            server.ReceiveTimeout = 5000;
            var ssl = new SslStream(client.GetStream());
            var handshake = ssl.AuthenticateAsClientAsync(targetHost);
            var hello = new List<byte>();
            var buffer = new byte[4096];
            // Reads until the first TLS record is complete. Bytes 3 and 4 of the 5-byte header
            // hold the big-endian length of what follows, so 0x01 0x20 means 288 more bytes, 293
            // in all.
            while (hello.Count < 5 || hello.Count < 5 + (hello[3] << 8) + hello[4])
            {
                var read = server.GetStream().Read(buffer);
                Assert.True(read > 0);
                hello.AddRange(buffer[..read]);
            }
            // Closing the server side makes the pending client handshake fail. The assertion below
            // waits for that failure before returning the captured bytes.
            server.Close();
            listener.Stop();
            Assert.ThrowsAny<Exception>(() => handshake.GetAwaiter().GetResult());
            return hello.ToArray();
        }
    }
}
