/*
 * Integer result codes compared against Windows Installer API return values, plus the length of a
 * braced GUID string.
 */
namespace StubInstallerV3.MSIUninstaller.System
{
    public static class MSIServiceResult
    {
        public const int MaxGuidChars = 38;
        public const int NoError = 0;
        public const int ErrorNoMoreItems = 259;
        public const int ErrorUnknownProduct = 1605;
        public const int ErrorUnknownProperty = 1608;
        public const int ErrorMoreData = 234;
    }
}
