/*
 * Tests the two settings storage providers, the status-text lookup and MemBlock's comparison and
 * hex output. Each provider test builds its own provider over a path in TestHost.TempDir, so the
 * service's settings file is untouched. The ServiceTest constructor still resets the shared
 * settings before each test.
 */
using System.IO;
using BRABENIA;
using syroTra;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ini-file settings providers, the status texts and MemBlock as the certificate check uses it.
    /// </summary>
    public class SettingsTests : ServiceTest
    {
        /// <summary>
        /// A Private write is expected to land in the same ini file as the System ones.
        /// </summary>
        private const ParameterManager.StorageType System = ParameterManager.StorageType.System;

        [Fact]
        public void IniFileProviderReadsTextAndNumbersAndRewritesTheWholeFile()
        {
            string file = Path.Combine(TestHost.TempDir, "rules.ini");
            // The expected reads trace through this text. Keys match in any case. The first
            // duplicate wins, so "count=8" is dropped. Comment lines and lines without '=' are
            // ignored. A value splits at its first '=', which keeps "a=b". Outer quotes are
            // stripped and inner quotes are kept.
            File.WriteAllText(file, "# comment\r\n[section]\r\nName = \"a \"b\"\"\r\nCount=7\r\nUrl=\"a=b\"\r\nnoequals\r\ncount=8\r\n");
            var provider = new IniFileParameterStorageProvider(file);

            Assert.Equal("a \"b\"", provider.GetParam(System, "NAME", "x"));
            Assert.Equal(7, provider.GetParamInt(System, "count", 0));
            Assert.Equal("a=b", provider.GetParam(System, "url", "x"));
            // An unquoted value counts as a number, so GetParam returns null for it rather than
            // the default. Likewise a quoted value gives 0 from GetParamInt, not the default 5.
            Assert.Null(provider.GetParam(System, "count", "x"));
            Assert.Equal(0, provider.GetParamInt(System, "name", 5));

            Assert.True(provider.SetParam(ParameterManager.StorageType.Private, "Lang", "de"));
            Assert.True(provider.SetParamInt(System, "Level", 3));
            // Each write rewrites the whole file with "\n" endings and lowercase keys. Text values
            // are written quoted and numbers bare, and new keys are appended in the order they
            // were set.
            Assert.Equal("name=\"a \"b\"\"\ncount=7\nurl=\"a=b\"\nlang=\"de\"\nlevel=3\n", File.ReadAllText(file));

            // "b=oops" is neither quoted nor a number, and it no longer appears in the rewritten
            // file.
            File.WriteAllText(file, "a=1\nb=oops\nc=3\n");
            provider = new IniFileParameterStorageProvider(file);
            Assert.Equal(1, provider.GetParamInt(System, "a", 0));
            Assert.Equal(3, provider.GetParamInt(System, "c", 9));
            Assert.True(provider.SetParamInt(System, "d", 4));
            Assert.Equal("a=1\nc=3\nd=4\n", File.ReadAllText(file));
        }

        [Fact]
        public void FilePerSettingProviderReadsAndWritesOneFileEach()
        {
            string dir = Path.Combine(TestHost.TempDir, "params");
            var provider = new IniFileParameterStorageProvider2(dir);

            // The write fails while the "lanlalix" subfolder is missing, because the provider does
            // not create it.
            Assert.False(provider.SetParam(System, "Lang", "de"));
            Directory.CreateDirectory(Path.Combine(dir, "lanlalix"));
            Assert.True(provider.SetParamInt(System, "Level", 3));
            // Each setting is its own "<key>.param" file under dir/lanlalix. The leading space and
            // trailing newline must not stop 12 from being read.
            File.WriteAllText(Path.Combine(dir, "lanlalix", "Count.param"), " 12\n");

            // A number is written as bare digits with no newline.
            Assert.Equal("3", File.ReadAllText(Path.Combine(dir, "lanlalix", "Level.param")));
            Assert.Equal(12, provider.GetParamInt(System, "Count", 0));
            Assert.Equal("x", provider.GetParam(System, "Missing", "x"));
            // A missing file gives the caller's default for both text and numbers.
            Assert.Equal(5, provider.GetParamInt(System, "Missing", 5));
        }

        [Fact]
        public void StatusDescNamesTheCode()
        {
            Assert.Equal("TidNotValid", LanlalixException.StatusDesc(LanlalixException.EReason.TidNotValid));
            // A code with no name comes back as its decimal number.
            Assert.Equal("-37", LanlalixException.StatusDesc((LanlalixException.EReason)(-37)));
            Assert.Equal("IsoPACE", LanlalixException.StatusDesc((LanlalixException.EReason)(-503)));
        }

        [Fact]
        public void MemBlockComparesContentAndPrintsHex()
        {
            var block = new MemBlock(new byte[] { 0x0a, 0xff });
            var bits = new MemBlock(new byte[] { 0x00 });
            bits.SetBit(1, true);
            Assert.Equal(1, bits.GetBit(1));
            Assert.Equal(0, bits.GetBit(6));

            // The hex-string constructor accepts spaces and either letter case. The == and !=
            // operators compare content, so a trailing 00 byte or one changed byte makes two
            // blocks differ.
            Assert.True(block == new MemBlock("0a ff"));
            Assert.False(block != new MemBlock("0AFF"));
            Assert.True(block != new MemBlock("0AFF00"));
            Assert.True(block != new MemBlock("0AFE"));
            // Comparing a block with null gives "unequal" rather than an exception.
            Assert.True(new MemBlock() != null);
            // Each byte prints as two upper-case hex digits followed by a space, including the
            // last byte.
            Assert.Equal("0A FF ", block.GetAsString());
        }
    }
}
