/*
 * Checks that CompressGUID packs a braced GUID into 32 hex digits, e.g. 5E779FFB reversed to
 * BFF977E5.
 */
using StubInstallerV3.MSIUninstaller.Services;
using Xunit;

namespace StubInstaller.Tests
{
    public class GUIDUtilitiesTests
    {
        [Fact]
        public void CompressGUID_GivesThePackedFormWindowsInstallerFilesProductsUnder()
        {
            Assert.Equal("BFF977E5D8C8B8E42A125F9D3EEE9E21", GUIDUtilities.CompressGUID("{5E779FFB-8C8D-4E8B-A221-F5D9E3EEE912}"));
        }
    }
}
