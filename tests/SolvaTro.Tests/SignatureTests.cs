/*
 * Checks that a signed channel envelope opens only with a key set holding the signer's public key,
 * and only while its payload is unaltered. The test builds the key set from the compiled keys plus
 * the stub mirror's PEM file, signs with the stub signer's default key, then tampers with the
 * payload, drops the added key, and finally re-adds a copy of the key file.
 */
using System;
using System.IO;
using System.Text;
using SolvaTro.Core;
using StubMirror;
using Xunit;

namespace SolvaTro.Tests
{
    public class SignatureTests
    {
        /// <summary>The public half of the stub mirror's test key, as --trust-key takes it.</summary>
        internal static string TestKeyPem
        {
            get { return Path.Combine(RepoRoot(), "stubs", "mirror", "test-key.pem"); }
        }

        /// <summary>
        /// Walks up from the test binaries' folder one parent at a time until it finds a folder
        /// holding stubs/mirror/test-key.pem, so the key is found however deep the build output
        /// sits.
        /// </summary>
        internal static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "mirror", "test-key.pem"))) dir = dir.Parent;
            return dir.FullName;
        }

        [Fact]
        public void EnvelopeSignedWithAPemKeyOpensAndATamperedPayloadIsRefused()
        {
            var keys = TrustedKeySet.Compiled();
            keys.AddFromFile(TestKeyPem);
            var payload = Encoding.UTF8.GetBytes("{\"schema\":1,\"channel\":\"release\"}");
            var envelope = Signer.Envelope(payload, Signer.DefaultKeyFile);

            Assert.Equal(payload, ChannelSignature.Open(envelope, keys));

            var o = Json.ParseObject(envelope);
            // Only the payload field is swapped and the signature fields are left as they were, so
            // the signature no longer matches the new bytes.
            o["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"schema\":1,\"channel\":\"beta\"}"));
            var e = Assert.Throws<LauncherException>(() => ChannelSignature.Open(Json.SerializeUtf8(o), keys));
            Assert.Equal(ErrorCode.ChannelSignature, e.Code);
            // Without the added key the same envelope is from an unknown signer.
            Assert.Throws<LauncherException>(() => ChannelSignature.Open(envelope, TrustedKeySet.Compiled()));

            // A key file may not replace a compiled key by its name.
            var k1 = Path.Combine(Path.GetTempPath(), "solvatro-" + Path.GetRandomFileName(), "k1.pem");
            // A fresh random temp folder gives the copy a unique path, so the message check below
            // can look for that exact path.
            Directory.CreateDirectory(Path.GetDirectoryName(k1));
            File.Copy(TestKeyPem, k1);
            e = Assert.Throws<LauncherException>(() => keys.AddFromFile(k1));
            Assert.Equal(ErrorCode.Usage, e.Code);
            Assert.Contains(k1, e.Message);
            Directory.Delete(Path.GetDirectoryName(k1), true);
        }
    }
}
