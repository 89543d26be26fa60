using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace SolvaTro.Core
{
    /// <summary>
    /// The RSA public keys a signed channel or news envelope may be signed with, by key id.
    /// </summary>
    public sealed class TrustedKeySet
    {
        /// <summary>Smaller keys are refused, the compiled ones included.</summary>
        private const int MinKeyBits = 2048;

        private readonly Dictionary<string, RSA> _keys = new Dictionary<string, RSA>(StringComparer.Ordinal);

        /// <summary>A new set holding exactly the keys baked into the launcher, as "k1" and "k2".</summary>
        public static TrustedKeySet Compiled()
        {
            var set = new TrustedKeySet();
            set.Add("k1", FromXml(TrustedKeys.K1));
            set.Add("k2", FromXml(TrustedKeys.K2));
            return set;
        }

        /// <summary>
        /// Adds a public RSA key from a PEM file ("PUBLIC KEY" or "RSA PUBLIC KEY"); its key id
        /// is the file name without extension, e.g. test-key.pem -> "test-key".
        /// </summary>
        public void AddFromFile(string pemPath)
        {
            string keyId = Path.GetFileNameWithoutExtension(pemPath);
            if (_keys.ContainsKey(keyId))
                throw new LauncherException(ErrorCode.Usage, "err_internal", pemPath + ": the key id '" + keyId + "' is already trusted, and --trust-key may only add keys");
            string text = File.ReadAllText(pemPath);
            RSAParameters p;
            try
            {
                p = Der.ReadRsaPublicKey(PemBody(text));
            }
            catch (Exception e) when (e is FormatException || e is InvalidDataException)
            {
                throw new LauncherException(ErrorCode.Usage, "err_internal", pemPath + " is not a PEM RSA public key: " + e.Message, e);
            }
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(p);
            Add(keyId, rsa);
            Log.Info("trust key '" + keyId + "' added from " + pemPath);
        }

        /// <summary>The key for an envelope's key id, or null when it is not trusted.</summary>
        internal RSA Find(string keyId)
        {
            RSA k;
            return keyId != null && _keys.TryGetValue(keyId, out k) ? k : null;
        }

        private void Add(string keyId, RSA rsa)
        {
            if (rsa.KeySize < MinKeyBits)
                throw new LauncherException(ErrorCode.Internal, "err_internal", "trust key '" + keyId + "' has " + rsa.KeySize + " bits, fewer than " + MinKeyBits);
            _keys[keyId] = rsa;
        }

        private static RSA FromXml(string xml)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(xml);
            return rsa;
        }

        private static byte[] PemBody(string text)
        {
            int begin = text.IndexOf("-----BEGIN ", StringComparison.Ordinal);
            int start = begin < 0 ? -1 : text.IndexOf('\n', begin);
            int end = text.IndexOf("-----END ", StringComparison.Ordinal);
            if (start < 0 || end < start) throw new FormatException("no PEM block");
            return Convert.FromBase64String(text.Substring(start, end - start));
        }

        /// <summary>Just enough DER to read an RSA public key, in SubjectPublicKeyInfo or PKCS#1 form.</summary>
        private static class Der
        {
            public static RSAParameters ReadRsaPublicKey(byte[] der)
            {
                int pos = 0;
                int seqEnd = Enter(der, ref pos, 0x30);
                // SubjectPublicKeyInfo starts with the algorithm SEQUENCE; PKCS#1 with the modulus.
                if (der[pos] == 0x30)
                {
                    int algEnd = Enter(der, ref pos, 0x30);
                    pos = algEnd;
                    Enter(der, ref pos, 0x03);
                    if (der[pos++] != 0) throw new InvalidDataException("unused bits in the key");
                    seqEnd = Enter(der, ref pos, 0x30);
                }
                var p = new RSAParameters { Modulus = Integer(der, ref pos), Exponent = Integer(der, ref pos) };
                if (pos != seqEnd) throw new InvalidDataException("trailing data in the key");
                return p;
            }

            /// <summary>Reads a tag and length; returns the end of the element's contents.</summary>
            private static int Enter(byte[] d, ref int pos, byte tag)
            {
                if (pos >= d.Length || d[pos++] != tag) throw new InvalidDataException("unexpected DER tag");
                int len = d[pos++];
                if (len >= 0x80)
                {
                    int n = len & 0x7F;
                    if (n < 1 || n > 3) throw new InvalidDataException("bad DER length");
                    len = 0;
                    while (n-- > 0) len = (len << 8) | d[pos++];
                }
                if (pos + len > d.Length) throw new InvalidDataException("truncated DER");
                return pos + len;
            }

            private static byte[] Integer(byte[] d, ref int pos)
            {
                int end = Enter(d, ref pos, 0x02);
                // The sign byte of a positive integer is not part of the RSA value.
                while (pos < end - 1 && d[pos] == 0) pos++;
                var v = new byte[end - pos];
                Array.Copy(d, pos, v, 0, v.Length);
                pos = end;
                return v;
            }
        }
    }
}
