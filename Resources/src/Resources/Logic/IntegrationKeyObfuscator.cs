/*
 * Recovers a key string by base64-decoding a field of Constants, XORing it with the repeating _pad
 * bytes and reading the result as UTF-8.
 */
using System;
using System.Text;

namespace Resources.Logic
{
    internal static class IntegrationKeyObfuscator
    {
        private static readonly byte[] _pad;

        internal static string AuthorizedIntegrationKeyValue()
        {
            byte[] obfuscated = Convert.FromBase64String(Constants.CANISTER_INTEGRATION_KEY_SECRET_OBFUSCATED);
            return Encoding.UTF8.GetString(Deobfuscate(obfuscated));
        }

        private static byte[] Deobfuscate(byte[] data)
        {
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // The index i % _pad.Length repeats the pad; a 20-byte input with an 8-byte pad
                // uses pad bytes 0–7, 0–7, then 0–3.
                result[i] = (byte)(data[i] ^ _pad[i % _pad.Length]);
            }
            return result;
        }
    }
}
