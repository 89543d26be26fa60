using System;
using System.Security.Cryptography;

namespace SolvaTro.Core
{
    /// <summary>
    /// The signed envelope around a channel or news document:
    /// {"schema":1,"keyId":"k1","payload":"&lt;base64&gt;","sig":"&lt;base64&gt;"}, where sig is
    /// RSA PKCS#1 v1.5 with SHA-256 over the payload bytes.
    /// </summary>
    public static class ChannelSignature
    {
        /// <summary>Where a channel's envelope lies, relative to a mirror's base URL.</summary>
        public static string EnvelopePath(string channel)
        {
            return "channels/" + channel + ".json";
        }

        /// <summary>
        /// The payload bytes once the signature checks out against a trusted key; an unknown key,
        /// a bad signature or a malformed envelope throws LauncherException (ChannelSignature).
        /// </summary>
        public static byte[] Open(byte[] envelope, TrustedKeySet keys)
        {
            string keyId;
            byte[] payload, sig;
            try
            {
                var o = Json.ParseObject(envelope);
                if (o.GetLong("schema") != 1) throw Bad("unsupported envelope schema " + o.GetLong("schema"));
                keyId = o.GetString("keyId");
                payload = Convert.FromBase64String(o.GetString("payload"));
                sig = Convert.FromBase64String(o.GetString("sig"));
            }
            catch (Exception e) when (e is JsonException || e is FormatException)
            {
                throw Bad("malformed signed envelope: " + e.Message, e);
            }
            var key = keys.Find(keyId);
            if (key == null) throw Bad("envelope signed with an untrusted key '" + keyId + "'");
            bool ok;
            try
            {
                ok = key.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException e)
            {
                throw Bad("signature check failed with key '" + keyId + "': " + e.Message, e);
            }
            if (!ok) throw Bad("bad signature for key '" + keyId + "'");
            return payload;
        }

        private static LauncherException Bad(string detail, Exception inner = null)
        {
            return new LauncherException(ErrorCode.ChannelSignature, "err_channel_invalid", detail, inner);
        }
    }
}
