/*
 * Builds the JSON text of a per-connection request: host, IP version and address, port, token,
 * device id, session key and timestamp. ToJson writes each field by hand under short keys, rather
 * than through serializer attributes.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace BRADAZA.Core.Dtos.ZstpDtos
{
    [Serializable]
    public class ZstpRequestDataDto
    {
        public int Id { get; set; }
        public string Host { get; set; }
        public int IPVersion { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string Token { get; set; }
        public string DID { get; set; }
        /// <summary>
        /// Always PS; it has no setter and goes out under the key enc.
        /// </summary>
        public string Enc => "PS";
        public string SessionKey { get; set; }
        public long Timestamp { get; set; }
        /// <summary>
        /// Never written by ToJson; only SessionKey is sent, under sk.
        /// </summary>
        public string SessionKeyOrigin { get; set; }

        /// <summary>
        /// Produces one flat object with the keys id, host, ipver, ipadd, port, token, did, enc, sk
        /// and ts, in that order. Null strings are written as JSON null; for example, a null Host
        /// gives "host":null.
        /// </summary>
        public string ToJson()
        {
            using (StringWriter sw = new StringWriter())
            {
                using (JsonWriter jw = new JsonTextWriter(sw))
                {
                    jw.WriteStartObject();

                    jw.WritePropertyName("id");
                    jw.WriteValue(this.Id);

                    jw.WritePropertyName("host");
                    jw.WriteValue(this.Host);

                    jw.WritePropertyName("ipver");
                    jw.WriteValue(this.IPVersion);

                    jw.WritePropertyName("ipadd");
                    jw.WriteValue(this.IPAddress);

                    jw.WritePropertyName("port");
                    jw.WriteValue(this.Port);

                    jw.WritePropertyName("token");
                    jw.WriteValue(this.Token);

                    jw.WritePropertyName("did");
                    jw.WriteValue(this.DID);

                    jw.WritePropertyName("enc");
                    jw.WriteValue(this.Enc);

                    jw.WritePropertyName("sk");
                    jw.WriteValue(this.SessionKey);

                    jw.WritePropertyName("ts");
                    jw.WriteValue(this.Timestamp);

                    jw.WriteEndObject();
                }
                // Read after the JsonTextWriter is disposed, which flushes it; a StringWriter
                // still returns its text after being closed.
                return sw.ToString();
            };
        }
    }
}
