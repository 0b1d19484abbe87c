/*
 * Turns a request object into an OpenPGP message for the policy server and turns the server's
 * reply back into a response object. Outgoing JSON is UTF-8 encoded, wrapped in a binary literal
 * packet inside a Zip-compressed packet, then encrypted to a public key with AES-128 and an
 * integrity packet. Replies are read the other way round, but they are password-based encrypted
 * data opened with a passphrase rather than with a private key. The two directions share only the
 * packet nesting: encrypted data, then optional compression, then literal data.
 */
using System;
using System.IO;
using System.Text;
using BRADAZA.Core.Dtos.ZstpDtos;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;

namespace BRADAZA.Monitor.Proxy
{
    internal class BradazaPgpUtilities
    {
        /// <summary>
        /// Opens the key file and delegates to the stream overload; the file is closed once the key
        /// has been read or the lookup has thrown.
        /// </summary>
        internal static PgpPublicKey ReadPublicKey(string fileName)
        {
            using (Stream keyIn = File.OpenRead(fileName))
            {
                return ReadPublicKey(keyIn);
            }
        }

        /// <summary>
        /// GetDecoderStream accepts either ASCII-armored or binary key data. Returns the first key,
        /// in bundle order, that is flagged for encryption, so a signing-only primary key is
        /// skipped in favour of its encryption subkey. Throws ArgumentException if no ring holds
        /// such a key.
        /// </summary>
        internal static PgpPublicKey ReadPublicKey(Stream input)
        {
            PgpPublicKeyRingBundle pgpPub = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(input));

            foreach (PgpPublicKeyRing keyRing in pgpPub.GetKeyRings())
            {
                foreach (PgpPublicKey key in keyRing.GetPublicKeys())
                {
                    if (key.IsEncryptionKey)
                        return key;
                }
            }

            throw new ArgumentException("Can't find encryption key in key ring.");
        }

        #region For encrypt

        public static byte[] Encrypt(ZstpRequestDataDto zstpData, PgpPublicKey pubKey)
        {
            byte[] rawRequest = Encoding.UTF8.GetBytes(zstpData.ToJson());

            // The literal packet's file name is only metadata carried inside the message; the
            // receiver does not need it to recover the JSON.
            byte[] compressData = Compress(rawRequest, "Bradaza Cloud", CompressionAlgorithmTag.Zip);

            using (MemoryStream encOut = new MemoryStream())
            {
                Stream encOutS = encOut;

                // open the public key encrypted data generator
                PgpEncryptedDataGenerator cPk = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes128,
                    true, new Org.BouncyCastle.Security.SecureRandom());

                // Exactly one recipient key is added, so only the holder of the matching private
                // key can read the request.
                cPk.AddMethod(pubKey);

                // Opening with a fixed length writes a definite-length packet, so exactly
                // compressData.Length bytes must be written. Disposing the stream finishes the
                // packet, which must happen before encOut is copied out.
                using (Stream out1 = cPk.Open(encOutS, compressData.Length))
                {
                    out1.Write(compressData, 0, compressData.Length);
                }

                return encOut.ToArray();
            }
        }

        private static byte[] Compress(byte[] clearData, string fileName, CompressionAlgorithmTag algorithm)
        {
            using (MemoryStream bOut = new MemoryStream())
            {
                PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(algorithm);

                // The literal stream has to be closed before the compressed stream that wraps it,
                // which the nested using blocks guarantee.
                using (Stream cos = comData.Open(bOut))
                {
                    PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

                    using (Stream pOut = lData.Open(cos, PgpLiteralData.Binary, fileName, clearData.Length,
                        DateTime.UtcNow))
                    {
                        pOut.Write(clearData, 0, clearData.Length);
                    }
                }

                // Ends the compressed packet so that bOut holds the complete output before it is
                // copied.
                comData.Close();

                return bOut.ToArray();
            }
        }

        #endregion

        #region For decrypt

        /// <summary>
        /// passPhrase is the session key that was sent inside the encrypted request. Throws
        /// InvalidCastException if the message is not password-encrypted or holds no literal data,
        /// and PgpException if it has no integrity packet or that packet does not match.
        /// Returns the object parsed from the decrypted UTF-8 JSON.
        /// </summary>
        public static ZstpResponseDto Decrypt(byte[] encrypted, char[] passPhrase)
        {
            Stream encrpyedStrem = null;
            Stream encryptedData = null;
            Stream unc = null;

            try
            {
                encrpyedStrem = new MemoryStream(encrypted);
                encrpyedStrem = PgpUtilities.GetDecoderStream(encrpyedStrem);

                PgpObjectFactory pgpF = new PgpObjectFactory(encrpyedStrem);
                PgpObject o = pgpF.NextPgpObject();
                //
                // the first object might be a PGP marker packet.
                //
                PgpEncryptedDataList enc = o as PgpEncryptedDataList;
                if (enc == null)
                {
                    enc = (PgpEncryptedDataList)pgpF.NextPgpObject();
                }

                // Only the first entry of the list is tried, and it must be password-based
                // encrypted data.
                PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)enc[0];

                encryptedData = pbe.GetDataStream(passPhrase);

                PgpObjectFactory pgpFact = new PgpObjectFactory(encryptedData);

                PgpObject message = pgpFact.NextPgpObject();

                // The server may send the literal data either compressed or directly, and both
                // layouts are accepted.
                if (message is PgpCompressedData)
                {
                    PgpCompressedData cData = (PgpCompressedData)message;
                    pgpFact = new PgpObjectFactory(cData.GetDataStream());

                    message = pgpFact.NextPgpObject();
                    PgpLiteralData Ld = ((PgpLiteralData)message);

                    unc = Ld.GetInputStream();
                }
                else
                {
                    PgpLiteralData Ld2 = ((PgpLiteralData)message);
                    unc = Ld2.GetInputStream();
                }

                // Reads the whole literal body into memory before decoding it as UTF-8 text.
                var dataString = Encoding.UTF8.GetString(Streams.ReadAll(unc));

                // A reply is trusted only when it carries an integrity packet that matches what
                // was read; Verify reads the rest of the encrypted data to check it.
                if (!pbe.IsIntegrityProtected() || !pbe.Verify())
                {
                    throw new PgpException("Reply failed its integrity check.");
                }

                return ZstpResponseDto.ToObject(dataString);
            }
            finally
            {
                // All three streams are closed here, whether parsing succeeded or threw.
                encrpyedStrem.Close();
                encryptedData?.Close();
                unc?.Close();
            }
        }

        #endregion
    }
}
