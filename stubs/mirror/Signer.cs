// A stand-in for the game's CDN, for local runs and tests (not part of the launcher).
using System;
using System.IO;
using System.Security.Cryptography;

namespace StubMirror
{
    /// <summary>
    /// Wraps a payload in the signed envelope the launcher opens:
    /// {"schema":1,"keyId":…,"payload":base64,"sig":base64}, RSA PKCS#1 v1.5 SHA-256 over the payload bytes.
    /// </summary>
    public static class Signer
    {
        /// <summary>The private key beside this assembly (test-key.private.xml).</summary>
        public static string DefaultKeyFile
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Signer).Assembly.Location), "test-key.private.xml"); }
        }

        /// <summary>The key id is the key file's name up to its first '.', e.g. "test-key".</summary>
        public static string KeyIdOf(string keyFile)
        {
            return Path.GetFileName(keyFile).Split('.')[0];
        }

        public static byte[] Envelope(byte[] payload, string keyFile)
        {
            byte[] sig;
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(File.ReadAllText(keyFile));
                sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            return JsonWriter.Utf8(new JsonWriter.Obj
            {
                { "schema", 1L },
                { "keyId", KeyIdOf(keyFile) },
                { "payload", Convert.ToBase64String(payload) },
                { "sig", Convert.ToBase64String(sig) },
            });
        }
    }
}
