using BRADAZA.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Helpers;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.Proxy;
using BRADAZA.Monitor.SysLogHelper;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Bradaza.Tests.Monitor.Proxy
{
    /// <summary>
    /// Test peers on loopback (policy server holding the private key, API) and proxy set-up.
    /// </summary>
    internal static class ProxyKit
    {
        /// <summary>
        /// One token for every proxy built here, so tests can compare it with the "token" field the
        /// policy server receives.
        /// </summary>
        internal static readonly string Token = LoopbackApi.Jwt(3600);

        internal static BradazaProxy NewProxy()
        {
            var host = ConfigHelper.GetByKey("API_HOST");
            // The same handler goes to the API consumer and to the proxy, so both carry this
            // token.
            var auth = new OAuthentHandler(new OAuthentConsumer(host, "v1")) { AccessToken = Token };
            var api = new BradazaRestApiConsumer(host, auth, ConfigHelper.GetByKey("API_VERSION"));
            return new BradazaProxy(api, auth, new SessionPushLog(api), new AppConfigDto { ApiHostName = host });
        }

        /// <summary>
        /// Here the start fails at the driver and stops again; what a running proxy has besides the
        /// driver is set going by hand: a live cancellation source and the block page host.
        /// </summary>
        internal static void StartWithoutDriver(BradazaProxy proxy)
        {
            // The source is replaced only after this call, so the stop that follows the failed
            // start cannot cancel or clear it.
            proxy.StartCapturePacket();
            typeof(BradazaProxy).GetField("_cancellationTokenSource", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(proxy, new CancellationTokenSource());
            BlockRequestHost.Start();
        }

        internal static void Halt() => BlockRequestHost.Stop();

        internal static void FreshDb()
        {
            var file = Path.Combine(GlobalUtilities.GetAppDataPath(), "BradazaDb.db");
            // Deleting the file makes Init build empty tables, so threat counts and cached
            // verdicts from earlier tests do not carry over.
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            SqlProvider.Init();
        }

        internal static async Task Until(Func<bool> condition)
        {
            // Polls up to 100 times, 50 ms apart, so about 5 s in all.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            // The condition is checked once more, so one that turned true during the last delay
            // passes, and one still false fails the test.
            Assert.True(condition());
        }

        /// <summary>Reply frame: version, length field (off by <paramref name="lengthSkew"/>), body.</summary>
        internal static byte[] Frame(byte[] body, int lengthSkew = 0) =>
            new byte[] { 0, 2, (byte)((body.Length + lengthSkew) >> 8), (byte)(body.Length + lengthSkew) }.Concat(body).ToArray();

        /// <summary>A reply as the server sends it: JSON encrypted with the request's session key.</summary>
        internal static byte[] Encrypt(string json, string passPhrase)
        {
            var data = Encoding.UTF8.GetBytes(json);
            var literal = new MemoryStream();
            // Disposing closes the literal packet, so its full length is known at the later Open
            // call.
            using (var s = new PgpLiteralDataGenerator().Open(literal, PgpLiteralData.Binary, "", data.Length, DateTime.UtcNow))
            {
                s.Write(data);
            }
            // True adds the modification detection packet, the 22 bytes at the end of the output
            // that let a reply altered in transit be rejected.
            var generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes128, true, new SecureRandom());
            generator.AddMethod(passPhrase.ToCharArray(), HashAlgorithmTag.Sha256);
            var output = new MemoryStream();
            // Giving the length produces a definite-length packet; disposing completes the
            // encryption and appends the detection packet.
            using (var s = generator.Open(output, literal.Length))
            {
                s.Write(literal.ToArray());
            }
            return output.ToArray();
        }

        /// <summary>
        /// The key path comes from this file's compile-time location, so the source folder must
        /// exist where the tests run.
        /// </summary>
        private static string KeyFile([CallerFilePath] string source = "") =>
            Path.Combine(Path.GetDirectoryName(source), "zstp_secret_key.gpg");

        /// <summary>Opens a request with the private key: encrypted, compressed, literal JSON.</summary>
        internal static JObject Decrypt(byte[] data)
        {
            // The request must be a public-key encrypted list; any other form makes a cast throw
            // and faults the Request task.
            var encrypted = (PgpPublicKeyEncryptedData)((PgpEncryptedDataList)new PgpObjectFactory(data).NextPgpObject())[0];
            // The secret key is stored without a passphrase, hence null.
            var key = new PgpSecretKeyRingBundle(File.ReadAllBytes(KeyFile())).GetSecretKey(encrypted.KeyId).ExtractPrivateKey(null);
            var compressed = (PgpCompressedData)new PgpObjectFactory(encrypted.GetDataStream(key)).NextPgpObject();
            var literal = (PgpLiteralData)new PgpObjectFactory(compressed.GetDataStream()).NextPgpObject();
            return JObject.Parse(Encoding.UTF8.GetString(Streams.ReadAll(literal.GetInputStream())));
        }

        /// <summary>
        /// The policy server at ZSTP_SERVER:ZSTP_PORT for one connection: reads the framed request,
        /// decrypts it and answers what <c>reply</c> makes of the session key.
        /// </summary>
        internal sealed class ZstpPeer : IDisposable
        {
            /// <summary>
            /// Binds the address and port the proxy is configured to reach, so only one peer can
            /// listen at a time.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Parse(ConfigHelper.GetByKey("ZSTP_SERVER")),
                int.Parse(ConfigHelper.GetByKey("ZSTP_PORT")));
            internal readonly Task<JObject> Request;

            internal ZstpPeer(Func<string, byte[]> reply)
            {
                _listener.Start();
                // Serving starts at once; Request completes after the reply has been written, or
                // faults if a check in Serve fails.
                Request = Serve(reply);
            }

            private async Task<JObject> Serve(Func<string, byte[]> reply)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var head = new byte[4];
                // Throws if the connection closes before four bytes arrive.
                await stream.ReadExactlyAsync(head);
                Assert.Equal(new byte[] { 0, 2 }, head[..2]);
                // Big-endian length: a head of 0, 2, 1, 44 gives 1 × 256 + 44 = 300 body bytes.
                var body = new byte[(head[2] << 8) | head[3]];
                await stream.ReadExactlyAsync(body);
                var request = Decrypt(body);
                // The session key is decoded from base64 into the UTF-8 passphrase that the reply
                // function encrypts with.
                await stream.WriteAsync(reply(Encoding.UTF8.GetString(Convert.FromBase64String((string)request["sk"]))));
                return request;
            }

            /// <summary>
            /// If no connection ever arrived, as in the unreachable-server case, Request stays
            /// pending after the stop.
            /// </summary>
            public void Dispose() => _listener.Stop();
        }
    }
}
