/*
 * Checks that a truncated launcher.json loads as the defaults and is kept as .bad, and that some
 * argument lists are rejected as usage errors.
 */
using System.IO;
using SolvaTro.Core;
using Xunit;

namespace SolvaTro.Tests
{
    public class SettingsAndArgsTests
    {
        [Fact]
        public void BrokenLauncherJsonGivesTheDefaultsAndIsKeptAsBad()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var path = Path.Combine(dir, "launcher.json");
            // The JSON has no closing brace, so it cannot be parsed.
            File.WriteAllText(path, "{\"gameDir\":\"D:\\\\Games\",\"channel\":\"beta\"");

            var s = Settings.Load(path);

            Assert.Null(s.GameDir);
            Assert.Equal("release", s.Channel);
            Assert.True(s.CloseOnLaunch);
            // The .bad file must hold the broken text unchanged, and the original must stay in
            // place.
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(path + ".bad"));
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Each case is expected to fail with Usage, for example --cdn given without a value.
        /// </summary>
        [Theory]
        [InlineData("--headless", "status", "--cdn")]
        [InlineData("--lang", "de")]
        [InlineData("--trust-key", "k.pem", "--portable")]
        public void UsageErrorsThrowUsage(params string[] argv)
        {
            var e = Assert.Throws<LauncherException>(() => LaunchArgs.Parse(argv));
            Assert.Equal(ErrorCode.Usage, e.Code);
        }
    }
}
