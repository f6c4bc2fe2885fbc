/*
 * Builds a one-off token. A JSON payload holding a new GUID and the current Unix time in seconds
 * is encrypted with ChaCha20-Poly1305, using a key derived from the string
 * AuthorizedIntegrationKeyValue returns. Because the salt and the nonce are fresh on every call,
 * each call gives a different result.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Resources.Logic
{
    internal static class IntegrationKeyBuilder
    {
        private const int NonceSizeBytes = 12;
        private const int MacSizeBits = 128;

        /// <summary>
        /// Encrypts a salted, timestamped payload with ChaCha20-Poly1305 and returns nonce + ciphertext as base64.
        /// </summary>
        internal static string Build()
        {
            // SHA-256 yields exactly the 32-byte key that ChaCha20 needs, whatever the length of
            // the source string.
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(IntegrationKeyObfuscator.AuthorizedIntegrationKeyValue()));
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);

            var payload = new IntegrationKeyPayload
            {
                salt = Guid.NewGuid().ToString(),
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            byte[] plaintext = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));

            var parameters = new AeadParameters(new KeyParameter(key), MacSizeBits, nonce);
            var cipher = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
            cipher.Init(true, parameters);

            byte[] output = new byte[cipher.GetOutputSize(plaintext.Length)];
            int length = cipher.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
            // DoFinal appends the 16-byte tag set by MacSizeBits, so length ends as plaintext
            // length plus 16. For example, a 71-byte payload (a 36-character GUID and a 10-digit
            // timestamp) gives 87 bytes, a 99-byte result and 132 base64 characters.
            length += cipher.DoFinal(output, length);

            // The nonce goes first so that a receiver can split it off before it decrypts.
            byte[] result = new byte[nonce.Length + length];
            Buffer.BlockCopy(nonce, 0, result, 0, nonce.Length);
            Buffer.BlockCopy(output, 0, result, nonce.Length, length);
            return Convert.ToBase64String(result);
        }

        private class IntegrationKeyPayload
        {
            public string salt { get; set; }
            public long timestamp { get; set; }
        }
    }
}
